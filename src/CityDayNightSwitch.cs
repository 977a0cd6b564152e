/*
 * Keeps a single persistent overlay with a day/night button that swaps between two city scenes and
 * carries the session across. Awake keeps only the first instance across loads and builds the
 * canvas, which has a button and a full-screen curtain. Update refreshes the button state, its
 * label and the safe-area anchors every frame. Toggle checks the story's permission and Build
 * Settings, then starts Switch. Switch snapshots story progress, the player's pose and movement
 * flags, and the camera settings; it freezes input, fades to black, loads the other scene and
 * writes the snapshot into its new objects. A platform the player was riding is stored as a
 * hierarchy path plus a local point, so the player lands on the object with the same path in the
 * other scene.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AnimationCity
{
    /// <summary>
    /// The single day/night control. It opens the matching city scene,
    /// carries over story progress, and returns the player to an equivalent
    /// position.
    /// </summary>
    [DefaultExecutionOrder(-400)]
    public sealed class CityDayNightSwitch : MonoBehaviour
    {
        public const string DayScene = "AnimationCity_Reference";
        public const string NightScene = "AnimationCity_Night";

        /// <summary>
        /// Set by the first instance to wake and cleared when that instance is destroyed.
        /// </summary>
        public static CityDayNightSwitch Instance { get; private set; }
        public bool IsSwitching { get; private set; }
        public bool IsNight => SceneManager.GetActiveScene().name == NightScene;

        /// <summary>
        /// Clears the static at startup so a stale instance from an earlier play session is not
        /// reused when statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;

        public TMP_FontAsset font;
        public Sprite buttonSprite;
        public Canvas canvas;
        public Button toggleButton;
        public TextMeshProUGUI label, loadingLabel;
        public CanvasGroup fade;
        public RectTransform safeArea;
        /// <summary>
        /// The last safe area applied. It starts as an empty rect, so the first Refresh normally
        /// sets the anchors.
        /// </summary>
        Rect lastSafe;

        void Awake()
        {
            // The copy of this object that comes with each loaded scene destroys itself, so the
            // surviving instance keeps its UI and any Switch coroutine in progress.
            if (Instance && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Must run before the listener and fade lines below. If canvas was already assigned,
            // BuildUI builds nothing, and toggleButton, fade, label and safeArea must then be
            // assigned as well.
            BuildUI();
            toggleButton.onClick.AddListener(Toggle);
            fade.alpha = 0;
            fade.blocksRaycasts = false;
            Refresh();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update() => Refresh();

        /// <summary>
        /// Scales against a 1080x1920 portrait reference, matched halfway between width and height.
        /// The button has a top-right pivot inside the safe area, so it sits 36 units in from the
        /// right and 306 down from the top.
        /// </summary>
        public void BuildUI()
        {
            if (canvas) return;
            var root = new GameObject("DayNight Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 85;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080, 1920);
            scaler.matchWidthOrHeight = .5f;
            safeArea = Rect(root.transform, "Safe area", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            var button = Rect(safeArea, "Switch day and night", Vector2.one, Vector2.one, new Vector2(-36, -306), new Vector2(280, 80));
            button.pivot = Vector2.one;
            var image = button.gameObject.AddComponent<Image>();
            image.sprite = buttonSprite;
            image.type = Image.Type.Sliced;
            image.color = new Color(.045f, .075f, .15f, .96f);
            var outline = button.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(1, .77f, .3f, .8f);
            outline.effectDistance = new Vector2(1.6f, -1.6f);
            toggleButton = button.gameObject.AddComponent<Button>();
            toggleButton.targetGraphic = image;
            var colors = toggleButton.colors;
            colors.highlightedColor = new Color(.75f, .86f, 1f);
            colors.pressedColor = new Color(.55f, .67f, .88f);
            colors.disabledColor = new Color(.45f, .48f, .56f, .75f);
            toggleButton.colors = colors;
            var nav = toggleButton.navigation;
            nav.mode = Navigation.Mode.None;
            toggleButton.navigation = nav;
            label = Text(button, "Label", "Switch to Day", 28, new Color(1, .86f, .53f));

            // The curtain is parented to the root, not the safe area, so it covers the whole
            // screen. It is created after the button, so it draws on top and blocks clicks while
            // it is raised.
            var curtain = Rect(root.transform, "Transition curtain", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            curtain.gameObject.AddComponent<Image>().color = new Color(.012f, .018f, .04f, 1);
            fade = curtain.gameObject.AddComponent<CanvasGroup>();
            fade.alpha = 0;
            fade.blocksRaycasts = false;
            loadingLabel = Text(curtain, "Loading", "Changing the sky...", 32, new Color(1f, .88f, .6f));
        }

        /// <summary>
        /// With anchors (0,0) to (1,1) and a zero size, the rect stretches to fill its parent.
        /// </summary>
        static RectTransform Rect(Transform parent, string name, Vector2 min, Vector2 max, Vector2 pos, Vector2 size)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        TextMeshProUGUI Text(Transform parent, string name, string value, float size, Color color)
        {
            var t = Rect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSize = size;
            t.text = value;
            t.alignment = TextAlignmentOptions.Center;
            t.color = color;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            return t;
        }

        /// <summary>
        /// The button is usable only when no switch is running and either there is no story or the
        /// story allows it. Safe-area pixels become screen fractions: on a 1080x2340 screen with a
        /// safe yMax of 2250, anchorMax.y is about 0.9615. The width and height checks prevent
        /// division by zero.
        /// </summary>
        public void Refresh()
        {
            if (!toggleButton) return;
            var story = CityStoryDemo.Instance;
            toggleButton.interactable = !IsSwitching && (!story || story.CanSwitchEnvironment);
            label.text = IsNight ? "Switch to Day" : "Switch to Night";
            var safe = Screen.safeArea;
            if (safe != lastSafe && Screen.width > 0 && Screen.height > 0)
            {
                lastSafe = safe;
                safeArea.anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
                safeArea.anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);
            }
        }

        /// <summary>
        /// The target is the opposite of the active scene. If the active scene is neither, IsNight
        /// is false and the target is night. Scenes missing from Build Settings are rejected before
        /// any fade begins.
        /// </summary>
        public void Toggle()
        {
            if (IsSwitching) return;
            var story = CityStoryDemo.Instance;
            if (story && !story.CanSwitchEnvironment) return;
            var target = IsNight ? DayScene : NightScene;
            if (!Application.CanStreamedLevelBeLoaded(target))
            {
                if (story) story.ui.Toast("This scene could not be opened right now.");
                Debug.LogError("Day/night scene is missing from Build Settings: " + target);
                return;
            }
            StartCoroutine(Switch(target));
        }

        /// <summary>
        /// Uses unscaled time, so it still runs while timeScale is 0. It eases from the current
        /// alpha and sets the exact target at the end; a zero duration jumps there at once.
        /// </summary>
        IEnumerator Fade(float target, float duration)
        {
            float start = fade.alpha;
            for (float t = 0; t < duration; t += Time.unscaledDeltaTime)
            {
                fade.alpha = Mathf.Lerp(start, target, Mathf.SmoothStep(0, 1, t / duration));
                yield return null;
            }
            fade.alpha = target;
        }

        /// <summary>
        /// Builds a root-first, slash-joined chain of names for FindPath to walk in the next scene.
        /// </summary>
        static string PathOf(Transform t)
        {
            var parts = new List<string>();
            while (t)
            {
                parts.Insert(0, t.name);
                t = t.parent;
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Searches only the roots of the active scene and commits to the first root whose name
        /// matches. It returns null if any later segment is missing.
        /// </summary>
        static Transform FindPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var names = path.Split('/');
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (root.name != names[0]) continue;
                var t = root.transform;
                for (int i = 1; i < names.Length && t; i++) t = t.Find(names[i]);
                return t;
            }
            return null;
        }

        /// <summary>
        /// Everything is captured before the load, because a single-mode load destroys these
        /// objects. Progress is copied through a JSON round trip, so the new story gets its own
        /// object rather than the old one.
        /// </summary>
        IEnumerator Switch(string scene)
        {
            IsSwitching = true;
            fade.blocksRaycasts = true;
            Refresh();

            var story = CityStoryDemo.Instance;
            var player = story ? story.player : FindObjectOfType<CityPlayerController>();
            var follow = player ? player.viewCamera.GetComponent<CityFollowCamera>() : FindObjectOfType<CityFollowCamera>();
            var progress = story ? JsonUtility.FromJson<CityStoryDemo.Progress>(JsonUtility.ToJson(story.progress)) : null;
            bool started = story && story.HasStarted;
            bool saves = story && story.saveEnabled;
            string savePath = story ? story.savePathOverride : null;
            Vector3 position = player ? player.transform.position : Vector3.zero;
            var rotation = player ? player.transform.rotation : Quaternion.identity;
            bool physics = player && player.UsingPhysics;
            bool airborne = player && player.Airborne;
            bool running = player && player.Running;
            float vertical = player ? player.VerticalVelocity : 0;
            bool hovering = player && player.Hovering;
            string platform = player && player.RidingPlatform ? PathOf(player.RidingPlatform.transform) : null;
            Vector3 platformPoint = player && player.RidingPlatform
                ? player.RidingPlatform.transform.InverseTransformPoint(position) : Vector3.zero;
            var offset = follow ? follow.offset : Vector3.zero;
            float height = follow ? follow.targetHeight : 1;
            float fov = player ? player.viewCamera.fieldOfView : 50;
            bool accepts = player && player.acceptInput;
            bool wasEnabled = player && player.enabled;
            bool orbit = follow && follow.acceptOrbitInput;
            bool zoom = follow && follow.acceptZoomInput;
            // Input is stopped and the controller disabled, so the player cannot move while the
            // screen goes dark.
            if (player)
            {
                player.acceptInput = false;
                player.SetKeyboardInput(Vector2.zero);
                player.SetJumpHeld(false);
                player.StopMovement();
                player.enabled = false;
            }
            if (follow)
            {
                follow.acceptOrbitInput = false;
                follow.acceptZoomInput = false;
            }
            yield return Fade(1, .25f);

            AsyncOperation operation = null;
            try { operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Single); }
            catch (System.Exception e) { Debug.LogException(e); }
            // If the load could not start, the saved input settings are restored and the curtain
            // lifts, leaving the current scene as it was.
            if (operation == null)
            {
                if (player) { player.acceptInput = accepts; player.enabled = wasEnabled; }
                if (follow) { follow.acceptOrbitInput = orbit; follow.acceptZoomInput = zoom; }
                yield return Fade(0, .25f);
                IsSwitching = false;
                fade.blocksRaycasts = false;
                yield break;
            }
            while (!operation.isDone) yield return null;
            // The extra frame gives the new scene's objects time to initialize before the snapshot
            // is written into them.
            yield return null;

            var next = CityStoryDemo.Instance;
            var nextPlayer = next ? next.player : FindObjectOfType<CityPlayerController>();
            var nextFollow = nextPlayer ? nextPlayer.viewCamera.GetComponent<CityFollowCamera>() : null;
            if (next)
            {
                next.saveEnabled = saves;
                next.savePathOverride = savePath;
                next.RestoreEnvironmentProgress(progress, started);
            }
            var ride = FindPath(platform);
            // If the platform exists in the new scene, the saved local point becomes a world
            // position on it; otherwise the old world position is used.
            if (ride) position = ride.TransformPoint(platformPoint);
            if (nextPlayer)
            {
                // The controller stays disabled during the restore and the fade-in, so it does not
                // move the restored pose.
                nextPlayer.enabled = false;
                nextPlayer.RestoreEnvironmentPose(position, rotation, physics, airborne, running, vertical);
                nextPlayer.SetHover(hovering);
                nextPlayer.acceptInput = accepts;
                nextPlayer.viewCamera.fieldOfView = fov;
            }
            if (nextFollow)
            {
                nextFollow.offset = offset;
                nextFollow.targetHeight = height;
                nextFollow.acceptOrbitInput = orbit;
                nextFollow.acceptZoomInput = zoom;
                nextFollow.Snap();
            }

            yield return Fade(0, .4f);
            if (nextPlayer)
            {
                // The pose is applied again after the 0.4 s fade, since the platform may have
                // moved in the meantime. The camera is then snapped back onto the player.
                if (ride)
                {
                    nextPlayer.RestoreEnvironmentPose(ride.TransformPoint(platformPoint),
                        rotation, physics, airborne, running, vertical);
                    if (nextFollow) nextFollow.Snap();
                }
                // Restores the enabled state the old player had, rather than always turning the
                // new one on.
                nextPlayer.enabled = wasEnabled;
            }
            IsSwitching = false;
            fade.blocksRaycasts = false;
            Refresh();
        }
    }
}

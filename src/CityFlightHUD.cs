/*
 * Decides which flight UI panels are shown: menu, launcher, tutorial card, caption card and the
 * day/night toggle. Button handlers and LateUpdate set MenuOpen, HelpOpen and the caption
 * deadline, and Apply turns these, together with the story's exploring and clean-view state, into
 * SetActive calls. Dismissed is static, so once the player opens the menu or closes a panel, the
 * automatic help and narration captions stay off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AnimationCity {
    /// <summary>
    /// Order 500 runs LateUpdate after most scripts, so Apply sees this frame's story state.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class CityFlightHUD : MonoBehaviour {
        public CityStoryDemo story;
        public GameObject menu, launcher;
        public Button menuButton, closeMenu, closeHelp, closeCaption, helpButton;
        public bool MenuOpen { get; private set; }
        public bool HelpOpen { get; private set; }
        public static bool Dismissed { get; private set; }
        bool wasStarted;
        float helpUntil, captionUntil;

        /// <summary>
        /// Runs at subsystem registration so Dismissed starts false in each play session, even when
        /// domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { Dismissed = false; }

        void Awake() { if (!story) story = GetComponent<CityStoryDemo>(); }

        void Start() {
            menuButton.onClick.AddListener(() => { if (MenuOpen) CloseAll(); else OpenMenu(); });
            closeMenu.onClick.AddListener(CloseAll);
            closeHelp.onClick.AddListener(CloseAll);
            closeCaption.onClick.AddListener(CloseAll);
            helpButton.onClick.AddListener(ShowHelp);
            story.ui.guideButton.onClick.AddListener(() => MenuOpen = false);
            story.ui.journalButton.onClick.AddListener(() => { MenuOpen = HelpOpen = false; });
            Apply();
        }

        public void CloseAll() {
            Dismissed = true;
            MenuOpen = HelpOpen = false;
            captionUntil = 0;
            Apply();
        }

        public void OpenMenu() {
            Dismissed = true;
            MenuOpen = true;
            HelpOpen = false;
            captionUntil = 0;
            if (story.journey.CleanView) story.journey.SetCleanView(false);
            Apply();
        }

        public void ShowHelp() {
            MenuOpen = false;
            HelpOpen = true;
            // Help opened from the button stays up until closed; the automatic help at start uses
            // a 9-second timer instead.
            helpUntil = float.PositiveInfinity;
            captionUntil = 0;
            Apply();
        }

        public void Narration(float seconds) {
            // Captions are suppressed once dismissed or while a panel is open. Unscaled time keeps
            // the timer running when the time scale is 0.
            if (!Dismissed && !MenuOpen && !HelpOpen) captionUntil = Time.unscaledTime + seconds;
        }

        void LateUpdate() {
            if (story.HasStarted && !wasStarted) {
                wasStarted = true;
                if (!Dismissed) { HelpOpen = true; helpUntil = Time.unscaledTime + 9; captionUntil = 0; }
            }
            if (HelpOpen && Time.unscaledTime > helpUntil) HelpOpen = false;
            if (!story.IsExploring) { MenuOpen = HelpOpen = false; captionUntil = 0; }
            if (story.IsExploring && Input.GetKeyDown(KeyCode.Escape)) CloseAll();
            Apply();
        }

        public void Apply() {
            // Returns early while story, journey or menu are unassigned, so calling Apply before
            // setup has no effect.
            if (!story || !story.journey || !menu) return;
            bool visible = story.IsExploring && !story.journey.CleanView;
            menu.SetActive(visible && MenuOpen);
            launcher.SetActive(visible && !MenuOpen);
            story.journey.tutorialCard.SetActive(visible && HelpOpen && !MenuOpen);
            story.journey.captionCard.SetActive(visible && !MenuOpen && !HelpOpen && Time.unscaledTime < captionUntil);
            if (CityDayNightSwitch.Instance) CityDayNightSwitch.Instance.toggleButton.gameObject.SetActive(visible && MenuOpen);
        }
    }
}

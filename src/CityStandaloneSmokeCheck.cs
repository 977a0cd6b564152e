/*
 * Drives an automated end-to-end check of a built Windows player, started only by a command-line
 * flag naming an output folder. A component created before the first scene loads advances one
 * scripted step per timed Update, driving the demo through title, tutorial, flight, camera, menus,
 * day and night postcards, the scene switch, the finale and save/reload. Each step asserts
 * conditions through Check, which throws on failure so the shared catch in Update ends the run.
 * Passes are written to progress.txt as they happen, screenshots go to PNG files, and Finish
 * writes result.json and quits with exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace AnimationCity
{
    public sealed class CityStandaloneSmokeCheck : MonoBehaviour
    {
        /// <summary>
        /// Passed check names in order; Finish also appends the collected errors before
        /// serializing.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        /// <summary>
        /// Error, exception and assert log messages with stack traces, filled by Log for the whole
        /// run.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        /// <summary>
        /// Output folder taken from the argument after the flag; every file the check writes goes
        /// under it.
        /// </summary>
        private string output;
        /// <summary>
        /// Index of the next scripted step in Update; incremented as the switch selects a case.
        /// </summary>
        private int step;
        /// <summary>
        /// Realtime timestamps: next is when Update may act again, deadline is when the whole run
        /// fails with a timeout.
        /// </summary>
        private float next, deadline;
        /// <summary>
        /// Player position saved in one step and compared in a later step (hover altitude, position
        /// across the day/night switch).
        /// </summary>
        private Vector3 position;
        /// <summary>
        /// Set once by Finish so Update stops and result.json is written only once.
        /// </summary>
        private bool finished;

        /// <summary>
        /// Runs before the first scene loads, so the host object exists and is kept through the
        /// later scene switch. For "Game.exe -city-smoke-test out" the flag is at index 1 and
        /// output becomes "out"; if the flag is missing or is the last argument, nothing is
        /// created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (Application.isEditor) return;
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-city-smoke-test");
            if (i < 0 || i + 1 >= args.Length) return;
            var host = new GameObject("Standalone verification");
            DontDestroyOnLoad(host);
            var check = host.AddComponent<CityStandaloneSmokeCheck>();
            check.output = args[i + 1];
            Directory.CreateDirectory(check.output);
            // Keeps frames running unfocused and at a fixed 30 fps without vsync, so the timed
            // steps keep advancing.
            Application.runInBackground = true;
            Application.targetFrameRate = 30;
            QualitySettings.vSyncCount = 0;
            // The first step waits 3 seconds after the current realtime; the deadline is 150
            // seconds after that, about 153 seconds in total, including any waits.
            check.next = Time.realtimeSinceStartup + 3f;
            check.deadline = check.next + 150f;
            // Subscribed here and removed in OnDestroy; messages logged before this point are not
            // collected.
            Application.logMessageReceived += check.Log;
        }

        /// <summary>
        /// Keeps only error, exception and assert entries; warnings and plain logs are ignored. The
        /// final step fails if any were collected.
        /// </summary>
        private void Log(string msg, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                errors.Add(type + ": " + msg + " " + stack);
        }

        /// <summary>
        /// Throws on failure instead of recording it, so the first failed condition aborts the
        /// current step and reaches the catch in Update. Rewrites progress.txt after every pass, so
        /// the file still lists the last passed check if the process dies.
        /// </summary>
        private void Check(bool pass, string name)
        {
            if (!pass) throw new Exception(name);
            checks.Add("PASS " + name);
            File.WriteAllLines(output + "/progress.txt", checks);
        }

        /// <summary>
        /// Moves the avatar straight to a point with input off and hover on, then snaps the follow
        /// camera, so postcard triggers can be reached without flying there.
        /// </summary>
        private void Place(Vector3 point)
        {
            var demo = CityStoryDemo.Instance;
            demo.player.acceptInput = false;
            demo.player.RestoreEnvironmentPose(point, Quaternion.identity, true, true, false, 0f);
            demo.player.SetHover(true);
            demo.follow.acceptOrbitInput = demo.follow.acceptZoomInput = false;
            demo.follow.Snap();
        }

        /// <summary>
        /// Checks every TMP text object in the scene: no character from the given Unicode range may
        /// appear, and UI texts, after a forced mesh update, must not overflow their rect.
        /// World-space TextMeshPro objects skip the overflow check.
        /// </summary>
        private void TextCheck()
        {
            Canvas.ForceUpdateCanvases();
            foreach (var text in FindObjectsOfType<TMP_Text>())
            {
                // A null text counts as empty and passes.
                Check(!Regex.IsMatch(text.text ?? "", @"[\u4e00-\u9fff]"), "English: " + text.name);
                text.ForceMeshUpdate();
                if (text is TextMeshProUGUI)
                    Check(!text.isTextOverflowing, "Text fits: " + text.name);
            }
        }

        /// <summary>
        /// Renders one portrait 540x960 screenshot through the player's camera. It does nothing
        /// when there is no graphics device, so a headless run still executes every other check.
        /// </summary>
        private void Capture(string name)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            var demo = CityStoryDemo.Instance;
            Camera camera = demo.player.viewCamera;
            var canvases = new[] { demo.ui.canvas, CityDayNightSwitch.Instance.canvas };
            // Each canvas's render mode, camera and plane distance are saved so the finally block
            // can restore them index by index.
            var modes = canvases.Select(c => c.renderMode).ToArray();
            var cameras = canvases.Select(c => c.worldCamera).ToArray();
            var planes = canvases.Select(c => c.planeDistance).ToArray();
            var target = new RenderTexture(540, 960, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            var oldTarget = camera.targetTexture;
            float oldAspect = camera.aspect;
            Texture2D image = null;
            try
            {
                camera.targetTexture = target;
                // 540 / 960 = 0.5625, matching the render texture so the image is not stretched.
                camera.aspect = 0.5625f;
                foreach (var canvas in canvases)
                {
                    // Switches both canvases to camera space so camera.Render includes the UI in
                    // the screenshot.
                    canvas.renderMode = RenderMode.ScreenSpaceCamera;
                    canvas.worldCamera = camera;
                    canvas.planeDistance = 0.31f;
                }
                Canvas.ForceUpdateCanvases();
                camera.Render();
                RenderTexture.active = target;
                image = new Texture2D(540, 960, TextureFormat.RGB24, false);
                // Reads from RenderTexture.active, which must be set to target first.
                image.ReadPixels(new Rect(0, 0, 540, 960), 0, 0);
                image.Apply();
                File.WriteAllBytes(output + "/" + name + ".png", image.EncodeToPNG());
            }
            finally
            {
                // Restores canvases, camera target, aspect and active render texture even if
                // rendering or writing throws, then frees the temporary textures.
                for (int i = 0; i < canvases.Length; i++)
                {
                    canvases[i].renderMode = modes[i];
                    canvases[i].worldCamera = cameras[i];
                    canvases[i].planeDistance = planes[i];
                }
                camera.targetTexture = oldTarget;
                camera.aspect = oldAspect;
                RenderTexture.active = previous;
                if (image) Destroy(image);
                target.Release(); Destroy(target);
            }
        }

        /// <summary>
        /// Acts at most once per scheduled time. Each case checks what the previous case set up
        /// after its wait, then starts the next action. The default wait is 0.55 seconds; cases
        /// that need physics or animation time set a longer one.
        /// </summary>
        private void Update()
        {
            if (finished || Time.realtimeSinceStartup < next) return;
            try
            {
                if (Time.realtimeSinceStartup > deadline) throw new Exception("Standalone check timed out");
                var demo = CityStoryDemo.Instance;
                var day = CityDayNightSwitch.Instance;
                // While the demo or switch is missing, for example during the scene change, or a
                // switch is in progress, polls every 0.1 seconds without advancing the step; the
                // deadline still applies.
                if (!demo || !day || day.IsSwitching)
                {
                    next = Time.realtimeSinceStartup + 0.1f;
                    return;
                }
                var player = demo.player;
                var journey = demo.journey;
                var hud = demo.GetComponent<CityFlightHUD>();
                next = Time.realtimeSinceStartup + 0.55f;
                switch (step++)
                {
                    case 0:
                        Check(Application.platform == RuntimePlatform.WindowsPlayer, "Native Windows player");
                        Check(!journey.IsNight && demo.ui.titlePanel.activeSelf, "Daytime title starts correctly");
                        Check(LightmapSettings.lightmaps.Length == 2, "Day baked lightmaps included");
                        Check(Application.CanStreamedLevelBeLoaded(CityDayNightSwitch.NightScene), "Night scene included");
                        var materials = FindObjectsOfType<Renderer>(true)
                            .SelectMany(r => r.sharedMaterials)
                            .Where(m => m).Distinct();
                        Check(materials.All(m => m.shader && m.shader.isSupported), "All scene material shaders available");
                        Check(demo.npcs.All(n => n && n.GetComponentInChildren<Animator>()),
                            "NPC animation controllers present");
                        TextCheck();
                        // The title screenshot is taken before New Game is pressed. Saving is
                        // pointed into the output folder so the reload in step 14 reads this run's
                        // file.
                        Capture("01_Standalone_Title");
                        demo.saveEnabled = true;
                        demo.savePathOverride = output + "/verification-save.json";
                        demo.ui.newButton.onClick.Invoke();
                        break;
                    case 1:
                        Check(demo.IsExploring, "New-game button starts play");
                        player.acceptInput = false;
                        demo.follow.acceptOrbitInput = demo.follow.acceptZoomInput = false;
                        Check(Vector3.Distance(demo.follow.transform.position, player.transform.position) > 8f,
                            "Follow camera clears avatar");
                        hud.closeHelp.onClick.Invoke();
                        // Holding jump for 3 seconds should make the avatar airborne and move the
                        // tutorial to stage 1.
                        player.SetJumpHeld(true);
                        next = Time.realtimeSinceStartup + 3f;
                        break;
                    case 2:
                        Check(player.Airborne && journey.Stage == 1, "Space ascent advances tutorial");
                        player.SetJumpHeld(false);
                        player.SetKeyboardInput(Vector2.up);
                        next = Time.realtimeSinceStartup + 3.5f;
                        break;
                    case 3:
                        Check(player.Flying && journey.Stage == 2, "Forward movement enters flight");
                        player.SetKeyboardInput(Vector2.zero);
                        player.SetHover(true);
                        // Altitude captured here is compared one second later in step 4 with a 0.1
                        // tolerance.
                        position = player.transform.position;
                        next = Time.realtimeSinceStartup + 1f;
                        break;
                    case 4:
                        Check(Mathf.Abs(position.y - player.transform.position.y) < 0.1f, "Hover holds altitude");
                        Vector3 orbit = demo.follow.offset;
                        demo.follow.Orbit(new Vector2(6f, 0f));
                        Check(Vector3.Distance(orbit, demo.follow.offset) > 0.1f, "Right-drag orbit");
                        float radius = demo.follow.offset.magnitude;
                        demo.follow.Zoom(2f);
                        Check(demo.follow.offset.magnitude < radius, "Wheel zoom");
                        hud.OpenMenu();
                        break;
                    case 5:
                        Check(hud.menu.activeSelf && day.toggleButton.gameObject.activeInHierarchy,
                            "Compact menu exposes day/night switch");
                        TextCheck();
                        Capture("02_Standalone_Menu");
                        demo.ui.journalButton.onClick.Invoke();
                        break;
                    case 6:
                        Check(demo.ui.journalPanel.activeSelf, "Journal opens");
                        TextCheck();
                        demo.ui.closeJournal.onClick.Invoke();
                        hud.CloseAll();
                        // Each Place targets one day postcard point, and the next step expects
                        // DayCount to have gone up by one.
                        Place(CityFlightJourney.DayPoints[0]);
                        break;
                    case 7:
                        Check(journey.DayCount == 1, "Day postcard one");
                        Place(CityFlightJourney.DayPoints[1]); break;
                    case 8:
                        Check(journey.DayCount == 2, "Day postcard two");
                        Place(CityFlightJourney.DayPoints[2]); break;
                    case 9:
                        Check(journey.DayCount == 3 && journey.Stage == 3, "Day postcards unlock night tutorial");
                        // Position saved before the day/night toggle so step 10 can confirm the
                        // avatar was not moved by the scene switch.
                        position = player.transform.position;
                        hud.OpenMenu();
                        day.toggleButton.onClick.Invoke();
                        break;
                    case 10:
                        // The switch has finished but the stage has not yet advanced from 3; step
                        // is decremented to repeat this case on the next tick.
                        if (journey.IsNight && journey.Stage == 3)
                        {
                            step--;
                            break;
                        }
                        Check(journey.IsNight && journey.Stage == 4, "UI button switches to night");
                        Check(journey.DayCount == 3 && player.Hovering &&
                            Vector3.Distance(position, player.transform.position) < 0.1f,
                            "Position, hover and progress survive switch");
                        Check(LightmapSettings.lightmaps.Length == 2, "Night baked lightmaps included");
                        hud.OpenMenu();
                        TextCheck(); Capture("03_Standalone_Night"); hud.CloseAll();
                        Place(CityFlightJourney.NightPoints[0]);
                        break;
                    case 11:
                        Check(journey.NightCount == 1, "Night postcard one");
                        Place(CityFlightJourney.NightPoints[1]); break;
                    case 12:
                        Check(journey.NightCount == 2, "Night postcard two");
                        Place(CityFlightJourney.NightPoints[2]); break;
                    case 13:
                        Check(journey.NightCount == 3 && journey.Stage == 5, "Six postcards unlock finale");
                        Place(CityFlightJourney.Finale);
                        // Nine seconds are allowed for the finale fireworks to run before step 14
                        // checks for completion and bursts.
                        next = Time.realtimeSinceStartup + 9f;
                        break;
                    case 14:
                        Check(journey.Stage == 6 && demo.progress.flightCompleted, "Fireworks finale completes");
                        Check(FindObjectOfType<CityCastleFireworks>().BurstCount > 0, "Fireworks simulate in standalone");
                        demo.Save();
                        // Progress is replaced with a fresh object before ContinueGame, so a
                        // passing reload must come from the saved file.
                        demo.progress = new CityStoryDemo.Progress();
                        Check(demo.ContinueGame(), "Saved progress reloads");
                        break;
                    case 15:
                        Check(journey.DayCount == 3 && journey.NightCount == 3 && journey.Stage == 6,
                            "Complete progress restored");
                        Check(FindObjectsOfType<CityDayNightSwitch>().Length == 1,
                            "One environment controller after scene switch");
                        Check(!hud.menu.activeSelf && !journey.captionCard.activeSelf && !journey.tutorialCard.activeSelf,
                            "Closed UI stays hidden");
                        // Toggles straight back to day; step 16 runs once the switch is no longer
                        // reported as in progress.
                        day.Toggle();
                        break;
                    case 16:
                        Check(!journey.IsNight && journey.Stage == 6, "Switch back to daylight keeps completed journey");
                        Check(errors.Count == 0, "No player runtime errors");
                        Finish(true);
                        break;
                }
            }
            catch (Exception e)
            {
                checks.Add("FAIL " + e);
                Finish(false);
            }
        }

        /// <summary>
        /// Writes result.json with success, platform, graphics device and all checks plus collected
        /// errors, then quits with exit code 0 on success or 1 on failure. The guard keeps a second
        /// call from writing or quitting again.
        /// </summary>
        private void Finish(bool success)
        {
            if (finished) return;
            finished = true;
            checks.AddRange(errors);
            File.WriteAllText(output + "/result.json", JsonUtility.ToJson(new Result
            {
                success = success,
                platform = Application.platform.ToString(),
                graphics = SystemInfo.graphicsDeviceType + " / " + SystemInfo.graphicsDeviceName,
                checks = checks
            }, true));
            Application.Quit(success ? 0 : 1);
        }

        private void OnDestroy() { Application.logMessageReceived -= Log; }

        /// <summary>
        /// Public fields and Serializable are what JsonUtility needs to write these values.
        /// </summary>
        [Serializable]
        private class Result { public bool success; public string platform; public string graphics; public List<string> checks; }
    }
}

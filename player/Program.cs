using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AnimationCity.Player
{
    /// <summary>
    /// The start: registers the two city scenes, opens the day scene and runs frames with the
    /// typed commands of standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Start(args.Contains("-city-story"));
            string line;
            while (EngineLoop.ExitCode == null && (line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") return 0;
                string output = Execute(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
            // The game's own check, when its Boot made one, runs on by itself until it quits.
            if (Object.FindObjectOfType<CityStandaloneSmokeCheck>())
                while (EngineLoop.ExitCode == null) EngineLoop.Frame();
            return EngineLoop.ExitCode ?? 0;
        }

        /// <summary>Registers both scenes (story-demo or flight-journey mode), opens the day scene and runs its first frame.</summary>
        public static void Start(bool storyMode)
        {
            EngineLoop.RegisterScene(CityDayNightSwitch.DayScene, () => CityScenes.Build(false, storyMode));
            EngineLoop.RegisterScene(CityDayNightSwitch.NightScene, () => CityScenes.Build(true, storyMode));
            EngineLoop.Boot(CityDayNightSwitch.DayScene, typeof(CityStoryDemo).Assembly);
            // The first frame runs before the first command, as the first picture would show.
            EngineLoop.Frame();
        }

        /// <summary>Runs one typed command and returns what it prints.</summary>
        public static string Execute(string line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            float[] numbers = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(n => float.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
            bool numeric(int count) => numbers.Length == count && numbers.All(n => !float.IsNaN(n));
            switch (parts[0])
            {
                case "wait" when numeric(1): EngineLoop.Run(numbers[0]); return "";
                case "key" when Enum.TryParse(rest, out KeyCode key): Input.Hold(key); EngineLoop.Frame(); Input.Release(key); return "";
                case "hold" when Enum.TryParse(rest, out KeyCode key): Input.Hold(key); return "";
                case "release" when Enum.TryParse(rest, out KeyCode key): Input.Release(key); return "";
                case "click" when numeric(2):
                    Input.PressMouse(0, new Vector2(numbers[0], numbers[1])); EngineLoop.Frame(); Input.ReleaseMouse(0); return "";
                case "drag" when numeric(2):
                    Input.PressMouse(1, Input.mousePosition); Input.MoveMouse(new Vector2(numbers[0], numbers[1])); EngineLoop.Frame(); Input.ReleaseMouse(1); return "";
                case "scroll" when numeric(1): Input.Scroll(numbers[0]); EngineLoop.Frame(); return "";
                case "press":
                    var button = VisibleButtons().FirstOrDefault(b => b.name == rest && b.interactable);
                    if (!button) return "no visible, interactable button named " + rest;
                    button.onClick.Invoke(); EngineLoop.Frame(); return "";
                case "look": return Look();
                case "where":
                    var found = Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == rest);
                    if (!found) return "no active object named " + rest;
                    var f = found.forward;
                    return FormattableString.Invariant($"{rest}: position ({found.position.x:F2}, {found.position.y:F2}, {found.position.z:F2}) facing ({f.x:F2}, {f.y:F2}, {f.z:F2})");
                default: return "unknown command: " + line.Trim() + " (wait S, key K, hold K, release K, click X Y, drag DX DY, scroll N, press NAME, look, where NAME, quit)";
            }
        }

        static bool Visible(Component c)
        {
            if (!c.gameObject.activeInHierarchy || c is Behaviour b && !b.enabled) return false;
            bool onCanvas = false;
            for (var t = c.transform; t; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group && group.alpha <= 0) return false;
                var canvas = t.GetComponent<Canvas>();
                if (canvas && !onCanvas) { if (!canvas.enabled) return false; onCanvas = true; }
            }
            return onCanvas;
        }

        static IEnumerable<Button> VisibleButtons() => Object.FindObjectsOfType<Button>().Where(Visible);

        /// <summary>The screen as text: the scene, then each visible button and text in hierarchy order.</summary>
        public static string Look()
        {
            var text = new StringBuilder("scene " + SceneManager.GetActiveScene().name);
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()
                         .Concat(EngineLoop.KeptRoots()))
                foreach (var part in root.GetComponentsInChildren<Component>())
                {
                    if (part is Button button && Visible(button))
                        text.Append("\n[" + button.name + "]" + (button.interactable ? "" : " disabled") + " " +
                            string.Join(" ", button.GetComponentsInChildren<TMP_Text>().Where(Visible).Select(t => OneLine(t.text))));
                    else if (part is TMP_Text label && Visible(label) && !label.GetComponentInParent<Button>() && !string.IsNullOrEmpty(label.text))
                        text.Append("\n" + label.name + ": " + OneLine(label.text));
                }
            return text.ToString();
        }

        static string OneLine(string s) => s.Replace("\n", " / ");
    }
}

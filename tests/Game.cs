using System;
using System.IO;
using System.Linq;
using AnimationCity.Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnimationCity.Tests
{
    /// <summary>A run of the start (Program) in this process, with HOME in a fresh folder.</summary>
    public sealed class Game : IDisposable
    {
        static readonly string realHome = Environment.GetEnvironmentVariable("HOME");
        public readonly string Home;

        public Game(bool storyMode = false, string home = null)
        {
            EngineLoop.Reset();
            Home = home ?? Directory.CreateTempSubdirectory("city-home").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            Program.Start(storyMode);
        }

        /// <summary>Where the game keeps its saves under a home folder.</summary>
        public static string SaveFolder(string home) => Path.Combine(home, ".config", "AnimationCity", "AnimationCityStory");

        /// <summary>A fresh home folder holding one save file with the given text.</summary>
        public static string HomeWithSave(string file, string json)
        {
            string home = Directory.CreateTempSubdirectory("city-home").FullName;
            Directory.CreateDirectory(SaveFolder(home));
            File.WriteAllText(Path.Combine(SaveFolder(home), file), json);
            return home;
        }

        /// <summary>Runs typed commands, one a line, and returns what they print.</summary>
        public string Do(string commands) =>
            string.Join("\n", commands.Split('\n').Select(Program.Execute).Where(o => o.Length > 0));

        public CityStoryDemo Story => CityStoryDemo.Instance;
        public CityPlayerController Player => Story.player;
        public CityFlightJourney Journey => Story.journey;
        public T Find<T>(string name) where T : Component => UnityEngine.Object.FindObjectsOfType<T>(true).First(c => c.name == name);
        public string SavePath => Story.SavePath;

        /// <summary>Clicks where a world point shows on screen, by the camera's own projection.</summary>
        public string ClickAt(Vector3 world)
        {
            var camera = Player.viewCamera;
            Vector3 v = Quaternion.Inverse(camera.transform.rotation) * (world - camera.transform.position);
            float tan = Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad);
            float x = (v.x / v.z / (tan * camera.aspect) + 1) * .5f * Screen.width, y = (v.y / v.z / tan + 1) * .5f * Screen.height;
            return Do(FormattableString.Invariant($"click {x} {y}"));
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            Environment.SetEnvironmentVariable("HOME", realHome);
        }
    }
}

/*
 * Tests the rules that a save must meet to load, the train's check of its route, and the follow
 * camera's zoom and pitch limits. Each test builds its own Game and disposes it with using. Load
 * writes the JSON to the game's own SavePath before calling Story.TryLoad, so the file on disk is
 * the only input. A refused save must leave Story.Stage at its starting value of 0.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace AnimationCity.Tests
{
    /// <summary>Rules that the jobs rest on: save validation, the train's route, the camera's bounds.</summary>
    public class BuildRulesTests
    {
        /// <summary>
        /// Creates the save folder first, because in a fresh home the folder may not exist yet. It
        /// returns TryLoad's verdict unchanged, so the caller can assert on it.
        /// </summary>
        static bool Load(Game game, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(game.SavePath));
            File.WriteAllText(game.SavePath, json);
            return game.Story.TryLoad();
        }

        [Fact]
        public void TryLoadAcceptsAGoodSaveAndClampsColoursAndStars()
        {
            using var game = new Game(storyMode: true);
            // The stage of 4 is kept as written, colors 15 is clamped down to 7 and stars 9 down
            // to 1, as the asserts below check.
            Assert.True(Load(game, "{\"version\":1,\"stage\":4,\"colors\":15,\"stars\":9}"));
            Assert.Equal(4, game.Story.Stage);
            Assert.Equal(7, game.Story.progress.colors);
            Assert.Equal(1, game.Story.progress.stars);
        }

        /// <summary>
        /// In story mode the first four rows are refused: a wrong version, a stage outside the
        /// allowed range (9 above it, -1 below it) and text that is not JSON. The last four rows
        /// are refused only with storyMode false, where the flight fields are checked.
        /// </summary>
        [Theory]
        [InlineData(true, "{\"version\":2,\"stage\":1}")]
        [InlineData(true, "{\"version\":1,\"stage\":9}")]
        [InlineData(true, "{\"version\":1,\"stage\":-1}")]
        [InlineData(true, "not json")]
        [InlineData(false, "{\"version\":1,\"stage\":1,\"flightStage\":7}")]
        [InlineData(false, "{\"version\":1,\"stage\":1,\"flightStage\":-1}")]
        [InlineData(false, "{\"version\":1,\"stage\":1,\"dayViews\":8}")]
        [InlineData(false, "{\"version\":1,\"stage\":1,\"nightViews\":12}")]
        public void TryLoadRefusesABadSave(bool storyMode, string json)
        {
            using var game = new Game(storyMode);
            Assert.False(Load(game, json));
            Assert.Equal(0, game.Story.Stage);
        }

        [Fact]
        public void FlightChecksApplyOnlyBesideAJourney()
        {
            using var game = new Game(storyMode: true);
            // The flightStage of 7 and the dayViews of 8 that the theory refuses without story
            // mode pass here, so those range checks run only when the game is not in story mode.
            Assert.True(Load(game, "{\"version\":1,\"stage\":1,\"flightStage\":7,\"dayViews\":8}"));
        }

        [Theory]
        [InlineData("short")]
        [InlineData("open")]
        [InlineData("empty")]
        public void TrainRefusesABadRoute(string kind)
        {
            using var game = new Game();
            var train = game.Find<CityLoopTrain>("Loop train");
            // The three routes are two points, three points whose ends differ, and three identical
            // points with no length. RebuildRoute must throw on each of them.
            train.route = kind == "short" ? new[] { Vector3.zero, Vector3.one }
                : kind == "open" ? new[] { Vector3.zero, Vector3.right, Vector3.forward }
                : new[] { Vector3.zero, Vector3.zero, Vector3.zero };
            Assert.Throws<InvalidOperationException>(train.RebuildRoute);
        }

        [Fact]
        public void CameraZoomAndOrbitKeepToTheirBounds()
        {
            using var game = new Game();
            var follow = game.Story.follow;
            // A positive Zoom moves the camera in and a negative one moves it out. Each call goes
            // far past the limit, so the length of the offset must stop exactly at minZoomDistance
            // and then at maxZoomDistance.
            follow.Zoom(100);
            Assert.Equal(follow.minZoomDistance, follow.offset.magnitude, 3);
            follow.Zoom(-100);
            Assert.Equal(follow.maxZoomDistance, follow.offset.magnitude, 3);
            // Pitch is read as asin(offset.y / |offset|) in degrees, to within one degree. A large
            // negative y drag tilts the camera up to maxPitch, and a large positive one tilts it
            // down to minPitch. The final assert shows that orbiting leaves the distance at its
            // maximum.
            follow.Orbit(new Vector2(0, -1000));
            Assert.Equal(follow.maxPitch, Mathf.Asin(follow.offset.y / follow.offset.magnitude) * Mathf.Rad2Deg, 1);
            follow.Orbit(new Vector2(0, 1000));
            Assert.Equal(follow.minPitch, Mathf.Asin(follow.offset.y / follow.offset.magnitude) * Mathf.Rad2Deg, 1);
            Assert.Equal(follow.maxZoomDistance, follow.offset.magnitude, 3);
        }
    }
}

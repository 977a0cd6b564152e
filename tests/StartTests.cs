/*
 * Checks the start flow by driving a Game through newline-separated command scripts passed to Do,
 * then asserting on the screen text that "look" returns, on story state and on the save file. Each
 * Game is disposed by its using, and tests that need an existing save first run a disposed Game
 * and hand its Home folder to a second one. The second run therefore only sees what the first one
 * wrote to disk.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace AnimationCity.Tests
{
    /// <summary>The start's jobs: title, new game, continue and the day/night switch.</summary>
    public class StartTests
    {
        [Fact]
        public void TitleScreenShowsTitleAndDisablesContinueWithoutASave()
        {
            // A fresh Game starts with no save, so the title must show Continue as disabled.
            using var game = new Game();
            string screen = game.Do("look");
            Assert.Contains("scene AnimationCity_Reference", screen);
            Assert.Contains("Title: Animation City", screen);
            Assert.Contains("[New game] Begin Again", screen);
            Assert.Contains("[Continue] disabled", screen);
        }

        [Fact]
        public void NewGameShowsTheHudAndTutorialAndWritesTheSave()
        {
            using var game = new Game();
            // The one-second wait comes before look reads the screen, so the HUD and tutorial are
            // checked after that time has passed.
            string screen = game.Do("press New game\nwait 1\nlook");
            Assert.Contains("Objective: The Child Who Dreamed of Flying", screen);
            Assert.Contains("Tutorial: Hold Space", screen);
            Assert.DoesNotContain("[New game]", screen);
            // flight_dream_v1.json under Game.SaveFolder(Home) is the same save name that the
            // Continue tests reuse and overwrite.
            Assert.True(File.Exists(Path.Combine(Game.SaveFolder(game.Home), "flight_dream_v1.json")));
        }

        [Fact]
        public void NewGameOverASaveAsksFirst()
        {
            string home;
            // The first run is disposed before the second starts, so only the save on disk carries
            // over through home.
            using (var first = new Game()) { first.Do("press New game"); home = first.Home; }
            using var game = new Game(home: home);
            // With a save present, the first press only turns the button into a replace prompt,
            // and the story stays unstarted until the button is pressed again.
            Assert.Contains("[New game] Restart? Replace Saved Progress", game.Do("press New game\nlook"));
            Assert.False(game.Story.HasStarted);
            game.Do("press New game");
            Assert.True(game.Story.IsExploring);
        }

        [Fact]
        public void ContinueResumesTheSave()
        {
            string home;
            using (var first = new Game())
            {
                // Holding Space for two seconds moves Journey.Stage to 1 before the save is read
                // back.
                first.Do("press New game\nhold Space\nwait 2\nrelease Space");
                Assert.Equal(1, first.Journey.Stage);
                home = first.Home;
            }
            using var game = new Game(home: home);
            game.Do("press Continue\nwait 1");
            Assert.True(game.Story.IsExploring);
            // Stage 1 surviving into the new run shows that Continue restored the journey, not
            // just the scene.
            Assert.Equal(1, game.Journey.Stage);
        }

        [Fact]
        public void ContinueWithAnUnreadableSaveToasts()
        {
            // HomeWithSave writes a save that holds only a version of 7, and the game is expected
            // to reject it.
            using var game = new Game(home: Game.HomeWithSave("flight_dream_v1.json", "{\"version\":7}"));
            string screen = game.Do("press Continue\nlook");
            Assert.Contains("Toast words: No saved story was found, or the save could not be read.", screen);
            // A failed load leaves the title up instead of starting an empty story.
            Assert.False(game.Story.HasStarted);
        }

        [Fact]
        public void DayNightSwitchKeepsProgressAndPlaceBothWays()
        {
            using var game = new Game();
            // The script starts a game and closes help, so the menu is free before place and stage
            // are recorded.
            game.Do("press New game\nhold Space\nwait 1\nkey F\nrelease Space\npress Close help");
            var place = game.Player.transform.position;
            int stage = game.Journey.Stage;
            // The two-second wait lets the scene change finish before the scene name and the
            // player are checked.
            game.Do("press Menu button\npress Switch day and night\nwait 2");
            Assert.Equal("AnimationCity_Night", SceneManager.GetActiveScene().name);
            Assert.Equal("Switch to Day", CityDayNightSwitch.Instance.label.text);
            Assert.Equal(stage, game.Journey.Stage);
            // A tolerance of half a unit allows small settling after the player is placed in the
            // other scene.
            Assert.True(Vector3.Distance(place, game.Player.transform.position) < .5f);
            // Exactly one switch must exist after each change, so loading the other scene must not
            // add a second switch.
            Assert.Single(Object.FindObjectsOfType<CityDayNightSwitch>());
            game.Do("press Menu button\npress Switch day and night\nwait 2");
            Assert.Equal("AnimationCity_Reference", SceneManager.GetActiveScene().name);
            Assert.Equal("Switch to Night", CityDayNightSwitch.Instance.label.text);
            Assert.True(game.Story.IsExploring);
            Assert.Single(Object.FindObjectsOfType<CityDayNightSwitch>());
        }

        [Fact]
        public void StoryDemoSwitchBeforeNewGameKeepsTheTitle()
        {
            // storyMode runs the story demo, and the switch is pressed while still on the title.
            using var game = new Game(storyMode: true);
            string screen = game.Do("press Switch day and night\nwait 2\nlook");
            Assert.Contains("scene AnimationCity_Night", screen);
            Assert.Contains("[New game]", screen);
            Assert.False(game.Story.HasStarted);
        }
    }
}

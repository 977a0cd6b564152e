/*
 * Drives the flight journey through Game.Do scripts of presses, held keys and waits, and reads
 * Journey.Stage as it climbs from take-off (1) through the day views, the switch to night, the
 * night views and the finale (6). Place skips the flying by putting the player, hovering, straight
 * onto a point. The other tests check the HUD cards, captions, journal, guide and clean view, and
 * a save resumed with Continue. The last two tests run the built player as a separate dotnet
 * process in its smoke-test mode and read the result.json it writes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace AnimationCity.Tests
{
    /// <summary>The flight journey from New game to the finale, its HUD, saves and the game's own check.</summary>
    public class FlightTests
    {
        /// <summary>
        /// Puts the player at the point with no rotation and turns hovering on, so the player stays
        /// there instead of falling. It then waits half a second so the journey's per-frame check
        /// sees the player at that point before the next step.
        /// </summary>
        static void Place(Game game, Vector3 point)
        {
            game.Player.RestoreEnvironmentPose(point, Quaternion.identity, true, true, false, 0);
            game.Player.SetHover(true);
            game.Do("wait .5");
        }

        /// <summary>
        /// Uses activeInHierarchy, so a card whose parent is inactive counts as hidden even when
        /// the card itself is active.
        /// </summary>
        static bool Active(Game game, string name) => game.Find<Transform>(name).gameObject.activeInHierarchy;

        [Fact]
        public void TheJourneyRunsFromTakeOffToTheFinale()
        {
            using var game = new Game();
            // Holding Space for 1.5 s lifts off, which moves the stage from 0 to 1. Flying forward
            // with W for 3 s then brings it to 2.
            game.Do("press New game\npress Close help\nhold Space\nwait 1.5");
            Assert.Equal(1, game.Journey.Stage);
            game.Do("release Space\nhold W\nwait 3\nrelease W");
            Assert.Equal(2, game.Journey.Stage);
            // The first day point still counts from 6 m away along z, so a view is reached within
            // at least that radius.
            Place(game, CityFlightJourney.DayPoints[0] + new Vector3(0, 0, 6));
            Assert.Contains("Postcard found: Paper Plane Promise.", game.Journey.captionText.text);
            Place(game, CityFlightJourney.DayPoints[1]);
            Place(game, CityFlightJourney.DayPoints[2]);
            Assert.Equal(3, game.Journey.Stage);
            // dayViews is a bit set: the three day points set bits 1, 2 and 4, which sum to 7. The
            // journal test below sets 2 and gets only the second view marked as visited.
            Assert.Equal(7, game.Story.progress.dayViews);
            // Switching scenes takes up to the 2 s waited here. The journey moves to stage 4, and
            // the player is still hovering in the night scene.
            game.Do("press Menu button\npress Switch day and night\nwait 2");
            Assert.Equal("AnimationCity_Night", SceneManager.GetActiveScene().name);
            Assert.Equal(4, game.Journey.Stage);
            Assert.True(game.Player.Hovering);
            foreach (var point in CityFlightJourney.NightPoints) Place(game, point);
            Assert.Equal(5, game.Journey.Stage);
            Place(game, CityFlightJourney.Finale);
            // Staying 8 s at the finale completes the journey, marks it completed in the progress,
            // and has set off at least one firework burst.
            game.Do("wait 8");
            Assert.Equal(6, game.Journey.Stage);
            Assert.True(game.Story.progress.flightCompleted);
            Assert.True(Object.FindObjectOfType<CityCastleFireworks>().BurstCount > 0);
        }

        [Fact]
        public void TakeOffCountsUnderCleanView()
        {
            using var game = new Game();
            // H turns on clean view and hides the HUD. Take-off must still count as stage 1 while
            // the HUD is hidden.
            game.Do("press New game\npress Close help\nkey H\nhold Space\nwait 1.5\nrelease Space");
            Assert.False(game.Story.ui.hud.activeSelf);
            Assert.Equal(1, game.Journey.Stage);
            game.Do("key H");
            // A second H brings the HUD back. Because the player is in the air, the interact
            // button now offers hovering.
            Assert.EndsWith("Hover  [F]", game.Story.ui.interactButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        }

        [Fact]
        public void TheFinaleNeedsEightSecondsInOneStay()
        {
            using var game = new Game();
            game.Do("press New game");
            // Setting the progress field directly skips the first five stages.
            game.Story.progress.flightStage = 5;
            game.Do("press Menu button\npress Switch day and night\nwait 2");
            Place(game, CityFlightJourney.Finale);
            // 5 s at the finale, then a move 12 m away, then 5 s more: the stage is still 5, so
            // leaving starts the count again. Only after 3 s more, which makes 8 s in one stay,
            // does it reach 6.
            game.Do("wait 5");
            Place(game, CityFlightJourney.Finale + new Vector3(0, 0, 12));
            Place(game, CityFlightJourney.Finale);
            game.Do("wait 5");
            Assert.Equal(5, game.Journey.Stage);
            game.Do("wait 3");
            Assert.Equal(6, game.Journey.Stage);
        }

        [Fact]
        public void TheHudOpensAndClosesItsCards()
        {
            using var game = new Game();
            game.Do("press New game\nwait .2");
            Assert.True(Active(game, "Tutorial card"));
            game.Do("press Close help");
            Assert.False(Active(game, "Tutorial card"));
            game.Do("hold Space\nwait 1.5\nrelease Space");
            Assert.False(Active(game, "Caption card"));
            game.Do("press Menu button");
            Assert.True(Active(game, "Menu"));
            Assert.True(Active(game, "Switch day and night"));
            game.Do("press Close menu");
            Assert.False(Active(game, "Menu"));
            Assert.True(Active(game, "Launcher"));
            // Escape closes both the help card and the menu under it with one key.
            game.Do("press Menu button\npress Help");
            Assert.True(Active(game, "Tutorial card"));
            game.Do("key Escape");
            Assert.False(Active(game, "Tutorial card"));
            Assert.False(Active(game, "Menu"));
        }

        [Fact]
        public void CaptionsFollowNarrationUntilTheMenuIsTouched()
        {
            using var game = new Game();
            // After 10 s with no press, the tutorial card has closed by itself.
            game.Do("press New game\nwait 10");
            Assert.False(Active(game, "Tutorial card"));
            game.Do("hold Space\nwait 1.5\nrelease Space");
            Assert.True(Active(game, "Caption card"));
            Assert.StartsWith("I'm really off the ground.", game.Journey.captionText.text);
            // After Close caption, reaching stage 2 does not open the caption card again.
            game.Do("press Close caption\nhold W\nwait 3\nrelease W");
            Assert.Equal(2, game.Journey.Stage);
            Assert.False(Active(game, "Caption card"));
        }

        [Fact]
        public void JournalGuideTalkHoverAndCleanView()
        {
            using var game = new Game();
            game.Do("press New game\npress Close help");
            // The value 2 sets only the second bit, so the second day view is listed as visited
            // and the first as still to discover.
            game.Story.progress.dayViews = 2;
            game.Do("press Journal");
            Assert.Contains("[Discover] Paper Plane Promise\n[Visited] Kites Above the Clouds", game.Story.ui.journalText.text);
            Assert.True(game.Story.ui.journalPanel.activeSelf);
            game.Do("key Tab");
            Assert.False(game.Story.ui.journalPanel.activeSelf);
            // At stage 2, Guide turns the camera so that it looks from behind the player toward
            // the first day point. Only the flat directions are compared, to within one degree.
            game.Story.progress.flightStage = 2;
            game.Do("press Guide\nwait .1");
            Vector3 toView = CityFlightJourney.DayPoints[0] - game.Player.transform.position, back = -game.Story.follow.offset;
            toView.y = back.y = 0;
            Assert.True(Vector3.Angle(toView, back) < 1);
            game.Story.progress.flightStage = 3;
            game.Do("wait .1\npress Guide");
            Assert.StartsWith("Open Menu at the top right", game.Journey.captionText.text);
            // This spot is next to a character whom Interact talks to, and the caption shows that
            // character's line.
            game.Story.Teleport(new Vector3(6, 0, -18));
            game.Do("press Interact");
            Assert.StartsWith("Hattie: ", game.Journey.captionText.text);
            // Pressing Interact while in the air switches hovering on.
            game.Do("hold Space\nwait 1\nrelease Space\npress Interact");
            Assert.True(game.Player.Hovering);
            // Clean view also disables the canvas of the day-night switch, and a second H enables
            // it again.
            game.Do("key H");
            Assert.False(game.Story.ui.hud.activeSelf);
            Assert.False(CityDayNightSwitch.Instance.canvas.enabled);
            game.Do("key H");
            Assert.True(game.Story.ui.hud.activeSelf);
            Assert.True(CityDayNightSwitch.Instance.canvas.enabled);
        }

        [Fact]
        public void ContinueResumesHoveringAtTheHalfsFirstViewInItsScene()
        {
            string home;
            // The first game is disposed before the second one starts, so the second game only has
            // the save file written into the shared home.
            using (var first = new Game())
            {
                first.Do("press New game");
                first.Story.progress.flightStage = 4;
                first.Story.progress.dayViews = 7;
                first.Story.Save();
                home = first.Home;
            }
            using var game = new Game(home: home);
            // Continue with stage 4 and all three day views loads the night scene and puts the
            // player, hovering, within half a metre of the first night point.
            game.Do("press Continue\nwait 2");
            Assert.Equal("AnimationCity_Night", SceneManager.GetActiveScene().name);
            Assert.Equal(4, game.Journey.Stage);
            Assert.True(Vector3.Distance(CityFlightJourney.NightPoints[0], game.Player.transform.position) < .5f);
            Assert.True(game.Player.Hovering);
        }

        /// <summary>
        /// Gives the child process its own temporary HOME, so its save never touches the user's
        /// own. It passes the switches and then the smoke-test flag with an output folder. Input is
        /// closed at once, error output is drained in the background and standard output is read to
        /// the end, so that a full pipe never stalls the child. Only then does it wait for the exit
        /// code and read result.json.
        /// </summary>
        static (int code, string result) SmokeCheck(params string[] switches)
        {
            string home = Directory.CreateTempSubdirectory("city-smoke").FullName, output = Path.Combine(home, "out");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Player.Program).Assembly.Location);
            foreach (var s in switches) start.ArgumentList.Add(s);
            start.ArgumentList.Add("-city-smoke-test");
            start.ArgumentList.Add(output);
            start.Environment["HOME"] = home;
            using var process = Process.Start(start);
            process.StandardInput.Close();
            process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, File.ReadAllText(Path.Combine(output, "result.json")));
        }

        [Fact]
        public void TheGamesOwnStandaloneCheckPasses()
        {
            var (code, result) = SmokeCheck();
            Assert.Equal(0, code);
            Assert.Contains("\"success\": true", result);
            Assert.Contains("PASS Switch back to daylight keeps completed journey", result);
            Assert.DoesNotContain("FAIL", result);
        }

        [Fact]
        public void AFailingStandaloneCheckEndsWithCodeOne()
        {
            // With the story-mode switch the built-in check must fail: the exit code is 1 and the
            // result holds at least one FAIL line.
            var (code, result) = SmokeCheck("-city-story");
            Assert.Equal(1, code);
            Assert.Contains("\"success\": false", result);
            Assert.Contains("FAIL ", result);
        }
    }
}

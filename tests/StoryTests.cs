/*
 * Walks the story demo from the title through every stage to both endings. AtStage writes
 * demo_save_v1.json and presses Continue, so most tests begin at a saved checkpoint. The helpers
 * read the dialogue and toast text, press E until a dialogue ends, and teleport the player in
 * front of a named object. Some tests set progress fields directly to skip steps that other tests
 * already cover, for example crayons, the bell song or stars.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AnimationCity.Tests
{
    /// <summary>The story demo (-city-story) from the title to either ending.</summary>
    public class StoryTests
    {
        /// <summary>A new run continuing a story demo save at the given stage.</summary>
        static Game AtStage(int stage, int colors = 0, int stars = 0)
        {
            // Doubled braces are literal braces in the interpolated string, so AtStage(3) writes
            // {"version":1,"stage":3,"colors":0,"stars":0}.
            var game = new Game(storyMode: true, home: Game.HomeWithSave("demo_save_v1.json", $"{{\"version\":1,\"stage\":{stage},\"colors\":{colors},\"stars\":{stars}}}"));
            game.Do("press Continue");
            return game;
        }

        static string Words(Game game) => game.Story.ui.dialogueText.text;
        /// <summary>
        /// Toast gives an empty string while the panel is hidden, so an equality check also proves
        /// that a toast is showing.
        /// </summary>
        static string Toast(Game game) => game.Story.ui.toastPanel.activeSelf ? game.Story.ui.toastText.text : "";
        /// <summary>
        /// Presses E until no dialogue is open, so any stage change made when a talk ends has
        /// already happened when this returns.
        /// </summary>
        static void Finish(Game game) { while (game.Story.DialogueOpen) game.Do("key E"); }
        /// <summary>
        /// Teleports the player 1.5 units toward negative z from the named object, close enough for
        /// E or Interact to reach it.
        /// </summary>
        static void Near(Game game, string name) => game.Story.Teleport(game.Find<Transform>(name).position + new Vector3(0, 0, -1.5f));

        [Fact]
        public void NewGameOpensWithTheLinesOfMe()
        {
            using var game = new Game(storyMode: true);
            game.Do("press New game");
            Assert.Equal("Me", game.Story.ui.speakerText.text);
            Assert.StartsWith("The clouds part", Words(game));
            game.Do("key E\npress Next");
            Assert.StartsWith("Say hello to Hattie", Words(game));
            string screen = game.Do("key E\nlook");
            Assert.Contains("Objective: Talk to Hattie by the station about your old ticket.", screen);
            Assert.True(game.Story.IsExploring);
        }

        [Fact]
        public void TalkingToEachFriendMovesTheStory()
        {
            using var game = AtStage(0);
            // E alone starts Hattie's talk from the stage 0 checkpoint, and the stage only moves
            // once that dialogue is finished.
            game.Do("key E");
            Assert.StartsWith("Hattie", game.Story.ui.speakerText.text);
            Assert.Equal(0, game.Story.Stage);
            Finish(game);
            Assert.Equal(1, game.Story.Stage);
            Near(game, "Summer"); game.Do("press Interact"); Finish(game);
            Assert.Equal(2, game.Story.Stage);
            // Setting colors directly skips crayon collection, so talking to Summer again moves
            // the story to stage 3.
            game.Story.progress.colors = 7;
            game.Do("press Interact"); Finish(game);
            Assert.Equal(3, game.Story.Stage);
            Near(game, "Hopper"); game.Do("key E"); Finish(game);
            Assert.Equal(4, game.Story.Stage);
            // Finishing Hopper's talk opens the bell puzzle; closing it and setting stage 5 skips
            // the song that TheBellPuzzlePlaysTheSong covers.
            Assert.True(game.Story.PuzzleOpen);
            game.Story.ClosePuzzle();
            game.Story.progress.stage = 5;
            Near(game, "Starwing"); game.Do("key E"); Finish(game);
            Assert.Equal(6, game.Story.Stage);
            // Setting stars skips the flight that SkyStarsAreCaughtByFlyingToThem covers, and one
            // more talk moves the story to stage 7.
            game.Story.progress.stars = 7;
            game.Do("key E"); Finish(game);
            Assert.Equal(7, game.Story.Stage);
        }

        [Fact]
        public void TalksThatCannotHappenToastOrGiveTheIdleLine()
        {
            using var game = AtStage(3);
            // When the player is too far away, Talk returns false and explains why in a toast
            // instead of opening a dialogue.
            Assert.False(game.Story.Talk("hat"));
            Assert.Equal("Move closer to Hattie to talk.", Toast(game));
            Near(game, "Hattie");
            game.Do("key E");
            // At stage 3 Hattie gives a line that does not move the story, as the unchanged stage
            // below confirms.
            Assert.Equal("This train has no timetable telling you to grow up. Take your time.", Words(game));
            Finish(game);
            Assert.Equal(3, game.Story.Stage);
            // After Space the player is off the ground, and a talk is refused with a different
            // toast.
            game.Do("key Space");
            Assert.False(game.Story.Talk("hat"));
            Assert.Equal("Land first, then take your time talking with a friend.", Toast(game));
        }

        [Fact]
        public void CrayonsArePickedUpNearTheStudio()
        {
            using var game = AtStage(2);
            // Each pickup raises the count in the toast to 1, then 2, then 3, and deactivates the
            // crayon object. The expected text uses a full-width exclamation mark.
            foreach (var (name, n) in new[] { ("Red crayon", 1), ("Yellow crayon", 2), ("Blue crayon", 3) })
            {
                Near(game, name);
                game.Do("key E");
                Assert.Equal($"Found {name.ToLowerInvariant()}！{n} / 3", Toast(game));
                Assert.False(game.Find<Transform>(name).gameObject.activeSelf);
            }
            Assert.Equal(3, game.Story.ColorCount);
            // After the third crayon the objective points back to Summer.
            Assert.Equal("Bring the three crayons back to Summer.", game.Story.ui.objective.text);
        }

        [Fact]
        public void TheBellPuzzlePlaysTheSong()
        {
            using var game = AtStage(4);
            game.Do("key E");
            Assert.True(game.Story.PuzzleOpen);
            // This sequence holds a wrong note, so BellIndex falls back to 0 and the puzzle text
            // reports it.
            game.Do("key Alpha1\nkey Alpha3\nkey Alpha3");
            Assert.Equal(0, game.Story.BellIndex);
            Assert.StartsWith("A wrong note?", game.Story.ui.puzzleText.text);
            // Replay and then Later close the puzzle, and after a short wait E opens it again.
            game.Do("press Replay\nwait 2\npress Later");
            Assert.False(game.Story.PuzzleOpen);
            game.Do("wait .2\nkey E");
            Assert.True(game.Story.PuzzleOpen);
            // Number keys and on-screen Bell buttons count alike: these three correct notes leave
            // BellIndex at 3, and Bell 0 then finishes the song.
            game.Do("key Alpha1\npress Bell 2\nkey Alpha2");
            Assert.Equal(3, game.Story.BellIndex);
            game.Do("press Bell 0");
            Assert.False(game.Story.PuzzleOpen);
            // Solving the puzzle closes it, but the stage stays at 4 until the dialogue that
            // follows is finished.
            Assert.Equal(4, game.Story.Stage);
            Finish(game);
            Assert.Equal(5, game.Story.Stage);
        }

        [Fact]
        public void SkyStarsAreCaughtByFlyingToThem()
        {
            using var game = AtStage(6);
            for (int i = 0; i < 3; i++)
            {
                var star = game.Find<Transform>("Wish star " + i);
                // The player hovers 0.8 below and 3 behind each star, then holds W for half a
                // second to fly into it.
                game.Player.RestoreEnvironmentPose(star.position + new Vector3(0, -.8f, -3), Quaternion.identity, true, true, false, 0);
                game.Player.SetHover(true);
                game.Do("hold W\nwait .5\nrelease W\nwait .2");
            }
            Assert.Equal(3, game.Story.StarCount);
            // Catching all three stars leaves the stage at 6; the stage only moves on through a
            // later talk.
            Assert.Equal(6, game.Story.Stage);
        }

        [Theory]
        [InlineData("Stay", "You tuck your return ticket")]
        [InlineData("Carry", "You tuck the three memories")]
        public void TheLetterOffersTwoEndings(string choice, string ending)
        {
            using var game = AtStage(7);
            // Teleports to the letter, which E then opens, with My Younger Self as the speaker.
            game.Story.Teleport(new Vector3(0, 0, 30));
            game.Do("key E");
            Assert.Equal("My Younger Self", game.Story.ui.speakerText.text);
            Finish(game);
            // The ending choices appear only after the letter dialogue is finished.
            Assert.Contains("[Carry]", game.Do("look"));
            game.Do("press " + choice);
            Assert.Equal(8, game.Story.Stage);
            Assert.StartsWith(ending, game.Story.ui.endingText.text);
            // Explore leaves the ending screen for free play and shows a closing toast.
            game.Do("press Explore");
            Assert.True(game.Story.IsExploring);
            Assert.StartsWith("This chapter is over for now.", Toast(game));
        }

        [Fact]
        public void JournalFollowPathAndTheHudFollowTheGoal()
        {
            using var game = AtStage(3);
            game.Do("key Tab");
            Assert.Contains("[Found] Color", game.Story.ui.journalText.text);
            Assert.Contains("[Missing] Sound", game.Story.ui.journalText.text);
            Assert.Contains("Tab: journal. Esc: close.", game.Story.ui.journalText.text);
            // Moves the player far from Hopper, so the guided walk has ground to cover.
            game.Story.Teleport(new Vector3(0, 0, -20));
            game.Do("key Escape\npress Guide");
            Assert.StartsWith("Following the road", Toast(game));
            float before = Vector3.Distance(game.Player.transform.position, game.Find<Transform>("Hopper").position);
            game.Do("wait 3");
            float after = Vector3.Distance(game.Player.transform.position, game.Find<Transform>("Hopper").position);
            // Three seconds of following must bring the player more than 3 units closer to Hopper.
            Assert.True(after < before - 3);
            // The HUD rounds the measured distance and puts two spaces after the word, so 12.4
            // shows as "Distance  12 m".
            Assert.Equal("Distance  " + Mathf.RoundToInt(after) + " m", game.Story.ui.distanceText.text);
            Assert.Equal("Visit Hopper beside the central fountain.", game.Story.ui.objective.text);
            // Follow Path is refused in the air, and at stage 6 it points upward instead of
            // walking.
            game.Do("key Space\npress Guide");
            Assert.Equal("Land on a road before using Follow Path.", Toast(game));
            game.Story.progress.stage = 6;
            game.Do("press Guide");
            Assert.StartsWith("The wish stars are above you.", Toast(game));
        }

        [Fact]
        public void EachStepSavesAndContinueReturnsToTheCheckpoint()
        {
            string home;
            using (var first = AtStage(0))
            {
                first.Do("key E"); Finish(first);
                // Finishing Hattie's talk writes stage 1 to the save at once; the file is indented
                // JSON with a space after each colon.
                Assert.Contains("\"stage\": 1", File.ReadAllText(first.SavePath));
                home = first.Home;
            }
            using var game = new Game(storyMode: true, home: home);
            game.Do("press Continue");
            Assert.Equal(1, game.Story.Stage);
            // Continue places the player at the stage 1 checkpoint, 1.8 units toward negative z
            // from Summer, within 0.01.
            Assert.Equal("Back at a safe landing spot. Your story continues.", Toast(game));
            Vector3 checkpoint = game.Find<Transform>("Summer").position + Vector3.back * 1.8f;
            Assert.True(Vector3.Distance(checkpoint, game.Player.transform.position) < .01f);
        }

        [Fact]
        public void FriendsAlternateTurnToThePlayerAndPatrol()
        {
            using var game = AtStage(0);
            var summer = game.Find<CityStoryNPC>("Summer");
            // Summer's animator states are sampled every half second for 20 seconds, and the set
            // must hold exactly Action and Idle.
            var states = new System.Collections.Generic.HashSet<string>();
            var hopper = game.Find<Transform>("Hopper");
            float farthest = 0;
            for (int i = 0; i < 40; i++)
            {
                game.Do("wait .5");
                states.Add(summer.animator.CurrentState);
                // Hopper's largest distance from (-3, 0, 2) must pass 5.5, which shows that he
                // patrols away from that point.
                farthest = Mathf.Max(farthest, Vector3.Distance(hopper.position, new Vector3(-3, 0, 2)));
            }
            Assert.Equal(new[] { "Action", "Idle" }, states.OrderBy(s => s));
            Assert.True(farthest > 5.5f);
            var hattie = game.Find<Transform>("Hattie");
            game.Do("wait 3");
            Vector3 toPlayer = game.Player.transform.position - hattie.position;
            // Height is zeroed, so only the flat direction counts when Hattie must face the player
            // within 10 degrees.
            toPlayer.y = 0;
            Assert.True(Vector3.Angle(hattie.forward, toPlayer) < 10);
        }
    }
}

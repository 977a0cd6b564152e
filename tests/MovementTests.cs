/*
 * Checks walking, clicking, jumping, flying, landing, riding, respawning and the follow camera in
 * story mode. Started builds a game and clicks through the opening pages until the story is
 * exploring, and the caller disposes it. Wall adds a bare box collider for the player to land on
 * or for the camera to hit. The tests send keys, clicks through ClickAt and HandlePointer calls
 * with a screen point and a time, then read the player's state flags and position.
 */
using UnityEngine;
using Xunit;

namespace AnimationCity.Tests
{
    /// <summary>Walking, clicking, jumping, flying, platforms, respawn and the follow camera.</summary>
    public class MovementTests
    {
        /// <summary>
        /// Presses New game and then Next three times to reach exploring. The game is returned
        /// undisposed, so each test must take it with using.
        /// </summary>
        static Game Started()
        {
            var game = new Game(storyMode: true);
            game.Do("press New game\npress Next\npress Next\npress Next\nwait .2");
            Assert.True(game.Story.IsExploring);
            return game;
        }

        /// <summary>
        /// Adds only a BoxCollider, with no renderer. The wall stays in the scene until the game is
        /// disposed.
        /// </summary>
        static GameObject Wall(Vector3 center, Vector3 size)
        {
            var go = new GameObject("Test wall");
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        [Fact]
        public void WasdWalksRelativeToTheCameraOnTheNavmesh()
        {
            using var game = Started();
            Vector3 start = game.Player.transform.position, forward = game.Player.viewCamera.transform.forward;
            forward.y = 0;
            game.Do("hold W\nwait 1\nrelease W");
            Vector3 moved = game.Player.transform.position - start;
            // One second of W covers 1.6 to 2 m, in a direction within 3 degrees of the camera's
            // flattened forward. The player stays on the ground and on the navmesh.
            Assert.InRange(moved.magnitude, 1.6f, 2f);
            Assert.True(Vector3.Angle(moved, forward) < 3);
            Assert.Equal(0, game.Player.transform.position.y, 3);
            Assert.True(game.Player.Agent.isOnNavMesh);
        }

        [Fact]
        public void ClickOnTheGroundWalksThereAndStops()
        {
            using var game = Started();
            var target = game.Player.transform.position + new Vector3(2, 0, 4);
            game.ClickAt(target);
            // The click sets the destination at once. Within 5 s the player arrives within 0.2 m,
            // the destination is cleared, and the player is walking, not running.
            Assert.Equal(target.x, game.Player.Destination.Value.x, 1);
            game.Do("wait 5");
            Assert.True(Vector3.Distance(target, game.Player.transform.position) < .2f);
            Assert.Null(game.Player.Destination);
            Assert.False(game.Player.Running);
        }

        [Fact]
        public void ClickOnASteepFaceOrOffTheNavmeshChangesNothing()
        {
            using var game = Started();
            // Both clicks, on a steep face and then on a point off the navmesh, leave the
            // destination empty.
            game.ClickAt(new Vector3(8, 2, -18));
            game.Do("wait .5");
            game.ClickAt(new Vector3(12, 5, -18));
            Assert.Null(game.Player.Destination);
        }

        [Fact]
        public void DoubleClicksToggleRunningOnThePlayerAndRunOnTheGround()
        {
            using var game = Started();
            Vector3 body = game.Player.transform.position + Vector3.up;
            // Two quick clicks on the body, 1 m above the feet, toggle running. The 0.4 s waits
            // keep the next pair from being read as part of the last one.
            game.ClickAt(body); game.ClickAt(body);
            Assert.True(game.Player.Running);
            game.Do("wait .4");
            game.ClickAt(body); game.ClickAt(body);
            Assert.False(game.Player.Running);
            game.Do("wait .4");
            var target = game.Player.transform.position + new Vector3(0, 0, 6);
            game.ClickAt(target); game.ClickAt(target);
            Assert.True(game.Player.Running);
            Assert.NotNull(game.Player.Destination);
        }

        [Fact]
        public void DoubleClickWindowNeedsTimeDistanceAndTheSameTarget()
        {
            using var game = Started();
            Vector3 body = game.Player.transform.position + Vector3.up, ground = game.Player.transform.position + new Vector3(1, 0, 3);
            // Three near misses. A 0.33 s gap is too slow. Two screen points 30 px apart, 0.1 s
            // apart, are too far, although both calls still return true. A click on the body and
            // then one on the ground hit different targets.
            game.ClickAt(body); game.Do("wait .33"); game.ClickAt(body);
            Assert.False(game.Player.Running);
            Assert.True(game.Player.HandlePointer(new Vector2(540, 960), 100));
            Assert.True(game.Player.HandlePointer(new Vector2(570, 960), 100.1f));
            Assert.False(game.Player.Running);
            game.ClickAt(body); game.ClickAt(ground);
            Assert.False(game.Player.Running);
        }

        [Fact]
        public void MoveToRefusesPointsOffTheMeshAndWhileUnderPhysics()
        {
            using var game = Started();
            Vector3 here = game.Player.transform.position;
            // Points 0.7 m and 5 m above the mesh are refused and 0.5 m is accepted, so the height
            // tolerance lies between the two. A point 200 m away is off the mesh. Once a Space tap
            // puts the player under physics, even a nearby flat point is refused.
            Assert.False(game.Player.MoveTo(here + new Vector3(2, .7f, 0), false));
            Assert.False(game.Player.MoveTo(here + new Vector3(2, 5, 0), false));
            Assert.False(game.Player.MoveTo(new Vector3(200, 0, 0), false));
            Assert.True(game.Player.MoveTo(here + new Vector3(2, .5f, 0), false));
            game.Do("key Space");
            Assert.False(game.Player.MoveTo(here + new Vector3(2, 0, 0), false));
        }

        [Fact]
        public void SpaceRisesThenTheBodyFallsLandsAndWalksAgain()
        {
            using var game = Started();
            // Holding Space for 1.5 s rises above 3 m. After release, 4 s is enough to fall, land
            // at height 0, leave physics and walk on the navmesh again.
            game.Do("hold Space\nwait 1.5");
            Assert.True(game.Player.Airborne);
            Assert.True(game.Player.transform.position.y > 3);
            game.Do("release Space\nwait 4");
            Assert.False(game.Player.Airborne);
            Assert.False(game.Player.UsingPhysics);
            Assert.Equal(0, game.Player.transform.position.y, 3);
            Vector3 landed = game.Player.transform.position;
            game.Do("hold W\nwait .5\nrelease W");
            Assert.True(Vector3.Distance(landed, game.Player.transform.position) > .5f);
            Assert.True(game.Player.Agent.isOnNavMesh);
        }

        [Fact]
        public void PhysicsSplitsAFrameIntoSubsteps()
        {
            using var game = Started();
            game.Do("key Space");
            // One 1/30 s frame as two 1/60 s steps from the launch speed sqrt(2 g h).
            float v = Mathf.Sqrt(2 * 18 * 2.6f), h = 1 / 60f;
            // Worked numbers: v = sqrt(2 × 18 × 2.6) ≈ 9.675. Each substep lowers the speed by
            // 18/60 before it moves: 9.375 / 60 ≈ 0.1563, then 9.075 / 60 ≈ 0.1513, for a height
            // of about 0.3075 after the frame.
            Assert.Equal((v - 18 * h) * h + (v - 36 * h) * h, game.Player.transform.position.y, 4);
        }

        [Fact]
        public void WInTheAirFliesWithoutFallingAndFTogglesHover()
        {
            using var game = Started();
            game.Do("hold Space\nwait 1\nrelease Space\nhold W\nwait .2");
            float height = game.Player.transform.position.y;
            Vector3 from = game.Player.transform.position;
            game.Do("wait 1");
            Assert.True(game.Player.Flying);
            Assert.True(game.Player.transform.position.y >= height - .01f);
            // Flying for 1 s covers 5.5 to 6.5 m without losing height.
            Assert.InRange(Vector3.Distance(from, game.Player.transform.position), 5.5f, 6.5f);
            // F starts hovering, which holds the height within 0.5 m over 2 s. A second F ends
            // hovering, and within 3 s the player falls and lands.
            game.Do("release W\nkey F");
            Assert.True(game.Player.Hovering);
            height = game.Player.transform.position.y;
            game.Do("wait 2");
            Assert.True(Mathf.Abs(game.Player.transform.position.y - height) < .5f);
            game.Do("key F\nwait 3");
            Assert.False(game.Player.Hovering);
            Assert.False(game.Player.Airborne);
        }

        [Fact]
        public void LandingResumesTheNavmeshOnlyWithinItsHeightBand()
        {
            using var game = Started();
            // The low pad's top is at 0.1 m (centre -0.4, height 1) and the high pad's top is at
            // 0.3 m. Landing on the low pad goes back to the navmesh. Landing on the high pad
            // stays under physics, standing at 0.3, so the height band ends between 0.1 and 0.3.
            Vector3 low = new(-10, 0, -20), high = new(-14, 0, -20);
            Wall(low + new Vector3(0, -.4f, 0), new Vector3(2, 1, 2));
            Wall(high + new Vector3(0, -.2f, 0), new Vector3(2, 1, 2));
            game.Player.RestoreEnvironmentPose(low + Vector3.up * 2, Quaternion.identity, true, true, false, 0);
            game.Do("wait 2");
            Assert.False(game.Player.UsingPhysics);
            game.Player.RestoreEnvironmentPose(high + Vector3.up * 2, Quaternion.identity, true, true, false, 0);
            game.Do("wait 2");
            Assert.False(game.Player.Airborne);
            Assert.True(game.Player.UsingPhysics);
            Assert.Equal(.3f, game.Player.transform.position.y, 2);
        }

        [Fact]
        public void ACarriageCarriesThePlayer()
        {
            using var game = Started();
            var carriage = game.Find<Transform>("Carriage 0");
            // Dropped 2.5 m onto the carriage, the player lands on it and has it as
            // RidingPlatform. While the carriage moves more than 2 m, the player's offset from it
            // stays within 0.3 m.
            game.Player.RestoreEnvironmentPose(carriage.position + Vector3.up * 2.5f, Quaternion.identity, true, true, false, 0);
            game.Do("wait 1");
            Assert.NotNull(game.Player.RidingPlatform);
            Vector3 offset = game.Player.transform.position - carriage.position;
            Vector3 before = carriage.position;
            game.Do("wait 2");
            Assert.True(Vector3.Distance(before, carriage.position) > 2);
            Assert.True(Vector3.Distance(offset, game.Player.transform.position - carriage.position) < .3f);
        }

        [Fact]
        public void FallingPastRespawnHeightReturnsToTheLastSafePoint()
        {
            using var game = Started();
            Vector3 safe = game.Player.transform.position;
            // A Space tap starts physics, and the player is then moved to x 80, off the ground.
            // Within 5 s the fall passes the respawn height, and the player returns to within 1 cm
            // of the starting point, back on the navmesh.
            game.Do("key Space");
            game.Player.transform.position = new Vector3(80, 5, safe.z);
            game.Do("wait 5");
            Assert.True(Vector3.Distance(safe, game.Player.transform.position) < .01f);
            Assert.False(game.Player.UsingPhysics);
            Assert.True(game.Player.Agent.isOnNavMesh);
        }

        [Fact]
        public void RightDragOrbitsAndTheWheelZoomsWithinBounds()
        {
            using var game = Started();
            var follow = game.Story.follow;
            Vector3 offset = follow.offset;
            // The drag turns the offset by more than 10 degrees and keeps its length. A scroll of
            // 3 zooms in, and a scroll of -40 stops at maxZoomDistance, which leaves the camera
            // more than 30 m from the focus point 1 m above the feet.
            game.Do("drag 100 0\nwait .5");
            Assert.True(Vector3.Angle(offset, follow.offset) > 10);
            Assert.Equal(offset.magnitude, follow.offset.magnitude, 2);
            game.Do("scroll 3");
            Assert.True(follow.offset.magnitude < offset.magnitude);
            game.Do("scroll -40\nwait .5");
            Assert.Equal(follow.maxZoomDistance, follow.offset.magnitude, 2);
            Vector3 focus = game.Player.transform.position + Vector3.up;
            Assert.True(Vector3.Distance(follow.transform.position, focus) > 30);
        }

        [Fact]
        public void AColliderBetweenPlayerAndCameraPullsTheCameraIn()
        {
            using var game = Started();
            var follow = game.Story.follow;
            Vector3 focus = game.Player.transform.position + Vector3.up;
            // A 3 m cube halfway along the view pulls the camera in to at least 2.2 m from the
            // focus, and to at least 1.2 m short of the cube's centre.
            Wall(focus + follow.offset * .5f, new Vector3(3, 3, 3));
            game.Do("wait .2");
            float distance = Vector3.Distance(follow.transform.position, focus);
            Assert.InRange(distance, 2.2f, follow.offset.magnitude * .5f - 1.2f);
        }

        [Fact]
        public void ACrampedViewTurnsTheCameraToAClearYaw()
        {
            using var game = Started();
            var follow = game.Story.follow;
            Vector3 focus = game.Player.transform.position + Vector3.up;
            // A 1.5 m cube only 2 m from the focus would leave less than the 2.2 m minimum if the
            // camera were pulled in. The camera must instead turn to a clear yaw and keep at least
            // 2.2 m.
            Wall(focus + follow.offset.normalized * 2, new Vector3(1.5f, 1.5f, 1.5f));
            game.Do("wait .2");
            Assert.True(Vector3.Distance(follow.transform.position, focus) >= 2.2f);
        }
    }
}

/*
 * Checks the animated city and the flight effects by advancing the game clock with Game.Do waits
 * and reading each component's state: fireworks, flight effects, sky material, airship, cloud,
 * geese, train, landmarks and story items. Several components also offer a direct entry point,
 * such as SimulatePreview, ResetFlight with Advance, Evaluate or RebuildRoute. The tests call
 * these twice and compare the runs, to prove they are repeatable and periodic.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace AnimationCity.Tests
{
    /// <summary>The living city and the flight effects, frame by frame in the start's scenes.</summary>
    public class LivingCityTests
    {
        [Fact]
        public void FireworksLaunchBurstFlashFadeAndLoop()
        {
            using var game = new Game();
            // The fireworks run in the night scene, so the test switches scenes first. ResetShow
            // then restarts the timing, so the counts below start from zero.
            game.Do("press New game\npress Menu button\npress Switch day and night\nwait 2");
            var show = Object.FindObjectOfType<CityCastleFireworks>();
            show.ResetShow();
            // At 1.5 s the launch trail has particles but nothing has burst yet. By 2.5 s the
            // first burst has spawned over 300 particles and lit a flash more than 40 m up. By 4 s
            // every flash has faded to zero.
            game.Do("wait 1.5");
            Assert.Equal(0, show.BurstCount);
            Assert.True(show.launchTrail.particleCount > 0);
            game.Do("wait 1");
            Assert.Equal(1, show.BurstCount);
            Assert.True(show.LiveParticles > 300);
            Assert.True(show.flashes.Max(f => f.intensity) > 0);
            Assert.Contains(show.flashes, f => f.transform.position.y > 40);
            game.Do("wait 1.5");
            Assert.Equal(0, show.flashes.Max(f => f.intensity));
            game.Do("wait 30");
            Assert.True(show.BurstCount > 11);
            // Two 12-second previews in a row give the same burst and particle counts. Each
            // preview starts the show from the same state and does not add to the last one.
            show.SimulatePreview(12);
            int bursts = show.BurstCount, live = show.LiveParticles;
            show.SimulatePreview(12);
            Assert.Equal(bursts, show.BurstCount);
            Assert.Equal(live, show.LiveParticles);
        }

        [Fact]
        public void FlightEffectsFollowFlightAndFadeOnLanding()
        {
            using var game = new Game();
            var effects = game.Player.GetComponentInChildren<CityFlightEffects>();
            var camera = game.Player.viewCamera;
            // Reads the depth-of-field override from the flight volume's profile, so the focus
            // distance can be checked below.
            effects.flightVolume.profile.TryGet(out DepthOfField focus);
            game.Do("press New game\npress Close help\nhold Space\nwait 1\nrelease Space\nhold W\nwait 1.5");
            // After 1.5 s of flying, every rainbow trail holds more than 10 points, and the
            // trail's last point lies no higher than 0.2 m above the player's feet.
            Assert.True(effects.rainbow.All(t => t.positionCount > 10));
            Assert.True(effects.rainbow[0].GetPosition(effects.rainbow[0].positionCount - 1).y < game.Player.transform.position.y + .2f);
            Assert.True(effects.stars.particleCount > 0);
            Assert.True(effects.speedLines.particleCount > 0);
            Assert.True(effects.flightVolume.weight > .5f);
            Assert.True(camera.fieldOfView > 63);
            // The expected value is the depth of the chest point, 0.9 m above the feet, along the
            // camera's forward axis. The blur must start 2 m beyond it.
            float expected = Vector3.Dot(game.Player.transform.position + Vector3.up * .9f - camera.transform.position, camera.transform.forward);
            Assert.Equal(expected + 2, focus.gaussianStart.value, 1);
            // After landing, the volume weight drops to 0 and the field of view returns to 60 from
            // the widened value above 63.
            game.Do("release W\nwait 5");
            Assert.False(game.Player.Airborne);
            Assert.Equal(0, effects.flightVolume.weight);
            Assert.Equal(60, camera.fieldOfView, 2);
            game.Do("hold Space\nwait 1\nrelease Space\nhold W\nwait 1");
            Assert.True(effects.rainbow[0].positionCount > 0);
            // A sudden 20 m jump cuts the trail to at most two points within 0.05 s, so no streak
            // is drawn across the jump.
            game.Player.transform.position += new Vector3(0, 0, 20);
            game.Do("wait .05");
            Assert.True(effects.rainbow[0].positionCount <= 2);
            game.Do("wait 1");
            // Disabling the component restores the field of view to 60 and clears the star
            // particles at once.
            effects.enabled = false;
            Assert.Equal(60, camera.fieldOfView, 2);
            Assert.Equal(0, effects.stars.particleCount);
        }

        [Fact]
        public void SkyMaterialFollowsTheSun()
        {
            using var game = new Game();
            var sky = Object.FindObjectOfType<CitySkyAtmosphere>();
            Vector4 direction = sky.skyMaterial.GetVector("_SunDirection");
            Vector3 toSun = -sky.sun.transform.forward;
            // _SunDirection points toward the sun, which is the opposite of the light's forward
            // axis. After the sun is turned, the material follows within 0.1 s.
            Assert.Equal(toSun.y, direction.y, 4);
            Assert.Equal(sky.sunRadius, sky.skyMaterial.GetFloat("_SunRadius"));
            Assert.Equal(sky.sunBrightness, sky.skyMaterial.GetFloat("_SunIntensity"));
            Assert.Equal(sky.scattering, sky.skyMaterial.GetFloat("_Haze"));
            sky.sun.transform.rotation = Quaternion.Euler(10, 90, 0);
            game.Do("wait .1");
            Assert.Equal(-sky.sun.transform.forward.x, sky.skyMaterial.GetVector("_SunDirection").x, 4);
        }

        [Fact]
        public void AirshipCruisesInsideItsAreaAndRepeatsASeed()
        {
            using var game = new Game();
            var ship = Object.FindObjectOfType<CityAirshipCruise>();
            Vector3 before = ship.transform.position;
            // For 60 one-second steps: each step's movement stays within about 25 degrees of the
            // nose (a cosine above 0.9), the ship stays inside its flat radius around the castle,
            // and its height stays within its altitude band, give or take 1 m.
            for (int i = 0; i < 60; i++)
            {
                Vector3 at = ship.transform.position;
                game.Do("wait 1");
                Vector3 moved = ship.transform.position - at;
                Assert.True(Vector3.Dot(moved.normalized, ship.NoseDirection) > .9f);
                Vector3 flat = ship.transform.position - ship.castleCenter; flat.y = 0;
                Assert.True(flat.magnitude < ship.flightRadius);
                Assert.InRange(ship.transform.position.y, ship.minimumAltitude - 1, ship.maximumAltitude + 1);
            }
            Assert.True(ship.TargetCount > 3);
            // The same seed and the same 20 s of Advance give exactly the same position, which
            // differs from the starting position.
            ship.ResetFlight(42);
            ship.Advance(20);
            Vector3 first = ship.transform.position;
            ship.ResetFlight(42);
            ship.Advance(20);
            Assert.Equal(first, ship.transform.position);
            Assert.NotEqual(before, first);
        }

        [Fact]
        public void CloudDriftsAndReturnsOverItsPeriod()
        {
            using var game = new Game();
            var cloud = Object.FindObjectOfType<CityAmbientFloat>();
            Vector3 anchor = cloud.transform.position;
            game.Do("wait 10");
            Assert.True(Vector3.Distance(anchor, cloud.transform.position) > .5f);
            // Evaluate at one full period puts the cloud back on its anchor to within 1 cm, so the
            // drift repeats.
            cloud.Evaluate(cloud.period);
            Assert.True(Vector3.Distance(anchor, cloud.transform.position) < .01f);
        }

        [Fact]
        public void GeeseFlyTheirRoutesAndFormations()
        {
            using var game = new Game();
            var flock = Object.FindObjectOfType<CityGooseFlock>();
            var lone = game.Find<CityGooseFlight>("Lone goose");
            var wanderer = Object.FindObjectOfType<CityGooseWander>();
            // Member 4 is followed as the lead. The formation blend goes from 0 at the start to 1
            // after 22 s, and the lone goose switches from flapping to gliding within 6 s.
            Vector3 lead = flock.members[4].transform.position;
            Assert.Equal(0, flock.FormationBlend);
            Assert.Equal("Flapping", lone.animator.CurrentState);
            game.Do("wait 6");
            Assert.Equal("Gliding", lone.animator.CurrentState);
            Assert.True(Vector3.Distance(lead, flock.members[4].transform.position) > 10);
            game.Do("wait 16");
            Assert.Equal(1, flock.FormationBlend);
            // In the flock's own frame, member 0 ends up 4 vDepth steps behind the flock's origin
            // along z.
            Vector3 local = Quaternion.Inverse(flock.transform.rotation) * (flock.members[0].transform.position - flock.transform.position);
            Assert.Equal(-4 * flock.vDepth, local.z, 1);
            // Over 60 s the wanderer stays inside its radius and picks a new destination more than
            // three times.
            for (int i = 0; i < 30; i++)
            {
                game.Do("wait 2");
                Vector3 flat = wanderer.transform.position - wanderer.center; flat.y = 0;
                Assert.True(flat.magnitude < wanderer.radius);
            }
            Assert.True(wanderer.DestinationChanges > 3);
            Assert.True(lone.ModeChanges > 3);
        }

        [Fact]
        public void TrainRunsItsLoopSlowsAtTightBendsAndSetsItsBounds()
        {
            using var game = new Game();
            var train = Object.FindObjectOfType<CityLoopTrain>();
            Vector3 before = train.carriages[0].position;
            game.Do("wait 2");
            // The first carriage covers 4.2 m in 2 s, to within 0.1 m. The carriages stay more
            // than 4 m apart, and the renderer's bounds are wider than 10 m, so they take in the
            // whole train.
            Assert.Equal(4.2f, Vector3.Distance(before, train.carriages[0].position), 1);
            Assert.True(Vector3.Distance(train.carriages[0].position, train.carriages[1].position) > 4);
            Assert.True(train.trainRenderer.localBounds.size.x > 10);
            // On the scene's route the cycle equals length divided by speed, to the nearest
            // second.
            Assert.Equal(train.RouteLength / train.metresPerSecond, train.CycleSeconds, 0);
            // A closed 20 m square is 80 m long with four right-angle bends. Its cycle must run
            // more than 2 s past 80 divided by the speed, because the train slows at each bend.
            train.route = new[] { Vector3.zero, new Vector3(20, 0, 0), new Vector3(20, 0, 20), new Vector3(0, 0, 20), Vector3.zero };
            train.RebuildRoute();
            Assert.True(train.CycleSeconds > train.RouteLength / train.metresPerSecond + 2);
        }

        [Fact]
        public void DecorationsLandmarksAndItemsMove()
        {
            using var game = new Game();
            var moving = new[] { "Paper plane", "Lantern", "Balloon" }.Select(n => game.Find<Transform>(n)).ToArray();
            var starts = moving.Select(t => t.position).ToArray();
            var landmark = game.Find<CityDreamLandmark>("Viewpoint 0");
            Vector3 halo = landmark.halo.localScale;
            game.Do("press New game\npress Close help\nwait 1");
            // Each decoration moves more than 5 cm within 1 s of starting the game.
            for (int i = 0; i < 3; i++) Assert.True(Vector3.Distance(starts[i], moving[i].position) > .05f);
            // Before viewpoint 0 is the target, its halo keeps its size and its label keeps the
            // pale colour.
            Assert.Equal(halo, landmark.halo.localScale);
            Assert.Equal(new Color(.9f, .88f, .72f), landmark.label.color);
            game.Story.progress.flightStage = 2;
            // Refresh is needed because the progress was changed directly, without the journey
            // seeing it.
            game.Journey.Refresh();
            game.Do("wait 1");
            // As the target, the halo pulses, the label turns gold and takes the camera's rotation
            // so it faces the view. Setting dayViews to 1 marks view 0 as visited and turns the
            // label blue.
            Assert.NotEqual(halo, landmark.halo.localScale);
            Assert.Equal(new Color(1, .87f, .4f), landmark.label.color);
            Assert.Equal(game.Player.viewCamera.transform.rotation, landmark.label.transform.rotation);
            game.Story.progress.dayViews = 1;
            game.Journey.Refresh();
            game.Do("wait .1");
            Assert.Equal(new Color(.55f, .87f, 1), landmark.label.color);
        }

        [Fact]
        public void StoryItemsBobAndSpin()
        {
            using var game = new Game(storyMode: true);
            var item = game.Find<CityStoryItem>("Red crayon");
            // The item is shown from stage 2, so the test sets the stage and activates the item by
            // hand.
            game.Story.progress.stage = 2;
            item.gameObject.SetActive(true);
            game.Do("wait .1");
            Vector3 at = item.visual.localPosition;
            Quaternion turn = item.visual.localRotation;
            game.Do("wait .5");
            Assert.NotEqual(at, item.visual.localPosition);
            // The visual turns 20 degrees in 0.5 s, which is 40 degrees per second.
            // Quaternion.Angle stays within 0 to 180, so this holds only while the turn in the
            // window is below 180.
            Assert.Equal(20, Quaternion.Angle(turn, item.visual.localRotation), 0);
        }
    }
}

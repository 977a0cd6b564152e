using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace AnimationCity.Player
{
    /// <summary>
    /// Builds the two city scenes the way the engine's scene files would: every class of the game
    /// created and wired, art as blank placeholders. Flight-journey mode unless storyMode is set.
    /// </summary>
    public static class CityScenes
    {
        public static readonly Vector3 StartPosition = new(0, 0, -20);
        static readonly Color Ink = new(0.075f, 0.12f, 0.2f), Cream = new(0.98f, 0.96f, 0.88f);
        static Material placeholder;

        public static void Build(bool night, bool storyMode)
        {
            placeholder = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Blank placeholder" };
            LightmapSettings.lightmaps = new[] { new LightmapData { lightmapColor = new Texture2D(1, 1) }, new LightmapData { lightmapColor = new Texture2D(1, 1) } };

            // Ground: top at y = 0; the navmesh is the same area of the plane.
            Solid("Ground", new Vector3(0, -.5f, 10), new Vector3(120, 1, 120));
            NavMesh.area = new Rect(-60, -50, 120, 120);
            Solid("Station", new Vector3(12, 2.5f, -18), new Vector3(8, 5, 6));
            Solid("Studio", new Vector3(-27, 3, 5), new Vector3(8, 6, 8));
            Solid("Fountain", new Vector3(0, .4f, 6), new Vector3(3, .8f, 3));
            Solid("Observatory", new Vector3(24, 5, 22), new Vector3(6, 10, 6));
            Solid("Castle", new Vector3(0, 6, 38), new Vector3(16, 12, 8));

            var sun = new GameObject("Sun", typeof(Light));
            sun.transform.rotation = night ? Quaternion.Euler(-20, 150, 0) : Quaternion.Euler(50, -30, 0);
            var light = sun.GetComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = night ? .25f : 1.2f;
            var sky = sun.AddComponent<CitySkyAtmosphere>();
            sky.sun = light;
            sky.skyMaterial = new Material(Shader.Find("Skybox/Animation City Sky")) { name = "Sky" };

            var switcher = new GameObject("Day night switch");
            switcher.AddComponent<CityDayNightSwitch>();

            var player = BuildPlayer();
            var camera = new GameObject("Main Camera", typeof(Camera));
            camera.transform.position = StartPosition + new Vector3(-5.4f, 7.8f, -8);
            var follow = camera.AddComponent<CityFollowCamera>();
            follow.target = player.transform;
            player.viewCamera = camera.GetComponent<Camera>();
            player.GetComponentInChildren<CityFlightEffects>(true).viewCamera = player.viewCamera;

            var npcs = new[]
            {
                Npc("Hattie", "hat", "Hattie", new Vector3(6, 0, -16)),
                Npc("Summer", "girl", "Summer", new Vector3(-21, 0, 5)),
                Npc("Hopper", "rabbit", "Hopper", new Vector3(-3, 0, 2)),
                Npc("Starwing", "dragon", "Starwing", new Vector3(19, 0, 18)),
            };
            var rabbit = npcs[2];
            rabbit.gameObject.AddComponent<NavMeshAgent>().speed = 1.2f;
            rabbit.patrol = true;
            rabbit.patrolA = new Vector3(-3, 0, 2);
            rabbit.patrolB = new Vector3(3, 0, 2);

            var items = new[]
            {
                Item("Red crayon", "red", 0, false, new Vector3(-21, .5f, 10)),
                Item("Yellow crayon", "yellow", 1, false, new Vector3(-18, .5f, 8)),
                Item("Blue crayon", "blue", 2, false, new Vector3(-22, .5f, 0)),
                Item("Wish star 0", "star", 0, true, new Vector3(17, 4, 24)),
                Item("Wish star 1", "star", 1, true, new Vector3(20, 5, 26)),
                Item("Wish star 2", "star", 2, true, new Vector3(15, 4.5f, 27)),
            };

            var story = new GameObject("Story");
            var demo = story.AddComponent<CityStoryDemo>();
            demo.player = player;
            demo.follow = follow;
            demo.npcs = npcs;
            demo.items = items;
            demo.letter = Prop("Letter", new Vector3(0, .5f, 32), new Vector3(.4f, .3f, .05f)).transform;
            demo.goalBeacon = Prop("Goal beacon", StartPosition + Vector3.up * 3, new Vector3(.5f, .5f, .5f)).transform;
            demo.startPosition = StartPosition;
            var ui = new GameObject("Story UI");
            ui.transform.SetParent(story.transform, false);
            demo.ui = ui.AddComponent<CityStoryUI>();
            demo.ui.story = demo;
            if (!storyMode) BuildFlight(demo, night);

            if (night)
            {
                var fireworks = new GameObject("Fireworks");
                fireworks.transform.position = new Vector3(0, 0, 40);
                fireworks.AddComponent<CityCastleFireworks>().sparkMaterial = new Material(Shader.Find("Particles/Unlit")) { name = "Spark" };
            }
            BuildLivingCity();
        }

        static CityPlayerController BuildPlayer()
        {
            var go = new GameObject("Player");
            go.transform.position = StartPosition;
            var body = go.AddComponent<CharacterController>();
            body.center = new Vector3(0, .9f, 0);
            body.height = 1.8f;
            body.radius = .35f;
            var click = go.AddComponent<BoxCollider>();
            click.isTrigger = true;
            click.center = new Vector3(0, .9f, 0);
            click.size = new Vector3(.9f, 1.9f, .9f);
            var player = go.AddComponent<CityPlayerController>();
            player.animator = go.AddComponent<Animator>();
            player.animator.runtimeAnimatorController = new RuntimeAnimatorController("Player",
                new[] { "Moving", "Running", "LookAround", "Airborne" }, new[] { "Idle" }, new AnimationClip[0]);
            AddRenderer(go);

            var fx = Child("Flight effects", go.transform, Vector3.zero);
            var anchor = Child("Rainbow", fx.transform, new Vector3(0, .05f, -.15f));
            var effects = fx.AddComponent<CityFlightEffects>();
            effects.player = player;
            effects.rainbow = Enumerable.Range(0, 7).Select(i => Child("Rainbow " + i, anchor.transform, Vector3.zero).AddComponent<TrailRenderer>()).ToArray();
            foreach (var trail in effects.rainbow) { trail.time = .8f; trail.sharedMaterial = placeholder; }
            effects.stars = Child("Stars", fx.transform, Vector3.zero).AddComponent<ParticleSystem>();
            var stars = effects.stars.emission; stars.rateOverTime = 0;
            var starsMain = effects.stars.main; starsMain.startLifetime = .9f;
            effects.speedLines = Child("Speed lines", fx.transform, new Vector3(0, 1, .5f)).AddComponent<ParticleSystem>();
            var lines = effects.speedLines.emission; lines.enabled = false;
            effects.flightVolume = fx.AddComponent<Volume>();
            effects.flightVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            effects.flightVolume.profile.Add<DepthOfField>();
            return player;
        }

        static void BuildFlight(CityStoryDemo demo, bool night)
        {
            var journey = demo.gameObject.AddComponent<CityFlightJourney>();
            var hud = demo.gameObject.AddComponent<CityFlightHUD>();
            hud.story = demo;
            demo.journey = journey;
            var points = night ? CityFlightJourney.NightPoints : CityFlightJourney.DayPoints;
            journey.viewpoints = points.Select((p, i) => Landmark("Viewpoint " + i, p, (night ? CityFlightJourney.NightNames : CityFlightJourney.DayNames)[i])).ToArray();
            journey.finale = Landmark("Finale", CityFlightJourney.Finale, "To My Younger Self");

            var canvas = new GameObject("Flight HUD Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas.transform.SetParent(demo.transform, false);
            canvas.GetComponent<Canvas>().sortingOrder = 70;
            hud.launcher = Panel("Launcher", canvas.transform);
            hud.menuButton = Button("Menu button", "Menu", hud.launcher.transform);
            hud.menu = Panel("Menu", canvas.transform);
            Text("Menu title", "Menu", hud.menu.transform);
            hud.helpButton = Button("Help", "Help", hud.menu.transform);
            hud.closeMenu = Button("Close menu", "Close", hud.menu.transform);
            journey.tutorialCard = Panel("Tutorial card", canvas.transform);
            journey.tutorialText = Text("Tutorial", "", journey.tutorialCard.transform);
            hud.closeHelp = Button("Close help", "Got it", journey.tutorialCard.transform);
            journey.captionCard = Panel("Caption card", canvas.transform);
            journey.captionText = Text("Caption", "", journey.captionCard.transform);
            hud.closeCaption = Button("Close caption", "Close", journey.captionCard.transform);
            hud.menu.SetActive(false);
            journey.tutorialCard.SetActive(false);
            journey.captionCard.SetActive(false);
        }

        static void BuildLivingCity()
        {
            var airship = new GameObject("Airship");
            airship.transform.position = new Vector3(0, 45, 23);
            airship.AddComponent<CityAirshipCruise>();
            AddRenderer(airship);

            var cloud = new GameObject("Cloud");
            cloud.transform.position = new Vector3(-30, 15, 45);
            cloud.AddComponent<CityAmbientFloat>();

            var flock = new GameObject("Goose flock").AddComponent<CityGooseFlock>();
            flock.members = Enumerable.Range(0, 9).Select(i => Goose("Goose " + i, flock.transform)).ToArray();
            Goose("Lone goose", null).routePhaseDegrees = 40;
            var wanderer = new GameObject("Wandering goose");
            wanderer.transform.position = new Vector3(10, 66, 25);
            wanderer.AddComponent<CityGooseWander>();

            var train = new GameObject("Loop train");
            var loop = train.AddComponent<CityLoopTrain>();
            // A closed loop round the city, 15 m behind the start at its south end.
            loop.route = Enumerable.Range(0, 49).Select(i => new Vector3(50 * Mathf.Sin(i * Mathf.PI / 24), 0, 10 - 45 * Mathf.Cos(i * Mathf.PI / 24))).ToArray();
            loop.carriageOffsets = new[] { 0f, -4.5f, -9f };
            loop.carriages = loop.carriageOffsets.Select((_, i) =>
            {
                var carriage = Child("Carriage " + i, train.transform, Vector3.zero);
                var box = carriage.AddComponent<BoxCollider>();
                box.center = new Vector3(0, .6f, 0);
                box.size = new Vector3(2.4f, 1.2f, 4);
                carriage.AddComponent<CityMovingPlatform>();
                return carriage.transform;
            }).ToArray();
            loop.trainRenderer = train.AddComponent<SkinnedMeshRenderer>();
            loop.trainRenderer.sharedMaterial = placeholder;

            Decoration("Paper plane", CityDreamDecoration.Motion.PaperPlane, new Vector3(-8, 9, 0));
            Decoration("Lantern", CityDreamDecoration.Motion.Lantern, new Vector3(8, 6, 30));
            Decoration("Balloon", CityDreamDecoration.Motion.Bob, new Vector3(-15, 12, 20));
        }

        static void Solid(string name, Vector3 center, Vector3 size) =>
            Prop(name, center, Vector3.one).AddComponent<BoxCollider>().size = size;

        static GameObject Prop(string name, Vector3 position, Vector3 scale)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.transform.localScale = scale;
            AddRenderer(go);
            return go;
        }

        static GameObject Child(string name, Transform parent, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }

        static void AddRenderer(GameObject go) => go.AddComponent<MeshRenderer>().sharedMaterial = placeholder;

        static TextMeshPro Label(string text, Transform parent, float height)
        {
            var label = Child("Label", parent, Vector3.up * height).AddComponent<TextMeshPro>();
            label.text = text;
            label.alignment = TextAlignmentOptions.Center;
            return label;
        }

        static CityStoryNPC Npc(string name, string id, string displayName, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(0, 180, 0);
            var npc = go.AddComponent<CityStoryNPC>();
            npc.id = id;
            npc.displayName = displayName;
            npc.visual = Child("Visual", go.transform, Vector3.zero).transform;
            AddRenderer(npc.visual.gameObject);
            npc.animator = npc.visual.gameObject.AddComponent<Animator>();
            npc.animator.runtimeAnimatorController = new RuntimeAnimatorController(name, new string[0], new[] { "Idle", "Action" },
                new[] { new AnimationClip("Action", 3.2f) });
            npc.nameLabel = Label(displayName, go.transform, 2.3f);
            return npc;
        }

        static CityStoryItem Item(string name, string id, int index, bool star, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var item = go.AddComponent<CityStoryItem>();
            item.id = id;
            item.displayName = star ? "a wish star" : name.ToLowerInvariant();
            item.index = index;
            item.skyStar = star;
            item.visual = Child("Visual", go.transform, Vector3.zero).transform;
            AddRenderer(item.visual.gameObject);
            return item;
        }

        static Transform Landmark(string name, Vector3 position, string title)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var landmark = go.AddComponent<CityDreamLandmark>();
            landmark.halo = Child("Halo", go.transform, Vector3.zero).transform;
            landmark.halo.localScale = new Vector3(6, 6, .3f);
            AddRenderer(landmark.halo.gameObject);
            landmark.label = Label(title, go.transform, 4);
            return go.transform;
        }

        static CityGooseFlight Goose(string name, Transform parent)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            var goose = go.AddComponent<CityGooseFlight>();
            goose.animator = go.AddComponent<Animator>();
            goose.animator.runtimeAnimatorController = new RuntimeAnimatorController("Goose", new string[0], new[] { "Flapping", "Gliding" }, new AnimationClip[0]);
            AddRenderer(go);
            return goose;
        }

        static void Decoration(string name, CityDreamDecoration.Motion motion, Vector3 position) =>
            Prop(name, position, Vector3.one).AddComponent<CityDreamDecoration>().motion = motion;

        static GameObject Panel(string name, Transform parent)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.gameObject.AddComponent<Image>().color = new Color(.045f, .09f, .16f, .9f);
            return rt.gameObject;
        }

        static TextMeshProUGUI Text(string name, string text, Transform parent)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            var label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.color = Cream;
            label.raycastTarget = false;
            return label;
        }

        static Button Button(string name, string label, Transform parent)
        {
            var panel = Panel(name, parent);
            panel.GetComponent<Image>().color = Ink;
            var button = panel.AddComponent<Button>();
            button.targetGraphic = panel.GetComponent<Image>();
            Text("Label", label, panel.transform);
            return button;
        }
    }
}

/*
 * Runs a looping, scripted fireworks show by emitting particles by hand into three pooled particle
 * systems (sparks, glitter, rocket trails) and by driving two point lights. Advance moves a clock
 * through the cue table and calls Launch for each cue it passes. Launch queues a Rocket, which
 * flies toward its burst point and leaves trail particles on every step. When a rocket arrives,
 * Burst emits its shell and arms one of the flash lights, which Advance then fades out. Launch and
 * Burst seed System.Random from the launch index, so a given launch looks the same on every run.
 * Awake sets up the systems and the lights; Update, or SimulatePreview at a fixed 60 Hz, drives
 * the show.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AnimationCity
{
    /// <summary>
    /// Pooled particle finale fireworks.
    /// </summary>
    public sealed class CityCastleFireworks : MonoBehaviour
    {
        public Material sparkMaterial;
        [Min(22.1f)]
        public float cycleSeconds = 27f;
        public bool automatic = true;
        public ParticleSystem sparks, glitter, launchTrail;
        public Light[] flashes;

        /// <summary>
        /// Rockets still in flight; Advance removes each one right after its burst.
        /// </summary>
        readonly List<Rocket> rockets = new List<Rocket>();
        /// <summary>
        /// Launch times in seconds within one cycle, ascending, since Advance walks them in order.
        /// The launch index is nextCue + cycle * cues.Length.
        /// </summary>
        readonly float[] cues = { 0.7f, 3.1f, 5.7f, 6.25f, 10f, 12.2f, 15.8f, 16.4f, 17f, 21.3f, 22.1f };
        /// <summary>
        /// Launch picks a colour by index % 5, so colours repeat every five launches.
        /// </summary>
        readonly Color[] palette =
        {
            new(1f, .22f, .52f), new(1f, .74f, .23f), new(.15f, .85f, 1f),
            new(.7f, .35f, 1f), new(1f, .92f, .65f)
        };
        /// <summary>
        /// Seconds left on each flash light, from 0 to 0.6; Burst sets it and Advance counts it
        /// down. It must match flashes in length, which Initialize fixes at two.
        /// </summary>
        float[] flashLife = new float[2];
        float time;
        /// <summary>
        /// cycle makes launch indices unique across loops, so each loop gets new random positions.
        /// Example: cue 2 in cycle 1 gives index 2 + 1 * 11 = 13.
        /// </summary>
        int nextCue, cycle;

        public int BurstCount { get; private set; }
        /// <summary>
        /// A system that is missing or destroyed counts as zero instead of throwing.
        /// </summary>
        public int LiveParticles => (sparks ? sparks.particleCount : 0) +
                                    (glitter ? glitter.particleCount : 0) +
                                    (launchTrail ? launchTrail.particleCount : 0);

        /// <summary>
        /// One shell in flight. time is elapsed flight time and duration is the total; style 0 is a
        /// sphere, 1 a ring and 2 a denser, slower, longer-lived sphere. seed is the launch index,
        /// which Burst reuses for its random stream.
        /// </summary>
        class Rocket
        {
            public Vector3 start, end;
            public float time, duration;
            public int style, seed;
            public Color color;
        }

        void Awake()
        {
            Initialize();
            ResetShow();
        }

        void Update()
        {
            if (automatic) Advance(Time.deltaTime);
        }

        public void Initialize()
        {
            // Only missing systems are created, so systems assigned in the inspector are kept. The
            // arguments are the particle cap, the gravity modifier and the start size.
            if (!sparks) sparks = CreateSystem("Chrysanthemum and willow sparks", 5000, .26f, .15f);
            if (!glitter) glitter = CreateSystem("Twinkling ember hearts", 2600, .13f, .05f);
            if (!launchTrail) launchTrail = CreateSystem("Golden ascending rocket tails", 900, .02f, .16f);
            // Any array not exactly two long is replaced, because flashLife and the slot choice in
            // Burst assume two lights.
            if (flashes == null || flashes.Length != 2)
            {
                flashes = new Light[2];
                for (int i = 0; i < 2; i++)
                {
                    var go = new GameObject("Firework transient glow " + i, typeof(Light));
                    go.transform.SetParent(transform, false);
                    var light = go.GetComponent<Light>();
                    light.type = LightType.Point;
                    light.range = 35;
                    light.intensity = 0;
                    light.shadows = LightShadows.None;
                    flashes[i] = light;
                }
            }
        }

        /// <summary>
        /// The system never emits on its own, since emission and shape are disabled; every particle
        /// comes from an Emit call. World simulation space keeps sparks in place if the show object
        /// moves, and AlwaysSimulate keeps them moving while off-screen.
        /// </summary>
        ParticleSystem CreateSystem(string name, int max, float gravity, float size)
        {
            var go = new GameObject(name, typeof(ParticleSystem));
            go.transform.SetParent(transform, false);
            var ps = go.GetComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 30;
            main.startLifetime = 3f;
            main.startSpeed = 0;
            main.startSize = size;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.maxParticles = max;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
            // Alpha stays at full for the first 20% of life, falls to 0.45 at two thirds and
            // reaches 0 at death. It multiplies whatever colour Emit passes in.
            gradient.alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, .20f), new GradientAlphaKey(.45f, .67f), new GradientAlphaKey(0, 1) };
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var sizeOverLifetime = ps.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Size swells from 70% to full over the first 12% of life, then shrinks to nothing.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0, .7f), new Keyframe(.12f, 1), new Keyframe(.7f, .55f), new Keyframe(1, 0)));

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = sparkMaterial;
            // Stretch with a velocity scale draws fast sparks as short streaks along their motion.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = .035f;
            renderer.lengthScale = 1.4f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.maxParticleSize = .05f;
            return ps;
        }

        /// <summary>
        /// Calls Initialize itself, so it can run before Awake. It drops in-flight rockets, clears
        /// all particles and restarts the cue clock at the first cue of cycle 0.
        /// </summary>
        public void ResetShow()
        {
            Initialize();
            time = 0; nextCue = 0; cycle = 0; BurstCount = 0;
            rockets.Clear();
            foreach (var ps in new[] { sparks, glitter, launchTrail })
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.Play();
            }
            for (int i = 0; i < 2; i++)
            {
                flashLife[i] = 0;
                flashes[i].intensity = 0;
            }
        }

        /// <summary>
        /// A zero or negative dt leaves the show unchanged. The while loop fires every cue passed
        /// in one step. Example: time 5.5 with dt 0.8 reaches 6.3 and launches cues 5.7 and 6.25
        /// together.
        /// </summary>
        public void Advance(float dt)
        {
            if (dt <= 0) return;
            time += dt;
            while (nextCue < cues.Length && time >= cues[nextCue])
            {
                Launch(nextCue + cycle * cues.Length);
                nextCue++;
            }
            // Subtracting instead of zeroing carries any overshoot into the next cycle. Cues later
            // than cycleSeconds would never fire, which is why the inspector minimum is kept at
            // the latest cue.
            if (time >= cycleSeconds)
            {
                time -= cycleSeconds;
                cycle++;
                nextCue = 0;
            }

            // Runs backwards so RemoveAt does not skip the next rocket.
            for (int r = rockets.Count - 1; r >= 0; r--)
            {
                var rocket = rockets[r];
                rocket.time += dt;
                float t = Mathf.Clamp01(rocket.time / rocket.duration);
                var pos = Vector3.Lerp(rocket.start, rocket.end, t);
                // x and z move linearly, but y follows a quarter sine, so the rocket climbs fast
                // and slows near its apex.
                pos.y = Mathf.Lerp(rocket.start.y, rocket.end.y, Mathf.Sin(t * Mathf.PI * .5f));
                var emit = new ParticleSystem.EmitParams
                {
                    position = pos,
                    velocity = Vector3.down * .65f,
                    startLifetime = .5f,
                    startSize = .2f,
                    startColor = new Color(1, .72f, .32f)
                };
                // About 70 trail particles per second, at least 1 and at most 8 per step. At 60
                // fps, ceil(0.0167 * 70) gives 2.
                int count = Mathf.Clamp(Mathf.CeilToInt(dt * 70f), 1, 8);
                launchTrail.Emit(emit, count);
                if (t >= 1f)
                {
                    Burst(rocket);
                    rockets.RemoveAt(r);
                }
            }
            for (int i = 0; i < 2; i++)
            {
                // Intensity is 6 * (life / 0.6)^2. That is 6 at the flash, 1.5 with 0.3 s left and
                // 0 when it expires.
                flashLife[i] = Mathf.Max(0, flashLife[i] - dt);
                flashes[i].intensity = 6f * Mathf.Pow(flashLife[i] / .6f, 2);
            }
        }

        /// <summary>
        /// The rocket starts 22 units up at 60% of its horizontal offset and ends 45 to 58 up at
        /// the full offset, so rockets fan outward. Flight lasts 1.25 to 1.7 s. Style cycles
        /// through index % 3.
        /// </summary>
        void Launch(int index)
        {
            var r = new System.Random(1067 + index * 137);
            float xOffset = Mathf.Lerp(-19f, 19f, (float)r.NextDouble());
            rockets.Add(new Rocket
            {
                start = transform.position + new Vector3(xOffset * .6f, 22f, 1f),
                end = transform.position + new Vector3(xOffset, 45f + (float)r.NextDouble() * 13f, 2f + (float)r.NextDouble() * 8f),
                duration = 1.25f + (float)r.NextDouble() * .45f,
                color = palette[index % palette.Length],
                style = index % 3,
                seed = index
            });
        }

        /// <summary>
        /// Directions come from a Fibonacci sphere: z steps evenly from near 1 to near -1 while the
        /// angle grows by the golden angle (2.399963 rad), which spreads points evenly. Example:
        /// with 220 sparks, i = 0 gives z ≈ 0.9955. Style 1 replaces this with a ring in the XY
        /// plane plus a small random z jitter.
        /// </summary>
        void Burst(Rocket rocket)
        {
            BurstCount++;
            var r = new System.Random(312 + rocket.seed * 293);
            int countTarget = rocket.style == 2 ? 260 : 220;
            for (int i = 0; i < countTarget; i++)
            {
                float u = (i + .5f) / countTarget;
                float z = 1f - 2f * u;
                float phi = i * 2.399963f;
                float rr = Mathf.Sqrt(Mathf.Max(0, 1 - z * z));
                var dir = new Vector3(Mathf.Cos(phi) * rr, z, Mathf.Sin(phi) * rr);
                if (rocket.style == 1)
                {
                    phi = i * Mathf.PI * 2f / countTarget;
                    dir = new Vector3(Mathf.Cos(phi), Mathf.Sin(phi), (float)r.NextDouble() * .15f - .075f);
                }
                float speed = rocket.style == 2 ? 4.4f : 7f;
                // Base speed is 7, or 4.4 for style 2, scaled by a random 0.75 to 1.25.
                speed *= .75f + (float)r.NextDouble() * .5f;
                float life = rocket.style == 2 ? 4.5f : 2.7f;
                // Style 2 is pushed 70% toward warm gold; other styles shift a random 0 to 22%.
                var color = Color.Lerp(rocket.color, new Color(1f, .88f, .52f), rocket.style == 2 ? .7f : (float)r.NextDouble() * .22f);
                sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = rocket.end,
                    velocity = dir * speed,
                    startLifetime = life + (float)r.NextDouble() * .7f,
                    startSize = .13f + (float)r.NextDouble() * .11f,
                    startColor = color
                }, 1);
                // Glitter comes from every other spark (110 or 130 per burst) and moves at 65% of
                // its speed.
                if (i % 2 == 0)
                    glitter.Emit(new ParticleSystem.EmitParams
                    {
                        position = rocket.end,
                        velocity = dir * speed * .65f,
                        startLifetime = 2.2f + (float)r.NextDouble() * 2f,
                        startSize = .10f,
                        startColor = new Color(1, .87f, .48f)
                    }, 1);
            }
            // BurstCount has already been incremented, so the slot alternates starting with slot
            // 1. Two overlapping bursts each get their own light.
            int slot = BurstCount % 2;
            flashes[slot].transform.position = rocket.end;
            flashes[slot].color = rocket.color;
            flashLife[slot] = .6f;
        }

        /// <summary>
        /// Pauses the systems so they advance only through the explicit Simulate calls, then steps
        /// the show and the particles together at 1/60 s. For seconds of zero or less it only
        /// resets.
        /// </summary>
        public void SimulatePreview(float seconds)
        {
            ResetShow();
            foreach (var ps in new[] { sparks, glitter, launchTrail }) ps.Pause();
            float step = 1f / 60f;
            for (float t = 0; t < seconds; t += step)
            {
                Advance(step);
                foreach (var ps in new[] { sparks, glitter, launchTrail })
                    ps.Simulate(step, false, false, true);
            }
        }

        /// <summary>
        /// Clears particles and darkens the lights. The rockets list is left alone, so rockets in
        /// flight carry on if the component is enabled again.
        /// </summary>
        void OnDisable()
        {
            foreach (var ps in new[] { sparks, glitter, launchTrail })
                if (ps) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (flashes != null)
                foreach (var light in flashes) if (light) light.intensity = 0;
        }
    }
}

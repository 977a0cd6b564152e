/*
 * Drives flight visuals: rainbow trails anchored at the character's toes, star and speed-line
 * particles, a post-processing volume with depth of field, and a wider field of view. Each
 * LateUpdate measures the player's speed from position change and eases Intensity (while airborne)
 * and LensIntensity (while flying) toward speed/6, using separate fade-in and fade-out times.
 * Those values drive trail emission, particle rates, volume weight, focus distances and the field
 * of view. Awake resolves references and disables the component if player or camera is missing;
 * OnDisable restores the field of view and volume weight and clears every effect.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace AnimationCity {
    /// <summary>
    /// Order 100 runs this component's callbacks after those of default-order scripts in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class CityFlightEffects : MonoBehaviour {
        public CityPlayerController player;
        public Camera viewCamera;
        public TrailRenderer[] rainbow;
        public ParticleSystem stars;
        public ParticleSystem speedLines;
        public Volume flightVolume;
        [Min(.02f)] public float rainbowWidth = .22f;
        [Range(0, 15)] public float extraFieldOfView = 8;
        [Min(.1f)] public float fadeIn = .35f;
        [Min(.1f)] public float fadeOut = .7f;

        public float Intensity { get; private set; }
        public float LensIntensity { get; private set; }
        public bool HasFootAnchors => leftToe && rightToe;
        public Vector3 FeetPosition => HasFootAnchors ? (leftToe.position + rightToe.position) * .5f : transform.position;
        public Vector3 RainbowSourcePosition => rainbowAnchor ? rainbowAnchor.position : transform.position;

        Vector3 previousPosition;
        float baseFov, lineBudget;
        /// <summary>
        /// A fixed seed makes speed-line placement repeat the same random sequence on every run.
        /// </summary>
        System.Random random = new System.Random(1031);
        VolumeProfile runtimeProfile;
        DepthOfField focus;
        bool initialized;

        Transform leftToe, rightToe, leftFoot, rightFoot, rainbowAnchor;

        void Awake() {
            if (!player) player = GetComponentInParent<CityPlayerController>();
            if (!viewCamera) viewCamera = player && player.viewCamera ? player.viewCamera : Camera.main;
            // LateUpdate and the other callbacks check initialized, so a component disabled here
            // stays inert.
            if (!player || !viewCamera) { enabled = false; return; }
            baseFov = viewCamera.fieldOfView;
            previousPosition = player.transform.position;
            if (flightVolume) {
                // This profile is destroyed in OnDestroy. Weight starts at 0, so the volume has no
                // effect until LensIntensity rises.
                runtimeProfile = flightVolume.profile;
                runtimeProfile.TryGet(out focus);
                flightVolume.weight = 0;
            }
            ApplyRainbowWidth();
            BindFootAnchors();
            UpdateRainbowOrigin();
            initialized = true;
        }

        void OnEnable() {
            if (!initialized) return;
            previousPosition = player.transform.position;
            lineBudget = 0;
            if (stars) stars.Play(true);
            if (speedLines) speedLines.Play(true);
        }

        /// <summary>
        /// Each ribbon is 1.05 times its even share so neighbours overlap, and centres spread
        /// symmetrically around x = 0. Example: width .22 with 7 trails gives ribbons .033 wide and
        /// step .0312, so centres run from -.0935 to +.0935 and outer edges reach ±.11.
        /// </summary>
        public void ApplyRainbowWidth() {
            if (rainbow == null || rainbow.Length == 0) return;
            float ribbonWidth = rainbowWidth / rainbow.Length * 1.05f;
            float step = rainbow.Length > 1 ? (rainbowWidth - ribbonWidth) / (rainbow.Length - 1) : 0;
            for (int i = 0; i < rainbow.Length; i++) {
                if (!rainbow[i]) continue;
                Vector3 local = rainbow[i].transform.localPosition;
                local.x = (i - (rainbow.Length - 1) * .5f) * step;
                rainbow[i].transform.localPosition = local;
                rainbow[i].widthMultiplier = ribbonWidth;
            }
        }

        public void BindFootAnchors() {
            if (!player) player = GetComponentInParent<CityPlayerController>();
            // The anchor is the parent of the first trail, and moving it moves the trails under
            // it.
            if (rainbow != null && rainbow.Length > 0 && rainbow[0]) rainbowAnchor = rainbow[0].transform.parent;
            if (!player || !player.animator) return;
            foreach (Transform bone in player.animator.GetComponentsInChildren<Transform>()) {
                // Bones are matched by name suffix; a later bone with the same suffix replaces an
                // earlier match.
                if (bone.name.EndsWith("LeftToeBase", System.StringComparison.Ordinal)) leftToe = bone;
                else if (bone.name.EndsWith("RightToeBase", System.StringComparison.Ordinal)) rightToe = bone;
                else if (bone.name.EndsWith("LeftFoot", System.StringComparison.Ordinal)) leftFoot = bone;
                else if (bone.name.EndsWith("RightFoot", System.StringComparison.Ordinal)) rightFoot = bone;
            }
        }

        public void UpdateRainbowOrigin() {
            if (!rainbowAnchor || !HasFootAnchors) return;
            Vector3 feet = FeetPosition;
            // This is the direction from the ankle midpoint to the toe midpoint, which sets the
            // anchor .015 units beyond the toes. Without both foot bones it falls back to behind
            // the player.
            Vector3 laterally = leftFoot && rightFoot
                ? (feet - (leftFoot.position + rightFoot.position) * .5f).normalized
                : -player.transform.forward;
            rainbowAnchor.SetPositionAndRotation(feet + laterally * .015f, player.transform.rotation);
            if (stars) stars.transform.position = rainbowAnchor.position - player.transform.forward * .05f;
        }

        float Range(float low, float high) => Mathf.Lerp(low, high, (float)random.NextDouble());

        void LateUpdate() {
            if (!initialized) return;
            float dt = Time.deltaTime;
            if (dt <= 0) return;
            UpdateRainbowOrigin();
            Vector3 delta = player.transform.position - previousPosition;
            previousPosition = player.transform.position;
            // A move of more than 6 units in one frame (36 is 6 squared) is treated as a teleport.
            // Trails and particles are cleared and delta is zeroed, so no streak spans the jump
            // and speed reads 0.
            bool teleported = delta.sqrMagnitude > 36;
            if (teleported) {
                foreach (var t in rainbow) if (t) t.Clear();
                if (stars) stars.Clear();
                if (speedLines) speedLines.Clear();
                delta = Vector3.zero;
            }
            float speed = delta.magnitude / dt;
            // Full intensity is reached at 6 units per second; 3 u/s gives a target of .5. Each
            // frame moves by dt over the fade time, so with fadeIn .35, going from 0 to 1 takes
            // about .35 s.
            float target = player.Airborne ? Mathf.Clamp01(speed / 6) : 0;
            Intensity = Mathf.MoveTowards(Intensity, target, dt / (target > Intensity ? fadeIn : fadeOut));
            float lensTarget = player.Flying ? Mathf.Clamp01(speed / 6) : 0;
            LensIntensity = Mathf.MoveTowards(LensIntensity, lensTarget, dt / (lensTarget > LensIntensity ? fadeIn : fadeOut));

            bool trailing = player.Airborne && Intensity > .08f && speed > .6f && !teleported;
            foreach (var trail in rainbow) {
                if (!trail) continue;
                trail.emitting = trailing;
                if (trailing) {
                    Vector3 position = trail.transform.position;
                    // A point is added only when the trail is at least .005 units from both its
                    // first and last stored points, which prevents stacked duplicates when the
                    // player barely moves.
                    if (trail.positionCount == 0 || Mathf.Min((trail.GetPosition(0) - position).sqrMagnitude, (trail.GetPosition(trail.positionCount - 1) - position).sqrMagnitude) > .005f * .005f)
                        trail.AddPosition(position);
                }
            }
            if (stars) {
                var emission = stars.emission;
                emission.rateOverTime = trailing ? 20 * Intensity : 0;
            }
            if (speedLines && player.Flying && Intensity > .1f) {
                // The budget accrues 32 lines per second times Intensity. Whole lines are emitted,
                // capped at 6 per frame, and the fraction carries over. At Intensity 1 and dt .05
                // it gains 1.6, emits 1 and keeps .6.
                lineBudget += dt * 32 * Intensity;
                int count = Mathf.Min(6, (int)lineBudget);
                lineBudget -= count;
                for (int i = 0; i < count; i++) {
                    float angle = Range(0, Mathf.PI * 2), radius = Range(.28f, .44f);
                    // Lines start on an ellipse whose vertical radius is .55 of the horizontal
                    // one, and travel along -z.
                    speedLines.Emit(new ParticleSystem.EmitParams {
                        position = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * .55f, Range(-.1f, .7f)),
                        velocity = new Vector3(0, 0, -Range(2.6f, 3.8f)), startLifetime = Range(.1f, .17f), startSize = Range(.008f, .013f),
                        startColor = new Color(.78f, .93f, 1, .5f)
                    }, 1);
                }
            } else lineBudget = 0;
            if (flightVolume) flightVolume.weight = LensIntensity;
            if (focus) {
                // Focus depth is measured along the camera's forward axis to a point .9 above the
                // player, floored at .5. Blur ramps from 2 to 17 units beyond it, so the player
                // stays sharp.
                float distance = Mathf.Max(.5f, Vector3.Dot(player.transform.position + Vector3.up * .9f - viewCamera.transform.position, viewCamera.transform.forward));
                focus.gaussianStart.value = distance + 2;
                focus.gaussianEnd.value = distance + 17;
            }
            // The field of view widens by up to extraFieldOfView over the value captured in Awake.
            viewCamera.fieldOfView = Mathf.Lerp(baseFov, baseFov + extraFieldOfView, LensIntensity);
        }

        void OnDisable() {
            if (!initialized) return;
            // Resetting both intensities means re-enabling fades in from zero instead of popping.
            Intensity = LensIntensity = 0;
            if (viewCamera) viewCamera.fieldOfView = baseFov;
            if (flightVolume) flightVolume.weight = 0;
            if (rainbow != null) foreach (var trail in rainbow) if (trail) { trail.emitting = false; trail.Clear(); }
            if (stars) stars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (speedLines) speedLines.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Destroys the profile obtained from the volume in Awake.
        /// </summary>
        void OnDestroy() { if (runtimeProfile) Destroy(runtimeProfile); }
    }
}

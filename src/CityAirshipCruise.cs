using System;
using UnityEngine;

namespace AnimationCity
{
    /// <summary>
    /// Continuously steers a glTF airship through Animation City's empty airspace.
    /// It always moves along its own nose; there are no branches or backing motion.
    /// </summary>
    [DefaultExecutionOrder(-200), DisallowMultipleComponent]
    public sealed class CityAirshipCruise : MonoBehaviour
    {
        [Header("Cruise area in world coordinates")]
        public Vector3 castleCenter = new(0f, 0f, 23f);
        /// <summary>
        /// Waypoints are drawn within flightRadius minus 8, so the minimum of 12 keeps that inner
        /// radius at 4 or more.
        /// </summary>
        [Min(12f)] public float flightRadius = 28f;
        /// <summary>
        /// Waypoint heights stay 1.5 inside this band and the steering pushes back 1 inside it, so
        /// the band should span more than 3.
        /// </summary>
        public float minimumAltitude = 42f;
        public float maximumAltitude = 49f;

        [Header("Forward-only flight")]
        [Min(0.1f)] public float cruiseSpeed = 3.6f;
        [Min(5f)] public float turnDegreesPerSecond = 38f;
        public float maxBank = 7f;

        [Tooltip("The face of this imported airship points along local -X.")]
        public Vector3 modelNose = Vector3.left;
        public int randomSeed = 1729;
        public bool randomizeEachRun = true;

        [SerializeField, HideInInspector] private Vector3 initialPosition;
        [SerializeField, HideInInspector] private Quaternion initialRotation = Quaternion.identity;
        [SerializeField, HideInInspector] private bool hasInitialPose;

        private System.Random random;
        private Vector3 heading;
        private Vector3 destination;
        private float targetTime;
        private float bank;

        /// <summary>Current destination waypoint.</summary>
        public Vector3 Destination => destination;
        /// <summary>Monotonic count of waypoint acquisitions, including the first target.</summary>
        public int TargetCount { get; private set; }
        /// <summary>World-space local forward axis after the model correction is applied.</summary>
        public Vector3 NoseDirection => transform.TransformDirection(modelNose.normalized);

        public void CaptureInitialPose()
        {
            initialPosition = transform.position;
            initialRotation = transform.rotation;
            hasInitialPose = true;
        }

        public void RestoreInitialPose()
        {
            if (hasInitialPose) transform.SetPositionAndRotation(initialPosition, initialRotation);
        }

        /// <summary>
        /// With randomizeEachRun set, every play session gets a fresh seed; otherwise randomSeed
        /// replays the same flight.
        /// </summary>
        void Awake() => ResetFlight(randomizeEachRun ? Guid.NewGuid().GetHashCode() : randomSeed);
        void Update() => Advance(Time.deltaTime);

        /// <summary>
        /// Restores the original pose and replays the same sequence of valid waypoints.
        /// </summary>
        public void ResetFlight(int seed)
        {
            // The first reset records the pose, and later resets return to it before reseeding, so
            // one seed always yields the same path.
            if (!hasInitialPose) CaptureInitialPose();
            RestoreInitialPose();
            random = new System.Random(seed);
            heading = NoseDirection.normalized;
            bank = 0f;
            TargetCount = 0;
            PickDestination();
        }

        float Range(float min, float max) => Mathf.Lerp(min, max, (float)random.NextDouble());

        /// <summary>
        /// Chooses a random waypoint inside the cruise area and altitude band, preferring points
        /// that are far enough away and not behind the current heading.
        /// </summary>
        void PickDestination()
        {
            Vector3 position = transform.position;
            // Fallback when all 32 attempts fail: the centre of the area at mid-band altitude.
            destination = new Vector3(castleCenter.x, (minimumAltitude + maximumAltitude) * .5f, castleCenter.z);
            for (int attempt = 0; attempt < 32; attempt++)
            {
                float angle = Range(0f, Mathf.PI * 2f);
                // The square root spreads points evenly over the disc's area; the .04 floor keeps
                // them at least 0.2 of the radius out, e.g. 4 m when flightRadius is 28.
                float radius = Mathf.Sqrt(Range(.04f, 1f)) * (flightRadius - 8f);
                Vector3 candidate = new(castleCenter.x + Mathf.Cos(angle) * radius,
                    Range(minimumAltitude + 1.5f, maximumAltitude - 1.5f),
                    castleCenter.z + Mathf.Sin(angle) * radius);
                Vector3 toward = candidate - position; toward.y = 0f;
                Vector3 currentFlat = Vector3.ProjectOnPlane(heading, Vector3.up).normalized;
                // Candidates must be at least 9 m away horizontally and no more than about 99
                // degrees off the current flat heading (cosine -.15), so the ship never has to
                // reverse.
                if (toward.magnitude >= 9f && Vector3.Dot(toward.normalized, currentFlat) >= -.15f)
                {
                    destination = candidate;
                    break;
                }
            }
            // A waypoint is abandoned after 5 to 9 s even if it hasn't been reached.
            targetTime = Range(5f, 9f);
            TargetCount++;
        }

        /// <summary>
        /// Integrates a pitch/yaw attitude with limited turn rates and translates along that attitude's nose.
        /// </summary>
        public void Advance(float deltaTime)
        {
            if (deltaTime <= 0f) return;
            // Advance can be called before Awake has seeded the generator, so it initialises with
            // the fixed seed.
            if (random == null) ResetFlight(randomSeed);
            // Large frame deltas are split into steps of at most 1/50 s.
            const float maximumIntegrationStep = 1f / 50f;
            // Example: a 0.1 s frame runs 5 substeps of 0.02 s, so turn limits and banking behave
            // the same at low frame rates.
            int substeps = Mathf.Max(1, Mathf.CeilToInt(deltaTime / maximumIntegrationStep));
            float step = deltaTime / substeps;
            for (int substep = 0; substep < substeps; substep++)
            {
                targetTime -= step;
                Vector3 position = transform.position;
                Vector3 planar = new(position.x - castleCenter.x, 0f, position.z - castleCenter.z);
                // Near the edge of the cruise area, beyond the 4 m reach of the outermost waypoints,
                // steer back toward the centre.
                bool forcedCentering = planar.magnitude > flightRadius - 4f;
                // While centering is forced, no new waypoint is picked, so the timer keeps running
                // and a fresh target follows right after the ship re-enters the area.
                if (!forcedCentering && (targetTime <= 0f || Vector3.Distance(position, destination) < 4f)) PickDestination();
                Vector3 target = forcedCentering
                    ? new Vector3(castleCenter.x, Mathf.Clamp(destination.y, minimumAltitude + 1.5f, maximumAltitude - 1.5f), castleCenter.z)
                    : destination;
                // Keep the airship inside the altitude band.
                if (position.y < minimumAltitude + 1f) target.y = minimumAltitude + 3f;
                if (position.y > maximumAltitude - 1f) target.y = maximumAltitude - 3f;

                Vector3 local = target - position;
                float flatLength = new Vector2(local.x, local.z).magnitude;
                // Vertical offset is limited to 24% of the horizontal distance, capping the
                // desired climb or dive at about 13.5 degrees.
                local.y = Mathf.Clamp(local.y, -flatLength * .24f, flatLength * .24f);
                Vector3 priorForward = heading;
                float currentYaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
                float desiredYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                float yaw = Mathf.MoveTowardsAngle(currentYaw, desiredYaw, turnDegreesPerSecond * step) * Mathf.Deg2Rad;
                float currentPitch = Mathf.Asin(Mathf.Clamp(heading.y, -1f, 1f)) * Mathf.Rad2Deg;
                float desiredPitch = Mathf.Atan2(local.y, Mathf.Max(.001f, flatLength)) * Mathf.Rad2Deg;
                // Pitch changes at most 8 degrees per second, much slower than yaw.
                float pitch = Mathf.MoveTowards(currentPitch, desiredPitch, 8f * step) * Mathf.Deg2Rad;
                heading = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
                transform.position = position + heading * (cruiseSpeed * step);

                // Bank into the turn in proportion to this step's yaw change relative to the maximum turn rate.
                float headingChanged = Vector3.SignedAngle(Vector3.ProjectOnPlane(priorForward, Vector3.up),
                    Vector3.ProjectOnPlane(heading, Vector3.up), Vector3.up);
                // A full-rate turn produces maxBank; the minus sign rolls the ship into the turn
                // rather than out of it.
                float bankTarget = Mathf.Clamp(-headingChanged / Mathf.Max(.001f, turnDegreesPerSecond * step), -1f, 1f) * maxBank;
                // Exponential smoothing, so the roll eases in and out independently of frame rate.
                bank = Mathf.Lerp(bank, bankTarget, 1f - Mathf.Exp(-2f * step));
                // Map the model's own -X nose onto this velocity before applying the roll.
                Quaternion noseCorrection = Quaternion.Inverse(Quaternion.LookRotation(modelNose.normalized, Vector3.up));
                transform.rotation = Quaternion.LookRotation(heading, Vector3.up) * Quaternion.AngleAxis(bank, Vector3.forward) * noseCorrection;
            }
        }

        /// <summary>
        /// Leaving the scene or disabling the component puts the airship back where it was
        /// authored.
        /// </summary>
        void OnDisable() => RestoreInitialPose();
    }
}

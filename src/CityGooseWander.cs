/*
 * Flies an object on a wandering, seeded path inside a horizontal circle and a thin altitude band
 * around center. Start seeds the generator and picks a first destination. Each Update passes the
 * frame time to Advance, which splits it into short substeps. In each substep it draws a new
 * destination when the timer runs out or the goal is near, turns yaw and pitch toward it at
 * limited rates, and moves forward at constant speed. Near the circle's edge it heads back to
 * center instead. With the same seed, starting transform and Advance calls, the flight repeats
 * exactly.
 */
using UnityEngine;

namespace AnimationCity
{
    [DefaultExecutionOrder(-190)]
    public sealed class CityGooseWander : MonoBehaviour
    {
        public Vector3 center = new(0f, 66f, 25f);
        public float radius = 46f;
        public float altitudeRange = 3f;
        public float speed = 5f;
        public float turnSpeed = 30f;
        public int seed = 2907;

        /// <summary>
        /// Seeded in ResetFlight; Advance creates it on first use if Start has not run yet.
        /// </summary>
        System.Random random;
        Vector3 heading;
        /// <summary>
        /// Seconds left before a new destination is drawn, counted down per substep in Advance.
        /// </summary>
        float remaining;
        /// <summary>
        /// Roll in degrees, eased toward a value proportional to the current yaw rate.
        /// </summary>
        float bank;
        public Vector3 Destination { get; private set; }
        public int DestinationChanges { get; private set; }

        void Start() => ResetFlight(seed);
        void Update() => Advance(Time.deltaTime);

        public void ResetFlight(int randomSeed)
        {
            random = new(randomSeed);
            heading = transform.forward.normalized;
            DestinationChanges = 0;
            bank = 0f;
            PickDestination();
        }

        float Range(float a, float b) => Mathf.Lerp(a, b, (float)random.NextDouble());

        void PickDestination()
        {
            // Up to 24 draws. A candidate is rejected if it lies within 12 units or clearly behind
            // the current heading (dot below -0.1). With radius 46 the horizontal distance from
            // center runs from 10 to 34. If every draw fails, the goal falls back to center.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                var angle = Range(0f, Mathf.PI * 2f);
                var distance = Range(10f, radius - 12f);
                var candidate = center + new Vector3(
                    Mathf.Cos(angle) * distance,
                    Range(-altitudeRange + 1f, altitudeRange - 1f),
                    Mathf.Sin(angle) * distance);
                var toCandidate = candidate - transform.position;
                if (toCandidate.magnitude < 12f || Vector3.Dot(toCandidate.normalized, heading) < -0.1f)
                    continue;

                Destination = candidate;
                remaining = Range(5f, 9f);
                DestinationChanges++;
                return;
            }

            Destination = center;
            remaining = 6f;
            DestinationChanges++;
        }

        public void Advance(float deltaTime)
        {
            if (deltaTime <= 0f)
                return;
            if (random == null)
                ResetFlight(seed);

            // Substeps of at most 0.02 s keep steering stable on long frames: a 0.05 s frame
            // becomes 3 steps of about 0.0167 s.
            int steps = Mathf.Max(1, Mathf.CeilToInt(deltaTime / 0.02f));
            float step = deltaTime / steps;
            for (int i = 0; i < steps; i++)
            {
                remaining -= step;
                var position = transform.position;
                var radial = Vector3.ProjectOnPlane(position - center, Vector3.up);
                // Beyond radius - 12 horizontally (34 with defaults) the goose flies toward center
                // and draws no new destinations until it is back inside.
                bool returning = radial.magnitude > radius - 12f;
                if (!returning && (remaining <= 0f || Vector3.Distance(position, Destination) < 5f))
                    PickDestination();

                var target = returning ? center : Destination;
                // Keeps altitude within center.y ± (altitudeRange - 1): with defaults it aims at
                // 67 when below 64 and at 65 when above 68.
                if (position.y < center.y - altitudeRange + 1f)
                    target.y = center.y + 1f;
                if (position.y > center.y + altitudeRange - 1f)
                    target.y = center.y - 1f;

                var direction = target - position;
                float oldYaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
                float desiredYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                float yaw = Mathf.MoveTowardsAngle(oldYaw, desiredYaw, turnSpeed * step);
                float desiredPitch = Mathf.Clamp(Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg, -10f, 10f);
                float pitch = Mathf.MoveTowards(Mathf.Asin(Mathf.Clamp(heading.y, -1f, 1f)) * Mathf.Rad2Deg, desiredPitch, 7f * step) * Mathf.Deg2Rad;
                float radians = yaw * Mathf.Deg2Rad;
                heading = new Vector3(Mathf.Sin(radians) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(radians) * Mathf.Cos(pitch));
                // The yaw change is divided by the largest change allowed this substep and scaled
                // by 14, so a full-rate turn gives a 14 degree bank of opposite sign. It eases in
                // at rate 3 per second.
                bank = Mathf.Lerp(bank, -Mathf.DeltaAngle(oldYaw, yaw) / Mathf.Max(0.001f, turnSpeed * step) * 14f, 1f - Mathf.Exp(-3f * step));
                transform.SetPositionAndRotation(position + heading * (speed * step), Quaternion.LookRotation(heading, Vector3.up) * Quaternion.AngleAxis(bank, Vector3.forward));
            }
        }
    }
}

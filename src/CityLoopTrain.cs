/*
 * Moves a set of carriage transforms around a closed polyline route, slowing on tight bends.
 * RebuildRoute checks the route, builds cumulative arc lengths and precomputes a time schedule
 * over 2048 equal-length samples. Sample turns a distance into a point, and DistanceAtTime inverts
 * the schedule to turn seconds into the lead distance. Evaluate places each carriage at that
 * distance plus its offset, aligns it with the local track direction and sets the skinned
 * renderer's bounds to cover all carriages. Update accumulates time since enable and calls
 * Evaluate each frame.
 */
using System;
using UnityEngine;

namespace AnimationCity
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-200)]
    public sealed class CityLoopTrain : MonoBehaviour
    {
        [Tooltip("Closed railway centreline in this object's local coordinates.")]
        public Vector3[] route;
        public Transform[] carriages;
        /// <summary>
        /// Distance along the route of each carriage relative to the lead, paired by index with
        /// carriages; Evaluate does nothing if the two lengths differ.
        /// </summary>
        public float[] carriageOffsets;
        [Min(0.01f)] public float metresPerSecond = 2.1f;
        [Min(0f)] public float startingDistance = 13f;
        public float railHeight = 0.435f;
        [Min(0.1f)] public float wheelbase = 2.5f;
        [Tooltip("The train slows down at tight bends to keep every carriage turning gently.")]
        [Min(1f)] public float maxTurnDegreesPerSecond = 22f;
        public SkinnedMeshRenderer trainRenderer;

        /// <summary>
        /// Arc length from route[0] to each route point; the last entry equals RouteLength.
        /// </summary>
        float[] cumulative;
        /// <summary>
        /// Cumulative travel time to each of the ScheduleSamples + 1 equally spaced distance marks;
        /// the last entry is the duration of one lap.
        /// </summary>
        float[] schedule;
        const int ScheduleSamples = 2048;
        /// <summary>
        /// Schedule time at which the lead sits at startingDistance, added to every queried time so
        /// that time zero starts there.
        /// </summary>
        float startTime;
        double elapsed;
        public float RouteLength { get; private set; }
        public float CycleSeconds => schedule == null ? 0f : schedule[ScheduleSamples];

        public void RebuildRoute()
        {
            // The route must repeat its first point at the end (within 0.01) so the polyline
            // closes.
            if (route == null || route.Length < 3)
                throw new InvalidOperationException("Train requires a closed route.");
            if (Vector3.Distance(route[0], route[^1]) > 0.01f)
                throw new InvalidOperationException("Train route endpoints are not joined.");
            cumulative = new float[route.Length];
            for (int i = 1; i < route.Length; i++)
                cumulative[i] = cumulative[i - 1] + Vector3.Distance(route[i - 1], route[i]);
            RouteLength = cumulative[^1];
            if (RouteLength < 0.01f)
                throw new InvalidOperationException("Train route is empty.");

            schedule = new float[ScheduleSamples + 1];
            float size = RouteLength / ScheduleSamples;
            for (int i = 1; i <= ScheduleSamples; i++)
            {
                float turn = 0f;
                foreach (float offset in carriageOffsets ?? new float[] { 0f })
                {
                    var a = Direction((i - 1) * size + offset);
                    var b = Direction(i * size + offset);
                    // Turn rate in degrees per metre across this sample, taking the worst value
                    // over all carriages.
                    turn = Mathf.Max(turn, Quaternion.Angle(a, b) / size);
                }
                // Degrees per second divided by degrees per metre gives metres per second. For
                // example, a bend of 20 deg/m with a limit of 22 caps speed at 1.1 m/s, below the
                // default 2.1.
                float safeSpeed = Mathf.Min(Mathf.Max(0.01f, metresPerSecond), Mathf.Max(1f, maxTurnDegreesPerSecond) / Mathf.Max(0.0001f, turn));
                schedule[i] = schedule[i - 1] + size / safeSpeed;
            }

            // Fractional sample index of the start distance; lower is capped so that lower + 1
            // stays inside the schedule.
            float start = Mathf.Repeat(startingDistance, RouteLength) / size;
            int lower = Mathf.Min(ScheduleSamples - 1, (int)start);
            startTime = Mathf.Lerp(schedule[lower], schedule[lower + 1], start - lower);
        }
        void Awake() { RebuildRoute(); Evaluate(0.0); }
        /// <summary>
        /// Re-enabling restarts the clock, so the train goes back to startingDistance.
        /// </summary>
        void OnEnable() => elapsed = 0.0;
        void Update() { elapsed += Time.deltaTime; Evaluate(elapsed); }

        public Vector3 Sample(double distance)
        {
            if (cumulative == null) RebuildRoute();
            // Also wraps negative distances: with length 100, -5 becomes 95.
            float d = (float)(((distance % RouteLength) + RouteLength) % RouteLength);
            int lo = 0, hi = cumulative.Length - 1;
            // Binary search for the route segment whose cumulative range contains d.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (cumulative[mid] <= d) lo = mid; else hi = mid;
            }
            return Vector3.Lerp(route[lo], route[hi], Mathf.InverseLerp(cumulative[lo], cumulative[hi], d));
        }

        public void Evaluate(double seconds)
        {
            if (cumulative == null) RebuildRoute();
            if (carriages == null || carriageOffsets == null || carriages.Length != carriageOffsets.Length) return;
            double lead = DistanceAtTime(seconds);
            // Carriages are grouped under non-skinned container transforms,
            // so Unity cannot compute render bounds for the moving skinned body.
            // Use a static local-space envelope and avoid a per-frame allocation.
            var bounds = default(Bounds);
            bool initialised = false;
            for (int i = 0; i < carriages.Length; i++)
            {
                if (!carriages[i]) continue;
                double distance = lead + carriageOffsets[i];
                // Samples half a wheelbase each way and uses their midpoint, so on curves the body
                // sits on the chord between the two points.
                var front = Sample(distance - wheelbase * 0.5);
                var back = Sample(distance + wheelbase * 0.5);
                var position = (front + back) * 0.5f + Vector3.up * railHeight;
                carriages[i].localPosition = position;
                carriages[i].localRotation = Direction(distance);
                // A fixed 10 x 5 x 10 box per carriage, raised 1.5 above its rail position; all
                // the boxes are merged into one envelope.
                var carriageBounds = new Bounds(position + Vector3.up * 1.5f, new Vector3(10f, 5f, 10f));
                if (initialised)
                    bounds.Encapsulate(carriageBounds);
                else
                {
                    bounds = carriageBounds;
                    initialised = true;
                }
            }
            if (trainRenderer && initialised)
                trainRenderer.localBounds = bounds;
        }

        Quaternion Direction(double d)
        {
            var tangent = Sample(d + wheelbase * 0.5) - Sample(d - wheelbase * 0.5);
            // Coincident samples give no direction, so identity is used.
            return tangent.sqrMagnitude <= 0.00001f ? Quaternion.identity : Quaternion.LookRotation(tangent, Vector3.up);
        }
        public double DistanceAtTime(double seconds)
        {
            if (schedule == null) RebuildRoute();
            // Shifts by startTime and wraps into a single lap, negative seconds included.
            float time = (float)((((seconds + startTime) % CycleSeconds) + CycleSeconds) % CycleSeconds);
            int lo = 0, hi = ScheduleSamples;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (schedule[mid] <= time) lo = mid; else hi = mid;
            }
            // Samples are equally spaced, so the fractional index maps linearly back to distance.
            return (lo + Mathf.InverseLerp(schedule[lo], schedule[hi], time)) * RouteLength / ScheduleSamples;
        }
    }
}

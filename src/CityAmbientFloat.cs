using System;
using UnityEngine;

namespace AnimationCity
{
    /// <summary>
    /// Applies low-amplitude periodic drift and sway. The initial local pose remains the anchor;
    /// all terms are zero at t=0 and the motion loops seamlessly every period.
    /// </summary>
    [DefaultExecutionOrder(-200), DisallowMultipleComponent]
    public sealed class CityAmbientFloat : MonoBehaviour
    {
        [Tooltip("Local movement radius in metres. The initial pose is preserved at time zero.")]
        public Vector3 movement = new(2f, .5f, 1f);
        [Min(1f), Tooltip("Seconds for a complete seamless cycle.")]
        public float period = 100f;
        [Range(0f, 360f)] public float phaseDegrees = 0f;
        public Vector3 swayDegrees = new(1f, 3f, 1.5f);

        [SerializeField, HideInInspector] private Vector3 anchorPosition;
        [SerializeField, HideInInspector] private Quaternion anchorRotation = Quaternion.identity;
        [SerializeField, HideInInspector] private bool hasAnchor;
        private double elapsed;

        /// <summary>Stores the current local pose as the anchor.</summary>
        public void CaptureAnchor()
        {
            anchorPosition = transform.localPosition;
            anchorRotation = transform.localRotation;
            hasAnchor = true;
        }

        void Awake() { if (!hasAnchor) CaptureAnchor(); }
        /// <summary>
        /// Each enable restarts the cycle at t=0, where the offset is zero, so there is no jump
        /// from the anchor.
        /// </summary>
        void OnEnable() { elapsed = 0d; }

        void Update()
        {
            elapsed += Time.deltaTime;
            Evaluate(elapsed);
        }

        /// <summary>Deterministic sample at exact animation time.</summary>
        public void Evaluate(double seconds)
        {
            // Evaluate may run before Awake, for example from editor tooling, so it captures the
            // anchor on demand.
            if (!hasAnchor) CaptureAnchor();
            double phase = phaseDegrees * Math.PI / 180d;
            // The base frequency and its second harmonic trace a looping Lissajous path.
            // At t=0 each term is identically zero.
            double theta = (seconds % Math.Max(1f, period)) * Math.PI * 2d / Math.Max(1f, period);
            // The phase sine and cosine are subtracted so each axis starts at exactly zero
            // whatever phaseDegrees is. Example: with phase 0 and movement x 2, x reaches 2 m at a
            // quarter period.
            Vector3 motion = new(
                (float)(Math.Sin(theta + phase) - Math.Sin(phase)),
                (float)(Math.Sin(2.0 * theta + phase) - Math.Sin(phase)),
                (float)(Math.Cos(theta + phase) - Math.Cos(phase)));
            transform.localPosition = anchorPosition + Vector3.Scale(movement, motion);
            // The sway terms are also zero at t=0, so the rotation starts exactly at the anchor.
            Vector3 sway = new((float)Math.Sin(theta), (float)Math.Sin(theta + phase) - (float)Math.Sin(phase), (float)Math.Sin(2.0 * theta));
            transform.localRotation = anchorRotation * Quaternion.Euler(Vector3.Scale(swayDegrees, sway));
        }

        public void RestoreAnchor()
        {
            if (hasAnchor)
            {
                transform.localPosition = anchorPosition;
                transform.localRotation = anchorRotation;
            }
        }

        void OnDisable() => RestoreAnchor();
    }
}

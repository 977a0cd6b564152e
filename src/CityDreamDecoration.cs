/*
 * Animates a decoration around the local position and rotation it had in Start. The wave angle is
 * time times speed plus phase. PaperPlane follows a looping orbit and turns to face along its
 * path; every other motion bobs up and down with a slight sway.
 */
using UnityEngine;

namespace AnimationCity {
    public sealed class CityDreamDecoration : MonoBehaviour {
        public enum Motion { Bob, PaperPlane, Lantern }
        public Motion motion;
        public float amplitude = .45f;
        public float speed = .5f;
        public float phase;
        Vector3 rest;
        Quaternion rotation;
        void Start() { rest = transform.localPosition; rotation = transform.localRotation; }
        void Update() {
            float wave = Time.time * speed + phase;
            if (motion == Motion.PaperPlane) {
                transform.localPosition = rest + new Vector3(Mathf.Sin(wave) * amplitude, Mathf.Sin(wave * .8f) * .65f, Mathf.Cos(wave) * amplitude * .65f);
                // This is the derivative of the position offset, so the plane faces the way it
                // travels; the vertical .52 is .65 times the .8 frequency.
                Vector3 direction = new Vector3(Mathf.Cos(wave) * amplitude, Mathf.Cos(wave * .8f) * .52f, -Mathf.Sin(wave) * amplitude * .65f);
                if (direction.sqrMagnitude > .001f) transform.localRotation = Quaternion.LookRotation(direction.normalized) * Quaternion.Euler(0, 0, -Mathf.Sin(wave) * 12);
            } else {
                transform.localPosition = rest + Vector3.up * (Mathf.Sin(wave) * amplitude);
                transform.localRotation = rotation * Quaternion.Euler(0, Mathf.Sin(wave * .7f) * 7, Mathf.Sin(wave) * 3);
            }
        }
    }
}

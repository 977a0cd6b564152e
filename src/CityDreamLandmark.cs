/*
 * Pulses a landmark's halo while it is highlighted and keeps its label facing the way the main
 * camera faces, tinting it blue when discovered, gold when highlighted and pale otherwise.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AnimationCity {
    public sealed class CityDreamLandmark : MonoBehaviour {
        public Transform halo;
        public bool highlight, discovered;
        public TextMeshPro label;
        Vector3 scale;
        void Start() { if (halo) scale = halo.localScale; }
        void Update() {
            // The pulse swings about 2.8% around the scale captured in Start.
            if (halo) halo.localScale = scale * (highlight ? 1 + Mathf.Sin(Time.time * 1.7f) * .028f : 1);
            if (label) {
                if (Camera.main) label.transform.rotation = Camera.main.transform.rotation;
                label.color = discovered ? new Color(.55f, .87f, 1) : highlight ? new Color(1, .87f, .4f) : new Color(.9f, .88f, .72f);
            }
        }
    }
}

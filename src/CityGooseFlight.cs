/*
 * Moves one bird around an elliptical loop and switches its animator between flapping and gliding
 * on a fixed timetable computed from elapsed time. Evaluate depends only on the seconds passed in,
 * so the same time gives the same pose and mode. When externalMotion is set, only the animation
 * part runs and another script moves the transform.
 */
using UnityEngine;

namespace AnimationCity
{
    // One bird's flight. This small controller alternates the flapping and
    // gliding clips deterministically, and flies its own loop unless moved
    // by an outside controller.
    [DefaultExecutionOrder(-180)]
    public sealed class CityGooseFlight : MonoBehaviour
    {
        public Animator animator;
        public Vector3 routeCenter=new Vector3(0f,39f,28f);
        public Vector2 routeRadius=new Vector2(45f,38f);
        [Min(10f)] public float routeSeconds=53f;
        public float altitudeVariation=2.3f;
        public float routePhaseDegrees=215f;
        [Min(1f)] public float flapSeconds=5.4f;
        [Min(1f)] public float glideSeconds=6.3f;
        public float animationPhase;
        /// <summary>
        /// The flock sets this each frame so the bird's own loop is skipped.
        /// </summary>
        public bool externalMotion;
        [Range(0f,1f)] public float wingBeatPhase;
        public bool Gliding { get; private set; }
        public int ModeChanges { get; private set; }
        private double elapsed;
        private bool initialized;
        private void Start() { Evaluate(0); }
        private void Update() { elapsed+=Time.deltaTime; Evaluate(elapsed); }
        public void Evaluate(double seconds)
        {
            if(!externalMotion)
            {
                // One lap per routeSeconds, shifted by routePhaseDegrees.
                float angle=(float)(seconds%routeSeconds)/routeSeconds*Mathf.PI*2+routePhaseDegrees*Mathf.Deg2Rad;
                // The derivative of the position below, so the bird faces along its path; altitude
                // rises and falls twice per lap.
                Vector3 tangent=new Vector3(-routeRadius.x*Mathf.Sin(angle),altitudeVariation*2*Mathf.Cos(angle*2),routeRadius.y*Mathf.Cos(angle));
                transform.position=routeCenter+new Vector3(routeRadius.x*Mathf.Cos(angle),altitudeVariation*Mathf.Sin(angle*2),routeRadius.y*Mathf.Sin(angle));
                // Banks the bird 10 degrees about its forward axis.
                transform.rotation=Quaternion.LookRotation(tangent.normalized,Vector3.up)*Quaternion.AngleAxis(-10,Vector3.forward);
            }
            // The cycle is flapSeconds plus glideSeconds, 11.7 s by default. For example, at 6 s
            // with phase 0, 6 ≥ 5.4, so the bird glides.
            bool gliding=(seconds+animationPhase)%(flapSeconds+glideSeconds)>=flapSeconds;
            if(!initialized||gliding!=Gliding)
            {
                Gliding=gliding; ModeChanges++;
                if(animator&&Application.isPlaying)
                {
                    // The first call starts the clip directly at wingBeatPhase, and later changes
                    // crossfade over 0.75 s; ModeChanges counts both.
                    if(!initialized)animator.Play(gliding?"Gliding":"Flapping",0,wingBeatPhase);
                    else animator.CrossFadeInFixedTime(gliding?"Gliding":"Flapping",.75f);
                }
                initialized=true;
            }
        }
    }
}

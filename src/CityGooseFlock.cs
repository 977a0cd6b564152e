/*
 * Flies its members as one formation around an elliptical route, morphing between a line abreast
 * and a V on a repeating timetable. FrameAt gives the route point and a level heading, PositionAt
 * adds each bird's slot, and Evaluate writes those poses to the members each frame. Its execution
 * order of -200 runs before the birds' -180, so members are already marked externalMotion and
 * placed when they evaluate.
 */
using UnityEngine;

namespace AnimationCity
{
    [DefaultExecutionOrder(-200)]
    public sealed class CityGooseFlock : MonoBehaviour
    {
        /// <summary>
        /// The lane is the index minus 4, so nine slots give lanes -4 to 4 around the centre bird
        /// at index 4.
        /// </summary>
        public CityGooseFlight[] members=new CityGooseFlight[9];
        public Vector3 routeCenter=new Vector3(0f,58f,25f);
        public Vector2 routeRadius=new Vector2(50f,40f);
        public float routeSeconds=58f;
        public float routePhaseDegrees=215f;
        public float altitudeVariation=1.6f;
        public float sideSpacing=3.9f;
        public float vDepth=3f;
        public float lineHoldSeconds=9f;
        public float vHoldSeconds=12f;
        public float transitionSeconds=10f;
        public float FormationBlend { get; private set; }
        /// <summary>
        /// Default cycle: 9 + 12 + 2 × 10 = 41 s.
        /// </summary>
        public float FormationCycle => lineHoldSeconds+vHoldSeconds+2*transitionSeconds;
        private double elapsed;
        public double Elapsed => elapsed;
        private void Start() { Evaluate(0); }
        private void Update() { elapsed+=Time.deltaTime; Evaluate(elapsed); }
        public float BlendAt(double seconds)
        {
            // With the defaults, 0–9 s is the line (0), 9–19 s eases to the V, 19–31 s holds the V
            // (1), and 31–41 s eases back.
            float t=Mathf.Repeat((float)seconds,FormationCycle);
            if(t<lineHoldSeconds)return 0;
            t-=lineHoldSeconds;
            if(t<transitionSeconds)return Smooth(t/transitionSeconds);
            t-=transitionSeconds;
            if(t<vHoldSeconds)return 1;
            t-=vHoldSeconds;
            return 1-Smooth(t/transitionSeconds);
        }
        /// <summary>
        /// Smootherstep, 6t^5 − 15t^4 + 10t^3, which starts and ends with zero speed and
        /// acceleration.
        /// </summary>
        private static float Smooth(float t){return t*t*t*(t*(t*6-15)+10);}
        public void FrameAt(double seconds,out Vector3 center,out Quaternion frame)
        {
            float a=(float)(seconds/routeSeconds*Mathf.PI*2)+routePhaseDegrees*Mathf.Deg2Rad;
            center=routeCenter+new Vector3(routeRadius.x*Mathf.Cos(a),altitudeVariation*Mathf.Sin(2*a),routeRadius.y*Mathf.Sin(a));
            // The heading ignores the altitude term, so the formation frame stays level.
            frame=Quaternion.LookRotation(new Vector3(-routeRadius.x*Mathf.Sin(a),0,routeRadius.y*Mathf.Cos(a)));
        }
        public Vector3 PositionAt(int index,double seconds)
        {
            FrameAt(seconds,out var center,out var frame);
            // The back offset grows with lane distance and blend; for example, index 0 at full V
            // sits 15.6 m to the side and 12 m back.
            int lane=index-4; float back=Mathf.Abs(lane)*vDepth*BlendAt(seconds);
            return center+frame*new Vector3(lane*sideSpacing,0,-back);
        }
        public void Evaluate(double seconds)
        {
            FormationBlend=BlendAt(seconds);
            FrameAt(seconds,out var center,out var frame); transform.SetPositionAndRotation(center,frame);
            for(int i=0;i<members.Length;i++) if(members[i])
            {
                members[i].externalMotion=true;
                var p=PositionAt(i,seconds);
                // A central difference over ±0.025 s gives each bird its own direction, including
                // sideways drift while the formation reshapes.
                var tangent=(PositionAt(i,seconds+.025)-PositionAt(i,seconds-.025)).normalized;
                // Banks each bird 8 degrees.
                members[i].transform.SetPositionAndRotation(p,Quaternion.LookRotation(tangent,Vector3.up)*Quaternion.AngleAxis(8,Vector3.forward));
            }
        }
    }
}

/*
 * Keeps the camera at an offset from a target; the mouse wheel scales the offset and right-drag
 * rotates it around the target. Each frame LateUpdate applies input, then ResolvePosition
 * sphere-casts from the focus point along the offset and, if geometry is too close, tries other
 * bearings around the target. Large corrections jump at once and small ones are smoothed, while
 * Snap places the camera immediately.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace AnimationCity
{
    [RequireComponent(typeof(Camera))]
    public sealed class CityFollowCamera : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset = new Vector3(-5.4f, 6.8f, -8f);
        public float targetHeight = 1f;
        public float smoothTime = 0.16f;
        public bool acceptOrbitInput=true;
        public float orbitSensitivity=2.6f;
        public float minPitch=-15f;
        public float maxPitch=80f;
        public bool acceptZoomInput=true;
        public float minZoomDistance=2.5f, maxZoomDistance=32f;
        public float zoomSensitivity=.13f;
        /// <summary>
        /// SmoothDamp's running velocity. It is zeroed whenever the camera jumps, so no stale
        /// motion carries over.
        /// </summary>
        private Vector3 velocity;
        /// <summary>
        /// True only while a right-drag that began outside the UI is held.
        /// </summary>
        private bool dragging;
        public void Zoom(float wheelSteps)
        {
            // Exponential zoom keeps each wheel step proportional: a 10 m offset and one step in
            // gives 10 × e^-0.13 ≈ 8.8 m, then the clamp to 2.5–32 m applies.
            float distance=Mathf.Clamp(offset.magnitude*Mathf.Exp(-wheelSteps*zoomSensitivity),minZoomDistance,maxZoomDistance);
            // A near-zero offset has no direction, so a default back-and-up direction is used.
            offset=(offset.sqrMagnitude>.001f?offset.normalized:new Vector3(0,.5f,-1).normalized)*distance;
        }
        public void Orbit(Vector2 mouseDelta)
        {
            // Converts the offset to yaw and pitch, adds the mouse delta and rebuilds it. A radius
            // below 1.3 is raised to 1.3, and pitch stays within minPitch to maxPitch so the
            // camera cannot flip over the top.
            float current=Mathf.Max(1.3f,offset.magnitude);
            float yaw=Mathf.Atan2(offset.x,offset.z)*Mathf.Rad2Deg+mouseDelta.x*orbitSensitivity;
            float pitch=Mathf.Clamp(Mathf.Asin(Mathf.Clamp(offset.y/current,-1,1))*Mathf.Rad2Deg-mouseDelta.y*orbitSensitivity,minPitch,maxPitch);
            float flat=Mathf.Cos(pitch*Mathf.Deg2Rad)*current;
            offset=new Vector3(Mathf.Sin(yaw*Mathf.Deg2Rad)*flat,Mathf.Sin(pitch*Mathf.Deg2Rad)*current,Mathf.Cos(yaw*Mathf.Deg2Rad)*flat);
        }
        private float Clearance(Vector3 focus,Vector3 direction,float length)
        {
            float result=length;
            // Casts a sphere of radius 0.25 on all layers, ignoring triggers.
            var hits=Physics.SphereCastAll(focus,.25f,direction,length,~0,QueryTriggerInteraction.Ignore);
            foreach(var hit in hits)
            {
                // The target and its children never block the view.
                if(hit.transform==target||hit.transform.IsChildOf(target))continue;
                // Stops 0.22 short of each hit but never closer than 0.35; for example, a wall at
                // 3 m gives 2.78.
                result=Mathf.Min(result,Mathf.Max(.35f,hit.distance-.22f));
            }
            return result;
        }
        private Vector3 ResolvePosition(Vector3 focus)
        {
            Vector3 d=offset.normalized;float requested=offset.magnitude;float distance=Clearance(focus,d,requested);
            // With less than 2.2 m of room, tries eight bearings around the target, each tilted
            // upward, and prefers small turns by subtracting 0.008 per degree (turning 180° costs
            // 1.44). A bearing must give at least 2.2 m and beat the blocked distance; otherwise
            // the short original direction is kept.
            if(distance<2.2f)
            {
                float best=distance;Vector3 flatDirection=new Vector3(d.x,0,d.z).normalized;
                foreach(float yaw in new[]{0f,35,-35,70,-70,110,-110,180})
                {
                    Vector3 dir=(Quaternion.Euler(0,yaw,0)*flatDirection+Vector3.up*.8f).normalized;
                    float clear=Clearance(focus,dir,requested);float score=clear-Mathf.Abs(yaw)*.008f;
                    if(clear>=2.2f&&score>best){best=score;distance=clear;d=dir;}
                }
            }
            return focus+d*distance;
        }

        public void Snap()
        {
            if(!target) return;
            var focus=target.position+Vector3.up*targetHeight;
            transform.position=ResolvePosition(focus);
            transform.LookAt(focus);
            velocity = Vector3.zero;
        }

        private void Start() { Snap(); }

        private void LateUpdate()
        {
            if (!target) return;
            if(acceptZoomInput&&(!EventSystem.current||!EventSystem.current.IsPointerOverGameObject()))
            {
                float wheel=Input.mouseScrollDelta.y;
                if(Mathf.Abs(wheel)>.001f)Zoom(wheel);
            }
            if(acceptOrbitInput)
            {
                if(Input.GetMouseButtonDown(1))dragging=!EventSystem.current||!EventSystem.current.IsPointerOverGameObject();
                if(!Input.GetMouseButton(1))dragging=false;
                if(dragging)Orbit(new Vector2(Input.GetAxisRaw("Mouse X"),Input.GetAxisRaw("Mouse Y")));
            }
            var focus=target.position+Vector3.up*targetHeight;
            var desired=ResolvePosition(focus);
            // Any obstruction correction bigger than 0.2 m (0.04 squared) is applied instantly so
            // the camera does not ease through geometry; otherwise it follows smoothly.
            if((desired-(focus+offset)).sqrMagnitude>.04f){transform.position=desired;velocity=Vector3.zero;}
            else transform.position=Vector3.SmoothDamp(transform.position,desired,ref velocity,smoothTime);
            transform.LookAt(focus);
        }
        /// <summary>
        /// Losing window focus ends a drag, as does disabling the component.
        /// </summary>
        private void OnApplicationFocus(bool focus) { if(!focus) dragging=false; }
        private void OnDisable() { dragging=false; }
    }
}

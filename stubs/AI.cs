// A plain stand-in for the Unity engine's navigation: the navmesh is the ground plane y = 0
// (within the area the start gives it); paths are straight and complete, and agents walk them.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners = Array.Empty<Vector3>();
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Stand-in only: the part of the plane y = 0 that is walkable (x, z), set by the start with its ground.</summary>
        public static Rect area = new(-1e6f, -1e6f, 2e6f, 2e6f);

        internal static Vector3 Nearest(Vector3 p) =>
            new(Mathf.Clamp(p.x, area.xMin, area.xMax), 0, Mathf.Clamp(p.z, area.yMin, area.yMax));
        internal static bool OnMesh(Vector3 p) => Mathf.Abs(p.y) < .05f && Nearest(p).x == p.x && Nearest(p).z == p.z;

        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 p = Nearest(source);
            float d = Vector3.Distance(p, source);
            hit = d <= maxDistance ? new NavMeshHit { position = p, normal = Vector3.up, distance = d, hit = true } : default;
            return hit.hit;
        }
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(source, out hit, maxDistance, filter.areaMask);
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, stoppingDistance, angularSpeed = 120, acceleration = 8;
        public bool updateRotation = true, isStopped;
        public int areaMask = NavMesh.AllAreas, agentTypeID;
        public bool hasPath { get; private set; }
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathComplete;
        public float remainingDistance { get; private set; }
        public Vector3 velocity { get; private set; }
        public Vector3 desiredVelocity { get; private set; }
        public Vector3 destination { get; private set; }
        public bool isOnNavMesh => live && NavMesh.OnMesh(transform.position);

        public bool Warp(Vector3 position)
        {
            transform.position = position;
            ResetPath();
            return isOnNavMesh;
        }
        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh) return;
            transform.position = NavMesh.Nearest(transform.position + new Vector3(offset.x, 0, offset.z));
        }
        public bool CalculatePath(Vector3 target, NavMeshPath path)
        {
            path.corners = Array.Empty<Vector3>();
            path.status = NavMeshPathStatus.PathInvalid;
            if (!isOnNavMesh || !NavMesh.OnMesh(target)) return false;
            path.corners = new[] { transform.position, target };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path.status != NavMeshPathStatus.PathComplete) { ResetPath(); return false; }
            destination = path.corners[^1];
            hasPath = true;
            pathStatus = NavMeshPathStatus.PathComplete;
            remainingDistance = Vector3.Distance(transform.position, destination);
            return true;
        }
        public bool SetDestination(Vector3 target)
        {
            var path = new NavMeshPath();
            return NavMesh.SamplePosition(target, out NavMeshHit hit, 5, areaMask) && CalculatePath(hit.position, path) && SetPath(path);
        }
        public void ResetPath()
        {
            hasPath = false;
            remainingDistance = 0;
            velocity = desiredVelocity = Vector3.zero;
        }

        internal void Tick(float dt)
        {
            if (!hasPath || !isOnNavMesh) { velocity = desiredVelocity = Vector3.zero; return; }
            Vector3 to = destination - transform.position; to.y = 0;
            float distance = to.magnitude;
            desiredVelocity = distance > stoppingDistance ? to / Mathf.Max(distance, 1e-5f) * speed : Vector3.zero;
            if (isStopped || distance <= stoppingDistance) { velocity = Vector3.zero; remainingDistance = distance; return; }
            float step = speed * dt;
            if (step >= distance)
            {
                transform.position = destination;
                velocity = desiredVelocity = Vector3.zero;
                remainingDistance = 0;
                return;
            }
            transform.position += to / distance * step;
            velocity = desiredVelocity;
            remainingDistance = distance - step;
            if (updateRotation) transform.rotation = Quaternion.LookRotation(to);
        }
    }
}

// A plain stand-in for the Unity engine's physics: every collider is an axis-aligned box
// (rotation ignored); ray and sphere casts test them all, and CharacterController.Move slides
// axis by axis and stops against solid boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal bool Usable => Alive && enabled && gameObject.activeInHierarchy;
        /// <summary>The world box.</summary>
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                // The box keeps local axes and ignores rotation, so a rotated collider reports its
                // unrotated size. Unity's bounds is the world box that encloses the rotated shape.
                Vector3 s = transform.lossyScale, d = Vector3.Scale(size, s);
                return new Bounds(transform.position + Vector3.Scale(center, s), new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y), Mathf.Abs(d.z)));
            }
        }
    }

    public sealed class ControllerColliderHit
    {
        public CharacterController controller;
        public Collider collider;
        public Vector3 point, normal, moveDirection;
        public float moveLength;
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
    }

    public sealed class CharacterController : Collider
    {
        public float radius = .5f, height = 2, stepOffset = .3f;
        public Vector3 center = new(0, 1, 0);
        public bool isGrounded { get; private set; }
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // The controller is a box here, not Unity's capsule, so its corners block where a
                // capsule would slide past.
                return new Bounds(transform.position + Vector3.Scale(center, s), new Vector3(radius * 2 * s.x, Mathf.Max(height, radius * 2) * s.y, radius * 2 * s.z));
            }
        }

        /// <summary>
        /// Unlike Unity's Move, this one never uses stepOffset to climb a ledge.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Usable) return CollisionFlags.None;
            const float skin = .001f;
            var others = Physics.Solid().Where(c => c != this && !c.transform.IsChildOf(transform)).ToList();
            var flags = CollisionFlags.None;
            var touched = new List<ControllerColliderHit>();
            foreach (int axis in new[] { 1, 0, 2 })
            {
                float wanted = motion[axis], allowed = wanted;
                if (wanted == 0) continue;
                Bounds self = bounds;
                Collider blocker = null;
                foreach (var other in others)
                {
                    Bounds b = other.bounds;
                    if (!Overlaps(self, b, axis, skin)) continue;
                    float gap = wanted > 0 ? b.min[axis] - self.max[axis] : b.max[axis] - self.min[axis];
                    if (wanted > 0 && gap >= -skin && gap < allowed) { allowed = Mathf.Max(0, gap); blocker = other; }
                    if (wanted < 0 && gap <= skin && gap > allowed) { allowed = Mathf.Min(0, gap); blocker = other; }
                }
                Vector3 step = Vector3.zero; step[axis] = allowed;
                transform.position += step;
                if (blocker == null) continue;
                Vector3 normal = Vector3.zero; normal[axis] = wanted > 0 ? -1 : 1;
                flags |= axis != 1 ? CollisionFlags.Sides : wanted < 0 ? CollisionFlags.Below : CollisionFlags.Above;
                Bounds now = bounds;
                Vector3 point = now.center; point[axis] = wanted > 0 ? now.max[axis] : now.min[axis];
                touched.Add(new ControllerColliderHit { controller = this, collider = blocker, point = point, normal = normal, moveDirection = motion.normalized, moveLength = motion.magnitude });
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            foreach (var hit in touched) EngineLoop.SendToObject(gameObject, "OnControllerColliderHit", hit);
            return flags;
        }

        static bool Overlaps(Bounds a, Bounds b, int axis, float skin)
        {
            for (int i = 0; i < 3; i++)
                if (i != axis && (a.max[i] <= b.min[i] + skin || b.max[i] <= a.min[i] + skin)) return false;
            return true;
        }
    }

    public static class Physics
    {
        internal static IEnumerable<Collider> Solid() => Queried(QueryTriggerInteraction.Ignore);
        static IEnumerable<Collider> Queried(QueryTriggerInteraction q) =>
            EngineLoop.components.OfType<Collider>().Where(c => c.Usable && (!c.isTrigger || q != QueryTriggerInteraction.Ignore)).ToList();

        /// <summary>
        /// Empty in this stub, unlike Unity, where it pushes transform changes into the physics
        /// scene. Queries here read each transform as they run.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>Slab test: the entry distance and face normal of a ray that starts outside the box.</summary>
        static bool Enter(Vector3 origin, Vector3 dir, Bounds box, out float distance, out Vector3 normal)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            normal = Vector3.zero; distance = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < box.min[i] || origin[i] > box.max[i]) return false;
                    continue;
                }
                float t1 = (box.min[i] - origin[i]) / dir[i], t2 = (box.max[i] - origin[i]) / dir[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tMin) { tMin = near; normal = Vector3.zero; normal[i] = dir[i] > 0 ? -1 : 1; }
                tMax = Mathf.Min(tMax, far);
            }
            if (tMin > tMax || tMin < 0) return false;
            distance = tMin;
            return true;
        }

        static bool Inside(Vector3 p, Bounds b) =>
            p.x > b.min.x && p.x < b.max.x && p.y > b.min.y && p.y < b.max.y && p.z > b.min.z && p.z < b.max.z;

        /// <summary>
        /// layerMask is ignored in this stub, unlike Unity, which skips colliders on layers outside
        /// the mask.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Queried(queryTriggerInteraction))
                if (Enter(ray.origin, ray.direction, c.bounds, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = ray.origin + ray.direction * d, normal = n, distance = d, collider = c });
            return hits.ToArray();
        }

        /// <summary>The sphere sweeps as its centre against each box grown by the radius; boxes it starts in report distance 0.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (var c in Queried(queryTriggerInteraction))
            {
                // The grown box has square corners, so a sweep past a box corner can hit where
                // Unity's rounded sphere sweep would miss. layerMask is ignored here as well.
                Bounds grown = c.bounds;
                grown.size += Vector3.one * radius * 2;
                if (Inside(origin, grown))
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -direction, distance = 0, collider = c });
                else if (Enter(origin, direction, grown, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + direction * d - n * radius, normal = n, distance = d, collider = c });
            }
            return hits.ToArray();
        }
    }
}

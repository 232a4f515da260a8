// Stand-in for Unity's engine (UnityEngine): colliders, Rigidbody and Physics queries over the colliders' world
// bounds (no simulation).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Physics queries look only at boxes: each collider type gives a local box, its world bounds
    /// are the axis-aligned box around that box's eight transformed corners, and Candidates filters
    /// enabled colliders by trigger setting and layer before raycasts and overlaps test those world
    /// boxes. Sphere, capsule and mesh shapes are never tested exactly as in Unity.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        private bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool isTrigger { get; set; }
        public Bounds bounds { get { return WorldBox(LocalBox()); } }
        internal virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.zero); }

        internal Bounds WorldBox(Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return b;
        }

        // The nearest point on the collider's box (taken in the collider's own axes).
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds local = LocalBox();
            Vector3 p = transform.InverseTransformPoint(position);
            return transform.TransformPoint(local.ClosestPoint(p));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() { return new Bounds(center, size); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox() { return new Bounds(center, Vector3.one * (radius * 2f)); }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBox() { return new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f)); }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox() { return sharedMesh != null ? sharedMesh.bounds : base.LocalBox(); }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal acts as Collide here, with no global setting read; Unity follows
            // Physics.queriesHitTriggers.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                // A ray that meets a collider's world box counts as a hit even where it misses the
                // real sphere, capsule or mesh, which Unity would not report.
                if (!b.IntersectRay(origin, d, out float t) || t > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + d * t, distance = t, collider = c });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The box tested is the axis-aligned box around the rotated query box, so a rotated
            // query can report colliders that Unity's exact oriented test would not.
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x,
                    (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
            int n = System.Math.Min(found.Length, results.Length);
            System.Array.Copy(found, results, n);
            return n;
        }
    }
}

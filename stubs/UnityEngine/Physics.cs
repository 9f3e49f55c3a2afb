// Stand-in for UnityEngine's physics: colliders, LayerMask and Physics queries. Raycasts and overlaps test
// the enabled BoxColliders on active objects through their world bounds; masks and triggers are honoured.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask() { Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI"; }
        public int value { get; set; }
        public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        /// <summary>Stand-in only: the game's project settings name its layers through this.</summary>
        public static void DefineLayer(int layer, string layerName) { Names[layer] = layerName; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = size * 0.5f;
                Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
                Vector3 ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(m.MultiplyPoint3x4(center), ext * 2f);
            }
        }
    }

    /// <summary>
    /// This component has an empty body: it has no mass or velocity and takes no part in any
    /// simulation. Its only use is as a component type.
    /// </summary>
    public sealed class Rigidbody : Component { }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            Object.ActiveInstances(typeof(Collider)).Cast<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Ray ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // The ray is tested against the collider's axis-aligned world bounds. A rotated
                // BoxCollider is therefore hit wherever its enclosing box is hit. Unity tests the
                // oriented box itself. The overlap queries below widen shapes in the same way.
                Bounds b = c.bounds;
                // As in Unity, a ray that starts inside a collider does not hit it.
                if (b.Contains(origin) || !b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                Vector3 p = ray.GetPoint(d);
                hits.Add(new RaycastHit { point = p, distance = d, normal = FaceNormal(b, p), collider = c });
            }
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray(), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => SegmentSqrDistance(c.bounds, point0, point1) <= radius * radius).ToArray(), results);

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>The squared distance to a box is convex along the segment, so a ternary search finds its minimum.</summary>
        private static float SegmentSqrDistance(Bounds b, Vector3 p0, Vector3 p1)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (b.SqrDistance(Vector3.Lerp(p0, p1, m1)) <= b.SqrDistance(Vector3.Lerp(p0, p1, m2))) hi = m2; else lo = m1;
            }
            return b.SqrDistance(Vector3.Lerp(p0, p1, (lo + hi) * 0.5f));
        }

        private static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 mn = b.min, mx = b.max;
            float[] d = { Math.Abs(p.x - mn.x), Math.Abs(p.x - mx.x), Math.Abs(p.y - mn.y), Math.Abs(p.y - mx.y), Math.Abs(p.z - mn.z), Math.Abs(p.z - mx.z) };
            Vector3[] n = { Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward };
            // On an edge the top or bottom face wins, as a ray landing on a floor's rim hits its top.
            int best = 2;
            foreach (int i in new[] { 3, 0, 1, 4, 5 }) if (d[i] < d[best]) best = i;
            return n[best];
        }
    }
}

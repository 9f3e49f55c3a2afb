using System.Text;
using GameNetcodeStuff;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Casts rays from the camera eye to points on the target and checks that every solid
    /// collider in between is drawn by a scene proxy. An occluder with no proxy would let the
    /// scan show the monster through it (an x-ray), so the view fails with a text containing
    /// "OCCLUSION" and the capture tries another eye. The audit text and hit count are stored on
    /// the inventory.
    /// </summary>
    internal static class PhotoOcclusionAudit
    {
        private const int CollisionMask = ~0x404020;
        private static readonly RaycastHit[] Hits = new RaycastHit[256];

        internal static string Check(PhotoCameraPlan plan, EnemyAI target, PhotoSceneGeometryCollector.Inventory inventory)
        {
            var audit = new StringBuilder();
            inventory.OccluderHitsChecked = 0;
            string failure = "";
            Vector3 eye = plan.Position;
            Bounds b = plan.TargetBounds;
            Vector3 e = b.extents * 0.7f;
            Vector3[] points =
            {
                plan.LookAt, b.center, b.center + Vector3.up * e.y,
                b.center + new Vector3(e.x, 0f, 0f), b.center - new Vector3(e.x, 0f, 0f),
                b.center + new Vector3(0f, 0f, e.z), b.center - new Vector3(0f, 0f, e.z)
            };
            audit.AppendLine("Occlusion audit eye=" + eye.ToString("F3") + " surfaces=" + inventory.Surfaces.Count);
            for (int p = 0; p < points.Length && failure.Length == 0; p++)
            {
                Vector3 toPoint = points[p] - eye;
                float distance = toPoint.magnitude;
                if (distance < 0.01f) continue;
                int count = Physics.RaycastNonAlloc(eye, toPoint / distance, Hits, distance, CollisionMask, QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped the occluder that matters, so it fails closed.
                if (count >= Hits.Length) { failure = "OCCLUSION ray buffer saturated on ray " + p; break; }
                for (int i = 0; i < count; i++)
                {
                    Collider c = Hits[i].collider;
                    if (c == null || c.transform.IsChildOf(target.transform) || c.GetComponentInParent<EnemyAI>() != null
                        || c.GetComponentInParent<PlayerControllerB>() != null) continue;
                    inventory.OccluderHitsChecked++;
                    bool represented = Represented(c, inventory);
                    audit.AppendLine("ray " + p + " hit=" + PhotoWorldRendererFilter.GetPath(c.transform) + " at " + Hits[i].point.ToString("F3")
                        + " distance=" + Hits[i].distance.ToString("F3") + " represented=" + represented);
                    if (!represented)
                    {
                        failure = "OCCLUSION unrepresented occluder '" + c.name + "' at " + Hits[i].point.ToString("F3") + " between camera and target";
                        break;
                    }
                }
            }
            audit.AppendLine(failure.Length == 0 ? "PASS occluderHits=" + inventory.OccluderHitsChecked : "FAIL " + failure);
            inventory.OcclusionAudit = audit.ToString();
            return failure;
        }

        /// <summary>
        /// A hit is represented when its collider's MeshRenderer, found as the collector finds it on
        /// the collider or up to two ancestors, is a selected surface.
        /// </summary>
        private static bool Represented(Collider collider, PhotoSceneGeometryCollector.Inventory inventory)
        {
            Transform ancestor = collider.transform;
            for (int depth = 0; depth < 3 && ancestor != null; depth++, ancestor = ancestor.parent)
            {
                MeshRenderer renderer = ancestor.GetComponent<MeshRenderer>();
                if (renderer != null && inventory.Surfaces.Contains(renderer)) return true;
            }
            return false;
        }
    }
}

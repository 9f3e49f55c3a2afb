// Stand-in for UnityEngine.AI: the NavMesh is the top faces of the floor colliders the game bakes in.
// SamplePosition finds the nearest floor point within maxDistance; CalculatePath is the straight segment,
// partial where a wall or other solid collider (not an agent) stands across it, as walls carve a baked NavMesh.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int areaMask { get; set; } = -1;
        public int agentTypeID { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 0.1f, -1);
        public Vector3 nextPosition { get { return transform.position; } set { transform.position = value; } }
    }

    public static class NavMesh
    {
        private static readonly List<Collider> Floors = new List<Collider>();

        /// <summary>Stand-in only: the game bakes a floor collider's top face into the NavMesh.</summary>
        public static void AddFloor(Collider floor) { if (!Floors.Contains(floor)) Floors.Add(floor); }

        /// <summary>
        /// Both values are fixed in this stub. The count is always 1 and the index is ignored, so
        /// agent type 0 always comes back, whereas Unity reports each agent type set up in the
        /// project.
        /// </summary>
        public static int GetSettingsCount() => 1;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = 0 };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        /// <summary>
        /// This stub ignores the area mask, so every floor counts, unlike Unity, which samples only
        /// the areas in the mask. CalculatePath goes through here, so it ignores its filter too.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (Collider floor in Floors.Where(f => f && f.enabled && f.gameObject.activeInHierarchy))
            {
                Bounds b = floor.bounds;
                Vector3 p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d > maxDistance || d >= best) continue;
                best = d;
                hit = new NavMeshHit { position = p, hit = true };
            }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(sourcePosition, out NavMeshHit a, 0.5f, filter) || !SamplePosition(targetPosition, out NavMeshHit b, 0.5f, filter)) return false;
            Vector3 step = b.position - a.position;
            RaycastHit[] walls = step.sqrMagnitude < 1e-6f ? new RaycastHit[0] : Physics.RaycastAll(a.position + Vector3.up * 0.5f, step.normalized, step.magnitude, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => !Floors.Contains(h.collider) && h.collider.GetComponentInParent<NavMeshAgent>() == null).OrderBy(h => h.distance).ToArray();
            path.corners = walls.Length == 0 ? new[] { a.position, b.position } : new[] { a.position, a.position + step.normalized * walls[0].distance };
            path.status = walls.Length == 0 ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }
}

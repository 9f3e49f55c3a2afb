/*
 * Decides whether a proposed camera spot near an enemy stands on walkable NavMesh inside the same
 * dungeon space as that enemy. TryCreateContext must run first: it finds a structural floor under
 * the target, snaps it to NavMesh for an agent type, and stores the anchor and query filter in a
 * Context. CheckCandidate then tests a proposed floor point in a fixed order (NavMesh snap, eye
 * clearance, near-plane clipping, then a complete and not overly long path back to the anchor) and
 * reports the first failing reason. Revalidate repeats the snap, eye and path checks on a chosen
 * spot. All physics queries share two static result buffers, so each query overwrites the previous
 * query's hits.
 */
using GameNetcodeStuff;
using System;
using UnityEngine;
using UnityEngine.AI;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoInteriorValidator
    {
        private const float SampleRadius = 0.68f;
        private const float MaxHorizontalSnap = 0.58f;
        private const float MaxVerticalSnap = 0.85f;
        private const float MaxFloorMismatch = 0.63f;
        private const float BodyRadius = 0.24f;
        private const int BufferLength = 96;
        /// <summary>
        /// Layer mask used by every physics query here: all layers except the bits set in 0x404020.
        /// </summary>
        private const int CollisionMask = ~0x404020;

        /// <summary>
        /// Shared non-allocating buffers. A query that fills all 96 slots may have been truncated,
        /// so callers treat it as no floor or as a blocking hit rather than trusting the partial
        /// list.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[BufferLength];
        private static readonly RaycastHit[] RayHits = new RaycastHit[BufferLength];

        /// <summary>
        /// Built only by TryCreateContext. Anchor is the NavMesh point every candidate path starts
        /// from, and Filter limits queries to the chosen agent type and area mask.
        /// </summary>
        internal sealed class Context
        {
            internal NavMeshQueryFilter Filter;
            internal Vector3 Anchor;
            internal int AgentType;
            internal int AreaMask;
            internal string AnchorSource = "";
        }

        /// <summary>
        /// Outcome of CheckCandidate. The snap and gap fields stay at -1, and FloorFound and EyeSet
        /// stay false, when the check stops before measuring them. Reason names the first failed
        /// test, or ACCEPT.
        /// </summary>
        internal struct CandidateCheck
        {
            internal bool Accepted;
            internal bool FloorFound;
            internal bool EyeSet;
            internal Vector3 Floor;
            internal Vector3 Eye;
            internal float EyeHeight;
            internal float HorizontalSnap;
            internal float VerticalSnap;
            internal float FloorGap;
            internal string PathStatus;
            internal float PathLength;
            internal string Reason;
            internal string Note;
        }

        internal static bool TryCreateContext(EnemyAI target, PhotoCameraPlacementAudit audit,
            out Context context, out string reason)
        {
            context = null;
            reason = "REJECT_NO_TARGET_NAVMESH_ANCHOR";
            if (target == null) return false;

            NavMeshAgent agent = target.GetComponent<NavMeshAgent>();
            if (agent == null) agent = target.GetComponentInChildren<NavMeshAgent>();
            // -1 sets every area bit, so when there is no agent all NavMesh areas are allowed.
            int areaMask = agent != null ? agent.areaMask : -1;
            int settingsCount = NavMesh.GetSettingsCount();
            // With an agent, only its own agent type is tried. Otherwise up to 12 registered agent
            // settings are tried in index order, and the first one that yields a verified anchor
            // wins.
            int attempts = agent != null ? 1 : Mathf.Min(settingsCount, 12);
            if (attempts == 0)
            {
                audit.Note("No registered NavMesh agent settings were available.");
                return false;
            }

            // Floor support is mandatory even when no dungeon GameObject has a NavMeshAgent.
            // The target root/structural floor defines the level; NavMesh is then sampled
            // against that floor rather than permitting a free-floating zero-height ray.
            Vector3 root = target.transform.position;
            // The ray starts 1.75 above the root and runs 8 down, so the floor can be up to 6.25
            // below the root or up to 1.75 above it.
            bool hasPhysicalFloor = TryStructuralFloor(root + Vector3.up * 1.75f, 8f,
                target, out RaycastHit physicalFloorHit);
            Vector3 verifiedSupportPoint = hasPhysicalFloor ? physicalFloorHit.point : root;
            audit.Note("Anchor root=" + root.ToString("F3") +
                " physicalFloor=" + (hasPhysicalFloor ? verifiedSupportPoint.ToString("F3") : "none") +
                " agent=" + (agent != null ? agent.name : "no NavMeshAgent") +
                " agentOnNavMesh=" + (agent != null && agent.isOnNavMesh));
            if (!hasPhysicalFloor)
            {
                audit.Note("REJECT_NO_TARGET_FLOOR_SUPPORT: no structural dungeon floor below target root");
                reason = "REJECT_NO_TARGET_FLOOR_SUPPORT";
                return false;
            }

            for (int i = 0; i < attempts; i++)
            {
                int agentType = agent != null
                    ? agent.agentTypeID
                    : NavMesh.GetSettingsByIndex(i).agentTypeID;
                var filter = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = areaMask };

                Vector3 sampleOrigin = verifiedSupportPoint;
                // An on-NavMesh agent's own position is used as the sample origin only when it
                // lies within 2.4 of the verified floor. A distant agent position therefore cannot
                // move the anchor.
                if (agent != null && agent.isOnNavMesh)
                {
                    Vector3 agentSample = agent.nextPosition;
                    if (Vector3.Distance(agentSample, verifiedSupportPoint) < 2.4f)
                        sampleOrigin = agentSample;
                }

                // The sample must find NavMesh within 1.2 of the origin, or this agent type is
                // skipped.
                if (!NavMesh.SamplePosition(sampleOrigin, out NavMeshHit hit, 1.2f, filter)) continue;
                float horizontal = Vector2.Distance(new Vector2(hit.position.x, hit.position.z),
                    new Vector2(verifiedSupportPoint.x, verifiedSupportPoint.z));
                float vertical = Mathf.Abs(hit.position.y - verifiedSupportPoint.y);
                // Samples more than 0.85 away sideways, or more than 0.95 away vertically, from
                // the verified floor are skipped as belonging to another spot or level.
                if (horizontal > MaxVerticalSnap || vertical > 0.95f) continue;

                // Verify the NavMesh point has its own structural floor directly beneath it.
                if (!TryStructuralFloor(hit.position + Vector3.up * MaxVerticalSnap,
                    1.65f, target, out RaycastHit floorHit) ||
                    Mathf.Abs(floorHit.point.y - hit.position.y) > MaxFloorMismatch) continue;

                context = new Context
                {
                    Filter = filter,
                    Anchor = hit.position,
                    AgentType = agentType,
                    AreaMask = areaMask,
                    AnchorSource = (agent != null && agent.isOnNavMesh)
                        ? "enemy agent + verified dungeon floor"
                        : "target structural floor + sampled NavMesh"
                };
                audit.Note("Target NavMesh anchor=" + context.Anchor.ToString("F3") +
                    " agentType=" + agentType + " areaMask=" + areaMask +
                    " source=" + context.AnchorSource +
                    " support=" + floorHit.collider.name);
                // An empty reason marks success; on every failure path the reason keeps a REJECT
                // value.
                reason = "";
                return true;
            }

            // The reason is still the initial REJECT_NO_TARGET_NAVMESH_ANCHOR here.
            audit.Note("REJECT_NO_TARGET_NAVMESH_ANCHOR: no same-floor verified sample for matching agent type");
            return false;
        }

        internal static CandidateCheck CheckCandidate(EnemyAI target,
            Context context, Vector3 proposedFloor, float eyeHeight, Vector3 lookAt,
            float fov, float aspect, float nearClip)
        {
            // The defaults make an early return self-describing: unmeasured fields read -1 and
            // PathStatus says the path was not calculated.
            var result = new CandidateCheck
            {
                EyeHeight = eyeHeight,
                PathStatus = "not calculated",
                Reason = "REJECT_UNKNOWN",
                Note = "",
                HorizontalSnap = -1f,
                VerticalSnap = -1f,
                FloorGap = -1f
            };

            // Example: a point 0.6 sideways from the mesh is found within the 0.68 radius, but it
            // then fails the 0.58 sideways-snap limit below.
            if (!NavMesh.SamplePosition(proposedFloor, out NavMeshHit hit, SampleRadius, context.Filter))
            {
                result.Reason = "REJECT_OUTSIDE_NAVMESH";
                return result;
            }
            result.Floor = hit.position;
            result.FloorFound = true;
            result.HorizontalSnap = Vector2.Distance(
                new Vector2(proposedFloor.x, proposedFloor.z), new Vector2(result.Floor.x, result.Floor.z));
            result.VerticalSnap = Mathf.Abs(proposedFloor.y - result.Floor.y);
            if (result.HorizontalSnap > MaxHorizontalSnap)
            {
                result.Reason = "REJECT_NAVMESH_SIDEWAYS_SNAP";
                return result;
            }
            if (result.VerticalSnap > MaxVerticalSnap)
            {
                result.Reason = "REJECT_WRONG_FLOOR";
                return result;
            }

            // The eye is raised from the snapped NavMesh floor, not from the proposed point.
            result.Eye = hit.position + Vector3.up * eyeHeight;
            result.EyeSet = true;
            if (!ValidateEye(target, result.Floor, result.Eye, lookAt, fov, aspect, nearClip,
                out string eyeReason, out float gap))
            {
                // The gap is stored on failure as well, so a rejection still reports how far the
                // support was from the floor.
                result.FloorGap = gap;
                result.Reason = eyeReason;
                return result;
            }
            result.FloorGap = gap;

            var path = new NavMeshPath();
            // The path starts at the context anchor, which ties every accepted spot to the region
            // reachable from the target.
            if (!NavMesh.CalculatePath(context.Anchor, result.Floor, context.Filter, path))
            {
                result.Reason = "REJECT_PATH_MISSING";
                result.PathStatus = "CalculatePath=false";
                return result;
            }
            result.PathStatus = path.status.ToString();
            if (path.status != NavMeshPathStatus.PathComplete)
            {
                result.Reason = "REJECT_PATH_PARTIAL";
                return result;
            }
            Vector3[] corners = path.corners;
            // The length is the sum of the corner-to-corner segments; with a single corner it
            // stays 0.
            for (int i = 1; i < corners.Length; i++) result.PathLength += Vector3.Distance(corners[i - 1], corners[i]);
            float straight = Vector3.Distance(context.Anchor, result.Floor);
            // The allowed length is the larger of 9 and 3×straight+3. A straight distance of 2
            // allows 9, and a straight distance of 5 allows 18.
            if (result.PathLength > Mathf.Max(9f, straight * 3f + 3f))
            {
                result.Reason = "REJECT_PATH_LONG_DETOUR";
                result.Note = "detour could cross outside or a different room region";
                return result;
            }
            result.Accepted = true;
            result.Reason = "ACCEPT";
            return result;
        }

        /// <summary>
        /// The target must still exist, be active in the hierarchy and be alive. The floor must
        /// resample within 0.3 and land within 0.2 of the selected point, so a NavMesh that shifted
        /// fails. The eye and complete-path checks are then repeated, but without the detour-length
        /// limit.
        /// </summary>
        internal static bool Revalidate(EnemyAI target,
            Context context, Vector3 selectedFloor, Vector3 eye, Vector3 lookAt,
            float fov, float aspect, float nearClip, out string reason)
        {
            reason = "REJECT_CONTEXT_MISSING";
            if (context == null || target == null || !target.gameObject.activeInHierarchy || target.isEnemyDead)
                return false;
            if (!NavMesh.SamplePosition(selectedFloor, out NavMeshHit floor, 0.3f, context.Filter)
                || Vector3.Distance(floor.position, selectedFloor) > 0.2f)
            {
                reason = "REJECT_FINAL_NAVMESH_CHANGED";
                return false;
            }
            // On failure, ValidateEye's own reject reason is passed through unchanged.
            if (!ValidateEye(target, floor.position, eye, lookAt, fov, aspect, nearClip,
                out reason, out _))
                return false;
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(context.Anchor, floor.position, context.Filter, path) ||
                path.status != NavMeshPathStatus.PathComplete)
            {
                reason = "REJECT_FINAL_PATH_INVALID";
                return false;
            }
            reason = "VALIDATED";
            return true;
        }

        /// <summary>
        /// Runs checks in order and stops at the first failure: structural floor support, capsule
        /// clearance for the body, headroom above the eye, near-plane clipping, and a clear line
        /// from the eye down to the support.
        /// </summary>
        private static bool ValidateEye(EnemyAI target,
            Vector3 floor, Vector3 eye, Vector3 lookAt, float fov, float aspect,
            float nearClip, out string reason, out float floorGap)
        {
            floorGap = -1f;
            reason = "REJECT_NO_FLOOR_SUPPORT";
            // The ray runs from 0.8 above the floor to 0.8 below it, so the support must lie
            // within that band.
            if (!TryStructuralFloor(floor + Vector3.up * 0.8f, 1.6f, target, out RaycastHit ground))
                return false;
            floorGap = Mathf.Abs(floor.y - ground.point.y);
            // A gap above 0.63 keeps the default REJECT_NO_FLOOR_SUPPORT reason.
            if (floorGap > MaxFloorMismatch) return false;
            if (!IsStructuralDungeonCollider(ground.collider)) { reason = "REJECT_NON_STRUCTURAL_SUPPORT"; return false; }

            // A capsule of radius 0.24 from 0.36 above the floor up to the eye must touch no
            // blocking collider.
            if (HasSolidOverlap(floor + Vector3.up * 0.36f, eye, BodyRadius, target, out string hit))
            { reason = "REJECT_CAMERA_COLLISION"; return false; }
            if (HasOverheadObstruction(eye, target))
            { reason = "REJECT_CEILING"; return false; }

            Vector3 toward = lookAt - eye;
            // A look target closer than 0.1 leaves no usable direction for LookRotation.
            if (toward.sqrMagnitude < 0.01f)
            { reason = "REJECT_INVALID_VIEW_DIRECTION"; return false; }
            Quaternion rotation = Quaternion.LookRotation(toward, Vector3.up);
            // Half-extents of the near plane. With a fov of 60, nearClip 0.1 and aspect 1.5,
            // halfHeight ≈ 0.058 and halfWidth ≈ 0.087.
            float halfHeight = Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f) * nearClip;
            float halfWidth = halfHeight * aspect;
            Vector3 frustumCenter = eye + rotation * Vector3.forward * nearClip;
            Vector3 right = rotation * Vector3.right * halfWidth;
            Vector3 up = rotation * Vector3.up * halfHeight;
            Vector3[] samples =
            {
                frustumCenter, frustumCenter + right + up, frustumCenter + right - up,
                frustumCenter - right + up, frustumCenter - right - up
            };
            foreach (Vector3 sample in samples)
            {
                // The near-plane centre and its four corners are each tested with a 0.085 sphere,
                // so geometry the lens would clip through is caught.
                if (HasSolidSphereOverlap(sample, 0.085f, target, out string nearHit))
                { reason = "REJECT_NEARPLANE_CLIP"; return false; }
            }

            // The eye must see a point 0.25 above its support. A structural hit on that ray means
            // the support lies beyond a wall or a separate floor slab.
            Vector3 supportDown = ground.point + Vector3.up * 0.25f - eye;
            if (supportDown.sqrMagnitude > 0.001f &&
                HasFirstBlockingStructuralRay(eye, supportDown, target))
            { reason = "REJECT_STRUCTURAL_BOUNDARY"; return false; }
            reason = "";
            return true;
        }

        /// <summary>
        /// Returns the nearest downward hit that is blocking, structural, and faces upward with a
        /// normal y of at least 0.52 (steeper than about 59° is ignored).
        /// </summary>
        private static bool TryStructuralFloor(Vector3 origin, float maxDistance,
            EnemyAI target, out RaycastHit best)
        {
            best = default;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, RayHits,
                maxDistance, CollisionMask, QueryTriggerInteraction.Ignore);
            // A saturated buffer counts as no floor.
            if (count >= RayHits.Length) return false;
            bool found = false;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = RayHits[i];
                Collider c = candidate.collider;
                if (!IsBlocking(c, target)) continue;
                if (!IsStructuralDungeonCollider(c)) continue;
                if (candidate.normal.y < 0.52f) continue;
                if (candidate.distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = candidate.distance;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// A saturated buffer counts as a collision. Otherwise the name of the first blocking
        /// collider is reported.
        /// </summary>
        private static bool HasSolidOverlap(Vector3 a, Vector3 b, float radius, EnemyAI target, out string name)
        {
            name = ""; 
            int count = Physics.OverlapCapsuleNonAlloc(a, b, radius, Overlaps, CollisionMask, QueryTriggerInteraction.Ignore);
            if (count >= Overlaps.Length) { name = "collision buffer saturated"; return true; }
            for (int i = 0; i < count; i++)
            {
                Collider c = Overlaps[i]; if (!IsBlocking(c, target)) continue;
                name = c.name; return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule as HasSolidOverlap, using a sphere.
        /// </summary>
        private static bool HasSolidSphereOverlap(Vector3 center, float radius, EnemyAI target, out string name)
        {
            name = "";
            int count = Physics.OverlapSphereNonAlloc(center, radius, Overlaps,
                CollisionMask, QueryTriggerInteraction.Ignore);
            if (count >= Overlaps.Length) { name = "sphere collision buffer saturated"; return true; }
            for (int i = 0; i < count; i++)
            {
                Collider c = Overlaps[i]; if (!IsBlocking(c, target)) continue;
                name = c.name; return true;
            }
            return false;
        }

        /// <summary>
        /// Casts 0.4 upward from just above the eye. Any blocking collider counts here, structural
        /// or not.
        /// </summary>
        private static bool HasOverheadObstruction(Vector3 eye, EnemyAI target)
        {
            int count = Physics.RaycastNonAlloc(eye + Vector3.up * 0.08f, Vector3.up, RayHits,
                0.4f, CollisionMask, QueryTriggerInteraction.Ignore);
            if (count >= RayHits.Length) return true;
            for (int i = 0; i < count; i++)
                if (IsBlocking(RayHits[i].collider, target)) return true;
            return false;
        }

        /// <summary>
        /// The caller guarantees the vector's squared length is above 0.001, so the division by its
        /// length is defined.
        /// </summary>
        private static bool HasFirstBlockingStructuralRay(Vector3 eye, Vector3 down, EnemyAI target)
        {
            float distance = down.magnitude;
            int count = Physics.RaycastNonAlloc(eye, down / distance, RayHits,
                distance, CollisionMask, QueryTriggerInteraction.Ignore);
            if (count >= RayHits.Length) return true;
            for (int i = 0; i < count; i++)
                if (IsBlocking(RayHits[i].collider, target) &&
                    IsStructuralDungeonCollider(RayHits[i].collider)) return true;
            return false;
        }

        /// <summary>
        /// Ignores disabled, inactive and trigger colliders, the target's own hierarchy, and
        /// anything under any enemy or player.
        /// </summary>
        private static bool IsBlocking(Collider c, EnemyAI target)
        {
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || c.isTrigger) return false;
            if (c.transform.IsChildOf(target.transform) ||
                c.GetComponentInParent<EnemyAI>() != null ||
                c.GetComponentInParent<PlayerControllerB>() != null) return false;
            return true;
        }

        /// <summary>
        /// Walks the collider and at most 23 ancestors, matching name fragments case-insensitively.
        /// </summary>
        private static bool IsStructuralDungeonCollider(Collider c)
        {
            if (c == null) return false;
            int remaining = 24;
            Transform t = c.transform;
            while (t != null && remaining-- > 0)
            {
                string n = t.name;
                if (n.IndexOf("LevelGenerationRoot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Interior", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Hallway", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Tile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Room", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Factory", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                t = t.parent;
            }
            return false;
        }
    }
}

/*
 * Builds the list of static world MeshRenderers that should be redrawn for a photo taken along the
 * line from a plan's Position to its LookAt point. Candidates come from two sources: colliders
 * inside a capsule around that line, which are mapped to nearby renderers, and an enumeration of
 * every MeshRenderer in the scene. One dedup set and one shared filter handle both sources and
 * tally the reasons for each rejection. PhotoLODResolver then picks the final surfaces within the
 * mesh and triangle budgets, and the result is marked as failed when nothing was found, a search
 * limit was hit, or the occlusion audit reports a problem. Collect does all of this in one call,
 * while CollectStaged does the same work as a coroutine that yields between time slices and
 * reports through a StagedInventoryResult.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoSceneGeometryCollector
    {
        internal const int MaxCollidersPerScan = 4096;
        private const float SearchRadius = 28f;
        private const float MinimumMeshExtent = 0.012f;
        /// <summary>
        /// Once this many candidates are accepted, the scene-wide renderer scan stops and the
        /// result is marked saturated.
        /// </summary>
        private const int MaximumCandidatePool = 4000;

        /// <summary>
        /// Both collection paths share this buffer, and each clears the slots it reads so no
        /// collider references stay pinned after a scan.
        /// </summary>
        private static readonly Collider[] ColliderBuffer = new Collider[MaxCollidersPerScan];
        private static readonly RaycastHit[] OcclusionHits = new RaycastHit[256];

        /// <summary>
        /// Result of one collection: the chosen Surfaces and their Triangles total, counters for
        /// each rejection reason, capped example lists for diagnostics, and LOD decision details.
        /// An empty Failure string means the inventory can be used.
        /// </summary>
        internal sealed class Inventory
        {
            internal readonly List<MeshRenderer> Surfaces = new List<MeshRenderer>();
            internal int Triangles;
            internal int Examined, ColliderCandidates, RendererCandidates, Rejected;
            internal int CulledWorldSources, OverBudget;
            internal bool ColliderScanSaturated, RendererPoolSaturated;
            internal int OccluderHitsChecked, MovableArchitecturalSurfaces;
            internal int NearbyTerrainComponents;
            internal int AudioHelperRejected;
            internal int SingularReverbHelperRejected;
            internal int CollisionHelperRejected;
            internal int DisabledHallwayBlockersRejected;
            internal readonly List<MeshRenderer> ExcludedBlockerComparisonSources = new List<MeshRenderer>();
            internal readonly List<string> ExcludedHelperExamples = new List<string>();
            internal int CollisionHierarchyIncluded;
            internal readonly List<string> AmbiguousCollisionExamples =
                new List<string>();
            internal string Failure = "";
            internal string OcclusionAudit = "";
            internal int LodGroupsFound;
            internal int LodTiersChosen;
            internal int LodUnresolvedGroups;
            internal readonly List<string> LodDecisions = new List<string>();
        }

        /// <summary>
        /// An accepted renderer together with its summed submesh triangle count and a score that
        /// combines its distance to the photo line with a size penalty.
        /// </summary>
        internal sealed class Candidate
        {
            internal MeshRenderer Renderer;
            internal int Triangles;
            internal float Score;
        }

        /// <summary>
        /// Shared with the caller of CollectStaged. Value stays null and Complete stays false until
        /// the coroutine has run to its end.
        /// </summary>
        internal sealed class StagedInventoryResult
        {
            internal Inventory Value;
            internal int YieldedFrames;
            internal int ColliderHits;
            internal int RendererSnapshotSize;
            internal bool Complete;
        }

        internal static Inventory Collect(
            PhotoCameraPlan plan,
            Camera camera,
            EnemyAI target,
            int maxMeshes,
            int maxTriangles)
        {
            Inventory inventory = new Inventory();
            try
            {
                // Terrain is looked up by reflection with throwOnError false, so a missing module
                // simply skips the count. Any exception is swallowed and leaves the counter at
                // whatever it had reached.
                Type terrain = Type.GetType("UnityEngine.Terrain, UnityEngine.TerrainModule", false);
                if (terrain != null)
                    foreach (UnityEngine.Object t in UnityEngine.Object.FindObjectsOfType(terrain))
                    {
                        Component c = t as Component;
                        if (c == null || Vector3.Distance(c.transform.position, plan.Position) >= 40f) continue;
                        inventory.NearbyTerrainComponents++;
                    }
            }
            catch (Exception) { }
            List<Candidate> found = new List<Candidate>();
            HashSet<int> seen = new HashSet<int>();
            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(camera);

            // Searches a capsule of radius 28 whose end points are the camera position and the
            // look-at point, over all layers and ignoring triggers.
            int colliderHits = Physics.OverlapCapsuleNonAlloc(
                plan.Position,
                plan.LookAt,
                SearchRadius,
                ColliderBuffer,
                ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer means more colliders may have overlapped than could be returned, so
            // wall coverage cannot be confirmed.
            inventory.ColliderScanSaturated = colliderHits >= ColliderBuffer.Length;
            for (int i = 0; i < colliderHits; i++)
            {
                Collider collider = ColliderBuffer[i];
                ColliderBuffer[i] = null;
                if (collider == null || !collider.gameObject.activeInHierarchy || collider.isTrigger)
                    continue;
                Transform ancestor = collider.transform;
                // A direct hit may land on a tiny beveled collider.  Its
                // parent or immediate ancestor MeshRenderer identifies the
                // real visible surface.  Consider only that short chain.
                for (int depth = 0; depth < 3 && ancestor != null; depth++, ancestor = ancestor.parent)
                {
                    MeshRenderer ancestorRenderer = ancestor.GetComponent<MeshRenderer>();
                    if (ancestorRenderer == null)
                        continue;
                    inventory.ColliderCandidates++;
                    Consider(ancestorRenderer, camera, plan, target, frustum, seen, found, inventory);
                }
            }

            // Renderers already considered through colliders are skipped here by the seen set, so
            // each renderer is examined only once per collection.
            MeshRenderer[] renderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (found.Count >= MaximumCandidatePool)
                {
                    inventory.RendererPoolSaturated = true;
                    break;
                }
                MeshRenderer r = renderers[i];
                inventory.RendererCandidates++;
                Consider(r, camera, plan, target, frustum, seen, found, inventory);
            }

            PhotoLODResolver.Select(found, inventory, maxMeshes, maxTriangles);

            // Failure checks run in priority order, and the occlusion audit runs only when
            // surfaces exist and neither search limit was hit.
            if (inventory.Surfaces.Count == 0)
                inventory.Failure = "No eligible world MeshRenderer surfaces near this camera";
            else if (inventory.RendererPoolSaturated)
                inventory.Failure = "Candidate pool saturated; cannot guarantee foreground coverage";
            else if (inventory.ColliderScanSaturated)
                inventory.Failure = "Collider discovery saturated; cannot guarantee wall coverage";
            else inventory.Failure = PhotoOcclusionAudit.Check(plan, target, inventory);

            return inventory;
        }

        /// <summary>
        /// The filter both collection paths share. A renderer that passes every check is added to
        /// found with a score. Rejections increment Rejected and the matching reason counter, but
        /// renderers that are only out of range or outside the frustum return without being counted
        /// as rejected.
        /// </summary>
        private static void Consider(
            MeshRenderer r,
            Camera camera,
            PhotoCameraPlan plan,
            EnemyAI target,
            Plane[] frustum,
            HashSet<int> seen,
            List<Candidate> found,
            Inventory inventory)
        {
            // The instance id is recorded before any test, so a renderer rejected once is never
            // re-evaluated when it is reached again through another collider or the global scan.
            if (r == null || !seen.Add(r.GetInstanceID()))
                return;
            inventory.Examined++;
            if (!r.gameObject.activeInHierarchy)
            {
                inventory.Rejected++;
                return;
            }
            // Disabled or force-hidden renderers stay eligible; this flag only feeds
            // CulledWorldSources, and only once the renderer is accepted.
            bool culledWorldSource = !r.enabled || r.forceRenderingOff;
            GameObject go = r.gameObject;
            int layer = go.layer;
            string layerName = LayerMask.LayerToName(layer);
            // Layers are rejected by index and also by name, so a project where these names map to
            // other indices is still covered.
            if (layer == 5 ||   // UI
                layer == CameraPlacement.MapRadarLayer ||
                layer == CameraPlacement.ScanNodeLayer ||
                string.Equals(layerName, "UI", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(layerName, "MapRadar", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase))
            {
                inventory.Rejected++; return;
            }

            string excludedReason = PhotoWorldRendererFilter.ExclusionReason(r);
            if (!string.IsNullOrEmpty(excludedReason))
            {
                inventory.Rejected++;
                // Audio helpers, disabled hallway blocker cubes and all other excluded helpers
                // each go to their own counter; a reverb ancestor is tallied only for audio
                // helpers.
                if (excludedReason.StartsWith("nonvisual audio", StringComparison.Ordinal))
                {
                    inventory.AudioHelperRejected++;
                    if (PhotoWorldRendererFilter.HasSingularReverbAncestor(
                        r.transform))
                        inventory.SingularReverbHelperRejected++;
                }
                else if (PhotoWorldRendererFilter
                    .IsDisabledHallwayBlockerContainerCube(r))
                {
                    inventory.DisabledHallwayBlockersRejected++;
                    // Blocker cubes are kept for comparison only while fewer than 16 are stored,
                    // they lie in the frustum, they are within 28 units of the camera (784 = 28²),
                    // and they have a mesh.
                    if (inventory.ExcludedBlockerComparisonSources.Count < 16 &&
                        GeometryUtility.TestPlanesAABB(
                            frustum, r.bounds) &&
                        r.bounds.SqrDistance(plan.Position) < 784f)
                    {
                        MeshFilter blockerMeshFilter =
                            r.GetComponent<MeshFilter>();
                        if (blockerMeshFilter != null &&
                            blockerMeshFilter.sharedMesh != null)
                            inventory.ExcludedBlockerComparisonSources.Add(
                                r);
                    }
                }
                else
                    inventory.CollisionHelperRejected++;
                // Only the first 80 exclusions are kept as readable examples; the counters go on
                // counting after that.
                if (inventory.ExcludedHelperExamples.Count < 80)
                    inventory.ExcludedHelperExamples.Add(
                        excludedReason + " | " +
                        PhotoWorldRendererFilter.GetPath(r.transform) +
                        " | enabled=" + r.enabled +
                        " forceOff=" + r.forceRenderingOff +
                        " bounds=" + r.bounds.ToString());
                return;
            }
            MeshFilter meshFilter = r.GetComponent<MeshFilter>();
            Mesh mesh = meshFilter != null ? meshFilter.sharedMesh : null;
            if (mesh == null || mesh.vertexCount == 0 || mesh.subMeshCount == 0)
            {
                inventory.Rejected++;
                return;
            }
            // Anything under a NetworkObject, Rigidbody or Animator counts as dynamic and is
            // rejected unless classified as movable architecture. The target, enemies and players
            // are always rejected.
            bool dynamicRoot = r.GetComponentInParent<NetworkObject>() != null
                || r.GetComponentInParent<Rigidbody>() != null
                || r.GetComponentInParent<Animator>() != null;
            if (go.transform.IsChildOf(target.transform) ||
                r.GetComponentInParent<EnemyAI>() != null ||
                r.GetComponentInParent<PlayerControllerB>() != null ||
                (dynamicRoot && !PhotoSurfaceClassifier.IsMovableArchitecture(r)) ||
                HasBannedAncestorName(go.transform))
            {
                inventory.Rejected++;
                return;
            }

            // Mesh.bounds is local mesh space and can be enormous for already
            // translated scan volumes.  Use the renderer's conservative AABB.
            // Do not use Renderer.isVisible here: it is false until after the
            // just-rendered current frame's culling has completed.
            Bounds boundsAabb = r.bounds;
            // Rejects renderers whose world bounds diagonal is under 0.012 units, and bounds that
            // contain NaN.
            if (boundsAabb.size.sqrMagnitude < MinimumMeshExtent * MinimumMeshExtent
                || float.IsNaN(boundsAabb.center.x) || float.IsNaN(boundsAabb.size.x))
            {
                inventory.Rejected++;
                return;
            }

            // Generous prefetch radius keeps complete scenery alive, but large
            // dependency-built terrain or facility meshes are never admitted
            // merely because an infinite bounding box overlaps the circle.
            if (boundsAabb.SqrDistance(plan.Position) > SearchRadius * SearchRadius &&
                boundsAabb.SqrDistance(plan.LookAt) > SearchRadius * SearchRadius)
                return;

            if (!GeometryUtility.TestPlanesAABB(frustum, boundsAabb))
                return;

            int triangles = 0;
            try
            {
                // Each submesh's index count divided by 3 gives its triangle count. A failure here
                // rejects the renderer, and so does a total outside 1 to 200000.
                for (int s = 0; s < mesh.subMeshCount; s++)
                    triangles += (int)(mesh.GetIndexCount(s) / 3);
            }
            catch (Exception)
            {
                inventory.Rejected++;
                return;
            }
            if (triangles < 1 || triangles > 200000)
            {
                inventory.Rejected++;
                return;
            }

            float cameraDistance = Mathf.Sqrt(boundsAabb.SqrDistance(plan.Position));
            float targetDistance = Mathf.Sqrt(boundsAabb.SqrDistance(plan.LookAt));
            // Gap between the bounds and the camera-to-target segment, found by subtracting the
            // bounds radius from the centre's distance. It is negative when the bounds straddle
            // the line of sight, and is clamped to 0 in the score.
            float corridor = DistanceToSegment(boundsAabb.center, plan.Position, plan.LookAt) - boundsAabb.extents.magnitude;
            // Example: camera distance 3, target distance 10 and a corridor of -1 give min(3, 10,
            // 0) = 0; 25000 triangles add 0.5, so the score is 0.5. The size term never adds more
            // than 1.5.
            float score = Mathf.Min(cameraDistance, targetDistance,
                Mathf.Max(0, corridor)) + Mathf.Min(triangles / 50000f, 1.5f);
            found.Add(new Candidate { Renderer = r, Triangles = triangles, Score = score });
            if (culledWorldSource)
                inventory.CulledWorldSources++;
        }

        /// <summary>
        /// Clamps the projection onto the segment to its end points. For a = (0,0,0) and b =
        /// (10,0,0), the point (5,3,0) gives 3 and the point (-2,0,0) gives 2. A segment shorter
        /// than 0.01 is treated as the point a.
        /// </summary>
        private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 s = b - a;
            float den = s.sqrMagnitude;
            float t = den > 0.0001f ? Mathf.Clamp01(Vector3.Dot(point - a, s) / den) : 0;
            return Vector3.Distance(point, a + t * s);
        }

        private static bool HasBannedAncestorName(Transform t)
        {
            // Checks the transform itself and up to eleven ancestors, matching case-insensitive
            // substrings anywhere in each name.
            for (int depth = 0; depth < 12 && t != null; depth++, t = t.parent)
            {
                string n = t.name;
                if (n.IndexOf("OutOfBounds", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("MapDot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("ScanNode", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Photo_Temporary", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("ThreatPhoto_", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// The budget is clamped to between 5 and 60 ms, so 0 acts as 5 and 200 acts as 60.
        /// </summary>
        private static bool SliceExpired(long start, float maxMilliseconds)
        {
            double elapsedMs =
                (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 /
                System.Diagnostics.Stopwatch.Frequency;
            return elapsedMs >= Math.Max(
                5.0,
                Math.Min(60.0, maxMilliseconds));
        }

        /// <summary>
        /// Coroutine form of Collect: the result is written into state rather than returned, and
        /// the caller must drive it, for example with StartCoroutine, until state.Complete is true.
        /// </summary>
        internal static System.Collections.IEnumerator CollectStaged(
            PhotoCameraPlan plan,
            Camera camera,
            EnemyAI target,
            int maxMeshes,
            int maxTriangles,
            float budgetMilliseconds,
            StagedInventoryResult state)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            state.Value = null;
            state.Complete = false;
            Inventory inventory = new Inventory();
            try
            {
                Type terrain = Type.GetType(
                    "UnityEngine.Terrain, UnityEngine.TerrainModule", false);
                if (terrain != null)
                    foreach (UnityEngine.Object t in UnityEngine.Object
                        .FindObjectsOfType(terrain))
                    {
                        Component c = t as Component;
                        if (c == null || Vector3.Distance(
                            c.transform.position, plan.Position) >= 40f)
                            continue;
                        inventory.NearbyTerrainComponents++;
                    }
            }
            catch (Exception) { }
            List<Candidate> found = new List<Candidate>();
            HashSet<int> seen = new HashSet<int>();
            Plane[] frustum = GeometryUtility
                .CalculateFrustumPlanes(camera);
            int colliderHits = Physics.OverlapCapsuleNonAlloc(
                plan.Position, plan.LookAt, SearchRadius, ColliderBuffer,
                ~0, QueryTriggerInteraction.Ignore);
            inventory.ColliderScanSaturated =
                colliderHits >= ColliderBuffer.Length;
            state.ColliderHits = colliderHits;
            // The shared buffer is copied before the first yield, so another scan running during a
            // yield cannot overwrite the hits being walked.
            Collider[] snapshot = new Collider[colliderHits];
            for (int i = 0; i < colliderHits; i++)
            {
                snapshot[i] = ColliderBuffer[i];
                ColliderBuffer[i] = null;
            }
            long slice = System.Diagnostics.Stopwatch.GetTimestamp();
            for (int index = 0; index < snapshot.Length; index++)
            {
                Collider collider = snapshot[index];
                snapshot[index] = null;
                if (collider != null && collider.gameObject
                    .activeInHierarchy && !collider.isTrigger)
                {
                    Transform ancestor = collider.transform;
                    for (int depth = 0; depth < 3 && ancestor != null;
                        depth++, ancestor = ancestor.parent)
                    {
                        MeshRenderer rendererOnAncestor = ancestor
                            .GetComponent<MeshRenderer>();
                        if (rendererOnAncestor != null)
                        {
                            inventory.ColliderCandidates++;
                            Consider(
                                rendererOnAncestor, camera, plan, target,
                                frustum, seen, found, inventory);
                        }
                    }
                }
                // The clock is checked only on every 16th collider (index 15, 31 and so on), and
                // it restarts after each yield.
                if ((index & 15) == 15 && SliceExpired(
                    slice, budgetMilliseconds))
                {
                    state.YieldedFrames++;
                    PhotoCaptureProfiler.Event(
                        "i34-geometry-colliders-yield:" + index);
                    yield return null;
                    slice = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
            // One frame always passes before and one after the scene-wide renderer enumeration, so
            // that costly call gets a frame to itself.
            state.YieldedFrames++;
            PhotoCaptureProfiler.Event("i34-before-renderer-enumeration");
            yield return null;
            PhotoSnapshotStageTrace.Scope rendererTrace =
                PhotoSnapshotStageTrace.Measure("i34.RendererEnumeration");
            MeshRenderer[] renderers;
            try
            {
                renderers = UnityEngine.Object
                    .FindObjectsOfType<MeshRenderer>();
            }
            finally { rendererTrace.Dispose(); }
            state.RendererSnapshotSize = renderers.Length;
            state.YieldedFrames++;
            PhotoCaptureProfiler.Event(
                "i34-after-renderer-enumeration:" + renderers.Length);
            yield return null;
            slice = System.Diagnostics.Stopwatch.GetTimestamp();
            for (int index = 0; index < renderers.Length; index++)
            {
                if (found.Count >= MaximumCandidatePool)
                {
                    inventory.RendererPoolSaturated = true;
                    break;
                }
                MeshRenderer r = renderers[index];
                // A renderer destroyed during an earlier yield compares equal to null here, so it
                // is skipped and not counted.
                if (r != null)
                {
                    inventory.RendererCandidates++;
                    Consider(
                        r, camera, plan, target, frustum, seen, found,
                        inventory);
                }
                // Clearing each used slot releases the array's hold on renderers while the
                // coroutine keeps running over later frames.
                renderers[index] = null;
                if ((index & 15) == 15 && SliceExpired(slice,
                    budgetMilliseconds))
                {
                    state.YieldedFrames++;
                    PhotoCaptureProfiler.Event(
                        "i34-geometry-renderers-yield:" + index);
                    yield return null;
                    slice = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
            PhotoSnapshotStageTrace.Scope lodTrace =
                PhotoSnapshotStageTrace.Measure("i34.LODAndFinalOcclusion");
            try
            {
                // LOD selection and the final checks run in one step with no yield, under the same
                // failure priority that Collect uses.
                PhotoLODResolver.Select(
                    found, inventory, maxMeshes, maxTriangles);
                if (inventory.Surfaces.Count == 0)
                    inventory.Failure =
                        "No eligible world MeshRenderer surfaces near this camera";
                else if (inventory.RendererPoolSaturated)
                    inventory.Failure =
                        "Candidate pool saturated; cannot guarantee foreground coverage";
                else if (inventory.ColliderScanSaturated)
                    inventory.Failure =
                        "Collider discovery saturated; cannot guarantee wall coverage";
                else
                    inventory.Failure = PhotoOcclusionAudit.Check(
                        plan, target, inventory);
            }
            finally { lodTrace.Dispose(); }
            // Value is set before Complete, so a caller that sees Complete as true always finds
            // the inventory in place.
            state.Value = inventory;
            state.Complete = true;
        }
    }
}

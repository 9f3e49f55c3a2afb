/*
 * Chooses which candidate renderers go into a photo scene inventory within mesh and triangle
 * budgets, while keeping each LOD group consistent. Renderers listed in an LOD group are handled
 * per group, and a tier is usable only if every renderer in it is a MeshRenderer among the
 * candidates. Other candidates become single-choice units. Units are processed in ascending Score
 * order, and each takes the first of its choices that fits the remaining budget, adding its
 * renderers and triangles to the inventory. Decisions and failures are logged through Note, capped
 * at 80 messages.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoLODResolver
    {
        internal static void Select(
            List<PhotoSceneGeometryCollector.Candidate> candidates,
            PhotoSceneGeometryCollector.Inventory output,
            int maxMeshes,
            int maxTriangles)
        {
            // Keyed by renderer instance ID; if a renderer appears twice, the later candidate
            // wins.
            var meshes = new Dictionary<int, PhotoSceneGeometryCollector.Candidate>();
            foreach (var candidate in candidates) meshes[candidate.Renderer.GetInstanceID()] = candidate;

            var groups = new Dictionary<int, LODGroup>();
            var grouped = new Dictionary<int, int>();
            foreach (var candidate in candidates)
            {
                // Only the nearest LODGroup ancestor of each candidate is collected.
                LODGroup group = candidate.Renderer.GetComponentInParent<LODGroup>();
                if (group == null) continue;
                groups[group.GetInstanceID()] = group;
            }
            // Maps every renderer in any tier of these groups to its group, including
            // non-candidates. If GetLODs throws, that group's renderers stay ungrouped and become
            // standalone units.
            foreach (var item in groups)
            {
                try
                {
                    LOD[] levels = item.Value.GetLODs();
                    for (int tier = 0; tier < levels.Length; tier++)
                    {
                        foreach (Renderer renderer in levels[tier].renderers)
                            if (renderer != null) grouped[renderer.GetInstanceID()] = item.Key;
                    }
                }
                catch (System.Exception ex) { Note(output, "LOD_GROUP_QUERY_FAILED group=" + item.Value.name + " " + ex.GetType().Name); }
            }

            var units = new List<Unit>();
            foreach (var candidate in candidates)
            {
                // Grouped candidates can only enter through a usable tier of their group. If the
                // group has none, they are dropped.
                if (grouped.ContainsKey(candidate.Renderer.GetInstanceID())) continue;
                var unit = new Unit { Score = candidate.Score };
                unit.Choices.Add(new List<PhotoSceneGeometryCollector.Candidate> { candidate });
                // A tier index of -1 marks a standalone renderer.
                unit.TierIndices.Add(-1);
                units.Add(unit);
            }
            foreach (var entry in groups)
            {
                LOD[] levels;
                try { levels = entry.Value.GetLODs(); }
                catch (System.Exception) { continue; }
                // The score starts at infinity and ends as the lowest member score across the
                // usable tiers.
                var unit = new Unit { Group = entry.Value, Score = float.PositiveInfinity };
                for (int tier = 0; tier < levels.Length; tier++)
                {
                    Renderer[] renderers = levels[tier].renderers;
                    if (renderers == null || renderers.Length == 0) continue;
                    var exactTier = new List<PhotoSceneGeometryCollector.Candidate>();
                    var seen = new HashSet<int>();
                    bool complete = true;
                    foreach (Renderer renderer in renderers)
                    {
                        // Null and repeated renderers within a tier are skipped.
                        if (renderer == null || !seen.Add(renderer.GetInstanceID())) continue;
                        // A single non-mesh or non-candidate member voids the whole tier, so a
                        // tier is never drawn partially.
                        if (!(renderer is MeshRenderer meshRenderer) ||
                            !meshes.TryGetValue(meshRenderer.GetInstanceID(), out var candidate)) { complete = false; break; }
                        exactTier.Add(candidate);
                    }
                    if (!complete || exactTier.Count == 0)
                    {
                        Note(output, "LOD_TIER_INCOMPLETE group=" + entry.Value.name + " tier=" + tier +
                            " expectedMembers=" + renderers.Length);
                        continue;
                    }
                    unit.Choices.Add(exactTier);
                    unit.TierIndices.Add(tier);
                    foreach (var item in exactTier) unit.Score = Mathf.Min(unit.Score, item.Score);
                }
                if (unit.Choices.Count == 0)
                {
                    Note(output, "LOD_NO_COMPLETE_TIER group=" + entry.Value.name +
                        " path=" + PhotoWorldRendererFilter.GetPath(entry.Value.transform));
                    output.LodUnresolvedGroups++;
                    continue;
                }
                units.Add(unit);
                output.LodGroupsFound++;
            }

            // Units with lower scores get first claim on the budget.
            units.Sort((a, b) => a.Score.CompareTo(b.Score));
            foreach (Unit unit in units)
            {
                var meshCounts = new int[unit.Choices.Count];
                var triangleCounts = new int[unit.Choices.Count];
                for (int i = 0; i < unit.Choices.Count; i++)
                {
                    meshCounts[i] = unit.Choices[i].Count;
                    foreach (PhotoSceneGeometryCollector.Candidate candidate in unit.Choices[i])
                        triangleCounts[i] += candidate.Triangles;
                }
                // Choices are tried in tier order against what is still left of both budgets.
                int selectedIndex = PickTierByBudget(meshCounts, triangleCounts,
                    maxMeshes - output.Surfaces.Count, maxTriangles - output.Triangles);
                List<PhotoSceneGeometryCollector.Candidate> selected =
                    selectedIndex >= 0 ? unit.Choices[selectedIndex] : null;
                int tier = selectedIndex >= 0 ? unit.TierIndices[selectedIndex] : -1;
                // When nothing fits, the unit counts as over budget. A group also counts as
                // unresolved, even though it was already counted in LodGroupsFound.
                if (selected == null) { output.OverBudget++; if (unit.Group != null) { output.LodUnresolvedGroups++; Note(output, "LOD_BUDGET_EVICTION group=" + unit.Group.name + " completeTiers=" + unit.Choices.Count); } continue; }
                foreach (PhotoSceneGeometryCollector.Candidate candidate in selected)
                {
                    output.Surfaces.Add(candidate.Renderer);
                    output.Triangles += candidate.Triangles;
                    if (PhotoWorldRendererFilter.NeedsCollisionReview(candidate.Renderer))
                    {
                        output.CollisionHierarchyIncluded++;
                        // Examples of renderers that need collision review are capped at 40.
                        if (output.AmbiguousCollisionExamples.Count < 40)
                            output.AmbiguousCollisionExamples.Add(PhotoWorldRendererFilter.GetPath(candidate.Renderer.transform) +
                                " | enabled=" + candidate.Renderer.enabled + " forceOff=" + candidate.Renderer.forceRenderingOff);
                    }
                    if (PhotoSurfaceClassifier.IsMovableArchitecture(candidate.Renderer))
                        output.MovableArchitecturalSurfaces += 1;
                }
                if (unit.Group != null)
                {
                    output.LodTiersChosen++;
                    Note(output, "LOD_SELECTED group=" + unit.Group.name + " tier=" + tier +
                        " members=" + selected.Count + " source=" + PhotoWorldRendererFilter.GetPath(unit.Group.transform));
                }
            }
        }

        /// <summary>
        /// Returns the first index whose counts are non-zero and fit both budgets, or -1. Example:
        /// meshCounts [3,2], triangleCounts [900,300], with 5 meshes and 500 triangles left: index
        /// 0 fails on triangles (900 &gt; 500), so 1 is returned.
        /// </summary>
        internal static int PickTierByBudget(int[] meshCounts, int[] triangleCounts,
            int remainingMeshes, int remainingTriangles)
        {
            if (meshCounts == null || triangleCounts == null || meshCounts.Length != triangleCounts.Length)
                return -1;
            for (int i = 0; i < meshCounts.Length; i++)
            {
                if (meshCounts[i] > 0 && triangleCounts[i] > 0 &&
                    meshCounts[i] <= remainingMeshes && triangleCounts[i] <= remainingTriangles) return i;
            }
            return -1;
        }

        private static void Note(PhotoSceneGeometryCollector.Inventory result, string message)
        {
            // Messages beyond the 80th are dropped silently.
            if (result.LodDecisions.Count < 80) result.LodDecisions.Add(message);
        }

        /// <summary>
        /// Choices and TierIndices are parallel lists: entry i holds the renderers of a choice and
        /// its LOD tier, or -1.
        /// </summary>
        internal sealed class Unit
        {
            internal float Score;
            internal LODGroup Group;
            internal readonly List<List<PhotoSceneGeometryCollector.Candidate>> Choices =
                new List<List<PhotoSceneGeometryCollector.Candidate>>();
            internal readonly List<int> TierIndices = new List<int>();
        }
    }
}

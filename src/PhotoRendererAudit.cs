/*
 * Builds a plain-text diagnostic report about one enemy and the camera placement chosen for it.
 * Build first writes a header with target and camera-plan figures. It then lists every renderer
 * under the enemy, including inactive ones, and marks those in the plan's mesh list. When a
 * silhouette session is given, it summarises the pass counters and a source-integrity check. When
 * a scene session is given, it sorts environment proxies by distance to the target bounds and
 * lists a bounded set of them. BoundsText and HierarchyPath format the shared pieces of each line.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoRendererAudit
    {
        internal static string Build(
            EnemyAI target, PhotoCameraPlan plan,
            PhotoMonsterPassSession silhouette, PhotoSceneSession scene)
        {
            // The initial capacity of 16000 characters only presizes the builder; longer reports
            // still grow it.
            StringBuilder sb = new StringBuilder(16000);
            sb.AppendLine("Threat Detection Computer v0.1.10b - original-renderer camera-only audit");
            sb.AppendLine("All coordinates are Unity world space. This is diagnostic data, not a confirmed identity of screen objects.");
            sb.AppendLine(
                "Target=" + target.name + " instance=" + target.GetInstanceID()
                + " enemyType=" + (target.enemyType != null ? target.enemyType.enemyName : "null")
                + " origin=" + target.transform.position.ToString("F3")
                + " timeSinceSpawn=" + target.timeSinceSpawn.ToString("F3")
                + " exitVentAnimationTime=" + target.exitVentAnimationTime.ToString("F3")
                + " ventAnimationFinished=" + target.ventAnimationFinished
            );
            sb.AppendLine(
                "StrictInterior camera floor=" + plan.CameraNavFloor.ToString("F3")
                + " eyeHeight=" + plan.CameraEyeHeight.ToString("F2")
                + " visibility=" + plan.VisibilitySamples + "/5"
                + " score=" + plan.PlacementScore.ToString("F2")
            );
            sb.AppendLine(
                "Camera=" + plan.Position.ToString("F3") + " lookAt=" + plan.LookAt.ToString("F3")
                + " targetBounds=" + BoundsText(plan.TargetBounds)
            );
            sb.AppendLine();

            sb.AppendLine("=== ORIGINAL ENEMY HIERARCHY RENDERERS (selected = used for black/white silhouette) ===");
            // Passing true includes renderers on inactive objects, so this count can exceed what
            // is drawn; the active and enabled fields on each line below tell them apart.
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            sb.AppendLine(
                "Total original enemy renderers=" + renderers.Length +
                " selected=" + plan.Meshes.Count
            );
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                // A renderer is marked SELECTED only by membership in plan.Meshes; the header's
                // selected count is that list's size, not the number of SELECTED lines.
                bool selected = plan.Meshes.Contains(r);
                string meshName = "(not MeshRenderer/SkinnedMeshRenderer)";
                string skinData = "";
                // Skinned renderers report their shared mesh, bone count, root bone and local
                // bounds. Plain mesh renderers take the mesh from a MeshFilter on the same object,
                // and any other renderer type keeps the placeholder name.
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    meshName = smr.sharedMesh != null ? smr.sharedMesh.name : "null mesh";
                    skinData =
                        " bones=" + smr.bones.Length + " rootBone=" +
                        (smr.rootBone != null ? smr.rootBone.name : "null") +
                        " localBounds=" + BoundsText(smr.localBounds);
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    meshName = filter != null && filter.sharedMesh != null
                        ? filter.sharedMesh.name : "null mesh";
                }
                sb.AppendLine(
                    (selected ? "SELECTED " : "excluded ")
                    + "renderer=" + r.GetType().Name
                    + " mesh=" + meshName
                    + " layer=" + r.gameObject.layer + "/"
                    + LayerMask.LayerToName(r.gameObject.layer)
                    + " active=" + r.gameObject.activeInHierarchy
                    + " enabled=" + r.enabled
                    + " forceOff=" + r.forceRenderingOff
                    + " path=" + HierarchyPath(r.transform)
                    + " worldPos=" + r.transform.position.ToString("F3")
                    + " lossyScale=" + r.transform.lossyScale.ToString("F3")
                    + " bounds=" + BoundsText(r.bounds)
                    + skinData
                );
            }
            sb.AppendLine();

            sb.AppendLine("=== CAMERA-ONLY ORIGINAL RENDERER PASS ===");
            sb.AppendLine(
                "Baked enemy clones=0 (no BakeMesh() call, no temporary enemy renderers)"
            );
            // Without a silhouette session, this section prints only its heading and the fixed
            // no-clone line.
            if (silhouette != null)
            {
                sb.AppendLine("HDRP bridge=" + silhouette.BridgeDescription);
                sb.AppendLine(
                    "Selected original renderers=" + silhouette.MeshCount
                );
                sb.AppendLine(
                    "CustomPass executions=" + silhouette.ExecuteCount +
                    " black=" + silhouette.BlackExecutions +
                    " white=" + silhouette.WhiteExecutions +
                    " submitted submesh draw calls=" + silhouette.DrawSubmeshCalls
                );
                sb.AppendLine(
                    "CustomPass failure=" + (silhouette.Failure.Length > 0
                        ? silhouette.Failure : "none")
                );
                string verification;
                // VerifySources fills verification through its out parameter, which is printed
                // only on failure.
                sb.AppendLine(
                    "Original source integrity=" + (silhouette.VerifySources(out verification)
                        ? "PASS (materials/layers/flags/transforms unchanged)"
                        : "FAIL: " + verification)
                );
            }
            sb.AppendLine();

            sb.AppendLine();
            sb.AppendLine("=== WORLD SCAN PROXY SOURCES NEAREST THE TARGET (potential misclassified visuals) ===");
            if (scene == null)
            {
                sb.AppendLine("No synthetic scene was constructed.");
            }
            else
            {
                List<(MeshRenderer src, MeshRenderer proxy, float dist)> nearby =
                    new List<(MeshRenderer, MeshRenderer, float)>();
                foreach ((MeshRenderer src, MeshRenderer proxy) in scene.ProxyPairs)
                {
                    // Pairs with a null side are skipped, so the total printed below counts only
                    // complete pairs.
                    if (src == null || proxy == null) continue;
                    // The distance runs from the source bounds to the target bounds centre and is
                    // zero when that centre lies inside the source bounds; the square root of
                    // SqrDistance turns it back into world units.
                    float d = Mathf.Sqrt(
                        src.bounds.SqrDistance(plan.TargetBounds.center)
                    );
                    nearby.Add((src, proxy, d));
                }
                // The sort is ascending, so the listing below starts with the closest sources.
                nearby.Sort((a, b) => a.dist.CompareTo(b.dist));
                sb.AppendLine(
                    "Total environment proxies=" + nearby.Count +
                    "; listing 48 closest + anything named for enemy/vent (bounded)"
                );
                sb.AppendLine(
                    "Environment filter: audio/reverb excluded=" +
                    scene.Inventory.AudioHelperRejected +
                    " explicit collider meshes excluded=" +
                    scene.Inventory.CollisionHelperRejected +
                    " disabled HallwayBlocker cubes excluded=" +
                    scene.Inventory.DisabledHallwayBlockersRejected +
                    " comparison-eligible blocked cubes=" +
                    scene.Inventory.ExcludedBlockerComparisonSources.Count +
                    " ambiguous collision-hierarchy renderers retained for review=" +
                    scene.Inventory.CollisionHierarchyIncluded
                );
                // Each helper example is printed as given; this method applies no count limit of
                // its own to these two lists.
                sb.AppendLine("=== REJECTED NONVISUAL HELPERS (first 80) ===");
                foreach (string rejected in scene.Inventory.ExcludedHelperExamples)
                    sb.AppendLine("EXCLUDED " + rejected);
                sb.AppendLine("=== RETAINED AMBIGUOUS COLLISION MESHES (first 40) ===");
                foreach (string ambiguous in scene.Inventory.AmbiguousCollisionExamples)
                    sb.AppendLine("REVIEW " + ambiguous);
                // shown counts the printed WORLD lines and also numbers them.
                int shown = 0;
                foreach ((MeshRenderer src, MeshRenderer proxy, float dist) in nearby)
                {
                    string name = HierarchyPath(src.transform);
                    // Names are matched case-insensitively on the full hierarchy path, so a match
                    // in any listed ancestor's name also counts.
                    bool specialInteresting =
                        name.IndexOf("Puffer", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Enemy", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Vent", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // The first 48 entries are the nearest sources of any name. After that, only
                    // paths containing Puffer, Enemy or Vent are listed, up to 72 lines in all.
                    if (shown >= 48 && !specialInteresting) continue;
                    if (shown >= 72) break;
                    shown++;
                    EnemyAI parentEnemy = src.GetComponentInParent<EnemyAI>();
                    // The class is computed here against the camera look-at point, so it reflects
                    // the classifier's current result for this plan.
                    PhotoSurfaceKind cls = PhotoSurfaceClassifier.Classify(src, plan.LookAt);
                    sb.AppendLine(
                        "WORLD " + shown + " distanceToTarget=" + dist.ToString("F3")
                        + " class=" + cls + " name=" + name
                        + " layer=" + src.gameObject.layer
                        + " parentEnemy=" + (parentEnemy != null ? parentEnemy.name : "none")
                        + " sourceBounds=" + BoundsText(src.bounds)
                        + " proxyBounds=" + BoundsText(proxy.bounds)
                    );
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats bounds as centre and size to three decimals, the form shared by every bounds
        /// field in the report.
        /// </summary>
        private static string BoundsText(Bounds b)
        {
            return "center=" + b.center.ToString("F3") + " size=" + b.size.ToString("F3");
        }

        private static string HierarchyPath(Transform t)
        {
            List<string> parts = new List<string>(12);
            // Walk toward the root, bounded to 12 levels.
            for (int depth = 0; t != null && depth < 12; depth++, t = t.parent)
                parts.Add(t.name);
            // Names are collected upward and then reversed to read root-first; a transform nested
            // 15 levels deep yields a path starting at its 11th ancestor, not the scene root.
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }
}

/*
 * Plans a camera viewpoint for photographing an enemy. TryPlan gathers the enemy's mesh renderers
 * into one combined bounds, retrying with culled renderers if none qualify. It then gets an
 * interior validation context and tries 32 ground footprints on rings around the bounds centre, at
 * up to two eye heights each. Each viewpoint the validator accepts is scored by how many sight
 * rays reach the enemy and by distance penalties, and is stored in the PhotoCameraPlan. The best
 * viewpoint is revalidated before success, and failures are reported through the plan's
 * PlacementAudit with a reason string. CaptureResult is a plain record of capture images and
 * counters that nothing in this file fills.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype;

/// <summary>
/// One viewpoint the validator accepted. Eye and Floor come from the validator's check result, and
/// EyeHeight is the height (1.45 or 1.15) that produced it.
/// </summary>
internal sealed class PhotoVerifiedCameraOption
{
    internal Vector3 Eye;
    internal Vector3 Floor;
    internal float EyeHeight;
    /// <summary>
    /// Computed in TryPlan as visible × 100 minus penalties for range error, path length and
    /// horizontal snap, with a further 150 off when no sample was visible.
    /// </summary>
    internal float Score;
    /// <summary>
    /// Count of unblocked sight rays from CountVisibleTargetSamples, from 0 to 5.
    /// </summary>
    internal int Visible;
}

/// <summary>
/// Output of TryPlan. Position, CameraNavFloor, CameraEyeHeight, VisibilitySamples and
/// PlacementScore all describe the single best-scoring viewpoint.
/// </summary>
internal sealed class PhotoCameraPlan
{
    /// <summary>
    /// Renderers accepted by CollectMeshes, capped at 96; they are the same renderers whose bounds
    /// make up TargetBounds.
    /// </summary>
    internal readonly List<Renderer> Meshes = [];
    /// <summary>
    /// Every accepted viewpoint, sorted by descending Score once the search ends.
    /// </summary>
    internal readonly List<PhotoVerifiedCameraOption> VerifiedOptions = [];
    internal Vector3 Position;
    /// <summary>
    /// Always the centre of TargetBounds; both the candidate search and the visibility rays aim
    /// here.
    /// </summary>
    internal Vector3 LookAt;
    internal Bounds TargetBounds;
    internal Transform TargetRoot;
    /// <summary>
    /// Set before the second collection pass, so it stays true even when that pass also finds
    /// nothing.
    /// </summary>
    internal bool UsedCulledRenderers;
    internal PhotoInteriorValidator.Context InteriorContext;
    internal PhotoCameraPlacementAudit PlacementAudit;
    internal Vector3 CameraNavFloor;
    internal float CameraEyeHeight;
    internal int VisibilitySamples;
    internal float PlacementScore;
}

internal static class CameraPlacement
{
    /// <summary>
    /// 8 directions around the enemy times 4 distance layers.
    /// </summary>
    private const int CandidateCount = 32;
    internal const float ViewFovDegrees = 63;
    internal const float NearClip = 0.07f;
    /// <summary>
    /// Shared hit buffer reused by every raycast in CountVisibleTargetSamples. A result that fills
    /// all 96 slots is treated as unreliable.
    /// </summary>
    private static readonly RaycastHit[] SightHits = new RaycastHit[96];
    // Map helpers are never used when fitting the camera to the enemy.
    internal const int MapRadarLayer = 14;
    /// <summary>
    /// Checked together with MapRadarLayer in ShouldExcludeRenderer.
    /// </summary>
    internal const int ScanNodeLayer = 22;

    /// <summary>
    /// Collects the enemy's meshes, tries viewpoints on rings around it at two eye
    /// heights, keeps every viewpoint the interior validator accepts ranked by score,
    /// and revalidates the best one. Exceptions and missing support fail closed.
    /// </summary>
    internal static bool TryPlan(EnemyAI target, float aspect, out PhotoCameraPlan plan, out string failure)
    {
        // The plan is created before the try block, so the out parameter is set on every path that
        // reaches the try.
        plan = new PhotoCameraPlan
        {
            TargetRoot = target.transform,
            PlacementAudit = new PhotoCameraPlacementAudit(target)
        };
        // Stays empty on success; each failure path overwrites it with a reason prefixed by a
        // REJECT_ code.
        failure = "";
        try
        {
        // The first pass skips disabled or forceRenderingOff renderers. Only when it finds none
        // does the second pass accept them.
        if (!CollectMeshes(target, plan, false, out var bounds))
        {
            plan.Meshes.Clear();
            plan.UsedCulledRenderers = true;
            if (!CollectMeshes(target, plan, true, out bounds))
            {
                failure = "REJECT_NO_ENEMY_RENDERERS: no usable active enemy mesh";
                plan.PlacementAudit.Fail(failure);
                return false;
            }
        }

        // The look-at point and all ring positions are measured from this bounds centre, not from
        // the transform position.
        plan.TargetBounds = bounds;
        plan.LookAt = bounds.center;
        // A successful call that still yields a null context is treated as a failure.
        if (!PhotoInteriorValidator.TryCreateContext(
                target,
                plan.PlacementAudit,
                out var validationContext,
                out var validationFailure) || validationContext == null)
        {
            failure = validationFailure + ": could not verify the target's same-floor indoor NavMesh anchor";
            plan.PlacementAudit.Fail(failure);
            return false;
        }

        plan.InteriorContext = validationContext;
        // Preferred viewing range. With extents magnitude 1.0 it is 1.0 × 1.45 + 1.1 = 2.55. Any
        // extents below 0.6 gives 1.97, which clamps up to 2.5. Extents above about 5.45 hit the 9
        // cap.
        var distance = Mathf.Clamp(
            Mathf.Max(bounds.extents.magnitude, 0.6f) * 1.45f + 1.1f,
            2.5f,
            9f);
        // The facing is flattened onto the ground plane. An enemy pointing almost straight up or
        // down leaves a near-zero vector, so world forward is used instead.
        var forward = Vector3.ProjectOnPlane(target.transform.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.1f)
        {
            forward = Vector3.forward;
        }

        var bestScore = float.NegativeInfinity;
        var bestVisible = 0;
        var bestFound = false;
        var checkedCount = 0;
        for (var candidateIndex = 0; candidateIndex < CandidateCount; candidateIndex++)
        {
            // Candidate 13 gives ring 5 and layer 1. The odd layer adds 22.5°, so its direction is
            // 247.5° from forward, and its distance factor is 0.57.
            var ring = candidateIndex % 8;
            var layer = candidateIndex / 8;
            var outward = Quaternion.AngleAxis(
                ring * 45f + ((layer & 1) != 0 ? 22.5f : 0),
                Vector3.up) * forward;
            var distanceFactor = layer switch
            {
                0 => 0.36f,
                1 => 0.57f,
                2 => 0.79f,
                _ => 1.02f
            };
            // A floor of 1.9 keeps inner rings from hugging the enemy. At distance 2.5 the layers
            // give 1.9, 1.9, 1.975 and 2.55. At distance 9 they give 3.24, 5.13, 7.11 and 9.18.
            var horizontal = Mathf.Max(1.9f, distance * distanceFactor);
            // The footprint takes its height from the validation anchor, not from the bounds, so
            // the candidate sits on the target's floor level.
            var footprint = new Vector3(
                plan.LookAt.x + outward.x * horizontal,
                validationContext.Anchor.y,
                plan.LookAt.z + outward.z * horizontal);

            // Try chest height first, then a lower eye height.
            for (var eyePass = 0; eyePass < 2; eyePass++)
            {
                // Chest height is 1.45 and the lower eye height is 1.15.
                var eyeHeight = eyePass == 0 ? 1.45f : 1.15f;
                var check = PhotoInteriorValidator.CheckCandidate(
                    target,
                    validationContext,
                    footprint,
                    eyeHeight,
                    plan.LookAt,
                    ViewFovDegrees,
                    aspect,
                    NearClip);
                // A rejected candidate keeps a score of negative infinity and zero visibility, and
                // is still logged to the audit that way.
                var visible = 0;
                var score = float.NegativeInfinity;
                if (check.Accepted)
                {
                    visible = CountVisibleTargetSamples(check.Eye, bounds, target);
                    var range = Vector3.Distance(check.Eye, plan.LookAt);
                    // Suppose all 5 samples are visible, the range matches distance, the path
                    // length is 4 and the snap is 0.2. The score is 500 − 0 − 2.2 − 1 = 496.8. A
                    // single blocked sample costs more than any small distance penalty.
                    score = visible * 100f
                            - Mathf.Abs(range - distance) * 2f
                            - check.PathLength * 0.55f
                            - check.HorizontalSnap * 5f;
                    if (visible == 0)
                    {
                        score -= 150f;
                    }

                    // Every accepted viewpoint is kept, not only the best, so callers can fall
                    // back to other ranked options.
                    plan.VerifiedOptions.Add(new PhotoVerifiedCameraOption
                    {
                        Eye = check.Eye,
                        Floor = check.Floor,
                        EyeHeight = eyeHeight,
                        Score = score,
                        Visible = visible
                    });
                    // The comparison is strictly greater, so on a tie the earlier candidate (inner
                    // layer, lower ring index) is kept.
                    if (!bestFound || score > bestScore)
                    {
                        bestFound = true;
                        bestScore = score;
                        bestVisible = visible;
                        plan.Position = check.Eye;
                        plan.CameraNavFloor = check.Floor;
                        plan.CameraEyeHeight = eyeHeight;
                        plan.VisibilitySamples = visible;
                        plan.PlacementScore = score;
                    }
                }

                // The counter rises once per eye pass, so it ends between 32 and 64.
                plan.PlacementAudit.Candidate(++checkedCount, footprint, check, score, visible);
                // The lower eye height is tried only when chest height was rejected.
                if (check.Accepted)
                {
                    break;
                }
            }
        }

        if (!bestFound)
        {
            failure =
                "REJECT_NO_VALID_INDOOR_CAMERA: all " + checkedCount.ToString() +
                " checked viewpoints failed strict NavMesh/structure/clearance validation";
            plan.PlacementAudit.Fail(failure);
            return false;
        }

        // Highest score first.
        plan.VerifiedOptions.Sort((a, b) => b.Score.CompareTo(a.Score));
        // Re-check the chosen viewpoint before accepting it.
        if (!PhotoInteriorValidator.Revalidate(
                target,
                validationContext,
                plan.CameraNavFloor,
                plan.Position,
                plan.LookAt,
                ViewFovDegrees,
                aspect,
                NearClip,
                out var revalidationFailure))
        {
            // Only the single best viewpoint is revalidated. The other options in VerifiedOptions
            // are returned without this second check.
            failure = "REJECT_FINAL_REVALIDATION: " + revalidationFailure;
            plan.PlacementAudit.Fail(failure);
            return false;
        }

        // The audit records the best score and visibility tracked during the search, which match
        // PlacementScore and VisibilitySamples.
        plan.PlacementAudit.Finish(plan.Position, plan.CameraNavFloor, bestScore, bestVisible);
        return true;
        }
        catch (Exception exception)
        {
            // Any exception from mesh collection, the validator or physics queries becomes a
            // failure result instead of propagating.
            failure = "REJECT_VALIDATOR_EXCEPTION: " + exception.GetType().Name + ": " + exception.Message;
            plan.PlacementAudit.Fail(failure);
            return false;
        }
    }

    /// <summary>
    /// Casts rays from the eye to five points on the target bounds: the centre, two points offset
    /// sideways across the line of sight by 22% of the extents magnitude, and two points offset
    /// vertically by 55% of the y extent, capped at 1.1. It returns how many of those rays are
    /// clear.
    /// </summary>
    private static int CountVisibleTargetSamples(Vector3 eye, Bounds bounds, EnemyAI target)
    {
        // Horizontal axis perpendicular to the view direction. When the eye is straight above or
        // below the centre, the cross product collapses and world right is used.
        var right = Vector3.Cross(Vector3.up, bounds.center - eye).normalized;
        if (right.sqrMagnitude < 0.001f)
        {
            right = Vector3.right;
        }

        var samples = new[]
        {
            bounds.center,
            bounds.center + right * bounds.extents.magnitude * 0.22f,
            bounds.center - right * bounds.extents.magnitude * 0.22f,
            bounds.center + Vector3.up * Mathf.Min(bounds.extents.y * 0.55f, 1.1f),
            bounds.center - Vector3.up * Mathf.Min(bounds.extents.y * 0.55f, 1.1f)
        };
        var visible = 0;
        // A fixed layer mask used for every sight ray.
        const int mask = -4210721;
        foreach (var sample in samples)
        {
            var offset = sample - eye;
            var distance = offset.magnitude;
            // A sample within 0.1 of the eye is skipped and does not count as visible.
            if (distance < 0.1f)
            {
                continue;
            }

            var hitCount = Physics.RaycastNonAlloc(
                eye,
                offset / distance,
                SightHits,
                distance,
                mask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the sample is counted as not visible.
            if (hitCount == SightHits.Length)
            {
                continue;
            }

            var occluded = false;
            for (var hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                var collider = SightHits[hitIndex].collider;
                // The target's own colliders, player colliders and triggers never block. Any other
                // hit along the segment occludes the sample, whatever its order in the buffer.
                if (collider == null ||
                    collider.isTrigger ||
                    collider.transform.IsChildOf(target.transform) ||
                    collider.GetComponentInParent<PlayerControllerB>() != null)
                {
                    continue;
                }

                occluded = true;
                break;
            }

            if (!occluded)
            {
                visible++;
            }
        }

        return visible;
    }

    /// <summary>
    /// Gathers qualifying renderers into plan.Meshes and grows bounds around them. It returns false
    /// when none qualify.
    /// </summary>
    private static bool CollectMeshes(
        EnemyAI target,
        PhotoCameraPlan plan,
        bool includeCulled,
        out Bounds bounds)
    {
        // A 1-unit cube one unit above the enemy's position is returned if nothing qualifies. The
        // first real renderer replaces it, so it never inflates the result.
        bounds = new Bounds(target.transform.position + Vector3.up, Vector3.one);
        var found = false;
        // Inactive children are included in the search, but the activeInHierarchy test below drops
        // them again.
        foreach (var renderer in target.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null ||
                !renderer.gameObject.activeInHierarchy ||
                ShouldExcludeRenderer(renderer) ||
                (!includeCulled && (!renderer.enabled || renderer.forceRenderingOff)))
            {
                continue;
            }

            // Only skinned or regular mesh renderers that actually have a mesh are kept. Any other
            // Renderer subtype is skipped.
            if (renderer is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh == null)
                {
                    continue;
                }
            }
            else if (renderer is MeshRenderer)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
            }
            else
            {
                continue;
            }

            var rendererBounds = renderer.bounds;
            // Near-zero bounds, or bounds over 90 units across, are dropped so they cannot distort
            // the framing.
            if (rendererBounds.size.sqrMagnitude < 0.0001f ||
                rendererBounds.size.magnitude > 90)
            {
                continue;
            }

            if (!found)
            {
                bounds = rendererBounds;
            }
            else
            {
                bounds.Encapsulate(rendererBounds);
            }

            found = true;
            plan.Meshes.Add(renderer);
            // Stops at 96 renderers, so later children never contribute to the bounds.
            if (plan.Meshes.Count >= 96)
            {
                break;
            }
        }

        return found;
    }

    /// <summary>
    /// A renderer is excluded by layer index, by layer name or by object name substring, whichever
    /// matches first.
    /// </summary>
    private static bool ShouldExcludeRenderer(Renderer renderer)
    {
        if (renderer == null)
        {
            return true;
        }

        var renderGameObject = renderer.gameObject;
        var layer = renderGameObject.layer;
        if (layer == MapRadarLayer || layer == ScanNodeLayer)
        {
            return true;
        }

        // The name comparison still catches these layers if they sit at indices other than 14 and
        // 22.
        var layerName = LayerMask.LayerToName(layer);
        if (string.Equals(layerName, "MapRadar", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(layerName, "ScanNode", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A substring match, so any object whose name contains MapDot or ScanNode anywhere is
        // excluded.
        var name = renderGameObject.name;
        if (!string.IsNullOrEmpty(name))
        {
            if (name.IndexOf("MapDot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ScanNode", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Holds the captured images and diagnostic counters for one photo. Strings default to placeholder
/// text, and numbers default to zero except SceneLayer.
/// </summary>
internal sealed class CaptureResult
{
    internal byte[] LegacyRawPng;
    internal byte[] LegacyGreenPng;
    internal byte[] ScanRawPng;
    internal byte[] ScanGreenPng;
    /// <summary>
    /// Depends only on ScanGreenPng. The other scan images can be set while this is still false.
    /// </summary>
    internal bool HasScan => ScanGreenPng != null;
    internal string ScanFailure = "";
    internal string ScanOcclusionAuditText = "";
    internal string DiagnosticLegacyReferenceEye = "none";
    internal int ScanGeometryAttempts;
    internal int ScanAlternateViewsUsed;
    internal bool DiagnosticSingleSafeView;
    internal bool DiagnosticAlternateLegacySkipped;
    internal bool DiagnosticAlternateLegacyRendered;
    internal bool DiagnosticFinalViewLegacy;
    internal bool DiagnosticLegacyFallbackFirstView;
    internal bool DiagnosticLegacyAlignedToScan;
    internal int DiagnosticLegacyRenderCount;
    internal string DiagnosticViewTrace = "";
    internal string DiagnosticPassTrace = "";
    internal int ScanLODGroups;
    internal int ScanLODTiers;
    internal int EnemyMeshCount;
    internal bool UsedCulledRenderers;
    internal Vector3 CameraPosition;
    internal int SceneMeshCount;
    internal int SceneTriangleCount;
    internal int SceneExamined;
    internal int SceneRejected;
    internal int SceneCulledCandidates;
    internal int SceneOccluderHits;
    internal int SceneMovableSurfaces;
    internal int SceneTerrainComponents;
    internal int SceneBudgetSkipped;
    internal bool ColliderScanSaturated;
    internal string SilhouetteShaderName = "";
    internal string SceneShaderName = "";
    internal string ScanMaterialStyleName = "";
    /// <summary>
    /// −1 until a scene layer is assigned.
    /// </summary>
    internal int SceneLayer = -1;
    internal int RadarContourMeshes;
    internal int RadarObjectMeshes;
    internal float RadarHeightMin;
    internal float RadarHeightMax;
    internal float RadarContourSpacing;
    internal float RadarContourWidth;
    internal bool IsolatedHDRPVolumes;
    internal long SetupMilliseconds;
    internal long LegacyRenderMilliseconds;
    internal long ScanRenderMilliseconds;
    internal float ScanVisibleFraction;
    internal PhotoGeometryDiagnosticResult Diagnostics;
    internal string RendererAuditText = "";
    internal string CameraPlacementAuditText = "";
    internal Vector3 CameraNavFloor;
    internal int CameraVisibleSamples;
    internal float CameraPlacementScore;
    internal int CameraPassExecutions;
    internal int CameraPassBlackExecutions;
    internal int CameraPassWhiteExecutions;
    internal int CameraPassDrawCalls;
    internal string CameraPassBridge = "";
    internal string SourceIntegrity = "not checked";
    internal bool PerspectiveApplied;
    internal string PerspectiveStatus = "not requested";
    internal float PerspectiveCoverage;
    internal int PerspectiveGpuOnlyPixels;
    internal int PerspectiveMeshOnlyPixels;
    internal int PerspectiveReadableTriangles;
    internal int PerspectiveUnreadableMeshes;
    internal long PerspectiveRasterMilliseconds;
    internal long PerspectiveCompositeMilliseconds;
    internal byte[] ScanBasePng;
    internal byte[] ScanBasePreviousPng;
    internal byte[] ScanBaseDistanceOnlyPng;
    internal PhotoSilhouetteContrastResult SilhouetteContrast;
    internal float ToneNearestDepth;
    internal float ToneFarthestDepth;
    internal int ToneBlackEnvironmentPixels;
    internal int ToneNearEnvironmentPixels;
    internal int ToneMiddleEnvironmentPixels;
    internal int ToneFarEnvironmentPixels;
    internal byte[] ScanDepthMeshPng;
    internal byte[] ScanNormalsMeshPng;
    internal byte[] ScanMeshCoveragePng;
    internal bool EdgeApplied;
    internal string EdgeStatus = "not requested";
    internal long EdgeMilliseconds;
    internal long EdgeCompositeMilliseconds;
    internal int EdgeDepthPixels;
    internal int EdgeNormalPixels;
    internal int EdgeObjectReinforced;
    internal int EdgeSuppressedNoise;
    internal int EdgeSuppressedPlanarPairs;
    internal int EdgeSuppressedPlanarPixels;
    internal bool EdgePlanarTestAvailable;
    internal int EdgeMonsterProtected;
    internal int EdgeHaloProtected;
    internal int EdgeInvalidEnvironment;
    internal int EdgeTotalPixels;
    internal int RadarContourPixels;
    internal float EdgeFraction;
    internal byte[] ScanEdgeDepthPng;
    internal byte[] ScanEdgeNormalPng;
    internal byte[] ScanEdgeMaskPng;
    internal byte[] ScanEdgePlanarSuppressedPng;
    internal string HDRPBufferAvailability = "not probed";
    internal byte[] ScanFinalPng;
    internal bool MonsterPixelationApplied;
    internal int MonsterPixelationPixels;
    internal int MonsterPixelationStrongPixels;
    internal int MonsterPixelationBlocks;
    internal double MonsterPixelationMilliseconds;
    internal string MonsterPixelationFailure = "";
    internal PhotoDeferredCpuRequest DeferredCpu;
    internal byte[] ScanRendererIdsPng;
    internal string ScanRendererIdsLegend = "";
    internal string ScanRendererIdsStatus = "not requested";
    internal int RendererIdsCalibrated;
    internal int RendererIdsDecodedPixels;
    internal int RendererIdsUnmatchedPixels;
    internal long RendererIdsMilliseconds;
    internal string SourceMaterialAuditText = "";
    internal int AudioHelpersExcluded;
    internal int SingularReverbHelpersExcluded;
    internal int CollisionHelpersExcluded;
    internal int AmbiguousCollisionRenderers;
    internal int DisabledHallwayBlockersRejected;
    internal byte[] ScanHelpersIncludedRawPng;
    internal byte[] ScanHelpersDifferencePng;
    internal string HelperCompareStatus = "not requested";
    internal int HelperCompareSources;
    internal int HelperCompareChangedPixels;
}

/*
 * Captures a still photo of an enemy through a temporary, disabled HDRP camera and gathers
 * everything into a CaptureResult: a graded legacy render, a synthetic green scan drawn from proxy
 * geometry on a private layer, GPU class and visible masks, and optional CPU mesh, edge and
 * diagnostic images. TryCapture does the whole job in one call. TryCaptureStagedSteps is an
 * iterator that yields frames during geometry collection, rechecks the target and camera after
 * each yield, and reports through a PhotoStagedCaptureOutcome. Both start from
 * CameraPlacement.TryPlan, drive a PhotoMonsterPassSession whose mode controls how the monster is
 * drawn, read pixels back through RenderReadback, and release the camera, render target, pass and
 * scene session in a finally block. When CPU work is deferred, a PhotoDeferredCpuRequest is left
 * on the result, and FinishDeferred must later be called with its outcome to produce the final
 * PNG.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace ThreatDetectionComputer.PhotoPrototype
{
    // =====================================================================
    // High Definition Render Pipeline Monster Scan
    //
    // A real HDRP camera with a real HDRP custom pass. The pass replaces
    // the monster material colour only during its own temporary execution;
    // it never changes layers, active state, bounds or the source material.
    // =====================================================================
    internal static class HDRPPhotoCapture
    {
        /// <summary>
        /// Returns false in four cases: placement is refused, the monster pass cannot be set up,
        /// strict interior revalidation fails before the first render, or an exception reaches the
        /// outer catch. Most scan-side problems are instead written to output.ScanFailure, and the
        /// method still returns true with the legacy images. Isolation modes end the capture early
        /// at several stages and return whatever the output holds by then. On every false return,
        /// result is null and cameraPlacementAudit holds the placement audit text.
        /// </summary>
        internal static bool TryCapture(EnemyAI enemy, int width, int height, bool saveRaw,
            PhotoSceneStyle style, int maxSceneMeshes, int maxSceneTriangles,
            ScanMaterialStyle scanMaterialStyle, float radarSpacing, float radarWidth,
            bool produceResearchDiagnostics,
            int diagnosticPixelStep, bool enablePerspectiveBase, int meshRasterTriangleBudget, bool deferCpu,
            bool silhouetteAwarePhysics, bool reuseSceneProxies,
            PhotoDistanceToneSettings toneSettings,
            PhotoRadarEdgeSettings edgeSettings,
            PhotoIsolationMode isolationMode,
            out CaptureResult result, out string error, out string cameraPlacementAudit)
        {
            // Out parameters get their defaults first so every early return leaves them assigned;
            // result stays null and error stays empty unless a later step sets them.
            result = null;
            error = "";
            cameraPlacementAudit = "";
            PhotoCameraPlan plan;
            // The cast happens before the division, so a 640 by 480 photo plans with aspect 1.333
            // rather than the integer quotient 1. The plan supplies the eye, look-at point,
            // interior context, verified alternate eyes and the audit that later steps keep
            // appending to.
            using (PhotoCaptureProfiler.Measure("CameraPlacement"))
            if (!CameraPlacement.TryPlan(enemy, (float)width / height, out plan, out error))
            {
                // The audit is copied out even when placement is refused, so the caller still sees
                // what planning tried. No native object exists yet, so nothing needs releasing on
                // this return.
                cameraPlacementAudit = plan.PlacementAudit.ToString();
                error = "camera placement: " + error;
                return false;
            }
            // This early copy is overwritten in finally with the audit as it stands at exit,
            // including every note added during rendering.
            cameraPlacementAudit = plan.PlacementAudit.ToString();

            // Placement figures are recorded up front so even the earliest isolation return
            // carries them. They are refreshed from the plan later if the scan moves to an
            // alternate eye.
            var output = new CaptureResult
            {
                EnemyMeshCount = plan.Meshes.Count,
                SilhouetteShaderName = "HDRP/Unlit (camera-only original renderer)",
                UsedCulledRenderers = plan.UsedCulledRenderers,
                CameraPosition = plan.Position,
                CameraNavFloor = plan.CameraNavFloor,
                CameraVisibleSamples = plan.VisibilitySamples,
                CameraPlacementScore = plan.PlacementScore,
                CameraPlacementAuditText = cameraPlacementAudit
            };

            // PlacementOnly isolation ends before the camera, pass or render target exist, so
            // returning outside the try block leaves nothing to release.
            if (isolationMode == PhotoIsolationMode.PlacementOnly)
            {
                PhotoCaptureProfiler.Event("isolation-placement-complete");
                PhotoFrameStallMonitor.Mark("isolation-placement-only-complete");
                result = output; return true;
            }

            GameObject cameraObject = null;
            Camera camera = null;
            // When true, the legacy photo waits until a scan view has been selected, so the legacy
            // image, masks and scan share one eye. This needs a style other than
            // ProductionSilhouetteOnly and an isolation mode for which UseFinalViewLegacyReference
            // agrees. When false, the legacy photo is taken at once from the planned eye.
            var diagnosticLegacyDeferred =
                style != PhotoSceneStyle.ProductionSilhouetteOnly
                && PhotoCaptureIsolation.UseFinalViewLegacyReference(isolationMode);
            RenderTexture target = null;
            // RenderTexture.active is global state. It is saved before any rendering and put back
            // in finally, so the capture leaves other rendering in the frame as it found it.
            RenderTexture oldRT = RenderTexture.active;
            PhotoSceneSession session = null;
            PhotoMonsterPassSession monster = null;

            try
            {
                PhotoFrameStallMonitor.Mark("hdrp-camera-setup-enter");
                using (PhotoCaptureProfiler.Measure("CameraSetup"))
                {
                // HideAndDontSave keeps the temporary camera out of the hierarchy and out of saved
                // scenes; finally destroys it or hands it to the cleanup queue.
                cameraObject = new GameObject("ThreatPhoto_TemporaryHDRPCamera");
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                PhotoFrameStallMonitor.Mark("i32-native-camera-object-created");
                camera = cameraObject.AddComponent<Camera>();
                PhotoFrameStallMonitor.Mark("i32-native-camera-component-added");
                // The camera is kept disabled so it never renders by itself; every frame it
                // produces comes from an explicit Render call inside RenderReadback.
                camera.enabled = false;

                // Start from an HDRP camera component, then copy the options
                // of the active main camera when available.
                TryAttachHDRPCameraData(cameraObject);
                // CopyFrom takes over the main camera's settings, including its transform and
                // culling mask. That is why position, rotation, projection, clear mode and the
                // internal layers are all set again right after it.
                var main = Camera.main;
                if (main != null && main != camera)
                    camera.CopyFrom(main);
                PhotoFrameStallMonitor.Mark("i32-native-camera-configured");
                // Set a second time so the camera stays disabled whatever CopyFrom carried over.
                camera.enabled = false;
                camera.transform.position = plan.Position;
                // LookRotation with world up aims the camera at the plan's look-at point with no
                // roll; the same construction is used every time the camera moves to another eye.
                camera.transform.rotation = Quaternion.LookRotation(plan.LookAt - plan.Position, Vector3.up);
                camera.orthographic = false;
                camera.rect = new Rect(0f, 0f, 1f, 1f);
                // TrySelectUntriedReplanView and the staged alternate check validate eyes against
                // this same field of view and near plane, so they match the frustum rendered.
                camera.fieldOfView = CameraPlacement.ViewFovDegrees;
                camera.aspect = (float)width / height;
                camera.nearClipPlane = CameraPlacement.NearClip;
                camera.farClipPlane = 100f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.030f, 0.040f, 0.025f, 1f);
                // HDR, the dark clear colour and the copied culling mask serve the legacy render.
                // The scan branch later switches HDR off, clears to black and limits culling to
                // the proxy layer.
                camera.allowHDR = true;
                camera.allowMSAA = false;
                camera.allowDynamicResolution = false;
                camera.useOcclusionCulling = false;      // do not cull monster

                // The map radar and scan node layers are removed from whatever culling mask CopyFrom brought over.
                const int internalLayerMask = (1 << CameraPlacement.MapRadarLayer) | (1 << CameraPlacement.ScanNodeLayer);
                // Example: if the two layers were 3 and 5, the mask is 8 | 32 = 40, and the AND
                // with its complement clears just those two bits, leaving every other copied layer
                // rendered.
                camera.cullingMask &= ~internalLayerMask;

                // The pass must exist before any render because RenderReadback relies on its mode
                // and execution count. A false return or a null session ends the capture with a
                // setup error, and finally releases the camera.
                if (!PhotoMonsterPassSession.TryCreate(camera, plan, out monster, out var customPassFailure) || monster == null)
                {
                    error = "Camera-only monster pass setup: " + customPassFailure;
                    return false;
                }
                output.CameraPassBridge = monster.BridgeDescription;

                // The render target comes from Unity's temporary pool, with a 24-bit depth buffer
                // and the photo's size. It must go back through ReleaseTemporary, which finally
                // does unless the cleanup queue took it.
                target = RenderTexture.GetTemporary(width, height, 24,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                PhotoFrameStallMonitor.Mark("i32-native-render-target-allocated");
                target.filterMode = FilterMode.Bilinear;
                camera.targetTexture = target;
                // This default text is what gets reported when the plan has no interior context,
                // because the short-circuit then skips Revalidate and leaves this value unchanged.
                string strictFailure = "missing strict interior context";
                // Revalidation uses the camera's own field of view, aspect and near plane as set
                // above, so the safety check covers the exact frustum about to be rendered rather
                // than the planning estimate.
                if (plan.InteriorContext == null || !PhotoInteriorValidator.Revalidate(
                    enemy, plan.InteriorContext, plan.CameraNavFloor, plan.Position, plan.LookAt,
                    camera.fieldOfView, camera.aspect, camera.nearClipPlane, out strictFailure))
                {
                    // Rejection here happens before anything has been drawn. The note goes into
                    // the audit that finally copies out, and the error carries the camera
                    // placement prefix.
                    plan.PlacementAudit.Note("REJECT_CAMERA_BEFORE_FIRST_RENDER: " + strictFailure);
                    error = "camera placement: REJECT_CAMERA_BEFORE_FIRST_RENDER: " + strictFailure;
                    return false;
                }
                plan.PlacementAudit.Note("PASS_CAMERA_BEFORE_FIRST_RENDER: " + plan.Position.ToString("F3"));
                }

                // Scientific review only: this is an approximate legacy HDRP
                // foundation, not a faithful replica of the default shader's
                // camera lighting. The actual black/white RGB masks remain the
                // authoritative bridge from HDRP CustomPassUtils.RenderFromCamera.
                if (!diagnosticLegacyDeferred)
                {
                    using (PhotoCaptureProfiler.Measure("LegacyReference"))
                    using (PhotoSnapshotStageTrace.Measure("LegacyReference.All"))
                    {
                        // Timing uses DateTime ticks; ElapsedMs divides the difference by
                        // TimeSpan.TicksPerMillisecond, so a span of 25,000,000 ticks is reported
                        // as 2500 ms.
                        var legacyWatch = DateTime.UtcNow.Ticks;
                        monster.SetMode(MonsterOverrideMode.Disabled);
                        var legacyRaw = RenderReadback(camera, target, monster, width, height, "Legacy");
                        try
                        {
                            // The raw PNG is encoded first because ApplyGreenFacilityLook regrades
                            // this same texture, and the green PNG below is encoded from its
                            // result.
                            if (saveRaw)
                                output.LegacyRawPng = legacyRaw.EncodeToPNG();
                            PhotoColorGrade.ApplyGreenFacilityLook(legacyRaw);
                            output.LegacyGreenPng = legacyRaw.EncodeToPNG();
                        }
                        finally { UnityEngine.Object.Destroy(legacyRaw); }
                        output.LegacyRenderMilliseconds = ElapsedMs(legacyWatch);
                        // The counter grows with every legacy render; whenever rendering was
                        // deferred, the final-view gate later demands exactly one.
                        output.DiagnosticLegacyRenderCount++;
                        output.DiagnosticLegacyReferenceEye = plan.Position.ToString("F3");
                    }
                    PhotoFrameStallMonitor.Mark("hdrp-legacy-render-done");
                }
                else
                {
                    // Nothing is rendered on this branch. The legacy image comes later, either at
                    // the selected scan view or, if no view is accepted, at the restored initial
                    // eye.
                    PhotoCaptureProfiler.Event("i23-legacy-deferred-until-validated-view");
                    PhotoFrameStallMonitor.Mark("i23-legacy-deferred");
                }
                // LegacyRenderOnly, and SnapshotOnly with the silhouette-only style, stop here.
                // Under deferral this return carries no legacy image, because none has been
                // rendered yet.
                if (isolationMode == PhotoIsolationMode.LegacyRenderOnly ||
                    (isolationMode == PhotoIsolationMode.SnapshotOnly && style == PhotoSceneStyle.ProductionSilhouetteOnly))
                {
                    PhotoCaptureProfiler.Event("isolation-legacy-render-complete");
                    result = output;
                    return true;
                }

                // Scene construction and the synthetic scan run only for styles other than
                // ProductionSilhouetteOnly. That style goes straight on to the optional audit, the
                // pass counters and the integrity check.
                if (style != PhotoSceneStyle.ProductionSilhouetteOnly)
                {
                    // Every scan exception is caught at the end of this block and stored as
                    // ScanFailure, so the legacy result still returns true. Only a
                    // REJECT_CAMERA_BEFORE_SCAN_RENDER message is rethrown, which makes the whole
                    // capture fail as a camera placement error.
                    try {
                    var sceneWatch = DateTime.UtcNow.Ticks;
                    var occlusionAudit = new System.Text.StringBuilder();
                    string lastSceneFailure = "";
                    // The initial view's fields are saved so the plan and camera can be put back
                    // if no view produces an accepted scene.
                    var firstViewEye = plan.Position;
                    var firstViewFloor = plan.CameraNavFloor;
                    var firstViewEyeHeight = plan.CameraEyeHeight;
                    var firstViewScore = plan.PlacementScore;
                    var firstViewVisible = plan.VisibilitySamples;
                    bool selectedVisibleView = false;
                    int viewAttempts = 0;
                    int alternativeViewAttempts = 0;
                    // Only the first 12 verified options can serve as alternates. With 20 planned
                    // options the last 8 are never tried; with 5, all 5 are.
                    int verifiedOptionLimit = Math.Min(plan.VerifiedOptions.Count, 12);
                    // The attempt cap comes from the isolation mode. Outside Normal mode, a cap of
                    // 1 marks a single-safe-view diagnostic, whose failure text is labelled to
                    // show that no alternate was allowed.
                    int maximumViewAttempts = PhotoCaptureIsolation.MaxViewAttempts(isolationMode);
                    output.DiagnosticSingleSafeView = isolationMode != PhotoIsolationMode.Normal && maximumViewAttempts == 1;
                    int nextVerifiedView = 0;
                    // Eyes already tried; any option within 0.25 units of one of them counts as a
                    // duplicate and is skipped.
                    var attemptedEyes = new System.Collections.Generic.List<Vector3> { firstViewEye };
                    while (viewAttempts < maximumViewAttempts)
                    {
                        PhotoFrameStallMonitor.Mark("hdrp-scene-construction-enter");
                        // The first pass uses the planned eye. Later passes move nextVerifiedView
                        // forward, so an option passed over once is never reconsidered in this
                        // call.
                        if (viewAttempts > 0)
                        {
                            bool replaced = false;
                            while (nextVerifiedView < verifiedOptionLimit)
                            {
                                var option = plan.VerifiedOptions[nextVerifiedView++];
                                // Options whose planning found no visible samples of the enemy are
                                // skipped.
                                if (option.Visible <= 0) continue;
                                bool duplicate = false;
                                foreach (var attempted in attemptedEyes)
                                    if (Vector3.Distance(option.Eye, attempted) < 0.25f) { duplicate = true; break; }
                                if (duplicate) continue;
                                // An alternate must pass the same strict interior revalidation as
                                // the initial eye, against the live camera frustum, before the
                                // camera moves. A rejection is noted in the audit and the next
                                // option is examined.
                                if (!PhotoInteriorValidator.Revalidate(enemy, plan.InteriorContext,
                                    option.Floor, option.Eye, plan.LookAt,
                                    camera.fieldOfView, camera.aspect, camera.nearClipPlane, out var reason))
                                {
                                    PhotoCaptureProfiler.Event("i23-view-option-rejected:safety:" + SanitizeViewReason(reason));
                                    plan.PlacementAudit.Note("REJECT_SCAN_ALTERNATE " + option.Eye.ToString("F3") + " " + reason);
                                    continue;
                                }
                                // The plan is changed in place, so scene construction, later
                                // checks and the audit all treat the alternate as the current
                                // view.
                                plan.Position = option.Eye;
                                plan.CameraNavFloor = option.Floor;
                                plan.CameraEyeHeight = option.EyeHeight;
                                plan.VisibilitySamples = option.Visible;
                                plan.PlacementScore = option.Score;
                                camera.transform.position = option.Eye;
                                camera.transform.rotation = Quaternion.LookRotation(plan.LookAt - option.Eye, Vector3.up);
                                plan.PlacementAudit.Note("TRY_SCAN_ALTERNATE " + option.Eye.ToString("F3") + " score=" + option.Score.ToString("F2"));
                                alternativeViewAttempts++;
                                attemptedEyes.Add(option.Eye);
                                replaced = true;
                                break;
                            }
                            // No unused, revalidated option remains, so the retry loop stops and
                            // the last scene failure stands.
                            if (!replaced) break;
                        }
                        viewAttempts++;
                        PhotoCaptureProfiler.Event("i23-view-" + viewAttempts +
                            ":begin:" + (viewAttempts == 1 ? "initial" : "alternate") +
                            ":eye=" + plan.Position.ToString("F3"));
                        PhotoFrameStallMonitor.Mark("i23-view-" + viewAttempts + "-begin");
                        bool immediate;
                        string detailedViewAudit;
                        using (PhotoCaptureProfiler.Measure("SceneConstruction"))
                        using (PhotoSnapshotStageTrace.Measure("Scene.ConstructionTotal"))
                        {
                            // The session builds proxy geometry for the current view on its own
                            // layer and returns false with a failure text when the view is
                            // rejected. Proxy reuse is turned off whenever research diagnostics
                            // are requested, so diagnostic runs always build fresh proxies.
                            immediate = PhotoSceneSession.TryCreate(
                                enemy, plan, camera, maxSceneMeshes, maxSceneTriangles,
                                ScanMaterialStyle.PriorDistanceEdges, radarSpacing, radarWidth,
                                reuseSceneProxies && !produceResearchDiagnostics,
                                out session, out lastSceneFailure, out detailedViewAudit);
                        }
                        PhotoFrameStallMonitor.Mark("hdrp-scene-construction-exit");
                        occlusionAudit.AppendLine("===== PHOTO VIEW " + viewAttempts + " eye=" + plan.Position.ToString("F3") + " =====");
                        // Each view gets a headed section in the occlusion audit. When no detailed
                        // report exists, the failure text is logged in its place.
                        occlusionAudit.AppendLine(detailedViewAudit.Length > 0
                            ? detailedViewAudit
                            : "No detailed occlusion report (collection/setup failed): " + lastSceneFailure);
                        // Only a true result together with a session selects the view. That
                        // session is kept for the scan render and disposed in finally.
                        if (immediate && session != null)
                        {
                            PhotoCaptureProfiler.Event("i23-view-" + viewAttempts + ":accepted:meshes=" +
                                session.MeshCount + ":triangles=" + session.TriangleCount);
                            PhotoFrameStallMonitor.Mark("i23-view-" + viewAttempts + "-accepted");
                            selectedVisibleView = true;
                            plan.PlacementAudit.Note("PASS_SCAN_GEOMETRY at " + plan.Position.ToString("F3"));
                            break;
                        }
                        PhotoCaptureProfiler.Event("i23-view-" + viewAttempts + ":rejected:" + SanitizeViewReason(lastSceneFailure));
                        PhotoFrameStallMonitor.Mark("i23-view-" + viewAttempts + "-rejected");
                        plan.PlacementAudit.Note("REJECT_SCAN_GEOMETRY at " + plan.Position.ToString("F3") +
                            " reason=" + lastSceneFailure);
                        // Only failures that mention occluder, OCCLUSION or LOD_, in any letter
                        // case, lead to another eye; every other failure ends the loop at once.
                        // Example: a reason containing 'Occluder hit' retries, while one without
                        // those words stops after this view.
                        if (lastSceneFailure.IndexOf("occluder", StringComparison.OrdinalIgnoreCase) < 0 &&
                            lastSceneFailure.IndexOf("OCCLUSION", StringComparison.OrdinalIgnoreCase) < 0 &&
                            lastSceneFailure.IndexOf("LOD_", StringComparison.OrdinalIgnoreCase) < 0)
                            break;
                    }
                    // These counts record how many views were tried and how many of them were
                    // alternates, whether or not one was selected.
                    output.ScanGeometryAttempts = viewAttempts;
                    output.ScanAlternateViewsUsed = alternativeViewAttempts;
                    output.ScanOcclusionAuditText = occlusionAudit.ToString();
                    output.DiagnosticViewTrace = "viewAttempts=" + viewAttempts +
                        ";alternatives=" + alternativeViewAttempts +
                        ";selected=" + (selectedVisibleView ? plan.Position.ToString("F3") : "none") +
                        ";singleSafeView=" + output.DiagnosticSingleSafeView;

                    if (!selectedVisibleView || session == null)
                    {
                        // A camera-only silhouette/radar attempt must never
                        // fail the legacy photo. Preserve the original
                        // placement, then render one legacy image after the
                        // pass is installed.
                        plan.Position = firstViewEye;
                        plan.CameraNavFloor = firstViewFloor;
                        plan.CameraEyeHeight = firstViewEyeHeight;
                        plan.VisibilitySamples = firstViewVisible;
                        plan.PlacementScore = firstViewScore;
                        camera.transform.position = firstViewEye;
                        camera.transform.rotation = Quaternion.LookRotation(plan.LookAt - firstViewEye, Vector3.up);
                        // Under deferral no legacy image exists yet, so one is rendered now at the
                        // restored initial eye and flagged as a fallback. The deferred gate below
                        // then does not apply, because no scan PNG was produced.
                        if (diagnosticLegacyDeferred)
                        {
                            RenderPostSelectionLegacyReference(camera, target, monster, output, width, height,
                                saveRaw, "FallbackFirstViewLegacy");
                            output.DiagnosticLegacyFallbackFirstView = true;
                            plan.PlacementAudit.Note("i24 LEGACY_FALLBACK_AT_INITIAL_VIEW: no verified scan scene");
                            PhotoCaptureProfiler.Event("i24-legacy-fallback:first-safe-view" + (isolationMode == PhotoIsolationMode.Normal ? ":normal" : ":diagnostic"));
                        }
                        // The scan is reported as failed with the last rejection reason, while the
                        // legacy photo keeps the overall result successful.
                        output.ScanFailure = lastSceneFailure;
                        if (output.DiagnosticSingleSafeView)
                        {
                            output.ScanFailure = "Single-safe-view diagnostic rejected geometry: " + lastSceneFailure;
                            PhotoCaptureProfiler.Event("i23-single-safe-view-fail-closed:" + SanitizeViewReason(lastSceneFailure));
                            PhotoFrameStallMonitor.Mark("i23-single-safe-view-fail-closed");
                        }
                    }
                    else
                    {
                        // SceneBuildOnly returns after copying the inventory counts, before any
                        // scan render or legacy realignment.
                        if (isolationMode == PhotoIsolationMode.SceneBuildOnly)
                        {
                            output.SceneLayer = session.Layer;
                            output.SceneMeshCount = session.MeshCount;
                            output.SceneTriangleCount = session.TriangleCount;
                            output.SceneExamined = session.Inventory.Examined;
                            output.SceneRejected = session.Inventory.Rejected;
                            output.SceneCulledCandidates = session.Inventory.CulledWorldSources;
                            output.SceneOccluderHits = session.Inventory.OccluderHitsChecked;
                            output.SceneBudgetSkipped = session.Inventory.OverBudget;
                            output.ColliderScanSaturated = session.Inventory.ColliderScanSaturated;
                            output.ScanLODGroups = session.Inventory.LodGroupsFound;
                            output.ScanLODTiers = session.Inventory.LodTiersChosen;
                            output.SceneShaderName = session.ShaderName;
                            PhotoCaptureProfiler.Event("isolation-scene-built");
                            PhotoFrameStallMonitor.Mark("isolation-scene-build-only-complete");
                            result = output;
                            return true;
                        }
                        // The legacy reference is taken at the selected view with the proxy layer
                        // removed from culling, so proxies cannot appear in the legacy photo. The
                        // finally restores the mask even if the render throws.
                        if (diagnosticLegacyDeferred)
                        {
                            var finalCullingMask = camera.cullingMask;
                            camera.cullingMask = finalCullingMask & ~(1 << session.Layer);
                            try
                            {
                                RenderPostSelectionLegacyReference(camera, target, monster, output, width, height,
                                    saveRaw, "FinalViewLegacy");
                            }
                            finally { camera.cullingMask = finalCullingMask; }
                            output.DiagnosticFinalViewLegacy = true;
                            // The camera counts as aligned when it sits within 0.025 units of the
                            // plan eye. A mismatch throws, and the scan catch turns it into
                            // ScanFailure while the capture still returns.
                            output.DiagnosticLegacyAlignedToScan =
                                Vector3.Distance(camera.transform.position, plan.Position) <= 0.025f;
                            plan.PlacementAudit.Note("i24 LEGACY_REFERENCE_AT_FINAL_SAFE_VIEW: " + plan.Position.ToString("F3") +
                                "; one legacy HDRP render; aligned=" + output.DiagnosticLegacyAlignedToScan);
                            if (!output.DiagnosticLegacyAlignedToScan)
                                throw new InvalidOperationException("Final-view legacy reference camera position mismatch");
                            PhotoCaptureProfiler.Event("i23-legacy-aligned:selected-safe-view");
                            PhotoFrameStallMonitor.Mark("i23-final-view-legacy-done");
                        }
                        else if (Vector3.Distance(plan.Position, firstViewEye) > 0.25f &&
                            PhotoCaptureIsolation.ShouldRenderAlternateLegacy(isolationMode))
                        {
                            // The per-view legacy reference was for the
                            // rejected first view. Recapture exactly at the
                            // same final eye/target so legacy, silhouette and
                            // radar constellation present one coherent moment.
                            var recaptureCullingMask = camera.cullingMask;
                            // The proxy layer is hidden for the recapture. The mask is not
                            // restored here because the scan setup below replaces it outright.
                            camera.cullingMask = recaptureCullingMask & ~(1 << session.Layer);
                            monster.SetMode(MonsterOverrideMode.Disabled);
                            var recaptureWatch = DateTime.UtcNow.Ticks;
                            using (PhotoCaptureProfiler.Measure("AlternateLegacyRecapture"))
                            {
                                var legacy = RenderReadback(camera, target, monster, width, height, "AlternateLegacy");
                                try
                                {
                                    if (saveRaw) output.LegacyRawPng = legacy.EncodeToPNG();
                                    PhotoColorGrade.ApplyGreenFacilityLook(legacy);
                                    output.LegacyGreenPng = legacy.EncodeToPNG();
                                }
                                finally { UnityEngine.Object.Destroy(legacy); }
                                // The recapture time is added to the first legacy render time, so
                                // the field covers both renders.
                                output.LegacyRenderMilliseconds += ElapsedMs(recaptureWatch);
                            }
                            output.DiagnosticLegacyRenderCount++;
                            output.DiagnosticLegacyReferenceEye = plan.Position.ToString("F3");
                            output.DiagnosticAlternateLegacyRendered = true;
                            PhotoCaptureProfiler.Event("i23-alternate-legacy:rendered");
                            plan.PlacementAudit.Note("LEGACY_REFERENCE_RECAPTURED at safe alternate");
                        }
                        else if (Vector3.Distance(plan.Position, firstViewEye) > 0.25f)
                        {
                            output.DiagnosticAlternateLegacySkipped = true;
                            PhotoCaptureProfiler.Event("i23-alternate-legacy:skipped-diagnostic");
                            PhotoFrameStallMonitor.Mark("i23-alternate-legacy-skipped");
                            plan.PlacementAudit.Note("DIAGNOSTIC: skipped alternate legacy recapture; first-view legacy reference is NOT comparable to alternate scan");
                        }

                        // Result fields are refreshed from the plan, which may now hold an
                        // alternate eye rather than the one recorded at the start.
                        output.CameraPosition = plan.Position;
                        output.CameraNavFloor = plan.CameraNavFloor;
                        output.CameraVisibleSamples = plan.VisibilitySamples;
                        output.CameraPlacementScore = plan.PlacementScore;
                        output.ScanLODGroups = session.Inventory.LodGroupsFound;
                        output.ScanLODTiers = session.Inventory.LodTiersChosen;
                        output.SceneLayer = session.Layer;
                        output.SceneMeshCount = session.MeshCount;
                        output.SceneTriangleCount = session.TriangleCount;
                        output.SceneShaderName = session.ShaderName;
                        output.ScanMaterialStyleName = session.MaterialStyle.ToString();
                        output.RadarContourMeshes = session.ContourMeshCount;
                        output.RadarObjectMeshes = session.RadarObjectMeshCount;
                        output.RadarHeightMin = session.ScanHeightMin;
                        output.RadarHeightMax = session.ScanHeightMax;
                        output.RadarContourSpacing = session.ContourSpacing;
                        output.RadarContourWidth = session.ContourWidth;
                        output.SceneExamined = session.Inventory.Examined;
                        output.SceneRejected = session.Inventory.Rejected;
                        output.SceneCulledCandidates = session.Inventory.CulledWorldSources;
                        output.AudioHelpersExcluded = session.Inventory.AudioHelperRejected;
                        output.SingularReverbHelpersExcluded = session.Inventory.SingularReverbHelperRejected;
                        output.CollisionHelpersExcluded = session.Inventory.CollisionHelperRejected;
                        output.AmbiguousCollisionRenderers = session.Inventory.CollisionHierarchyIncluded;
                        output.DisabledHallwayBlockersRejected = session.Inventory.DisabledHallwayBlockersRejected;
                        // The source material audit is optional; any failure is stored as text and
                        // never stops the capture.
                        if (produceResearchDiagnostics)
                        try
                        {
                            using (PhotoCaptureProfiler.Measure("OptionalMaterialAudit"))
                            output.SourceMaterialAuditText = PhotoSourceMaterialAudit.Build(session);
                        }
                        catch (Exception materialEx)
                        {
                            output.SourceMaterialAuditText = "Material audit failed: " +
                                materialEx.GetType().Name + ": " + materialEx.Message;
                        }
                        output.SceneOccluderHits = session.Inventory.OccluderHitsChecked;
                        output.SceneMovableSurfaces = session.Inventory.MovableArchitecturalSurfaces;
                        output.SceneTerrainComponents = session.Inventory.NearbyTerrainComponents;
                        output.SceneBudgetSkipped = session.Inventory.OverBudget;
                        output.ColliderScanSaturated = session.Inventory.ColliderScanSaturated;
                        // Setup time covers view selection, scene construction and any legacy
                        // render done since the scan block began.
                        output.SetupMilliseconds = ElapsedMs(sceneWatch);

                        // From here the camera renders only the private proxy layer, on black with
                        // HDR off, so the scan image holds just the proxies plus whatever the
                        // monster pass draws.
                        camera.cullingMask = 1 << session.Layer;
                        camera.allowHDR = false;
                        camera.backgroundColor = Color.black;
                        // Only reports whether the camera's volume layer mask was cleared; a false
                        // result does not stop the scan.
                        output.IsolatedHDRPVolumes = TryDisableVolumesForScan(cameraObject);
                        using (PhotoSnapshotStageTrace.Measure("Scene.OpaqueMaterialBinding"))
                        session.ApplyOpaqueGreenPreview(plan.Position, plan.LookAt);
                        // A last strict revalidation runs just before the scan render. Its
                        // exception is the one the scan catch rethrows, so a failure here makes
                        // the whole capture return false as a camera placement error.
                        if (!PhotoInteriorValidator.Revalidate(enemy, plan.InteriorContext, plan.CameraNavFloor, plan.Position, plan.LookAt, camera.fieldOfView, camera.aspect, camera.nearClipPlane, out var renderValidationFailure))
                            throw new InvalidOperationException("REJECT_CAMERA_BEFORE_SCAN_RENDER: " + renderValidationFailure);
                        plan.PlacementAudit.Note("PASS_CAMERA_BEFORE_SCAN_RENDER");
                        output.SceneShaderName = "HDRP/Unlit opaque green diagnostic (no contour)";
                        output.ScanMaterialStyleName = "OpaqueGreenCameraOnlyPreview";
                        // Switching to Black makes RenderReadback require a custom pass execution
                        // during the render, and throw if none occurred.
                        monster.SetMode(MonsterOverrideMode.Black);
                        PhotoFrameStallMonitor.Mark("hdrp-scan-render-enter");
                        using (PhotoCaptureProfiler.Measure("SyntheticScanProcessing"))
                        {
                        var scanWatch = DateTime.UtcNow.Ticks;
                        // rawScan is owned here and destroyed in finally on every path, including
                        // the early isolation returns inside the try.
                        var rawScan = RenderReadback(camera, target, monster, width, height, "ScanGreen");
                        try
                        {
                            if (saveRaw) output.ScanRawPng = rawScan.EncodeToPNG();
                            if (isolationMode == PhotoIsolationMode.ScanRenderOnly)
                            {
                                PhotoCaptureProfiler.Event("isolation-scan-render-complete");
                                PhotoFrameStallMonitor.Mark("isolation-scan-render-only-complete");
                                result = output;
                                return true;
                            }

                            // Optional A/B demonstration only, for research diagnostics.
                            using (PhotoCaptureProfiler.Measure("OptionalHelperComparison"))
                            if (produceResearchDiagnostics)
                            {
                                try
                                {
                                session.PrepareExcludedBlockerComparison(plan.LookAt);
                                output.HelperCompareSources = session.ComparisonBlockerCount;
                                if (output.HelperCompareSources == 0)
                                {
                                    output.HelperCompareStatus = "no in-frustum excluded connector blocks";
                                }
                                else
                                {
                                    // The helpers-off pixels come from the scan already read back,
                                    // so the comparison needs only one extra render.
                                    var helpersOff = rawScan.GetPixels32();
                                    session.SetExcludedBlockerComparisonVisible(true);
                                    Texture2D helpersOn = null;
                                    try
                                    {
                                        helpersOn = RenderReadback(camera, target, monster, width, height, "HelpersIncluded");
                                        output.ScanHelpersIncludedRawPng = helpersOn.EncodeToPNG();
                                        int changedPixels;
                                        output.ScanHelpersDifferencePng = PhotoHelperComparison.CreateDifferencePng(
                                            helpersOff, helpersOn.GetPixels32(), width, height, out changedPixels);
                                        output.HelperCompareChangedPixels = changedPixels;
                                        output.HelperCompareStatus = "diagnostic A/B capture complete";
                                    }
                                    finally
                                    {
                                        session.SetExcludedBlockerComparisonVisible(false);
                                        if (helpersOn != null) UnityEngine.Object.Destroy(helpersOn);
                                    }
                                }
                                }
                                catch (Exception helperEx)
                                {
                                    session.SetExcludedBlockerComparisonVisible(false);
                                    output.HelperCompareStatus = "nonfatal helper comparison error: " +
                                        helperEx.GetType().Name + ": " + helperEx.Message;
                                }
                            }
                            PhotoGeometryDiagnosticResult scanDiagnostics = null;
                            PhotoMeshBuffers productionMeshSnapshot = null;
                            PhotoFrameStallMonitor.Mark("hdrp-mask-physics-enter");
                            using (PhotoCaptureProfiler.Measure("GpuMasksAndPhysics"))
                            using (PhotoSnapshotStageTrace.Measure("Masks.AndOptionalPhysicsTotal"))
                            scanDiagnostics = PhotoGeometryDiagnostics.Capture(camera, target, monster, session,
                                plan.LookAt, plan.TargetBounds, width, height, diagnosticPixelStep,
                                PhotoCaptureIsolation.IncludePhysicsReference(isolationMode), produceResearchDiagnostics,
                                silhouetteAwarePhysics,
                                PhotoCaptureIsolation.MaskCutoff(isolationMode));
                            PhotoFrameStallMonitor.Mark("hdrp-mask-physics-exit");
                            output.Diagnostics = scanDiagnostics;
                            output.DiagnosticPassTrace = "class=" + scanDiagnostics.ClassMaskCompleted +
                                ";visible=" + scanDiagnostics.VisibleMaskCompleted +
                                ";physics=" + scanDiagnostics.PhysicsReferenceCompleted +
                                ";maskCutoff=" + PhotoCaptureIsolation.MaskCutoff(isolationMode);
                            PhotoCaptureProfiler.Event("i23-mask-outcome:" + output.DiagnosticPassTrace);
                            // A mask failure blocks the perspective base below and marks the scan
                            // as failed; the flow still continues so the status fields get filled.
                            if (!string.IsNullOrEmpty(scanDiagnostics.Failure))
                            {
                                output.PerspectiveStatus = "GPU reference unavailable: " + scanDiagnostics.Failure;
                                output.ScanFailure = "Geometry safety pass failed: " + scanDiagnostics.Failure;
                            }
                            // The leak threshold grows with the square of the sampling step: a
                            // step of 2 allows up to 11 suspected pixels and fails at 12, and a
                            // step of 4 fails at 48. This message replaces any earlier mask
                            // failure text.
                            if (scanDiagnostics.SuspectedSilhouetteLeaks >= 3 * diagnosticPixelStep * diagnosticPixelStep)
                            {
                                output.ScanFailure =
                                    "Physics-versus-visible-silhouette reference suggests " +
                                    scanDiagnostics.SuspectedSilhouetteLeaks +
                                    " possibly exposed enemy pixels through foreground geometry. Declining synthetic scan to prevent x-ray (debug mask optional).";
                            }

                            // Mask-focused isolation modes end here with the masks and raw scan,
                            // but with no CPU processing and no final PNG.
                            if (isolationMode == PhotoIsolationMode.SnapshotOnly ||
                                isolationMode == PhotoIsolationMode.GpuMasksOnly ||
                                isolationMode == PhotoIsolationMode.ClassMaskOnly ||
                                isolationMode == PhotoIsolationMode.VisibleMaskOnly)
                            {
                                PhotoCaptureProfiler.Event("isolation-" + isolationMode + "-complete");
                                PhotoFrameStallMonitor.Mark("isolation-" + isolationMode + "-complete");
                                result = output;
                                return true;
                            }

                            // CPU work is deferred only on a clean production run: deferral and
                            // the perspective base requested, research diagnostics off, and no
                            // mask or scan failure. The mesh snapshot and scan pixels are frozen
                            // into a PhotoDeferredCpuRequest. That skips the in-frame raster,
                            // grading and PNG encoding below until FinishDeferred runs.
                            if (deferCpu && enablePerspectiveBase &&
                                !produceResearchDiagnostics && scanDiagnostics != null &&
                                string.IsNullOrEmpty(scanDiagnostics.Failure) &&
                                string.IsNullOrEmpty(output.ScanFailure))
                            {
                                PhotoFrameStallMonitor.Mark("cpu-snapshot-freeze-enter");
                                using (PhotoCaptureProfiler.Measure("CpuGeometrySnapshot"))
                                {
                                var meshSnapshot = PhotoMeshBuffers.CaptureSnapshot(
                                    session, camera, plan.LookAt, width, height, meshRasterTriangleBudget);
                                output.DeferredCpu = new PhotoDeferredCpuRequest(
                                    meshSnapshot, rawScan.GetPixels32(), scanDiagnostics,
                                    toneSettings, edgeSettings);
                                }
                                PhotoFrameStallMonitor.Mark("cpu-snapshot-freeze-exit");
                            }

                            bool meshRasterAttempted = false;
                            if (output.DeferredCpu == null && enablePerspectiveBase &&
                                scanDiagnostics != null && string.IsNullOrEmpty(scanDiagnostics.Failure))
                            {
                                // With deferral off, the raster runs even after a recorded scan
                                // failure such as a leak warning. With deferral on, it runs only
                                // when no failure was recorded.
                                if (!deferCpu || string.IsNullOrEmpty(output.ScanFailure))
                                {
                                meshRasterAttempted = true;
                                try
                                {
                                    using (PhotoCaptureProfiler.Measure("CpuMeshRaster"))
                                    productionMeshSnapshot = PhotoMeshBuffers.Create(session, camera,
                                        plan.LookAt, width, height, meshRasterTriangleBudget);
                                    output.PerspectiveRasterMilliseconds = productionMeshSnapshot.Milliseconds;
                                    output.PerspectiveReadableTriangles = productionMeshSnapshot.RasterizedTriangles;
                                    output.PerspectiveUnreadableMeshes = productionMeshSnapshot.UnreadableMeshes;
                                    using (PhotoCaptureProfiler.Measure("OptionalMeshDiagnosticPngs"))
                                    if (produceResearchDiagnostics)
                                    {
                                        output.ScanDepthMeshPng = productionMeshSnapshot.EncodeDepthPng(
                                            scanDiagnostics.ClassPixels, 30f);
                                        output.ScanNormalsMeshPng = productionMeshSnapshot.EncodeNormalsPng(
                                            scanDiagnostics.ClassPixels);
                                    }
                                    PhotoPerspectiveBaseResult grade;
                                    using (PhotoCaptureProfiler.Measure("PerspectiveCompose"))
                                    grade = PhotoPerspectiveBase.Apply(rawScan, productionMeshSnapshot,
                                        scanDiagnostics, produceResearchDiagnostics, toneSettings);
                                    output.PerspectiveStatus = grade.Status;
                                    output.PerspectiveApplied = grade.Applied;
                                    if (grade.Applied)
                                        output.ScanMaterialStyleName = "PerspectiveMeshBase / HDRP-Unlit opaque GPU proxies";
                                    output.PerspectiveCoverage = grade.CoverageAgreement;
                                    output.PerspectiveGpuOnlyPixels = grade.GpuOnlyPixels;
                                    output.PerspectiveMeshOnlyPixels = grade.MeshOnlyPixels;
                                    output.PerspectiveCompositeMilliseconds = grade.CompositeMilliseconds;
                                    output.ScanBasePng = grade.BasePng;
                                    output.ScanBasePreviousPng = grade.PreviousBasePng;
                                    output.ScanBaseDistanceOnlyPng = grade.DistanceOnlyBasePng;
                                    output.SilhouetteContrast = grade.SilhouetteContrast;
                                    output.ToneNearestDepth = grade.NearestEnvironmentDepth;
                                    output.ToneFarthestDepth = grade.FarthestEnvironmentDepth;
                                    output.ToneBlackEnvironmentPixels = grade.BlackEnvironmentPixels;
                                    output.ToneNearEnvironmentPixels = grade.NearEnvironmentPixels;
                                    output.ToneMiddleEnvironmentPixels = grade.MiddleEnvironmentPixels;
                                    output.ToneFarEnvironmentPixels = grade.FarEnvironmentPixels;
                                    // MeshOnly is research information (silhouette edges,
                                    // props, small occlusion disagreements), not a fault.
                                    output.ScanMeshCoveragePng = grade.CoverageDifferencePng;

                                    // Edges are computed only when enabled and when the grade was
                                    // applied with at least 85% coverage agreement. At 0.84 the
                                    // graded base is kept and the status explains why.
                                    if (!edgeSettings.Enabled)
                                    {
                                        output.EdgeStatus = "disabled by configuration; 11a base retained";
                                    }
                                    else if (!grade.Applied || grade.CoverageAgreement < 0.85f)
                                    {
                                        output.EdgeStatus = "edge fallback to 11a/opaque base: " + grade.Status;
                                    }
                                    else
                                    {
                                        PhotoStructuralEdgeResult edges;
                                        using (PhotoCaptureProfiler.Measure("StructuralEdgeDetection"))
                                        edges = PhotoStructuralEdges.Compute(
                                            productionMeshSnapshot, scanDiagnostics, edgeSettings);
                                        output.EdgeStatus = edges.Status;
                                        output.EdgeMilliseconds = edges.ProcessingMilliseconds;
                                        output.EdgeDepthPixels = edges.DepthEdgePixels;
                                        output.EdgeNormalPixels = edges.NormalEdgePixels;
                                        output.EdgeObjectReinforced = edges.ObjectReinforcedPixels;
                                        output.EdgeSuppressedNoise = edges.SuppressedNoisePixels;
                                        output.EdgeSuppressedPlanarPairs = edges.SuppressedPlanarPairs;
                                        output.EdgeSuppressedPlanarPixels = edges.SuppressedPlanarPixels;
                                        output.EdgePlanarTestAvailable = edges.PlanarTestAvailable;
                                        output.EdgeMonsterProtected = edges.ProtectedMonsterPixels;
                                        output.EdgeHaloProtected = edges.ProtectedHaloPixels;
                                        output.EdgeInvalidEnvironment = edges.InvalidEnvironmentPixels;
                                        output.EdgeTotalPixels = edges.CombinedEdgePixels;
                                        output.EdgeFraction = edges.EdgeFraction;
                                        using (PhotoCaptureProfiler.Measure("OptionalEdgeMaskPngs"))
                                        if (edgeSettings.SaveEdgeMasks &&
                                            edges.Depth.Length == width * height &&
                                            edges.Normal.Length == width * height &&
                                            edges.Combined.Length == width * height &&
                                            edges.SuppressedPlanar.Length == width * height)
                                        {
                                            try
                                            {
                                                output.ScanEdgeDepthPng = PhotoStructuralEdges.EncodeMask(
                                                    productionMeshSnapshot, edges.Depth);
                                                output.ScanEdgeNormalPng = PhotoStructuralEdges.EncodeMask(
                                                    productionMeshSnapshot, edges.Normal);
                                                output.ScanEdgeMaskPng = PhotoStructuralEdges.EncodeMask(
                                                    productionMeshSnapshot, edges.Combined);
                                                output.ScanEdgePlanarSuppressedPng = PhotoStructuralEdges.EncodeMask(
                                                    productionMeshSnapshot, edges.SuppressedPlanar);
                                            }
                                            catch (Exception diagEx)
                                            {
                                                output.EdgeStatus += "; PNG diagnostics skipped: " + diagEx.GetType().Name;
                                            }
                                        }

                                        // Only accepted edges are composited; a rejected result
                                        // leaves the graded base unchanged, with its status
                                        // recorded.
                                        if (edges.Accepted)
                                        {
                                            // The graded pixels are kept so a failed composite can
                                            // write them back, leaving the image exactly as
                                            // graded.
                                            var edgeBasePixels = rawScan.GetPixels32();
                                            var edgeWatch = DateTime.UtcNow.Ticks;
                                            try
                                            {
                                                Color32[] composite;
                                                int contourPixels;
                                                using (PhotoCaptureProfiler.Measure("RadarEdgeComposite"))
                                                composite = PhotoRadarComposite.Compose(
                                                    edgeBasePixels, productionMeshSnapshot, scanDiagnostics,
                                                    edges, edgeSettings, out contourPixels);
                                                rawScan.SetPixels32(composite);
                                                // Apply uploads the pixels without mipmaps and keeps
                                                // the texture readable for the final measurement and
                                                // encode.
                                                rawScan.Apply(false, false);
                                                output.EdgeApplied = true;
                                                output.RadarContourPixels = contourPixels;
                                                output.ScanMaterialStyleName = "PerspectiveMeshBase + StructuralRadarEdges (CPU mesh/GPU masks)";
                                            }
                                            catch (Exception edgeEx)
                                            {
                                                rawScan.SetPixels32(edgeBasePixels);
                                                rawScan.Apply(false, false);
                                                output.EdgeStatus = "edge composite failed; 11a base retained: " +
                                                    edgeEx.GetType().Name + ": " + edgeEx.Message;
                                            }
                                            finally
                                            {
                                                output.EdgeCompositeMilliseconds = ElapsedMs(edgeWatch);
                                            }
                                        }
                                    }
                                }
                                catch (Exception meshEx)
                                {
                                    // Any exception from the raster, grade or edge detection is
                                    // caught and recorded here. rawScan keeps whatever it holds at
                                    // that moment and still becomes the final image.
                                    output.PerspectiveStatus = "opaque preview fallback: mesh raster exception " +
                                        meshEx.GetType().Name + ": " + meshEx.Message;
                                }
                                }
                            }

                            // These statuses override anything set above when the perspective base
                            // is turned off.
                            if (!enablePerspectiveBase)
                            {
                                output.PerspectiveStatus = "disabled by configuration: opaque GPU preview unchanged";
                                output.EdgeStatus = "edge fallback: perspective mesh base disabled";
                            }
                            else if (!meshRasterAttempted &&
                                (string.IsNullOrEmpty(output.EdgeStatus) || output.EdgeStatus == "not requested"))
                            {
                                output.EdgeStatus = "edge fallback: GPU reference unavailable";
                            }

                            // Renderer identity needs both GPU masks and no mask failure. The mesh
                            // snapshot passed along may be null when the raster was skipped.
                            if (produceResearchDiagnostics && scanDiagnostics != null &&
                                scanDiagnostics.ClassPixels != null &&
                                scanDiagnostics.VisibleMaskPixels != null &&
                                string.IsNullOrEmpty(scanDiagnostics.Failure))
                            {
                                try
                                {
                                    PhotoRendererIdResult identity;
                                    using (PhotoCaptureProfiler.Measure("OptionalRendererIdentity"))
                                    identity = PhotoRendererIdDiagnostics.Capture(
                                        camera, target, monster, session, scanDiagnostics,
                                        productionMeshSnapshot,
                                        width, height, plan.LookAt);
                                    output.ScanRendererIdsPng = identity.ImagePng;
                                    output.ScanRendererIdsLegend = identity.Legend;
                                    output.ScanRendererIdsStatus = identity.Status;
                                    output.RendererIdsCalibrated = identity.CalibratedSources;
                                    output.RendererIdsDecodedPixels = identity.MatchedPixels;
                                    output.RendererIdsUnmatchedPixels = identity.UnmatchedPixels;
                                    output.RendererIdsMilliseconds = identity.RenderMilliseconds;
                                }
                                catch (Exception idEx)
                                {
                                    output.ScanRendererIdsStatus = "nonfatal identity diagnostics: " +
                                        idEx.GetType().Name + ": " + idEx.Message;
                                }
                            }
                            else if (produceResearchDiagnostics)
                            {
                                output.ScanRendererIdsStatus = "not available: missing HDRP class/silhouette masks";
                            }

                            // When CPU work was deferred, measurement and PNG encoding are left to
                            // FinishDeferred. Otherwise the final PNG is the same byte array as
                            // the green PNG.
                            if (output.DeferredCpu == null)
                            {
                                using (PhotoCaptureProfiler.Measure("FinalRadarGrade"))
                                output.ScanVisibleFraction = PhotoRadarGrade.Measure(rawScan);
                                using (PhotoCaptureProfiler.Measure("FinalImagePngEncode"))
                                output.ScanGreenPng = rawScan.EncodeToPNG();
                                output.ScanFinalPng = output.ScanGreenPng;
                            }
                        }
                        finally { UnityEngine.Object.Destroy(rawScan); }
                        // Scan time covers the scan render, the masks and all CPU processing done
                        // in this frame.
                        output.ScanRenderMilliseconds = ElapsedMs(scanWatch);
                        }
                        // A visible fraction below 0.001 with no applied perspective grade flags
                        // the scan as nearly empty. With deferral, FinishDeferred makes this check
                        // instead.
                        if (output.DeferredCpu == null && output.ScanVisibleFraction < 0.001f && !output.PerspectiveApplied)
                            output.ScanFailure = "Scan contains almost no green terrain pixels; check camera / HDRP shader compatibility";
                    }

                    } catch (Exception scanEx)
                    {
                        // Only the pre-render camera rejection escapes; every other scan exception
                        // becomes ScanFailure and the legacy result is kept.
                        if (scanEx.Message.StartsWith("REJECT_CAMERA_BEFORE_SCAN_RENDER", StringComparison.Ordinal)) throw;
                        output.ScanFailure = "Synthetic scan failed: " + scanEx.GetType().Name + ": " + scanEx.Message;
                    }
                }

                // The renderer audit runs for every style when diagnostics are requested, so it
                // may receive a null session; its failure is stored as text.
                if (produceResearchDiagnostics)
                try
                { using (PhotoCaptureProfiler.Measure("OptionalRendererAudit"))
                  output.RendererAuditText = PhotoRendererAudit.Build(enemy, plan, monster, session); }
                catch (Exception auditEx)
                { output.RendererAuditText = "Renderer audit failed: " + auditEx.GetType().Name + ": " + auditEx.Message; }

                // Pass counters and the source integrity check are gathered after all renders.
                // Because the integrity message is assigned last, it replaces any earlier
                // ScanFailure.
                if (monster != null)
                {
                    output.CameraPassExecutions = monster.ExecuteCount;
                    output.CameraPassBlackExecutions = monster.BlackExecutions;
                    output.CameraPassWhiteExecutions = monster.WhiteExecutions;
                    output.CameraPassDrawCalls = monster.DrawSubmeshCalls;
                    output.SourceIntegrity = monster.VerifySources(out string integrityFailure)
                        ? "PASS: original renderer materials, transform and flags unchanged"
                        : "FAIL: " + integrityFailure;
                    if (!string.IsNullOrEmpty(monster.Failure))
                        output.ScanFailure = "Camera-only custom pass failure: " + monster.Failure;
                    if (!output.SourceIntegrity.StartsWith("PASS", StringComparison.Ordinal))
                        output.ScanFailure = "Original renderer integrity failure: " + output.SourceIntegrity;
                }
                if (monster != null) output.HDRPBufferAvailability = monster.BufferAvailability;

                // Scientific final-view gate, after every GPU readback and
                // before PNG work. It reports the exact eye of the identical
                // legacy/silhouette/mask set and suppresses malformed Scan PNGs.
                if (diagnosticLegacyDeferred &&
                    isolationMode == PhotoIsolationMode.Normal &&
                    (output.DeferredCpu != null || output.ScanFinalPng != null) &&
                    string.IsNullOrEmpty(output.ScanFailure))
                {
                    // Under deferral in Normal mode, a scan is delivered only with exactly one
                    // aligned legacy render, a legacy PNG, and completed class, visible and
                    // physics passes with no failure. Otherwise DeferredCpu and both scan PNGs are
                    // cleared, so FinishDeferred has nothing to complete.
                    var finalGate = output.Diagnostics;
                    if (!output.DiagnosticLegacyAlignedToScan ||
                        output.DiagnosticLegacyRenderCount != 1 ||
                        output.LegacyGreenPng == null ||
                        finalGate == null ||
                        !finalGate.ClassMaskCompleted ||
                        !finalGate.VisibleMaskCompleted ||
                        !finalGate.PhysicsReferenceCompleted ||
                        !string.IsNullOrEmpty(finalGate.Failure))
                    {
                        output.ScanFailure = "Experimental final-view safety gate rejected incomplete or unaligned legacy/GPU/physics capture";
                        output.DeferredCpu = null;
                        output.ScanFinalPng = null;
                        output.ScanGreenPng = null;
                        PhotoCaptureProfiler.Event("i24-production-final-view:fail-closed-safety-gate");
                    }
                }
                if (diagnosticLegacyDeferred && isolationMode == PhotoIsolationMode.Normal)
                    PhotoCaptureProfiler.Event("i24-production-final-view:legacyCount=" +
                        output.DiagnosticLegacyRenderCount +
                        ":aligned=" + output.DiagnosticLegacyAlignedToScan +
                        ":fallbackInitial=" + output.DiagnosticLegacyFallbackFirstView +
                        ":scanFailure=" + (string.IsNullOrEmpty(output.ScanFailure) ? "none" : "present"));
                // The result carries the audit as it stands after every note added during
                // rendering.
                output.CameraPlacementAuditText = plan.PlacementAudit.ToString();
                result = output;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions whose message starts with REJECT_CAMERA are reported as placement
                // errors; any other is reported as a render or readback error with its type name.
                error = (ex.Message.StartsWith("REJECT_CAMERA", StringComparison.Ordinal) ? "camera placement: " : "HDRP camera render/readback: ") + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit from the try. The audit is published, the active render
                // texture restored and the camera detached from the target before anything is
                // released.
                cameraPlacementAudit = plan.PlacementAudit.ToString();
                RenderTexture.active = oldRT;
                if (camera != null) { camera.enabled = false; camera.targetTexture = null; }
                PhotoFrameStallMonitor.Mark("native-cleanup-enter");
                using (PhotoCaptureProfiler.Measure("CaptureResourceCleanup"))
                {
                using (PhotoSnapshotStageTrace.Measure("Cleanup.ReturnSceneProxiesAndMaterials"))
                if (session != null) session.Dispose();
                // Unless the cleanup mode is Immediate, the camera object and pass go to
                // PhotoNativeCleanupQueue for release after a frame delay, and in
                // DelayCameraPassAndTarget mode the target goes too. The locals are nulled only if
                // the queue accepted them, so the releases below skip what the queue now holds.
                if (cameraObject != null && PhotoCaptureIsolation.CleanupMode != PhotoNativeCleanupMode.Immediate)
                {
                    bool heldTarget = PhotoCaptureIsolation.CleanupMode == PhotoNativeCleanupMode.DelayCameraPassAndTarget;
                    var cleanupTarget = heldTarget ? target : null;
                    if (PhotoNativeCleanupQueue.TryHold(cameraObject, monster, cleanupTarget,
                        PhotoCaptureIsolation.CleanupDelayFrames))
                    {
                        cameraObject = null;
                        monster = null;
                        if (heldTarget) target = null;
                    }
                }
                // Whatever the queue did not take is released here: the target goes back to the
                // pool, the camera object is destroyed by Unity later in the frame, and the pass
                // is disposed.
                using (PhotoSnapshotStageTrace.Measure("Cleanup.ReleaseTemporaryRenderTarget"))
                if (target != null) { PhotoFrameStallMonitor.Mark("i32-native-rt-release-requested"); RenderTexture.ReleaseTemporary(target); }
                using (PhotoSnapshotStageTrace.Measure("Cleanup.DestroyCameraObject"))
                if (cameraObject != null) { PhotoFrameStallMonitor.Mark("i32-native-camera-destroy-queued"); UnityEngine.Object.Destroy(cameraObject); }
                using (PhotoSnapshotStageTrace.Measure("Cleanup.CustomPassDispose"))
                if (monster != null) monster.Dispose();
                }
                PhotoFrameStallMonitor.Mark("native-cleanup-exit");
            }
        }

        /// <summary>
        /// Completes a capture left with DeferredCpu by copying the off-frame raster, grade, edge
        /// and pixelation results onto the same CaptureResult. It then builds a texture from the
        /// returned pixels, measures it and encodes it. It throws when no request is pending or the
        /// pixel count differs from the snapshot size. Once the texture stage starts, DeferredCpu
        /// is cleared even if that stage throws, so a second call fails at the first check.
        /// </summary>
        internal static void FinishDeferred(CaptureResult output, PhotoDeferredCpuResult data)
        {
            if (output.DeferredCpu == null)
                throw new InvalidOperationException("Missing deferred capture context");
            var request = output.DeferredCpu;
            // Example: a 640 by 480 snapshot requires exactly 307,200 pixels; any other length
            // throws before the result is touched.
            if (data.Pixels.Length != request.Scene.Width * request.Scene.Height)
                throw new InvalidOperationException("Deferred capture returned invalid image dimensions");
            // Times arrive as floating-point milliseconds and are truncated to whole milliseconds
            // by the cast.
            output.PerspectiveRasterMilliseconds = (long)data.RasterMs;
            output.PerspectiveReadableTriangles = data.Mesh.RasterizedTriangles;
            output.PerspectiveUnreadableMeshes = data.Mesh.UnreadableMeshes;
            var grade = data.Grade;
            output.PerspectiveStatus = grade.Status;
            output.PerspectiveApplied = grade.Applied;
            output.PerspectiveCoverage = grade.CoverageAgreement;
            output.PerspectiveGpuOnlyPixels = grade.GpuOnlyPixels;
            output.PerspectiveMeshOnlyPixels = grade.MeshOnlyPixels;
            output.PerspectiveCompositeMilliseconds = grade.CompositeMilliseconds;
            output.SilhouetteContrast = grade.SilhouetteContrast;
            output.ToneNearestDepth = grade.NearestEnvironmentDepth;
            output.ToneFarthestDepth = grade.FarthestEnvironmentDepth;
            output.ToneBlackEnvironmentPixels = grade.BlackEnvironmentPixels;
            output.ToneNearEnvironmentPixels = grade.NearEnvironmentPixels;
            output.ToneMiddleEnvironmentPixels = grade.MiddleEnvironmentPixels;
            output.ToneFarEnvironmentPixels = grade.FarEnvironmentPixels;
            // The style name and edge status follow the same rules as the in-frame path, including
            // the 0.85 coverage threshold, so results read alike whichever path produced them.
            if (grade.Applied)
                output.ScanMaterialStyleName = "PerspectiveMeshBase / HDRP-Unlit opaque GPU proxies";
            if (!request.Edges.Enabled)
            {
                output.EdgeStatus = "disabled by configuration; 11a base retained";
            }
            else if (!grade.Applied || grade.CoverageAgreement < 0.85f)
            {
                output.EdgeStatus = "edge fallback to 11a/opaque base: " + grade.Status;
            }
            else if (data.EdgeResult != null)
            {
                var edges = data.EdgeResult;
                output.EdgeStatus = edges.Status;
                output.EdgeMilliseconds = edges.ProcessingMilliseconds;
                output.EdgeDepthPixels = edges.DepthEdgePixels;
                output.EdgeNormalPixels = edges.NormalEdgePixels;
                output.EdgeObjectReinforced = edges.ObjectReinforcedPixels;
                output.EdgeSuppressedNoise = edges.SuppressedNoisePixels;
                output.EdgeSuppressedPlanarPairs = edges.SuppressedPlanarPairs;
                output.EdgeSuppressedPlanarPixels = edges.SuppressedPlanarPixels;
                output.EdgePlanarTestAvailable = edges.PlanarTestAvailable;
                output.EdgeMonsterProtected = edges.ProtectedMonsterPixels;
                output.EdgeHaloProtected = edges.ProtectedHaloPixels;
                output.EdgeInvalidEnvironment = edges.InvalidEnvironmentPixels;
                output.EdgeTotalPixels = edges.CombinedEdgePixels;
                output.EdgeFraction = edges.EdgeFraction;
                if (data.EdgeApplied)
                {
                    output.EdgeApplied = true;
                    output.RadarContourPixels = data.ContourPixels;
                    output.ScanMaterialStyleName = "PerspectiveMeshBase + StructuralRadarEdges (CPU mesh/GPU masks)";
                }
                // A recorded composite error replaces the edge status, while the edge counts above
                // stay as computed.
                if (data.EdgeCompositeError.Length > 0)
                    output.EdgeStatus = "edge composite failed; 11a base retained: " + data.EdgeCompositeError;
                output.EdgeCompositeMilliseconds = (long)data.EdgeCompositeMs;
            }
            // Pixelation figures exist only on the deferred path; the in-frame path never sets
            // them.
            output.MonsterPixelationApplied = data.PixelationApplied;
            output.MonsterPixelationPixels = data.PixelationPixels;
            output.MonsterPixelationStrongPixels = data.PixelationStrongPixels;
            output.MonsterPixelationBlocks = data.PixelationBlocks;
            output.MonsterPixelationMilliseconds = data.PixelationMs;
            output.MonsterPixelationFailure = data.PixelationFailure;

            // The texture uses the snapshot's own size, which the pixel check above matched, and
            // exists only to measure and encode the final image.
            var texture = new Texture2D(request.Scene.Width, request.Scene.Height,
                TextureFormat.RGB24, false) { name = "ThreatPhoto_DeferredFinal", filterMode = FilterMode.Point };
            try
            {
                texture.SetPixels32(data.Pixels);
                texture.Apply(false, false);
                using (PhotoCaptureProfiler.Measure("FinalRadarGrade"))
                output.ScanVisibleFraction = PhotoRadarGrade.Measure(texture);
                using (PhotoCaptureProfiler.Measure("FinalImagePngEncode"))
                output.ScanGreenPng = texture.EncodeToPNG();
                output.ScanFinalPng = output.ScanGreenPng;
                // Same near-empty rule as the in-frame path: a fraction below 0.001 without an
                // applied grade.
                if (output.ScanVisibleFraction < 0.001f && !output.PerspectiveApplied)
                    output.ScanFailure = "Scan contains almost no green terrain pixels; check camera / HDRP shader compatibility";
            }
            finally { UnityEngine.Object.Destroy(texture); output.DeferredCpu = null; }
            // Deferred time is added to the scan time already recorded during the frame.
            output.ScanRenderMilliseconds += (long)data.TotalMs;
        }

        /// <summary>
        /// Renders one legacy image with the monster override Disabled, wherever the camera
        /// currently sits, then grades it and stores the raw and green PNGs, overwriting earlier
        /// ones. Time is added to LegacyRenderMilliseconds and the render count goes up by one,
        /// which the final-view gate checks against 1. The caller sets the camera pose and culling
        /// mask beforehand and restores the mask afterwards.
        /// </summary>
        private static void RenderPostSelectionLegacyReference(Camera camera, RenderTexture target,
            PhotoMonsterPassSession monster, CaptureResult output, int width, int height,
            bool saveRaw, string stageLabel)
        {
            PhotoCaptureProfiler.Event("i23-legacy-reference-start:" + stageLabel + ":eye=" + camera.transform.position.ToString("F3"));
            PhotoFrameStallMonitor.Mark("i23-legacy-reference-enter:" + stageLabel);
            using (PhotoCaptureProfiler.Measure("LegacyReference"))
            using (PhotoSnapshotStageTrace.Measure("LegacyReference.PostValidatedView"))
            {
                var watch = DateTime.UtcNow.Ticks;
                monster.SetMode(MonsterOverrideMode.Disabled);
                // The stage label appears in profiler and trace entries, telling the fallback
                // render apart from the final-view one.
                var legacyRaw = RenderReadback(camera, target, monster, width, height, stageLabel);
                try
                {
                    if (saveRaw) output.LegacyRawPng = legacyRaw.EncodeToPNG();
                    PhotoColorGrade.ApplyGreenFacilityLook(legacyRaw);
                    output.LegacyGreenPng = legacyRaw.EncodeToPNG();
                }
                finally { UnityEngine.Object.Destroy(legacyRaw); }
                output.LegacyRenderMilliseconds += ElapsedMs(watch);
                output.DiagnosticLegacyRenderCount++;
                // The recorded eye is the camera's actual position, which callers compare with the
                // plan eye for alignment.
                output.DiagnosticLegacyReferenceEye = camera.transform.position.ToString("F3");
            }
            PhotoCaptureProfiler.Event("i23-legacy-reference-complete:" + stageLabel + ":count=" + output.DiagnosticLegacyRenderCount + ":eye=" + output.DiagnosticLegacyReferenceEye);
            PhotoFrameStallMonitor.Mark("i23-legacy-reference-exit:" + stageLabel);
        }

        /// <summary>
        /// Clears the target, renders the camera once, checks the monster pass, then reads the
        /// target into a new RGB24 texture. The caller owns that texture and must destroy it.
        /// RenderTexture.active is restored after both the clear and the read. With an override
        /// mode active, it throws before any readback if the pass did not execute or reports a
        /// failure. If the read fails, the partly built texture is destroyed here.
        /// </summary>
        internal static Texture2D RenderReadback(Camera camera, RenderTexture target,
            PhotoMonsterPassSession monster, int width, int height,
            string passLabel = "Unlabeled")
        {
            PhotoCaptureProfiler.Event("i23-gpu-pass-start:" + passLabel);
            using (PhotoSnapshotStageTrace.Measure("GPU." + passLabel + ".ClearTarget"))
            {
            var oldGpuRT = RenderTexture.active;
            try
            {
                RenderTexture.active = target;
                // Colour and depth are both cleared to the camera's background colour, so nothing
                // from an earlier pass remains in the target.
                GL.Clear(true, true, camera.backgroundColor);
            }
            finally { RenderTexture.active = oldGpuRT; }
            }
            // Counted before rendering so a render that never invoked the custom pass can be
            // detected afterwards.
            var executionsBeforePass = monster.ExecuteCount;
            using (PhotoCaptureProfiler.Measure("HDRP.CameraRender"))
            using (PhotoSnapshotStageTrace.Measure("GPU." + passLabel + ".CameraRender"))
            camera.Render();
            // With an override active, the pass must have executed at least once during this
            // render; otherwise the image would lack the override, so the call throws before
            // reading.
            if (monster.Mode != MonsterOverrideMode.Disabled && monster.ExecuteCount == executionsBeforePass)
                throw new InvalidOperationException("CustomPassUnavailable: no CustomPass.Execute for the photo camera (HDRP frame setting disabled?)");
            if (monster.Mode != MonsterOverrideMode.Disabled && !string.IsNullOrEmpty(monster.Failure))
                throw new InvalidOperationException(monster.Failure);

            Texture2D texture = null;
            RenderTexture oldRT = RenderTexture.active;
            try
            {
                using (PhotoSnapshotStageTrace.Measure("GPU." + passLabel + ".TextureCreate"))
                texture = new Texture2D(width, height, TextureFormat.RGB24, false)
                { name = "ThreatPhoto_StillFrame", filterMode = FilterMode.Point };
                RenderTexture.active = target;
                using (PhotoCaptureProfiler.Measure("HDRP.ReadPixels"))
                using (PhotoSnapshotStageTrace.Measure("GPU." + passLabel + ".ReadPixels"))
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                using (PhotoCaptureProfiler.Measure("HDRP.ReadbackApply"))
                using (PhotoSnapshotStageTrace.Measure("GPU." + passLabel + ".Apply"))
                texture.Apply(false, false);

                var result = texture;
                // Clearing the local hands ownership to the caller, so finally destroys the
                // texture only when a step failed.
                texture = null;
                PhotoCaptureProfiler.Event("i23-gpu-pass-complete:" + passLabel);
                return result;
            }
            finally
            {
                RenderTexture.active = oldRT;
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Null becomes 'unknown', commas become semicolons and line breaks become spaces. Text
        /// longer than 180 characters is cut to its first 180, so a 500-character reason keeps
        /// characters 0 to 179.
        /// </summary>
        private static string SanitizeViewReason(string reason)
        {
            // CaptureHealth is comma separated; keep variable diagnostic text
            // safe and bounded instead of letting one rejected renderer explain
            // become a multi-kilobyte CSV field that hides later columns.
            string sanitized = (reason ?? "unknown").Replace(',', ';').Replace('\r', ' ').Replace('\n', ' ');
            return sanitized.Length <= 180 ? sanitized : sanitized.Substring(0, 180);
        }

        /// <summary>
        /// Integer division truncates: 19,999 ticks give 1 ms and 9,999 ticks give 0.
        /// </summary>
        private static long ElapsedMs(long startTicks)
        {
            return (DateTime.UtcNow.Ticks - startTicks) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Finds the HDRP additional camera data component by type name and, through reflection,
        /// sets its volumeLayerMask to an empty LayerMask. Returns true only after a successful
        /// write on the first such component. Returns false when none is present, the property is
        /// missing or read-only, or setting it throws.
        /// </summary>
        private static bool TryDisableVolumesForScan(GameObject cameraObject)
        {
            // The temporary synthetic scan camera renders a private layer;
            // global volumes must not process or alter that HDRP image.
            foreach (var component in cameraObject.GetComponents<Component>())
            {
                // Matching by full type name means this method needs no compile-time reference to
                // the HDRP assembly.
                if (component == null || component.GetType().FullName !=
                    "UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData") continue;
                try
                {
                    // HD public API: property `volumeLayerMask` (LayerMask).
                    var layerProperty = component.GetType().GetProperty("volumeLayerMask", BindingFlags.Instance | BindingFlags.Public);
                    if (layerProperty == null || !layerProperty.CanWrite) return false;
                    // A newly constructed LayerMask has value 0, so no volume layer matches the
                    // camera.
                    layerProperty.SetValue(component, new LayerMask());
                    return true;
                }
                catch (Exception) { return false; }
            }
            return false;
        }

        /// <summary>
        /// Select the first verified viewpoint of a replanned camera that is
        /// not near an already rejected eye and passes strict revalidation.
        /// </summary>
        private static bool TrySelectUntriedReplanView(EnemyAI enemy, PhotoCameraPlan plan,
            float aspect, System.Collections.Generic.IReadOnlyList<Vector3> rejectedEyes,
            out string failure)
        {
            failure = "";
            // With nothing to exclude, the replanned eye is kept and the method succeeds without
            // changing the plan.
            if (rejectedEyes == null || rejectedEyes.Count == 0) return true;
            // Unlike the retry loops, this examines every verified option, not just the first 12.
            // The first option with visible samples, more than 0.25 units from every rejected eye
            // and passing revalidation with the planning field of view and near plane becomes the
            // plan's view. A plan without interior context accepts no option.
            foreach (var option in plan.VerifiedOptions)
            {
                if (option.Visible <= 0) continue;
                bool duplicate = false;
                foreach (var rejected in rejectedEyes)
                    if (Vector3.Distance(option.Eye, rejected) < 0.25f) { duplicate = true; break; }
                if (duplicate) continue;
                if (plan.InteriorContext != null && PhotoInteriorValidator.Revalidate(
                    enemy, plan.InteriorContext, option.Floor, option.Eye, plan.LookAt,
                    CameraPlacement.ViewFovDegrees, aspect, CameraPlacement.NearClip, out var reason))
                {
                    plan.Position = option.Eye;
                    plan.CameraNavFloor = option.Floor;
                    plan.CameraEyeHeight = option.EyeHeight;
                    plan.VisibilitySamples = option.Visible;
                    plan.PlacementScore = option.Score;
                    plan.PlacementAudit.Note("i36 STRICT_MOTION_ALTERNATE_AFTER_EMPTY: " + option.Eye.ToString("F3"));
                    return true;
                }
            }
            // Reached only when every option was skipped or failed revalidation; the plan is left
            // unchanged.
            failure = "i36 no untried safe viewpoint after target movement and empty silhouette";
            return false;
        }

        /// <summary>
        /// Rechecks the current plan eye against the camera's live frustum after a frame has
        /// passed. A plan that has lost its interior context fails with a fixed reason instead of
        /// calling the validator.
        /// </summary>
        private static bool IsResumedCameraSafe(EnemyAI enemy, PhotoCameraPlan plan, Camera camera,
            out string reason)
        {
            if (plan.InteriorContext == null) { reason = "strict interior context disappeared"; return false; }
            return PhotoInteriorValidator.Revalidate(enemy, plan.InteriorContext,
                plan.CameraNavFloor, plan.Position, plan.LookAt,
                camera.fieldOfView, camera.aspect, camera.nearClipPlane, out reason);
        }

        /// <summary>
        /// Run one transported capture across frames. Inventory may yield; no
        /// material, renderer, bounds, layer, active state or collider is changed
        /// until preparation has completed and the target/camera revalidate.
        /// </summary>
        internal static System.Collections.IEnumerator TryCaptureStagedSteps(
            EnemyAI enemy, int width, int height, bool saveRaw, PhotoSceneStyle style,
            int maxSceneMeshes, int maxSceneTriangles, ScanMaterialStyle scanMaterialStyle,
            float radarSpacing, float radarWidth, bool produceResearchDiagnostics,
            int diagnosticPixelStep, bool enablePerspectiveBase, int meshRasterTriangleBudget,
            bool deferCpu, bool silhouetteAwarePhysics, bool reuseSceneProxies,
            PhotoDistanceToneSettings toneSettings, PhotoRadarEdgeSettings edgeSettings,
            PhotoIsolationMode isolationMode, PhotoStagedCaptureOutcome outcome,
            float frameBudgetMs,
            System.Collections.Generic.IReadOnlyList<Vector3> rejectedVisibleEyes = null,
            bool requestOneShotZeroVisibleTest = false)
        {
            // Spreads one capture over several frames, reporting every ending through
            // outcome.Finish, and the caller must drive it to completion. If the iterator is
            // abandoned, its finally cleanup runs only when it is disposed. The enemy's starting
            // position anchors the movement checks: moving from (0,0,0) to (1,0,1) is about 1.41
            // units and passes, while (1.2,0,1) is about 1.56 and exceeds the 1.5 limit.
            var stagedTargetAnchor = enemy.transform.position;
            PhotoCameraPlan plan;
            string placementFailure;
            bool planned;
            using (PhotoCaptureProfiler.Measure("CameraPlacement"))
            planned = CameraPlacement.TryPlan(enemy, (float)width / height, out plan, out placementFailure);
            if (!planned)
            {
                // A refused placement finishes the outcome as failed before any native object
                // exists.
                outcome.Finish(false, null, "camera placement: " + placementFailure, plan.PlacementAudit.ToString());
                yield break;
            }
            // A retry after an empty silhouette passes in the previously rejected eyes. The first
            // verified option with visible samples, more than 0.25 units from all of them and
            // passing strict revalidation with the planning frustum values, replaces the planned
            // eye. If none qualifies, the capture finishes as failed.
            if (rejectedVisibleEyes != null && rejectedVisibleEyes.Count > 0)
            {
                bool selected = false;
                foreach (var option in plan.VerifiedOptions)
                {
                    if (option.Visible <= 0) continue;
                    bool duplicate = false;
                    foreach (var rejected in rejectedVisibleEyes)
                        if (Vector3.Distance(option.Eye, rejected) < 0.25f) { duplicate = true; break; }
                    if (duplicate) continue;
                    if (plan.InteriorContext != null && PhotoInteriorValidator.Revalidate(
                        enemy, plan.InteriorContext, option.Floor, option.Eye, plan.LookAt,
                        CameraPlacement.ViewFovDegrees, (float)width / height, CameraPlacement.NearClip, out _))
                    {
                        plan.Position = option.Eye;
                        plan.CameraNavFloor = option.Floor;
                        plan.CameraEyeHeight = option.EyeHeight;
                        plan.VisibilitySamples = option.Visible;
                        plan.PlacementScore = option.Score;
                        plan.PlacementAudit.Note("i36 STRICT_ALTERNATE_AFTER_EMPTY: eye=" + option.Eye.ToString("F3") + " excluded=" + rejectedVisibleEyes.Count);
                        PhotoCaptureProfiler.Event("i36-empty-retry-new-eye:" + option.Eye.ToString("F3"));
                        selected = true;
                        break;
                    }
                }
                if (!selected)
                {
                    string noViewpointFailure = "i36 no untried strictly validated viewpoint after zero-visible silhouette";
                    plan.PlacementAudit.Note(noViewpointFailure);
                    outcome.Finish(false, null, noViewpointFailure, plan.PlacementAudit.ToString());
                    yield break;
                }
            }
            // Most calls to outcome.Finish receive this snapshot, which is refreshed only after a
            // motion replan. The finally block separately stores the full current audit in
            // outcome.PlacementAudit.
            string placementAuditText = plan.PlacementAudit.ToString();
            var output = new CaptureResult
            {
                EnemyMeshCount = plan.Meshes.Count,
                SilhouetteShaderName = "HDRP/Unlit (camera-only original renderer)",
                UsedCulledRenderers = plan.UsedCulledRenderers,
                CameraPosition = plan.Position,
                CameraNavFloor = plan.CameraNavFloor,
                CameraVisibleSamples = plan.VisibilitySamples,
                CameraPlacementScore = plan.PlacementScore,
                CameraPlacementAuditText = placementAuditText
            };
            // PlacementOnly finishes outside the try, before any native object exists, so the
            // finally block does not run for it.
            if (isolationMode == PhotoIsolationMode.PlacementOnly)
            {
                PhotoCaptureProfiler.Event("isolation-placement-complete");
                PhotoFrameStallMonitor.Mark("isolation-placement-only-complete");
                outcome.Finish(true, output, placementFailure, placementAuditText);
                yield break;
            }
            GameObject cameraObject = null;
            Camera camera = null;
            bool diagnosticLegacyDeferred =
                style != PhotoSceneStyle.ProductionSilhouetteOnly
                && PhotoCaptureIsolation.UseFinalViewLegacyReference(isolationMode);
            RenderTexture target = null;
            RenderTexture stagedOldRT = null;
            bool stagedRTActive = false;
            PhotoSceneSession session = null;
            PhotoMonsterPassSession monster = null;
            try
            {
            PhotoFrameStallMonitor.Mark("hdrp-camera-setup-enter");
            using (PhotoCaptureProfiler.Measure("CameraSetup"))
            {
                // Camera setup matches TryCapture: a hidden, disabled camera copied from the main
                // camera, then forced to the planning field of view, aspect and near plane, with
                // internal layers masked out. Unlike TryCapture, the monster pass and render
                // target are not created until a view has been chosen.
                cameraObject = new GameObject("ThreatPhoto_TemporaryHDRPCamera");
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                PhotoFrameStallMonitor.Mark("i32-native-camera-object-created");
                camera = cameraObject.AddComponent<Camera>();
                PhotoFrameStallMonitor.Mark("i32-native-camera-component-added");
                camera.enabled = false;
                TryAttachHDRPCameraData(cameraObject);
                var main = Camera.main;
                if (main != null && main != camera)
                    camera.CopyFrom(main);
                PhotoFrameStallMonitor.Mark("i32-native-camera-configured");
                camera.enabled = false;
                camera.transform.position = plan.Position;
                camera.transform.rotation = Quaternion.LookRotation(plan.LookAt - plan.Position, Vector3.up);
                camera.orthographic = false;
                camera.rect = new Rect(0f, 0f, 1f, 1f);
                camera.fieldOfView = CameraPlacement.ViewFovDegrees;
                camera.aspect = (float)width / height;
                camera.nearClipPlane = CameraPlacement.NearClip;
                camera.farClipPlane = 100f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.030f, 0.040f, 0.025f, 1f);
                camera.allowHDR = true;
                camera.allowMSAA = false;
                camera.allowDynamicResolution = false;
                camera.useOcclusionCulling = false;

                const int internalLayerMask = (1 << CameraPlacement.MapRadarLayer) | (1 << CameraPlacement.ScanNodeLayer);
                camera.cullingMask &= ~internalLayerMask;

                string strictFailure = "missing strict interior context";
                // Revalidation here runs against the configured camera frustum; on failure the
                // outcome finishes as failed, and finally destroys the camera.
                if (plan.InteriorContext == null || !PhotoInteriorValidator.Revalidate(
                    enemy, plan.InteriorContext, plan.CameraNavFloor, plan.Position, plan.LookAt,
                    camera.fieldOfView, camera.aspect, camera.nearClipPlane, out strictFailure))
                {
                    plan.PlacementAudit.Note("REJECT_CAMERA_BEFORE_FIRST_RENDER: " + strictFailure);
                    placementFailure = "camera placement: REJECT_CAMERA_BEFORE_FIRST_RENDER: " + strictFailure;
                    outcome.Finish(false, null, placementFailure, placementAuditText);
                    yield break;
                }
                plan.PlacementAudit.Note("PASS_CAMERA_BEFORE_FIRST_RENDER: " + plan.Position.ToString("F3"));
            }
            // Staging supports only Normal isolation with final-view legacy deferral; the style
            // test is already implied by diagnosticLegacyDeferred. Any other configuration
            // finishes as failed before scene work begins.
            if (!diagnosticLegacyDeferred || style == PhotoSceneStyle.ProductionSilhouetteOnly ||
                isolationMode != PhotoIsolationMode.Normal)
            {
                placementFailure = "i34 staging requires Normal synthetic scan with final-view legacy enabled";
                outcome.Finish(false, null, placementFailure, placementAuditText);
                yield break;
            }
            PhotoCaptureProfiler.Event("i34-legacy-deferred-until-validated-view");
            PhotoFrameStallMonitor.Mark("i34-legacy-deferred");

            // Setup time and the initial view are recorded now. A motion replan later replaces the
            // saved view with the replanned one.
            var stagedSetupWatch = DateTime.UtcNow.Ticks;
            var stagedOcclusionAudit = new System.Text.StringBuilder();
            string stagedLastFailure = "";
            var stagedEye = plan.Position;
            var stagedFloor = plan.CameraNavFloor;
            var stagedEyeHeight = plan.CameraEyeHeight;
            var stagedScore = plan.PlacementScore;
            var stagedVisibleSamples = plan.VisibilitySamples;
            bool stagedSelected = false;
            int stagedAttempts = 0;
            int stagedTotalAttempts = 0;
            int stagedMotionReplans = 0;
            int stagedAlternatives = 0;
            // As in TryCapture, only the first 12 verified options can serve as alternates for the
            // current plan.
            int stagedOptionLimit = Math.Min(plan.VerifiedOptions.Count, 12);
            int stagedMaximumAttempts = PhotoCaptureIsolation.MaxViewAttempts(isolationMode);
            output.DiagnosticSingleSafeView = isolationMode != PhotoIsolationMode.Normal && stagedMaximumAttempts == 1;
            int stagedOption = 0;
            var stagedAttempted = new System.Collections.Generic.List<Vector3> { stagedEye };
            // Eyes rejected by earlier calls join the attempted list, so alternates within 0.25
            // units of them are skipped as well.
            if (rejectedVisibleEyes != null)
                foreach (var rejectedEye in rejectedVisibleEyes) stagedAttempted.Add(rejectedEye);
            // Two caps apply: attempts since the latest plan, and total attempts across motion
            // replans, whose limit PhotoStagedRetryPolicy derives from the per-plan cap.
            while (stagedAttempts < stagedMaximumAttempts &&
                stagedTotalAttempts < PhotoStagedRetryPolicy.MaximumTotalViewAttempts(stagedMaximumAttempts))
            {
                PhotoFrameStallMonitor.Mark("hdrp-scene-construction-enter");
                // Alternate selection follows TryCapture: the option cursor only moves forward,
                // options need visible samples, must not duplicate a tried eye and must pass
                // revalidation.
                if (stagedAttempts > 0)
                {
                    bool replaced = false;
                    while (stagedOption < stagedOptionLimit)
                    {
                        var option = plan.VerifiedOptions[stagedOption++];
                        if (option.Visible <= 0) continue;
                        bool duplicate = false;
                        foreach (var attempted in stagedAttempted)
                            if (Vector3.Distance(option.Eye, attempted) < 0.25f) { duplicate = true; break; }
                        if (duplicate) continue;
                        if (!PhotoInteriorValidator.Revalidate(enemy, plan.InteriorContext,
                            option.Floor, option.Eye, plan.LookAt, camera.fieldOfView,
                            camera.aspect, camera.nearClipPlane, out var reason))
                        {
                            PhotoCaptureProfiler.Event("i23-view-option-rejected:safety:" +
                                SanitizeViewReason(reason));
                            plan.PlacementAudit.Note("REJECT_SCAN_ALTERNATE " +
                                option.Eye.ToString("F3") + " " + reason);
                            continue;
                        }
                        plan.Position = option.Eye;
                        plan.CameraNavFloor = option.Floor;
                        plan.CameraEyeHeight = option.EyeHeight;
                        plan.VisibilitySamples = option.Visible;
                        plan.PlacementScore = option.Score;
                        camera.transform.position = option.Eye;
                        camera.transform.rotation = Quaternion.LookRotation(
                            plan.LookAt - option.Eye, Vector3.up);
                        plan.PlacementAudit.Note("TRY_SCAN_ALTERNATE " +
                            option.Eye.ToString("F3") + " score=" + option.Score.ToString("F2"));
                        stagedAlternatives++;
                        stagedAttempted.Add(option.Eye);
                        replaced = true;
                        break;
                    }
                    if (!replaced) break;
                }
                stagedAttempts++;
                stagedTotalAttempts++;
                PhotoCaptureProfiler.Event("i23-view-" + stagedTotalAttempts +
                    ":begin:" + (stagedAttempts == 1 ? "initial" : "alternate") +
                    ":eye=" + plan.Position.ToString("F3"));
                PhotoFrameStallMonitor.Mark("i23-view-" + stagedAttempts + "-begin");
                // Geometry collection runs as a nested iterator limited by frameBudgetMs per step.
                // Each MoveNext that returns true costs one frame here, and the collector is
                // disposed even if this iterator is abandoned mid-collection.
                var stagedInventory = new PhotoSceneGeometryCollector.StagedInventoryResult();
                var collector = PhotoSceneGeometryCollector.CollectStaged(plan, camera, enemy,
                    maxSceneMeshes, maxSceneTriangles, frameBudgetMs, stagedInventory);
                try
                {
                    while (collector.MoveNext())
                    {
                        PhotoFrameStallMonitor.Mark("i34-scene-collection-yield");
                        yield return null;
                    }
                }
                finally { (collector as IDisposable)?.Dispose(); }
                PhotoCaptureProfiler.Event("i35-inventory-complete:yields=" + stagedInventory.YieldedFrames);
                // One more frame passes after collection, so the checks below see the target and
                // camera as they are after that frame.
                yield return null;
                string preparationFailure = "";
                bool immediate = false;
                bool layerPrepared = false;
                int preparedLayer = -1;
                // Preparation runs through a chain of checks and keeps the first failure:
                // incomplete inventory, a failure reported by the inventory, a missing or moved
                // target, an unsafe camera, and finally no free private layer.
                if (stagedInventory.Value == null || !stagedInventory.Complete)
                {
                    stagedLastFailure = "i35 incomplete staged geometry inventory";
                    preparationFailure = stagedLastFailure;
                }
                else if (!string.IsNullOrEmpty(stagedInventory.Value.Failure))
                {
                    stagedLastFailure = stagedInventory.Value.Failure;
                    // For an inventory that reports a failure, the audit section shows its
                    // occlusion report, while stagedLastFailure holds the failure itself.
                    preparationFailure = stagedInventory.Value.OcclusionAudit;
                }
                else if (enemy == null || Vector3.Distance(enemy.transform.position, stagedTargetAnchor) > 1.5f)
                {
                    stagedLastFailure = "i35 target moved during staged preparation";
                    preparationFailure = stagedLastFailure;
                }
                else if (!IsResumedCameraSafe(enemy, plan, camera, out var layerSafetyReason))
                {
                    stagedLastFailure = "REJECT_CAMERA_BEFORE_LAYER_PREP: " + layerSafetyReason;
                    preparationFailure = stagedLastFailure;
                }
                else
                {
                    using (PhotoSnapshotStageTrace.Measure("i35.PrivateLayerDiscovery"))
                    layerPrepared = PhotoSceneSession.TryPrepareUnusedLayer(out preparedLayer);
                    if (!layerPrepared)
                    {
                        stagedLastFailure = "i35 no unoccupied camera-only layer";
                        preparationFailure = stagedLastFailure;
                    }
                }
                if (layerPrepared)
                {
                    PhotoCaptureProfiler.Event("i35-layer-prepared:" + preparedLayer);
                    // Another frame passes after the layer is prepared, so the target and camera
                    // are checked again before any proxy is built.
                    yield return null;
                    if (enemy == null || Vector3.Distance(enemy.transform.position, stagedTargetAnchor) > 1.5f)
                    {
                        immediate = false;
                        stagedLastFailure = "i35 target moved during staged layer preparation";
                        preparationFailure = stagedLastFailure;
                    }
                    else if (!IsResumedCameraSafe(enemy, plan, camera, out var proxySafetyReason))
                    {
                        immediate = false;
                        stagedLastFailure = "REJECT_CAMERA_BEFORE_PROXY_PREP: " + proxySafetyReason;
                        preparationFailure = stagedLastFailure;
                    }
                    else
                    {
                        // Occlusion is checked against the inventory before proxies are built. A
                        // non-empty result rejects the view, and the inventory's occlusion audit
                        // goes into the report.
                        using (PhotoSnapshotStageTrace.Measure("i35.PreBindOcclusion"))
                            stagedLastFailure = PhotoOcclusionAudit.Check(plan, enemy, stagedInventory.Value);
                        if (!string.IsNullOrEmpty(stagedLastFailure))
                        {
                            immediate = false;
                            preparationFailure = stagedInventory.Value.OcclusionAudit;
                        }
                        else
                        {
                            using (PhotoCaptureProfiler.Measure("SceneConstruction"))
                            using (PhotoSnapshotStageTrace.Measure("i35.InactiveSceneConstruction"))
                            immediate = PhotoSceneSession.TryCreateFromInventory(enemy, plan, camera,
                                maxSceneMeshes, maxSceneTriangles,
                                ScanMaterialStyle.PriorDistanceEdges, radarSpacing, radarWidth,
                                reuseSceneProxies && !produceResearchDiagnostics,
                                stagedInventory.Value, out session, out stagedLastFailure, out preparationFailure,
                                preparedLayer, true);
                        }
                    }
                    if (immediate && session != null)
                    {
                        PhotoCaptureProfiler.Event("i35-inactive-proxies-prepared:" + session.MeshCount);
                        // One more frame passes with proxies prepared but not active. Then come
                        // the movement check, camera revalidation and a second occlusion check,
                        // and only if all pass does activation run.
                        yield return null;
                        if (enemy == null || Vector3.Distance(enemy.transform.position, stagedTargetAnchor) > 1.5f)
                        {
                            immediate = false;
                            stagedLastFailure = "i35 target moved during inactive proxy preparation";
                        }
                        else if (!IsResumedCameraSafe(enemy, plan, camera, out var activationSafetyReason))
                        {
                            immediate = false;
                            stagedLastFailure = "REJECT_CAMERA_BEFORE_SCAN_RENDER: " + activationSafetyReason;
                        }
                        else
                        {
                            using (PhotoSnapshotStageTrace.Measure("i35.FinalOcclusionRevalidation"))
                                stagedLastFailure = PhotoOcclusionAudit.Check(plan, enemy, stagedInventory.Value);
                            if (string.IsNullOrEmpty(stagedLastFailure))
                            {
                                using (PhotoSnapshotStageTrace.Measure("i35.ActivatePreparedProxies"))
                                    immediate = session.TryActivatePreparedView(out stagedLastFailure);
                            }
                            else
                            {
                                immediate = false;
                            }
                        }
                        // A view rejected after proxies exist disposes its session at once, so no
                        // proxies linger while another eye is tried.
                        if (!immediate)
                        {
                            preparationFailure = stagedInventory.Value.OcclusionAudit + "\n" + stagedLastFailure;
                            session.Dispose();
                            session = null;
                        }
                    }
                }
                PhotoFrameStallMonitor.Mark("hdrp-scene-construction-exit");
                stagedOcclusionAudit.AppendLine("===== PHOTO VIEW " + stagedAttempts +
                    " eye=" + plan.Position.ToString("F3") + " =====");
                stagedOcclusionAudit.AppendLine(preparationFailure.Length > 0
                    ? preparationFailure
                    : "No detailed occlusion report (collection/setup failed): " + stagedLastFailure);
                // An accepted view keeps its session for the render and leaves the loop.
                if (immediate && session != null)
                {
                    PhotoCaptureProfiler.Event("i23-view-" + stagedAttempts + ":accepted:meshes=" +
                        session.MeshCount + ":triangles=" + session.TriangleCount);
                    PhotoFrameStallMonitor.Mark("i23-view-" + stagedAttempts + "-accepted");
                    stagedSelected = true;
                    plan.PlacementAudit.Note("PASS_SCAN_GEOMETRY at " + plan.Position.ToString("F3"));
                    break;
                }
                PhotoCaptureProfiler.Event("i23-view-" + stagedAttempts + ":rejected:" +
                    SanitizeViewReason(stagedLastFailure));
                PhotoFrameStallMonitor.Mark("i23-view-" + stagedAttempts + "-rejected");
                plan.PlacementAudit.Note("REJECT_SCAN_GEOMETRY at " + plan.Position.ToString("F3") +
                    " reason=" + stagedLastFailure);
                // When the failure was a target move and the retry policy still allows it, the
                // camera is replanned around the enemy's new position after one frame, and an
                // option away from previously rejected eyes is chosen.
                if (PhotoStagedRetryPolicy.MayReplanMovedTarget(
                    stagedLastFailure.StartsWith("i35 target moved", StringComparison.Ordinal),
                    stagedMotionReplans, stagedTotalAttempts, stagedMaximumAttempts))
                {
                    PhotoCaptureProfiler.Event("i35-motion-replan-requested");
                    PhotoFrameStallMonitor.Mark("i35-motion-replan-requested");
                    yield return null;
                    string replacementFailure = "target lost before camera replan";
                    // Replanning uses the camera's aspect. TrySelectUntriedReplanView succeeds at
                    // once when no eyes were rejected, keeping the replanned eye.
                    if (enemy != null && CameraPlacement.TryPlan(enemy, camera.aspect,
                        out var replacement, out replacementFailure) &&
                        TrySelectUntriedReplanView(enemy, replacement, camera.aspect, rejectedVisibleEyes, out replacementFailure))
                    {
                        // A successful replan resets the per-plan state: anchor, saved first view,
                        // attempted list, option cursor and per-plan attempt count.
                        // stagedTotalAttempts keeps counting, so the total cap still bounds the
                        // loop.
                        stagedMotionReplans++;
                        plan = replacement;
                        plan.PlacementAudit.Note("i35 motion replan after invalidated staged viewpoint; prior attempts=" +
                            stagedTotalAttempts + "; liveTarget=" + enemy.transform.position.ToString("F3"));
                        stagedTargetAnchor = enemy.transform.position;
                        stagedEye = plan.Position;
                        stagedFloor = plan.CameraNavFloor;
                        stagedEyeHeight = plan.CameraEyeHeight;
                        stagedScore = plan.PlacementScore;
                        stagedVisibleSamples = plan.VisibilitySamples;
                        stagedAttempted.Clear();
                        stagedAttempted.Add(stagedEye);
                        if (rejectedVisibleEyes != null)
                            foreach (var rejectedEye in rejectedVisibleEyes) stagedAttempted.Add(rejectedEye);
                        stagedOption = 0;
                        stagedOptionLimit = Math.Min(plan.VerifiedOptions.Count, 12);
                        stagedAttempts = 0;
                        camera.transform.position = plan.Position;
                        camera.transform.rotation = Quaternion.LookRotation(plan.LookAt - plan.Position, Vector3.up);
                        output.EnemyMeshCount = plan.Meshes.Count;
                        output.UsedCulledRenderers = plan.UsedCulledRenderers;
                        placementAuditText = plan.PlacementAudit.ToString();
                        PhotoCaptureProfiler.Event("i35-motion-replan-succeeded:eye=" + plan.Position.ToString("F3"));
                        // Continuing skips the occlusion-based stop below, so the replanned view
                        // is always tried.
                        continue;
                    }
                    PhotoCaptureProfiler.Event("i35-motion-replan-rejected:" + SanitizeViewReason(replacementFailure));
                    stagedLastFailure = "i35 motion replan failed: " + replacementFailure;
                    plan.PlacementAudit.Note(stagedLastFailure);
                }
                // As in TryCapture, only occluder, OCCLUSION or LOD_ failures lead to another
                // view; any other failure, including a failed replan, ends the loop.
                if (stagedLastFailure.IndexOf("occluder", StringComparison.OrdinalIgnoreCase) < 0 &&
                    stagedLastFailure.IndexOf("OCCLUSION", StringComparison.OrdinalIgnoreCase) < 0 &&
                    stagedLastFailure.IndexOf("LOD_", StringComparison.OrdinalIgnoreCase) < 0) break;
            }
            // Total attempts, across all replans, are what the result reports.
            output.ScanGeometryAttempts = stagedTotalAttempts;
            PhotoCaptureProfiler.Event("i35-motion-replans:" + stagedMotionReplans);
            output.ScanAlternateViewsUsed = stagedAlternatives;
            output.ScanOcclusionAuditText = stagedOcclusionAudit.ToString();
            output.DiagnosticViewTrace = "viewAttempts=" + stagedTotalAttempts +
                ";motionReplans=" + stagedMotionReplans +
                ";alternatives=" + stagedAlternatives +
                ";selected=" + (stagedSelected ? plan.Position.ToString("F3") : "none") +
                ";singleSafeView=" + output.DiagnosticSingleSafeView;
            // The active render texture is saved only now, where rendering begins, and the flag
            // tells finally whether there is anything to restore.
            stagedOldRT = RenderTexture.active; stagedRTActive = true;
            // Exceptions from here on are not caught inside the iterator: they leave through
            // MoveNext after the finally cleanup, and outcome.Finish is not called.
            if (!PhotoMonsterPassSession.TryCreate(camera, plan, out monster, out var stagedPassFailure) || monster == null)
                throw new InvalidOperationException("Camera-only monster pass setup: " + stagedPassFailure);
            output.CameraPassBridge = monster.BridgeDescription;
            // The target is allocated only after view selection, so frames spent collecting
            // geometry hold no render target.
            target = RenderTexture.GetTemporary(width, height, 24,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            PhotoFrameStallMonitor.Mark("i32-native-render-target-allocated");
            target.filterMode = FilterMode.Bilinear;
            camera.targetTexture = target;
            // With no accepted view, the plan and camera return to the saved first view of the
            // current plan.
            if (!stagedSelected || session == null)
            {
                plan.Position = stagedEye;
                plan.CameraNavFloor = stagedFloor;
                plan.CameraEyeHeight = stagedEyeHeight;
                plan.VisibilitySamples = stagedVisibleSamples;
                plan.PlacementScore = stagedScore;
                camera.transform.position = stagedEye;
                camera.transform.rotation = Quaternion.LookRotation(plan.LookAt - stagedEye, Vector3.up);
                // diagnosticLegacyDeferred is always true at this point, given the staging check
                // above, so the fallback always renders one legacy image at the restored eye.
                if (diagnosticLegacyDeferred)
                {
                    RenderPostSelectionLegacyReference(camera, target, monster, output,
                        width, height, saveRaw, "FallbackFirstViewLegacy");
                    output.DiagnosticLegacyFallbackFirstView = true;
                    plan.PlacementAudit.Note("i24 LEGACY_FALLBACK_AT_INITIAL_VIEW: no verified scan scene");
                    PhotoCaptureProfiler.Event("i24-legacy-fallback:first-safe-view" + (isolationMode == PhotoIsolationMode.Normal ? ":normal" : ":diagnostic"));
                }
                // The scan is reported as failed while the outcome still finishes successfully
                // with the legacy image.
                output.ScanFailure = stagedLastFailure;
                if (output.DiagnosticSingleSafeView)
                {
                    output.ScanFailure = "Single-safe-view diagnostic rejected geometry: " + stagedLastFailure;
                    PhotoCaptureProfiler.Event("i23-single-safe-view-fail-closed:" + SanitizeViewReason(stagedLastFailure));
                    PhotoFrameStallMonitor.Mark("i23-single-safe-view-fail-closed");
                }
            }
            else
            {
                if (isolationMode == PhotoIsolationMode.SceneBuildOnly)
                {
                    output.SceneLayer = session.Layer; output.SceneMeshCount = session.MeshCount;
                    output.SceneTriangleCount = session.TriangleCount; output.SceneExamined = session.Inventory.Examined;
                    output.SceneRejected = session.Inventory.Rejected; output.SceneCulledCandidates = session.Inventory.CulledWorldSources;
                    output.SceneOccluderHits = session.Inventory.OccluderHitsChecked; output.SceneBudgetSkipped = session.Inventory.OverBudget;
                    output.ColliderScanSaturated = session.Inventory.ColliderScanSaturated;
                    output.ScanLODGroups = session.Inventory.LodGroupsFound; output.ScanLODTiers = session.Inventory.LodTiersChosen;
                    output.SceneShaderName = session.ShaderName;
                    PhotoCaptureProfiler.Event("isolation-scene-built"); PhotoFrameStallMonitor.Mark("isolation-scene-build-only-complete");
                    outcome.Finish(true, output, placementFailure, placementAuditText); yield break;
                }
                // The legacy reference is rendered at the selected view with the proxy layer
                // hidden, and the mask is restored afterwards.
                if (diagnosticLegacyDeferred)
                {
                    var finalCullingMask = camera.cullingMask;
                    camera.cullingMask = finalCullingMask & ~(1 << session.Layer);
                    try { RenderPostSelectionLegacyReference(camera, target, monster, output, width, height, saveRaw, "FinalViewLegacy"); }
                    finally { camera.cullingMask = finalCullingMask; }
                    output.DiagnosticFinalViewLegacy = true;
                    // Alignment again allows at most 0.025 units between camera and plan eye. Here
                    // a mismatch throws out of the iterator instead of becoming ScanFailure.
                    output.DiagnosticLegacyAlignedToScan = Vector3.Distance(camera.transform.position, plan.Position) <= 0.025f;
                    plan.PlacementAudit.Note("i24 LEGACY_REFERENCE_AT_FINAL_SAFE_VIEW: " + plan.Position.ToString("F3") + "; one legacy HDRP render; aligned=" + output.DiagnosticLegacyAlignedToScan);
                    if (!output.DiagnosticLegacyAlignedToScan) throw new InvalidOperationException("Final-view legacy reference camera position mismatch");
                    PhotoCaptureProfiler.Event("i23-legacy-aligned:selected-safe-view");
                    PhotoFrameStallMonitor.Mark("i23-final-view-legacy-done");
                }
                else if (Vector3.Distance(plan.Position, stagedEye) > 0.25f &&
                    PhotoCaptureIsolation.ShouldRenderAlternateLegacy(isolationMode))
                {
                    var recaptureCullingMask = camera.cullingMask;
                    camera.cullingMask = recaptureCullingMask & ~(1 << session.Layer);
                    monster.SetMode(MonsterOverrideMode.Disabled);
                    var recaptureWatch = DateTime.UtcNow.Ticks;
                    using (PhotoCaptureProfiler.Measure("AlternateLegacyRecapture"))
                    {
                        var legacy = RenderReadback(camera, target, monster, width, height, "AlternateLegacy");
                        try
                        {
                            if (saveRaw) output.LegacyRawPng = legacy.EncodeToPNG();
                            PhotoColorGrade.ApplyGreenFacilityLook(legacy);
                            output.LegacyGreenPng = legacy.EncodeToPNG();
                        }
                        finally { UnityEngine.Object.Destroy(legacy); }
                        output.LegacyRenderMilliseconds += ElapsedMs(recaptureWatch);
                    }
                    output.DiagnosticLegacyRenderCount++;
                    output.DiagnosticLegacyReferenceEye = plan.Position.ToString("F3");
                    output.DiagnosticAlternateLegacyRendered = true;
                    PhotoCaptureProfiler.Event("i23-alternate-legacy:rendered");
                    plan.PlacementAudit.Note("LEGACY_REFERENCE_RECAPTURED at safe alternate");
                }
                else if (Vector3.Distance(plan.Position, stagedEye) > 0.25f)
                {
                    output.DiagnosticAlternateLegacySkipped = true;
                    PhotoCaptureProfiler.Event("i23-alternate-legacy:skipped-diagnostic");
                    PhotoFrameStallMonitor.Mark("i23-alternate-legacy-skipped");
                    plan.PlacementAudit.Note("DIAGNOSTIC: skipped alternate legacy recapture; first-view legacy reference is NOT comparable to alternate scan");
                }
                // Result fields are refreshed from the final plan and session, exactly as in
                // TryCapture.
                output.CameraPosition = plan.Position; output.CameraNavFloor = plan.CameraNavFloor;
                output.CameraVisibleSamples = plan.VisibilitySamples; output.CameraPlacementScore = plan.PlacementScore;
                output.ScanLODGroups = session.Inventory.LodGroupsFound; output.ScanLODTiers = session.Inventory.LodTiersChosen;
                output.SceneLayer = session.Layer; output.SceneMeshCount = session.MeshCount;
                output.SceneTriangleCount = session.TriangleCount; output.SceneShaderName = session.ShaderName;
                output.ScanMaterialStyleName = session.MaterialStyle.ToString();
                output.RadarContourMeshes = session.ContourMeshCount; output.RadarObjectMeshes = session.RadarObjectMeshCount;
                output.RadarHeightMin = session.ScanHeightMin; output.RadarHeightMax = session.ScanHeightMax;
                output.RadarContourSpacing = session.ContourSpacing; output.RadarContourWidth = session.ContourWidth;
                output.SceneExamined = session.Inventory.Examined; output.SceneRejected = session.Inventory.Rejected;
                output.SceneCulledCandidates = session.Inventory.CulledWorldSources;
                output.AudioHelpersExcluded = session.Inventory.AudioHelperRejected;
                output.SingularReverbHelpersExcluded = session.Inventory.SingularReverbHelperRejected;
                output.CollisionHelpersExcluded = session.Inventory.CollisionHelperRejected;
                output.AmbiguousCollisionRenderers = session.Inventory.CollisionHierarchyIncluded;
                output.DisabledHallwayBlockersRejected = session.Inventory.DisabledHallwayBlockersRejected;
                if (produceResearchDiagnostics)
                try
                { using (PhotoCaptureProfiler.Measure("OptionalMaterialAudit"))
                  output.SourceMaterialAuditText = PhotoSourceMaterialAudit.Build(session); }
                catch (Exception materialEx)
                { output.SourceMaterialAuditText = "Material audit failed: " + materialEx.GetType().Name + ": " + materialEx.Message; }
                output.SceneOccluderHits = session.Inventory.OccluderHitsChecked; output.SceneMovableSurfaces = session.Inventory.MovableArchitecturalSurfaces;
                output.SceneTerrainComponents = session.Inventory.NearbyTerrainComponents;
                output.SceneBudgetSkipped = session.Inventory.OverBudget; output.ColliderScanSaturated = session.Inventory.ColliderScanSaturated;
                // Setup time here includes every yielded frame since setup began, not just the
                // work done.
                output.SetupMilliseconds = ElapsedMs(stagedSetupWatch);
                // From here the camera sees only the proxy layer, on black with HDR off.
                camera.cullingMask = 1 << session.Layer; camera.allowHDR = false; camera.backgroundColor = Color.black;
                output.IsolatedHDRPVolumes = TryDisableVolumesForScan(cameraObject);
                using (PhotoSnapshotStageTrace.Measure("Scene.OpaqueMaterialBinding"))
                session.ApplyOpaqueGreenPreview(plan.Position, plan.LookAt);
                // A failure of this last revalidation throws out of the iterator rather than
                // finishing the outcome.
                if (!PhotoInteriorValidator.Revalidate(enemy, plan.InteriorContext,
                    plan.CameraNavFloor, plan.Position, plan.LookAt, camera.fieldOfView,
                    camera.aspect, camera.nearClipPlane, out var finalSafetyFailure))
                    throw new InvalidOperationException("REJECT_CAMERA_BEFORE_SCAN_RENDER: " + finalSafetyFailure);
                plan.PlacementAudit.Note("PASS_CAMERA_BEFORE_SCAN_RENDER");
                output.SceneShaderName = "HDRP/Unlit opaque green diagnostic (no contour)";
                output.ScanMaterialStyleName = "OpaqueGreenCameraOnlyPreview";
                // Black mode makes RenderReadback require a pass execution during the scan render.
                monster.SetMode(MonsterOverrideMode.Black);
                PhotoFrameStallMonitor.Mark("hdrp-scan-render-enter");
                using (PhotoCaptureProfiler.Measure("SyntheticScanProcessing"))
                {
                var scanWatch = DateTime.UtcNow.Ticks;
                // rawScan is destroyed in finally, which also runs for the yield break returns
                // inside this try.
                var rawScan = RenderReadback(camera, target, monster, width, height, "ScanGreen");
                try
                {
                    if (saveRaw) output.ScanRawPng = rawScan.EncodeToPNG();
                    if (isolationMode == PhotoIsolationMode.ScanRenderOnly)
                    {
                        PhotoCaptureProfiler.Event("isolation-scan-render-complete");
                        PhotoFrameStallMonitor.Mark("isolation-scan-render-only-complete");
                        outcome.Finish(true, output, placementFailure, placementAuditText);
                        yield break;
                    }
                    using (PhotoCaptureProfiler.Measure("OptionalHelperComparison"))
                    if (produceResearchDiagnostics)
                    {
                        try
                        {
                            // The helper A/B comparison matches TryCapture, and the blockers are
                            // always hidden again afterwards.
                            session.PrepareExcludedBlockerComparison(plan.LookAt);
                            output.HelperCompareSources = session.ComparisonBlockerCount;
                            if (output.HelperCompareSources == 0) output.HelperCompareStatus = "no in-frustum excluded connector blocks";
                            else
                            {
                                var helpersOff = rawScan.GetPixels32(); session.SetExcludedBlockerComparisonVisible(true);
                                Texture2D helpersOn = null;
                                try
                                {
                                    helpersOn = RenderReadback(camera, target, monster, width, height, "HelpersIncluded");
                                    output.ScanHelpersIncludedRawPng = helpersOn.EncodeToPNG();
                                    output.ScanHelpersDifferencePng = PhotoHelperComparison.CreateDifferencePng(
                                        helpersOff, helpersOn.GetPixels32(), width, height, out int changedPixels);
                                    output.HelperCompareChangedPixels = changedPixels;
                                    output.HelperCompareStatus = "diagnostic A/B capture complete";
                                }
                                finally { session.SetExcludedBlockerComparisonVisible(false); if (helpersOn != null) UnityEngine.Object.Destroy(helpersOn); }
                            }
                        }
                        catch (Exception helperEx)
                        {
                            session.SetExcludedBlockerComparisonVisible(false);
                            output.HelperCompareStatus = "nonfatal helper comparison error: " + helperEx.GetType().Name + ": " + helperEx.Message;
                        }
                    }
                    PhotoMeshBuffers productionMeshSnapshot = null;
                    PhotoFrameStallMonitor.Mark("hdrp-mask-physics-enter");
                    PhotoGeometryDiagnosticResult scanDiagnostics;
                    using (PhotoCaptureProfiler.Measure("GpuMasksAndPhysics"))
                    using (PhotoSnapshotStageTrace.Measure("Masks.AndOptionalPhysicsTotal"))
                    scanDiagnostics = PhotoGeometryDiagnostics.Capture(camera, target, monster,
                        session, plan.LookAt, plan.TargetBounds, width, height, diagnosticPixelStep,
                        PhotoCaptureIsolation.IncludePhysicsReference(isolationMode), produceResearchDiagnostics,
                        silhouetteAwarePhysics, PhotoCaptureIsolation.MaskCutoff(isolationMode));
                    PhotoFrameStallMonitor.Mark("hdrp-mask-physics-exit");
                    output.Diagnostics = scanDiagnostics;
                    output.DiagnosticPassTrace = "class=" + scanDiagnostics.ClassMaskCompleted + ";visible=" +
                        scanDiagnostics.VisibleMaskCompleted + ";physics=" + scanDiagnostics.PhysicsReferenceCompleted +
                        ";maskCutoff=" + PhotoCaptureIsolation.MaskCutoff(isolationMode);
                    PhotoCaptureProfiler.Event("i23-mask-outcome:" + output.DiagnosticPassTrace);
                    if (!string.IsNullOrEmpty(scanDiagnostics.Failure))
                    {
                        output.PerspectiveStatus = "GPU reference unavailable: " + scanDiagnostics.Failure;
                        output.ScanFailure = "Geometry safety pass failed: " + scanDiagnostics.Failure;
                    }
                    // Same leak threshold as TryCapture: three times the squared sampling step, 27
                    // pixels for a step of 3.
                    if (scanDiagnostics.SuspectedSilhouetteLeaks >= 3 * diagnosticPixelStep * diagnosticPixelStep)
                        output.ScanFailure = "Physics-versus-visible-silhouette reference suggests " + scanDiagnostics.SuspectedSilhouetteLeaks + " possibly exposed enemy pixels through foreground geometry. Declining synthetic scan to prevent x-ray (debug mask optional).";

                    // A Normal run whose completed visible mask counts as empty under
                    // PhotoStagedVisibilityPolicy, with no failures, is rejected as zero-visible
                    // instead of delivered. The outcome still finishes as successful, with no scan
                    // PNGs, and a later call can exclude this eye through rejectedVisibleEyes.
                    bool verifiedEmptyView = isolationMode == PhotoIsolationMode.Normal && scanDiagnostics != null &&
                        PhotoStagedVisibilityPolicy.IsVerifiedEmpty(scanDiagnostics.VisibleSilhouettePixels,
                            scanDiagnostics.VisibleMaskCompleted, !string.IsNullOrEmpty(scanDiagnostics.Failure)) &&
                        string.IsNullOrEmpty(output.ScanFailure);
                    // The one-shot test probe may mark a valid view as zero-visible, but only when
                    // requested and the probe's checks on completed masks and absent failures
                    // pass; outcome records that it fired.
                    bool injectZeroVisibleTest = isolationMode == PhotoIsolationMode.Normal && scanDiagnostics != null &&
                        PhotoZeroVisibleRetryProbe.CanInjectOnValidView(requestOneShotZeroVisibleTest,
                            scanDiagnostics.VisibleSilhouettePixels, scanDiagnostics.ClassMaskCompleted,
                            scanDiagnostics.VisibleMaskCompleted, scanDiagnostics.PhysicsReferenceCompleted,
                            !string.IsNullOrEmpty(scanDiagnostics.Failure), !string.IsNullOrEmpty(output.ScanFailure));
                    if (verifiedEmptyView || injectZeroVisibleTest)
                    {
                        string emptyClassification;
                        if (injectZeroVisibleTest)
                        {
                            emptyClassification = "i37-TEST-INJECTED-zero-visible";
                            outcome.ZeroVisibleTestProbeFired = true;
                            PhotoCaptureProfiler.Event("i37-TEST-zero-visible-injected:actualVisible=" + scanDiagnostics.VisibleSilhouettePixels);
                            PhotoFrameStallMonitor.Mark("i37-TEST-zero-visible-injected");
                        }
                        else
                        {
                            // For a genuinely empty mask, an extra diagnostic pass classifies why
                            // the enemy produced no visible pixels, and its label goes into the
                            // failure text.
                            emptyClassification = PhotoGeometryDiagnostics.DiagnoseEmptyVisibleMask(
                                camera, target, monster, width, height, scanDiagnostics);
                        }
                        // The failure text starts with the i36 ZERO_VISIBLE_MONSTER_PIXELS marker
                        // and carries the classification and the enemy-only pixel count.
                        output.ScanFailure = "i36 ZERO_VISIBLE_MONSTER_PIXELS:" + emptyClassification +
                            ":enemyOnlyPixels=" + scanDiagnostics.MonsterOnlyWhitePixels;
                        output.DiagnosticPassTrace += ";i36-empty=" + emptyClassification;
                        output.CameraPosition = plan.Position;
                        PhotoCaptureProfiler.Event("i36-zero-visible-mask:classification=" + emptyClassification +
                            ":eye=" + plan.Position.ToString("F3"));
                        PhotoFrameStallMonitor.Mark("i36-zero-visible-mask-rejected");
                        output.DeferredCpu = null;
                        output.ScanFinalPng = null;
                        output.ScanGreenPng = null;
                        // Deferred work and both scan PNGs were cleared just above, so nothing
                        // from this view can be delivered as a scan.
                        outcome.Finish(true, output, placementFailure, placementAuditText);
                        yield break;
                    }

                    if (isolationMode == PhotoIsolationMode.SnapshotOnly ||
                        isolationMode == PhotoIsolationMode.GpuMasksOnly ||
                        isolationMode == PhotoIsolationMode.ClassMaskOnly ||
                        isolationMode == PhotoIsolationMode.VisibleMaskOnly)
                    {
                        PhotoCaptureProfiler.Event("isolation-" + isolationMode + "-complete");
                        PhotoFrameStallMonitor.Mark("isolation-" + isolationMode + "-complete");
                        outcome.Finish(true, output, placementFailure, placementAuditText); yield break;
                    }
                    // The same clean-run conditions as TryCapture decide whether CPU work is
                    // frozen into a deferred request.
                    if (deferCpu && enablePerspectiveBase && !produceResearchDiagnostics &&
                        scanDiagnostics != null && string.IsNullOrEmpty(scanDiagnostics.Failure) &&
                        string.IsNullOrEmpty(output.ScanFailure))
                    {
                        PhotoFrameStallMonitor.Mark("cpu-snapshot-freeze-enter");
                        using (PhotoCaptureProfiler.Measure("CpuGeometrySnapshot"))
                        {
                            var meshSnapshot = PhotoMeshBuffers.CaptureSnapshot(session, camera,
                                plan.LookAt, width, height, meshRasterTriangleBudget);
                            output.DeferredCpu = new PhotoDeferredCpuRequest(meshSnapshot,
                                rawScan.GetPixels32(), scanDiagnostics, toneSettings, edgeSettings);
                        }
                        PhotoFrameStallMonitor.Mark("cpu-snapshot-freeze-exit");
                    }
                    bool meshRasterAttempted = false;
                    if (output.DeferredCpu == null && enablePerspectiveBase &&
                        scanDiagnostics != null && string.IsNullOrEmpty(scanDiagnostics.Failure))
                    {
                        // With deferral off the raster still runs after a recorded scan failure;
                        // with deferral on it needs a clean scan.
                        if (!deferCpu || string.IsNullOrEmpty(output.ScanFailure))
                        {
                        meshRasterAttempted = true;
                        try
                        {
                            PhotoMeshBuffers meshSnapshot;
                            using (PhotoCaptureProfiler.Measure("CpuMeshRaster"))
                            meshSnapshot = PhotoMeshBuffers.Create(session, camera, plan.LookAt,
                                width, height, meshRasterTriangleBudget);
                            productionMeshSnapshot = meshSnapshot;
                            output.PerspectiveRasterMilliseconds = meshSnapshot.Milliseconds;
                            output.PerspectiveReadableTriangles = meshSnapshot.RasterizedTriangles;
                            output.PerspectiveUnreadableMeshes = meshSnapshot.UnreadableMeshes;
                            using (PhotoCaptureProfiler.Measure("OptionalMeshDiagnosticPngs"))
                            {
                            if (produceResearchDiagnostics)
                            { output.ScanDepthMeshPng = meshSnapshot.EncodeDepthPng(scanDiagnostics.ClassPixels, 30f);
                              output.ScanNormalsMeshPng = meshSnapshot.EncodeNormalsPng(scanDiagnostics.ClassPixels); }
                            }
                            PhotoPerspectiveBaseResult grade;
                            using (PhotoCaptureProfiler.Measure("PerspectiveCompose"))
                            grade = PhotoPerspectiveBase.Apply(rawScan, meshSnapshot, scanDiagnostics, produceResearchDiagnostics, toneSettings);
                            output.PerspectiveStatus = grade.Status; output.PerspectiveApplied = grade.Applied;
                            if (grade.Applied) output.ScanMaterialStyleName = "PerspectiveMeshBase / HDRP-Unlit opaque GPU proxies";
                            output.PerspectiveCoverage = grade.CoverageAgreement;
                            output.PerspectiveGpuOnlyPixels = grade.GpuOnlyPixels;
                            output.PerspectiveMeshOnlyPixels = grade.MeshOnlyPixels;
                            output.PerspectiveCompositeMilliseconds = grade.CompositeMilliseconds;
                            output.ScanBasePng = grade.BasePng; output.ScanBasePreviousPng = grade.PreviousBasePng;
                            output.ScanBaseDistanceOnlyPng = grade.DistanceOnlyBasePng;
                            output.SilhouetteContrast = grade.SilhouetteContrast;
                            output.ToneNearestDepth = grade.NearestEnvironmentDepth;
                            output.ToneFarthestDepth = grade.FarthestEnvironmentDepth;
                            output.ToneBlackEnvironmentPixels = grade.BlackEnvironmentPixels;
                            output.ToneNearEnvironmentPixels = grade.NearEnvironmentPixels;
                            output.ToneMiddleEnvironmentPixels = grade.MiddleEnvironmentPixels;
                            output.ToneFarEnvironmentPixels = grade.FarEnvironmentPixels;
                            output.ScanMeshCoveragePng = grade.CoverageDifferencePng;
                            // Edges follow the same gate as TryCapture: enabled, grade applied and
                            // coverage agreement of at least 0.85.
                            if (!edgeSettings.Enabled) output.EdgeStatus = "disabled by configuration; 11a base retained";
                            else if (!grade.Applied || grade.CoverageAgreement < 0.85f)
                                output.EdgeStatus = "edge fallback to 11a/opaque base: " + grade.Status;
                            else
                            {
                                PhotoStructuralEdgeResult edges;
                                using (PhotoCaptureProfiler.Measure("StructuralEdgeDetection"))
                                edges = PhotoStructuralEdges.Compute(meshSnapshot, scanDiagnostics, edgeSettings);
                                output.EdgeStatus = edges.Status;
                                output.EdgeMilliseconds = edges.ProcessingMilliseconds;
                                output.EdgeDepthPixels = edges.DepthEdgePixels;
                                output.EdgeNormalPixels = edges.NormalEdgePixels;
                                output.EdgeObjectReinforced = edges.ObjectReinforcedPixels;
                                output.EdgeSuppressedNoise = edges.SuppressedNoisePixels;
                                output.EdgeSuppressedPlanarPairs = edges.SuppressedPlanarPairs;
                                output.EdgeSuppressedPlanarPixels = edges.SuppressedPlanarPixels;
                                output.EdgePlanarTestAvailable = edges.PlanarTestAvailable;
                                output.EdgeMonsterProtected = edges.ProtectedMonsterPixels;
                                output.EdgeHaloProtected = edges.ProtectedHaloPixels;
                                output.EdgeInvalidEnvironment = edges.InvalidEnvironmentPixels;
                                output.EdgeTotalPixels = edges.CombinedEdgePixels;
                                output.EdgeFraction = edges.EdgeFraction;
                                using (PhotoCaptureProfiler.Measure("OptionalEdgeMaskPngs"))
                                if (edgeSettings.SaveEdgeMasks && edges.Depth.Length == width * height &&
                                    edges.Normal.Length == width * height && edges.Combined.Length == width * height &&
                                    edges.SuppressedPlanar.Length == width * height)
                                {
                                    try
                                    {
                                        output.ScanEdgeDepthPng = PhotoStructuralEdges.EncodeMask(meshSnapshot, edges.Depth);
                                        output.ScanEdgeNormalPng = PhotoStructuralEdges.EncodeMask(meshSnapshot, edges.Normal);
                                        output.ScanEdgeMaskPng = PhotoStructuralEdges.EncodeMask(meshSnapshot, edges.Combined);
                                        output.ScanEdgePlanarSuppressedPng = PhotoStructuralEdges.EncodeMask(meshSnapshot, edges.SuppressedPlanar);
                                    } catch (Exception diagEx) { output.EdgeStatus += "; PNG diagnostics skipped: " + diagEx.GetType().Name; }
                                }
                                if (edges.Accepted)
                                {
                                    // The graded pixels are saved so a failed composite restores
                                    // the image exactly as graded.
                                    var edgeBasePixels = rawScan.GetPixels32(); var edgeWatch = DateTime.UtcNow.Ticks;
                                    try
                                    {
                                        Color32[] composite;
                                        int contourPixels;
                                        using (PhotoCaptureProfiler.Measure("RadarEdgeComposite"))
                                        composite = PhotoRadarComposite.Compose(edgeBasePixels, meshSnapshot, scanDiagnostics, edges, edgeSettings, out contourPixels);
                                        rawScan.SetPixels32(composite); rawScan.Apply(false, false);
                                        output.EdgeApplied = true; output.RadarContourPixels = contourPixels;
                                        output.ScanMaterialStyleName = "PerspectiveMeshBase + StructuralRadarEdges (CPU mesh/GPU masks)";
                                    }
                                    catch (Exception edgeEx)
                                    { rawScan.SetPixels32(edgeBasePixels); rawScan.Apply(false, false);
                                      output.EdgeStatus = "edge composite failed; 11a base retained: " + edgeEx.GetType().Name + ": " + edgeEx.Message; }
                                    finally { output.EdgeCompositeMilliseconds = ElapsedMs(edgeWatch); }
                                }
                            }
                        }
                        catch (Exception meshEx) { output.PerspectiveStatus = "opaque preview fallback: mesh raster exception " + meshEx.GetType().Name + ": " + meshEx.Message; }
                        }
                    }
                    // Without the perspective base, the opaque GPU preview is kept and both
                    // statuses say so; otherwise an unset edge status gets a fallback reason.
                    if (!enablePerspectiveBase) { output.PerspectiveStatus = "disabled by configuration: opaque GPU preview unchanged"; output.EdgeStatus = "edge fallback: perspective mesh base disabled"; }
                    else if (!meshRasterAttempted && (string.IsNullOrEmpty(output.EdgeStatus) || output.EdgeStatus == "not requested")) output.EdgeStatus = "edge fallback: GPU reference unavailable";
                    // Renderer identity diagnostics need both masks and no mask failure, and any
                    // error is stored as text.
                    if (produceResearchDiagnostics && scanDiagnostics != null && scanDiagnostics.ClassPixels != null && scanDiagnostics.VisibleMaskPixels != null && string.IsNullOrEmpty(scanDiagnostics.Failure))
                    {
                        try
                        { PhotoRendererIdResult identity;
                          using (PhotoCaptureProfiler.Measure("OptionalRendererIdentity"))
                          identity = PhotoRendererIdDiagnostics.Capture(camera, target, monster, session, scanDiagnostics, productionMeshSnapshot, width, height, plan.LookAt);
                          output.ScanRendererIdsPng = identity.ImagePng; output.ScanRendererIdsLegend = identity.Legend; output.ScanRendererIdsStatus = identity.Status;
                          output.RendererIdsCalibrated = identity.CalibratedSources; output.RendererIdsDecodedPixels = identity.MatchedPixels; output.RendererIdsUnmatchedPixels = identity.UnmatchedPixels; output.RendererIdsMilliseconds = identity.RenderMilliseconds; }
                        catch (Exception idEx) { output.ScanRendererIdsStatus = "nonfatal identity diagnostics: " + idEx.GetType().Name + ": " + idEx.Message; }
                    }
                    else if (produceResearchDiagnostics) output.ScanRendererIdsStatus = "not available: missing HDRP class/silhouette masks";
                    // Without deferral the final image is measured and encoded now; with deferral
                    // FinishDeferred does it.
                    if (output.DeferredCpu == null)
                    {
                        using (PhotoCaptureProfiler.Measure("FinalRadarGrade"))
                        output.ScanVisibleFraction = PhotoRadarGrade.Measure(rawScan);
                        using (PhotoCaptureProfiler.Measure("FinalImagePngEncode"))
                        output.ScanGreenPng = rawScan.EncodeToPNG();
                        output.ScanFinalPng = output.ScanGreenPng;
                    }
                }
                finally { UnityEngine.Object.Destroy(rawScan); }
                output.ScanRenderMilliseconds = ElapsedMs(scanWatch);
                }
                // Same near-empty rule as TryCapture: a fraction below 0.001 without an applied
                // grade.
                if (output.DeferredCpu == null && output.ScanVisibleFraction < 0.001f && !output.PerspectiveApplied)
                    output.ScanFailure = "Scan contains almost no green terrain pixels; check camera / HDRP shader compatibility";
            }
            // The optional renderer audit may see a null session when no view was accepted.
            if (produceResearchDiagnostics)
            try
            { using (PhotoCaptureProfiler.Measure("OptionalRendererAudit"))
              output.RendererAuditText = PhotoRendererAudit.Build(enemy, plan, monster, session); }
            catch (Exception auditEx)
            { output.RendererAuditText = "Renderer audit failed: " + auditEx.GetType().Name + ": " + auditEx.Message; }
            // The integrity message is assigned after the pass failure, so it wins when both
            // occur.
            if (monster != null)
            {
                output.CameraPassExecutions = monster.ExecuteCount; output.CameraPassBlackExecutions = monster.BlackExecutions;
                output.CameraPassWhiteExecutions = monster.WhiteExecutions; output.CameraPassDrawCalls = monster.DrawSubmeshCalls;
                output.SourceIntegrity = monster.VerifySources(out var stagedIntegrity) ? "PASS: original renderer materials, transform and flags unchanged" : "FAIL: " + stagedIntegrity;
                if (!string.IsNullOrEmpty(monster.Failure)) output.ScanFailure = "Camera-only custom pass failure: " + monster.Failure;
                if (!output.SourceIntegrity.StartsWith("PASS", StringComparison.Ordinal)) output.ScanFailure = "Original renderer integrity failure: " + output.SourceIntegrity;
            }
            if (monster != null) output.HDRPBufferAvailability = monster.BufferAvailability;
            // Same final-view gate as TryCapture; a miss clears deferred work and both scan PNGs.
            if (diagnosticLegacyDeferred && isolationMode == PhotoIsolationMode.Normal &&
                (output.DeferredCpu != null || output.ScanFinalPng != null) &&
                string.IsNullOrEmpty(output.ScanFailure))
            {
                var finalGate = output.Diagnostics;
                if (!output.DiagnosticLegacyAlignedToScan ||
                    output.DiagnosticLegacyRenderCount != 1 ||
                    output.LegacyGreenPng == null ||
                    finalGate == null || !finalGate.ClassMaskCompleted ||
                    !finalGate.VisibleMaskCompleted || !finalGate.PhysicsReferenceCompleted ||
                    !string.IsNullOrEmpty(finalGate.Failure))
                {
                    output.ScanFailure = "Experimental final-view safety gate rejected incomplete or unaligned legacy/GPU/physics capture";
                    output.DeferredCpu = null;
                    output.ScanFinalPng = null;
                    output.ScanGreenPng = null;
                    PhotoCaptureProfiler.Event("i24-production-final-view:fail-closed-safety-gate");
                }
            }
            if (diagnosticLegacyDeferred && isolationMode == PhotoIsolationMode.Normal)
                PhotoCaptureProfiler.Event("i24-production-final-view:legacyCount=" +
                    output.DiagnosticLegacyRenderCount +
                    ":aligned=" + output.DiagnosticLegacyAlignedToScan +
                    ":fallbackInitial=" + output.DiagnosticLegacyFallbackFirstView +
                    ":scanFailure=" + (string.IsNullOrEmpty(output.ScanFailure) ? "none" : "present"));
            output.CameraPlacementAuditText = plan.PlacementAudit.ToString();
            // Success is reported with the audit snapshot, while finally publishes the current
            // audit separately.
            outcome.Finish(true, output, placementFailure, placementAuditText);
            }
            finally
            {
                // Runs on completion, on an exception, and when the caller disposes the iterator
                // early. It restores the active render texture only if this iterator saved one,
                // publishes the current audit and releases resources as TryCapture does.
                if (stagedRTActive) RenderTexture.active = stagedOldRT;
                // outcome.PlacementAudit always receives the full current audit here, even when
                // Finish was given an earlier snapshot.
                outcome.PlacementAudit = plan.PlacementAudit.ToString();
                if (camera != null) { camera.enabled = false; camera.targetTexture = null; }
                PhotoFrameStallMonitor.Mark("native-cleanup-enter");
                using (PhotoCaptureProfiler.Measure("CaptureResourceCleanup"))
                {
                using (PhotoSnapshotStageTrace.Measure("Cleanup.ReturnSceneProxiesAndMaterials"))
                if (session != null) session.Dispose();
                // Camera, pass and optionally the target may be handed to the delayed cleanup
                // queue; locals are nulled only when it accepted them.
                if (cameraObject != null && PhotoCaptureIsolation.CleanupMode != PhotoNativeCleanupMode.Immediate)
                {
                    bool heldTarget = PhotoCaptureIsolation.CleanupMode == PhotoNativeCleanupMode.DelayCameraPassAndTarget;
                    var cleanupTarget = heldTarget ? target : null;
                    if (PhotoNativeCleanupQueue.TryHold(cameraObject, monster, cleanupTarget,
                        PhotoCaptureIsolation.CleanupDelayFrames))
                    {
                        cameraObject = null;
                        monster = null;
                        if (heldTarget) target = null;
                    }
                }
                using (PhotoSnapshotStageTrace.Measure("Cleanup.ReleaseTemporaryRenderTarget"))
                if (target != null) { PhotoFrameStallMonitor.Mark("i32-native-rt-release-requested"); RenderTexture.ReleaseTemporary(target); }
                using (PhotoSnapshotStageTrace.Measure("Cleanup.DestroyCameraObject"))
                if (cameraObject != null) { PhotoFrameStallMonitor.Mark("i32-native-camera-destroy-queued"); UnityEngine.Object.Destroy(cameraObject); }
                using (PhotoSnapshotStageTrace.Measure("Cleanup.CustomPassDispose"))
                if (monster != null) monster.Dispose();
                }
                PhotoFrameStallMonitor.Mark("native-cleanup-exit");
            }
        }

        /// <summary>
        /// Looks for HDAdditionalCameraData in any loaded assembly whose name starts with
        /// Unity.RenderPipelines.HighDefinition. If the type is found, derives from Component and
        /// is not yet on the camera object, it is added. With HDRP absent, nothing is added and no
        /// error is raised.
        /// </summary>
        private static void TryAttachHDRPCameraData(GameObject cameraObject)
        {
            Type hdCameraDataType = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // An assembly with no name is treated as not matching, through the
                // null-conditional call and the false default.
                if (!(assembly.GetName().Name?.StartsWith("Unity.RenderPipelines.HighDefinition",
                    StringComparison.Ordinal) ?? false)) continue;
                hdCameraDataType = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData",
                    false);
                if (hdCameraDataType != null) break;
            }
            if (hdCameraDataType != null && typeof(Component).IsAssignableFrom(hdCameraDataType) &&
                cameraObject.GetComponent(hdCameraDataType) == null)
                cameraObject.AddComponent(hdCameraDataType);
        }
    }
}

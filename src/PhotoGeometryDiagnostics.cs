/*
 * Renders diagnostic GPU masks of the photo scene and, if asked, a CPU raycast reference to
 * compare against them. Capture gives each valid proxy renderer a flat unlit colour for its
 * surface class and renders a class mask. It then makes every proxy a black occluder and renders
 * the visible silhouette, with the silhouette session in White mode for both passes. Depending on
 * the cutoff and flags it stops after either mask, renders a silhouette-only image with no camera
 * layers, and runs BuildPhysicsReference, which raycasts pixel blocks and classifies each pixel
 * against both masks. Finally blocks restore materials, culling mask and silhouette mode, and
 * destroy the created materials and textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoGeometryDiagnostics
    {
        /// <summary>
        /// Size of the shared static hit buffer used by every ray; a ray that returns this many
        /// hits is counted as a saturation, since further hits are not reported.
        /// </summary>
        private const int RayBufferSize = 32;
        private static readonly RaycastHit[] Hits = new RaycastHit[RayBufferSize];
        /// <summary>
        /// One colour per surface class, indexed by the integer value of PhotoSurfaceKind, as are
        /// the class materials and ClassProxyCounts. In 8-bit terms each colour has a channel above
        /// 24 and a channel at or below 220, so IsVisibleWorldClass accepts all of them and rejects
        /// the black occluder, the background and the white silhouette.
        /// </summary>
        private static readonly Color[] ClassColors = new[]
        {
            new Color(0.08f,0.87f,0.28f), new Color(0.08f,0.50f,1f),
            new Color(1f,0.39f,0.13f), new Color(1f,0.86f,0.08f),
            new Color(0.80f,0.20f,1f), new Color(1f,0.12f,0.36f)
        };

        /// <summary>
        /// Reports problems through result.Failure rather than throwing. The step is clamped to
        /// 1..8. Silhouette-aware ray skipping is passed on only when research images are off, so
        /// those images always have every block written.
        /// </summary>
        internal static PhotoGeometryDiagnosticResult Capture(Camera camera, RenderTexture target,
            PhotoMonsterPassSession silhouette, PhotoSceneSession scene, Vector3 lookAt, Bounds targetBounds,
            int width, int height, int raycastPixelStep, bool includeFullDiagnostics = true,
            bool emitResearchImages = true, bool silhouetteAwareSafety = true,
            PhotoDiagnosticMaskCutoff diagnosticMaskCutoff = PhotoDiagnosticMaskCutoff.Both)
        {
            var result = new PhotoGeometryDiagnosticResult();
            // The physics reference reads both mask arrays, so a cutoff that stops before the
            // second mask cannot be combined with full diagnostics.
            if (includeFullDiagnostics && diagnosticMaskCutoff != PhotoDiagnosticMaskCutoff.Both)
            {
                result.Failure = "Full physics reference requires both GPU masks";
                return result;
            }
            // A step of 1 casts one ray per pixel; 8 casts one ray per 8x8 block of 64 pixels.
            raycastPixelStep = Mathf.Clamp(raycastPixelStep, 1, 8);
            var unlit = Shader.Find("HDRP/Unlit");
            if (unlit == null || !unlit.isSupported)
            {
                result.Failure = "HDRP/Unlit unavailable for diagnostic class/mask passes";
                return result;
            }
            // Every material made here goes into owned so the outer finally can destroy it even
            // after a failure. originalMaterials is kept parallel to proxyRenderers by index for
            // the restore.
            var owned = new List<Material>(); var proxyRenderers = new List<Renderer>();
            var originalMaterials = new List<Material[]>();
            try
            {
                var classMaterials = new Material[ClassColors.Length];
                for (var i = 0; i < classMaterials.Length; i++) classMaterials[i] = MakeOpaque(unlit, "ThreatPhoto_DiagnosticClass" + i, ClassColors[i], owned);
                var occluder = MakeOpaque(unlit, "ThreatPhoto_DiagnosticOccluder", Color.black, owned);
                var proxyClasses = new List<PhotoSurfaceKind>();
                foreach (var pair in scene.ProxyPairs)
                {
                    // Skipping incomplete pairs keeps proxyRenderers, originalMaterials and
                    // proxyClasses aligned index for index.
                    if (pair.Source == null || pair.Proxy == null) continue;
                    proxyRenderers.Add(pair.Proxy); originalMaterials.Add(pair.Proxy.sharedMaterials);
                    var surface = PhotoSurfaceClassifier.Classify(pair.Source, lookAt);
                    proxyClasses.Add(surface); result.ClassProxyCounts[(int)surface]++;
                }
                var count = proxyRenderers.Count;
                // The silhouette mode is saved here because both mask passes force White and the
                // finally below puts it back.
                var started = DateTime.UtcNow.Ticks; var oldMode = silhouette.Mode;
                try
                {
                    for (var i = 0; i < count; i++) SetAllSubmeshes(proxyRenderers[i], classMaterials[(int)proxyClasses[i]]);
                    silhouette.SetMode(MonsterOverrideMode.White);
                    var classTexture = HDRPPhotoCapture.RenderReadback(camera, target, silhouette, width, height, "ClassMask");
                    try
                    {
                        var classPixels = classTexture.GetPixels32(); result.ClassPixels = classPixels;
                        // Counts pixels that show any class colour; the black background and the
                        // white silhouette are not counted.
                        foreach (var pixel in classPixels) if (IsVisibleWorldClass(pixel)) result.ClassVisiblePixels++;
                        if (emitResearchImages) result.ScanClassPng = classTexture.EncodeToPNG();
                        result.ClassMaskCompleted = true;
                        PhotoCaptureProfiler.Event("i22-class-mask-readback-complete");
                        // The class-only cutoff returns here. The enclosing finally blocks still
                        // destroy the class texture and restore the proxy materials and silhouette
                        // mode.
                        if (diagnosticMaskCutoff == PhotoDiagnosticMaskCutoff.ClassOnly)
                        {
                            result.RenderMilliseconds = ElapsedMs(started);
                            PhotoFrameStallMonitor.Mark("i22-class-mask-only-stop");
                            return result;
                        }
                        // With every proxy drawn black, world geometry only hides the silhouette
                        // where it lies in front. The white pixels left are the visible part.
                        for (var i = 0; i < count; i++) SetAllSubmeshes(proxyRenderers[i], occluder);
                        var maskTexture = HDRPPhotoCapture.RenderReadback(camera, target, silhouette, width, height, "VisibleSilhouetteMask");
                        try
                        {
                            var maskPixels = maskTexture.GetPixels32(); result.VisibleMaskPixels = maskPixels;
                            foreach (var pixel in maskPixels) if (IsVisibleSilhouette(pixel)) result.VisibleSilhouettePixels++;
                            // When research images are off, both mask PNGs are still kept for an
                            // empty silhouette if diagnostic file writing is enabled.
                            if (emitResearchImages) result.ScanSilhouetteMaskPng = maskTexture.EncodeToPNG();
                            else if (result.VisibleSilhouettePixels == 0 && PhotoCaptureProfiler.WriteDiagnosticFiles)
                            {
                                result.ScanSilhouetteMaskPng = maskTexture.EncodeToPNG();
                                result.ScanClassPng = classTexture.EncodeToPNG();
                            }
                            result.VisibleMaskCompleted = true;
                            PhotoCaptureProfiler.Event("i22-visible-monster-mask-readback-complete");
                            // Measured from before the class pass, so this covers both mask
                            // renders.
                            result.RenderMilliseconds = ElapsedMs(started);
                            if (diagnosticMaskCutoff == PhotoDiagnosticMaskCutoff.VisibleOnly)
                            {
                                PhotoFrameStallMonitor.Mark("i22-visible-mask-only-stop");
                                return result;
                            }
                            if (emitResearchImages)
                            {
                                // With the culling mask at 0 the camera renders no layers. The
                                // white count from this pass is therefore not reduced by any scene
                                // geometry.
                                var originalMask = camera.cullingMask;
                                try
                                {
                                    camera.cullingMask = 0;
                                    var monsterOnly = HDRPPhotoCapture.RenderReadback(
                                        camera, target, silhouette, width, height, "ResearchEnemyOnly");
                                    try
                                    {
                                        foreach (var pixel in monsterOnly.GetPixels32())
                                            if (IsVisibleSilhouette(pixel)) result.MonsterOnlyWhitePixels++;
                                        result.MonsterOnlyWhitePng = monsterOnly.EncodeToPNG();
                                    }
                                    finally { UnityEngine.Object.Destroy(monsterOnly); }
                                }
                                finally { camera.cullingMask = originalMask; }
                            }
                            if (includeFullDiagnostics)
                            {
                                // Restarting the timer makes PhysicsMilliseconds cover only the
                                // raycast reference.
                                started = DateTime.UtcNow.Ticks;
                                using (PhotoCaptureProfiler.Measure("FullPhysicsReference"))
                                using (PhotoSnapshotStageTrace.Measure("Safety.PhysicsReference"))
                                {
                                    BuildPhysicsReference(camera, width, height, raycastPixelStep, targetBounds,
                                        classPixels, maskPixels, result, emitResearchImages,
                                        silhouetteAwareSafety && !emitResearchImages);
                                }
                                result.PhysicsMilliseconds = ElapsedMs(started);
                                result.PhysicsReferenceCompleted = true;
                            }
                        }
                        finally { UnityEngine.Object.Destroy(maskTexture); }
                    }
                    finally { UnityEngine.Object.Destroy(classTexture); }
                }
                finally
                {
                    // Each renderer is null-checked before its saved array is reassigned, so a
                    // destroyed proxy does not stop the others from being restored.
                    for (var i = 0; i < proxyRenderers.Count; i++)
                        if (proxyRenderers[i] != null) proxyRenderers[i].sharedMaterials = originalMaterials[i];
                    silhouette.SetMode(oldMode);
                }
            }
            catch (Exception exception) { result.Failure = "Diagnostic pass failed: " + exception.GetType().Name + ": " + exception.Message; }
            finally
            {
                // Destroys the class and occluder materials on every path, including early returns
                // and caught exceptions.
                foreach (var material in owned) if (material != null) UnityEngine.Object.Destroy(material);
            }
            return result;
        }

        /// <summary>
        /// Explains an empty visible mask by rendering the silhouette with no camera layers and
        /// returning PhotoStagedVisibilityPolicy's label for its white pixel count. It overwrites
        /// MonsterOnlyWhitePixels on the given result. On an exception it returns
        /// "diagnostic-unavailable:" plus the exception type name. The culling mask and silhouette
        /// mode are restored on every path.
        /// </summary>
        internal static string DiagnoseEmptyVisibleMask(Camera camera, RenderTexture target,
            PhotoMonsterPassSession silhouette, int width, int height, PhotoGeometryDiagnosticResult result)
        {
            var original = camera.cullingMask;
            var oldMode = silhouette.Mode;
            Texture2D monsterOnlyMask = null;
            try
            {
                camera.cullingMask = 0;
                silhouette.SetMode(MonsterOverrideMode.White);
                using (PhotoSnapshotStageTrace.Measure("i36.EmptyEnemyOnlyGpuDiagnostic"))
                {
                    monsterOnlyMask = HDRPPhotoCapture.RenderReadback(camera, target, silhouette,
                        width, height, "i36_EmptyEnemyOnly");
                }
                var count = 0;
                foreach (var pixel in monsterOnlyMask.GetPixels32())
                    if (IsVisibleSilhouette(pixel)) count++;
                result.MonsterOnlyWhitePixels = count;
                // The PNG is kept only when diagnostic file writing is enabled; the pixel count is
                // always stored.
                if (PhotoCaptureProfiler.WriteDiagnosticFiles)
                    result.MonsterOnlyWhitePng = monsterOnlyMask.EncodeToPNG();
                return PhotoStagedVisibilityPolicy.ClassifyEmpty(count, true);
            }
            catch (Exception exception)
            {
                return "diagnostic-unavailable:" + exception.GetType().Name;
            }
            finally
            {
                if (monsterOnlyMask != null) UnityEngine.Object.Destroy(monsterOnlyMask);
                silhouette.SetMode(oldMode);
                camera.cullingMask = original;
            }
        }

        /// <summary>
        /// Casts one ray per step×step block and keeps the nearest accepted hit. It then compares
        /// that hit with the class and silhouette masks for every pixel in the block, adding to the
        /// counters on result. A mask length that differs from width*height throws, and Capture's
        /// catch records it as a failure.
        /// </summary>
        private static void BuildPhysicsReference(Camera camera, int width, int height, int step,
            Bounds targetBounds, Color32[] classPixels, Color32[] silhouettePixels,
            PhotoGeometryDiagnosticResult result, bool emitResearchImages, bool silhouetteAwareSafety)
        {
            var pixelsCount = width * height;
            if (classPixels.Length != pixelsCount || silhouettePixels.Length != pixelsCount)
                throw new InvalidOperationException("Physics masks must match the camera dimensions");
            result.SilhouetteAwarePhysics = silhouetteAwareSafety;
            // The three image buffers exist only when research images are requested; otherwise
            // only the counters are filled.
            var depth = emitResearchImages
                ? new Color32[pixelsCount] : null;
            var normals = emitResearchImages
                ? new Color32[pixelsCount] : null;
            var comparison = emitResearchImages
                ? new Color32[pixelsCount] : null;
            var cameraPosition = camera.transform.position; var cameraForward = camera.transform.forward;
            // Rays stop at 100 units even when the far clip plane is farther.
            var maxDistance = Mathf.Min(camera.farClipPlane, 100f);
            // Bitmask of every layer except 5, 14 and 22.
            var layers = ~((1 << 5) | (1 << 14) | (1 << 22));
            // Keyed by collider instance ID, so each collider's acceptance test, including the
            // parent component lookups, runs once per call.
            var triggerCache = new Dictionary<int, bool>(256);
            for (var y = 0; y < height; y += step)
            {
                for (var x = 0; x < width; x += step)
                {
                    // In silhouette-aware mode, blocks with no visible silhouette pixel are
                    // skipped and counted, and no ray is cast for them.
                    if (silhouetteAwareSafety && !PhotoPhysicsBlockSelector.ContainsVisibleSilhouette(
                        silhouettePixels, width, height, x, y, step))
                    {
                        result.PhysicsRaySkipped++;
                        continue;
                    }
                    result.PhysicsRayTests++;
                    // Aims at the block centre, clamped to the last pixel centre for partial edge
                    // blocks. With width 100 and step 8: x=0 gives 4/100=0.04, and x=96 gives
                    // min(100, 99.5)/100=0.995.
                    var u = Mathf.Min(x + step * 0.5f, width - 0.5f) / width;
                    var v = Mathf.Min(y + step * 0.5f, height - 0.5f) / height;
                    var ray = camera.ViewportPointToRay(new Vector3(u, v, 0f));
                    var count = Physics.RaycastNonAlloc(ray, Hits, maxDistance, layers,
                        QueryTriggerInteraction.Ignore);
                    // A full buffer means hits may have been dropped, so the nearest hit found
                    // here may not be the true nearest.
                    if (count >= Hits.Length) result.PhysicsRaySaturations++;
                    // RaycastNonAlloc does not sort its hits, so the loop keeps the smallest
                    // distance among accepted colliders.
                    var nearest = float.MaxValue;
                    var normal = Vector3.zero;
                    for (var i = 0; i < count; i++)
                    {
                        var collider = Hits[i].collider;
                        if (collider == null) continue;
                        var colliderId = collider.GetInstanceID();
                        if (!triggerCache.TryGetValue(colliderId, out var includedCollider))
                        {
                            // Colliders are accepted only when active, not triggers, and not under
                            // an EnemyAI or PlayerControllerB, so the reference measures world
                            // geometry alone.
                            includedCollider = collider.gameObject.activeInHierarchy && !collider.isTrigger &&
                                collider.GetComponentInParent<EnemyAI>() == null &&
                                collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() == null;
                            triggerCache[colliderId] = includedCollider;
                        }
                        if (!includedCollider) continue;
                        if (Hits[i].distance < nearest) { nearest = Hits[i].distance; normal = Hits[i].normal; }
                    }
                    var physicsHit = nearest < float.MaxValue;
                    var boundsHit = targetBounds.IntersectRay(ray, out var targetDistance);
                    // Flags a physics surface more than 0.18 units in front of where the ray
                    // enters the target bounds. A hit at 2.0 with bounds entered at 2.3 gives 2.18
                    // < 2.3, a suspected leak.
                    var adjacentLeak = physicsHit && boundsHit && nearest + 0.18f < targetDistance;
                    if (physicsHit) result.PhysicsRayHits++; else result.PhysicsRayMisses++;
                    var depthPixel = new Color32(0,0,0,255); var normalPixel = new Color32(0,0,0,255);
                    if (emitResearchImages && physicsHit)
                    {
                        // Depth is measured along the camera's forward axis, not along the slanted
                        // ray.
                        var hitDepth = Vector3.Dot(ray.GetPoint(nearest) - cameraPosition, cameraForward);
                        // Near hits are bright and hits at or beyond MaxVisualizedDepth are black.
                        // With a maximum of 20, a depth of 5 gives 255×0.75 = 191.25, rounded to
                        // 191.
                        var intensity = (byte)Mathf.Clamp(Mathf.RoundToInt(255f * (1f - Mathf.Clamp01(hitDepth / result.MaxVisualizedDepth))), 0, 255);
                        depthPixel = new Color32(intensity,intensity,intensity,255);
                        // Maps each normal component from -1..1 to 0..255; for example, -1 maps to
                        // 0 and 0 maps to 128.
                        normalPixel = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt((normal.x*.5f+.5f)*255), 0, 255),(byte)Mathf.Clamp(Mathf.RoundToInt((normal.y*.5f+.5f)*255), 0, 255),(byte)Mathf.Clamp(Mathf.RoundToInt((normal.z*.5f+.5f)*255), 0, 255),255);
                    }
                    // Fills the whole block from one ray, clipped at the right and bottom edges of
                    // the image.
                    for (var yy = y; yy < Mathf.Min(y + step, height); yy++)
                    {
                        for (var xx = x; xx < Mathf.Min(x + step, width); xx++)
                        {
                            var pixelIndex = yy * width + xx;
                            if (depth != null) depth[pixelIndex] = depthPixel;
                            if (normals != null) normals[pixelIndex] = normalPixel;
                            var classVisible = IsVisibleWorldClass(classPixels[pixelIndex]);
                            var silhouetteVisible = IsVisibleSilhouette(silhouettePixels[pixelIndex]);
                            // A leak is a visible silhouette pixel in a block whose ray hit
                            // geometry well in front of the target.
                            var leak = silhouetteVisible && adjacentLeak;
                            if (leak) result.SuspectedSilhouetteLeaks++;
                            // physicsOnly means geometry was hit where neither mask shows
                            // anything; rendererOnly means a class colour shows but the ray hit
                            // nothing accepted.
                            var physicsOnly = !classVisible && !silhouetteVisible && physicsHit;
                            var rendererOnly = classVisible && !physicsHit;
                            if (physicsOnly) result.PhysicsOnlyPixels++;
                            if (rendererOnly) result.RendererOnlyPixels++;
                            // Colour priority is leak, then silhouette (black), physics-only,
                            // renderer-only, plain class coverage, and finally black.
                            if (comparison != null) comparison[pixelIndex] = leak ? new Color32(255,0,245,255)
                                : silhouetteVisible ? new Color32(0,0,0,255)
                                : physicsOnly ? new Color32(255,45,50,255)
                                : rendererOnly ? new Color32(255,195,35,255)
                                : classVisible ? new Color32(20,90,50,255)
                                : new Color32(0,0,0,255);
                        }
                    }
                }
            }
            // The three buffers are either all allocated or all null, depending on
            // emitResearchImages.
            if (depth != null && normals != null && comparison != null)
            {
                using (PhotoCaptureProfiler.Measure("OptionalPhysicsReferencePngs"))
                {
                    result.PhysicsDepthPng = EncodePixels(width, height, depth);
                    result.PhysicsNormalsPng = EncodePixels(width, height, normals);
                    result.CoverageDifferencePng = EncodePixels(width, height, comparison);
                }
            }
        }

        /// <summary>
        /// Rejects near-black (every channel ≤ 24) and near-white (every channel &gt; 220); every
        /// other colour counts as a visible world class.
        /// </summary>
        private static bool IsVisibleWorldClass(Color32 c) => (c.r > 24 || c.g > 24 || c.b > 24)
            && (c.r <= 220 || c.g <= 220 || c.b <= 220);

        private static bool IsVisibleSilhouette(Color32 c) =>
            PhotoPhysicsBlockSelector.IsVisibleSilhouette(c);

        /// <summary>
        /// Encodes as RGB24, so alpha is dropped; the temporary texture is destroyed even if
        /// encoding throws.
        /// </summary>
        private static byte[] EncodePixels(int width, int height, Color32[] pixels)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGB24, false)
            { name = "ThreatPhoto_PhysicsReference", filterMode = FilterMode.Point };
            try { texture.SetPixels32(pixels); texture.Apply(false, false); return texture.EncodeToPNG(); }
            finally { UnityEngine.Object.Destroy(texture); }
        }

        /// <summary>
        /// Fills every material slot with the same material; a renderer with no slots gets one.
        /// </summary>
        private static void SetAllSubmeshes(Renderer renderer, Material material)
        {
            var current = renderer.sharedMaterials;
            var replacement = new Material[Math.Max(1, current.Length)];
            for (var i = 0; i < replacement.Length; i++)
                replacement[i] = material;
            renderer.sharedMaterials = replacement;
        }

        /// <summary>
        /// Builds an opaque, depth-writing, double-sided flat-colour material, setting only the
        /// properties the shader actually has. Render queue 2000 is Unity's geometry queue. The
        /// material is added to owned before setup, so it is destroyed even if a later call throws.
        /// </summary>
        private static Material MakeOpaque(Shader shader, string name, Color tint, List<Material> owned)
        {
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 2000 };
            owned.Add(material);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", tint);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
            if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", Texture2D.whiteTexture);
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 0f);
            if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            if (material.HasProperty("_ZTest")) material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
            return material;
        }

        /// <summary>
        /// Integer division truncates to whole milliseconds.
        /// </summary>
        private static long ElapsedMs(long ticks) => (DateTime.UtcNow.Ticks - ticks) / TimeSpan.TicksPerMillisecond;
    }

    internal static class PhotoHelperComparison
    {
        /// <summary>
        /// Pixels differ when any channel differs by more than 13; a gap of exactly 13 counts as
        /// unchanged.
        /// </summary>
        internal static bool IsDifferent(Color32 filtered, Color32 withHelpers)
            => Math.Abs(filtered.r - withHelpers.r) > 13 || Math.Abs(filtered.g - withHelpers.g) > 13
               || Math.Abs(filtered.b - withHelpers.b) > 13;

        /// <summary>
        /// Throws on empty or mismatched frames. Unchanged pixels become black. Changed pixels
        /// become red with green 30 plus the largest channel delta, capped at 220: a delta of 14
        /// gives (255,44,0), and a delta of 200 gives (255,220,0).
        /// </summary>
        internal static byte[] CreateDifferencePng(Color32[] filtered, Color32[] withHelpers,
            int width, int height, out int changedPixels)
        {
            if (width <= 0 || height <= 0 || filtered.Length != width * height
                || withHelpers.Length != filtered.Length)
                throw new ArgumentException("Comparison frames do not match the expected dimensions");
            changedPixels = 0;
            var changed = new Color32[filtered.Length];
            for (var i = 0; i < changed.Length; i++)
            {
                if (!IsDifferent(filtered[i], withHelpers[i]))
                {
                    changed[i] = new Color32(0, 0, 0, 255);
                    continue;
                }
                changedPixels++;
                var delta = Math.Max(Math.Abs(filtered[i].r - withHelpers[i].r),
                    Math.Max(Math.Abs(filtered[i].g - withHelpers[i].g),
                        Math.Abs(filtered[i].b - withHelpers[i].b)));
                changed[i] = new Color32(255, (byte)Mathf.Clamp(30 + delta, 0, 220), 0, 255);
            }
            var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            try { texture.SetPixels32(changed); texture.Apply(false, false); return texture.EncodeToPNG(); }
            finally { UnityEngine.Object.Destroy(texture); }
        }
    }
}

/*
 * Recolours captured photo pixels into a green monochrome look in two ways: a direct
 * luminance-and-edge grade written back into a Texture2D, and a deferred CPU pass run from a
 * request that bundles a mesh snapshot, camera pixels, GPU masks and settings. Execute rasterizes
 * the snapshot, grades a copy of the pixels, then may add structural outlines and silhouette
 * pixelation, storing timings, thread id, timestamps and allocation in a result object.
 * Cancellation is checked between stages and surfaces as OperationCanceledException. The
 * distance-tone settings set how green fades with camera depth, and the upgrade helper spots
 * stored settings equal to earlier presets.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoColorGrade
    {
        internal static void ApplyGreenFacilityLook(Texture2D image)
        {
            int width = image.width;
            int height = image.height;
            // GetPixels32 needs a CPU-readable texture and returns rows in order, so pixel (x, y)
            // sits at y * width + x as used below.
            var pixels = image.GetPixels32();
            // Luminance is computed for every pixel before any pixel is overwritten, so the edge
            // terms below compare original neighbour brightness rather than already-recoloured
            // values.
            var luminance = new float[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                // Rec. 709 luma weights, divided by 255 to give a 0..1 brightness.
                luminance[i] = (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    var l = luminance[index];
                    // 0.012 * 255 is about 3, so near-black pixels become opaque black with no
                    // green floor.
                    if (l < 0.012f)
                    {
                        pixels[index] = new Color32(0, 0, 0, 255);
                        continue;
                    }
                    // Forward differences to the right-hand and next-row neighbours; the last
                    // column and last row get no edge contribution.
                    float horizontalEdge = x + 1 < width ? Mathf.Abs(l - luminance[index + 1]) : 0f;
                    float verticalEdge = y + 1 < height ? Mathf.Abs(l - luminance[index + width]) : 0f;
                    // Worked example: l = 0.5 with flat neighbours gives 0.1 + 0.44 = 0.54, so red
                    // 16, green 138, blue 18; coverage 1 gives 26, 245, 32. Edges brighten pixels,
                    // and alpha is always forced to 255.
                    float coverage = Mathf.Clamp01(0.1f + l * 0.88f + (horizontalEdge + verticalEdge) * 0.65f);
                    byte red = (byte)Mathf.Clamp(Mathf.RoundToInt(4f + coverage * 22f), 0, 255);
                    byte green = (byte)Mathf.Clamp(Mathf.RoundToInt(12f + coverage * 233f), 0, 255);
                    byte blue = (byte)Mathf.Clamp(Mathf.RoundToInt(2f + coverage * 30f), 0, 255);
                    pixels[index] = new Color32(red, green, blue, 255);
                }
            }

            image.SetPixels32(pixels);
            // Uploads without regenerating mipmaps and keeps the CPU copy readable, so the texture
            // can be read or graded again.
            image.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }
    }

    /// <summary>
    /// Holds every input for one deferred CPU run, so Execute reads only these fields and does not
    /// depend on scene state at the moment it runs.
    /// </summary>
    internal sealed class PhotoDeferredCpuRequest
    {
        internal readonly PhotoMeshBuffers.MeshSnapshot Scene;
        internal readonly Color32[] CameraPixels;
        internal readonly PhotoGeometryDiagnosticResult GpuMasks;
        internal readonly PhotoDistanceToneSettings Tone;
        internal readonly PhotoRadarEdgeSettings Edges;

        internal PhotoDeferredCpuRequest(
            PhotoMeshBuffers.MeshSnapshot scene,
            Color32[] cameraPixels,
            PhotoGeometryDiagnosticResult gpuMasks,
            PhotoDistanceToneSettings tone,
            PhotoRadarEdgeSettings edges)
        {
            Scene = scene;
            CameraPixels = cameraPixels;
            GpuMasks = gpuMasks;
            Tone = tone;
            Edges = edges;
        }

        internal PhotoDeferredCpuResult Execute(CancellationToken cancel)
        {
            // The clone is what gets graded, so CameraPixels stays untouched and can be returned
            // as the fallback.
            var result = new PhotoDeferredCpuResult
            {
                Pixels = (Color32[])CameraPixels.Clone(),
                WorkerThreadId = Thread.CurrentThread.ManagedThreadId,
                WorkerStartedTicks = Stopwatch.GetTimestamp()
            };
            // A negative counter value is treated below as "unavailable", and the allocation is
            // then reported as -1.
            long allocatedBefore = PhotoCaptureProfiler.ThreadAllocated();
            try
            {
                var total = Stopwatch.StartNew();
                cancel.ThrowIfCancellationRequested();
                var stage = Stopwatch.StartNew();
                result.Mesh = PhotoMeshBuffers.RasterizeSnapshot(Scene, cancel);
                result.RasterMs = stage.Elapsed.TotalMilliseconds;
                cancel.ThrowIfCancellationRequested();

                stage.Restart();
                // Grades result.Pixels in place using the rasterized mesh, GPU masks and tone
                // settings; its Applied flag and CoverageAgreement steer the stages below.
                result.Grade = PhotoPerspectiveBase.ComputePixels(result.Pixels, Scene.Width, Scene.Height, result.Mesh, GpuMasks, Tone);
                result.ComposeMs = stage.Elapsed.TotalMilliseconds;
                cancel.ThrowIfCancellationRequested();

                // When grading was not applied, the original camera array is returned in place of
                // the clone, and the outline and pixelation stages are skipped.
                if (!result.Grade.Applied)
                {
                    result.Pixels = CameraPixels;
                    result.TotalMs = total.Elapsed.TotalMilliseconds;
                    return result;
                }

                // Outlines are attempted only when the grade reports coverage agreement of at
                // least 0.85; below that, the graded pixels go straight on to pixelation.
                if (Edges.Enabled && result.Grade.CoverageAgreement >= 0.85f)
                {
                    stage.Restart();
                    result.EdgeResult = PhotoStructuralEdges.Compute(result.Mesh, GpuMasks, Edges);
                    result.EdgeMs = stage.Elapsed.TotalMilliseconds;
                    cancel.ThrowIfCancellationRequested();
                    // A failed outline composite must not erase the graded pixels.
                    if (result.EdgeResult.Accepted)
                    {
                        stage.Restart();
                        try
                        {
                            // Compose returns the pixel array to use; it is assigned only on
                            // success, so a throw leaves EdgeApplied false and records the
                            // exception type and message.
                            result.Pixels = PhotoRadarComposite.Compose(
                                result.Pixels, result.Mesh, GpuMasks, result.EdgeResult, Edges,
                                out int contourPixels);
                            result.ContourPixels = contourPixels;
                            result.EdgeApplied = true;
                        }
                        catch (Exception ex)
                        {
                            result.EdgeCompositeError = ex.GetType().Name + ": " + ex.Message;
                        }
                        result.EdgeCompositeMs = stage.Elapsed.TotalMilliseconds;
                    }
                }

                // Pixelation needs a positive strength and both visible and class masks; a null
                // mask skips the stage silently and leaves PixelationMs at zero.
                if (Edges.PixelateMonsterSilhouette &&
                    Edges.MonsterPixelationStrength > 0.0f &&
                    GpuMasks.VisibleMaskPixels != null &&
                    GpuMasks.ClassPixels != null)
                {
                    cancel.ThrowIfCancellationRequested();
                    stage.Restart();
                    try
                    {
                        var pixelation = PhotoMonsterPixelation.ApplyInPlace(
                            result.Pixels,
                            GpuMasks.VisibleMaskPixels,
                            GpuMasks.ClassPixels,
                            Scene.Width,
                            Scene.Height,
                            Edges.MonsterPixelBlockSize,
                            Edges.MonsterPixelationStrength,
                            cancel);
                        result.PixelationPixels = pixelation.ChangedPixels;
                        result.PixelationStrongPixels = pixelation.StronglyChangedPixels;
                        result.PixelationBlocks = pixelation.MixedBlocks;
                        result.PixelationApplied = pixelation.Applied;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        result.PixelationFailure = ex.GetType().Name + ": " + ex.Message;
                    }
                    result.PixelationMs = stage.Elapsed.TotalMilliseconds;
                }

                result.TotalMs = total.Elapsed.TotalMilliseconds;
                return result;
            }
            finally
            {
                // Runs on both return paths, so the finish stamp and allocation figure are set
                // even for the ungraded early return.
                result.WorkerFinishedTicks = Stopwatch.GetTimestamp();
                long allocatedAfter = PhotoCaptureProfiler.ThreadAllocated();
                // Yields -1 when the counter is unavailable or went backwards, and otherwise the
                // bytes this thread allocated during Execute.
                result.WorkerAllocatedBytes = allocatedBefore >= 0L && allocatedAfter >= allocatedBefore
                    ? allocatedAfter - allocatedBefore
                    : -1L;
            }
        }
    }

    /// <summary>
    /// Defaults mean "nothing done": an empty pixel array, -1 for unknown allocation, and empty
    /// strings for no composite or pixelation error.
    /// </summary>
    internal sealed class PhotoDeferredCpuResult
    {
        internal Color32[] Pixels = Array.Empty<Color32>();
        internal int WorkerThreadId;
        internal long WorkerStartedTicks;
        internal long WorkerFinishedTicks;
        internal long WorkerAllocatedBytes = -1L;
        internal PhotoMeshBuffers Mesh;
        internal PhotoPerspectiveBaseResult Grade;
        internal PhotoStructuralEdgeResult EdgeResult;
        internal bool EdgeApplied;
        internal int ContourPixels;
        internal double RasterMs;
        internal double ComposeMs;
        internal double EdgeMs;
        internal double EdgeCompositeMs;
        internal double TotalMs;
        internal double PixelationMs;
        internal bool PixelationApplied;
        internal int PixelationPixels;
        internal int PixelationStrongPixels;
        internal int PixelationBlocks;
        internal string EdgeCompositeError = "";
        internal string PixelationFailure = "";
    }

    /// <summary>
    /// Parameters of the depth fade used by PhotoDistanceTone.Green: metres where the fade starts
    /// and ends, peak green level, fade exponent and the relative swing given by the normal cue.
    /// </summary>
    internal readonly struct PhotoDistanceToneSettings
    {
        internal readonly float NearMeters;
        internal readonly float FarMeters;
        internal readonly float NearGreen;
        internal readonly float FalloffPower;
        internal readonly float NormalVariation;
        internal PhotoDistanceToneSettings(float nearMeters, float farMeters, float nearGreen, float falloffPower, float normalVariation)
        {
            NearMeters = nearMeters; FarMeters = farMeters; NearGreen = nearGreen;
            FalloffPower = falloffPower; NormalVariation = normalVariation;
        }

        internal static PhotoDistanceToneSettings Default
        {
            // Fades from 48 green at 1.5 m down to nothing at 17 m, with exponent 1.4 and ±4%
            // normal-based variation.
            get { return new PhotoDistanceToneSettings(1.5f, 17f, 48f, 1.4f, 0.04f); }
        }

        internal static PhotoDistanceToneSettings DarkVersionDefault
        {
            // Shorter and darker than Default: the fade ends at 8 m, with a peak of 38, a steeper
            // exponent of 2 and only ±1% variation.
            get { return new PhotoDistanceToneSettings(1.5f, 8f, 38f, 2f, 0.01f); }
        }

        // The previous version's default fade (Far=15, green 68, exponent 1.6);
        // the upgrade check matches it to recognise an unedited profile.
        internal static PhotoDistanceToneSettings PriorVersionDefault
        {
            get { return new PhotoDistanceToneSettings(1.5f, 15f, 68f, 1.6f, 0.025f); }
        }

        internal bool IsValid
        {
            get
            {
                // Far must exceed Near by more than 0.5 m, so Near 1.5 needs Far above 2.0. An
                // all-zero struct fails this test, and any NaN or infinity fails too.
                return IsFinite(NearMeters) && IsFinite(FarMeters) && FarMeters > NearMeters + 0.5f &&
                    NearMeters >= 0f && IsFinite(NearGreen) && NearGreen >= 1f && NearGreen <= 180f &&
                    IsFinite(FalloffPower) && FalloffPower >= 0.4f && FalloffPower <= 5f &&
                    IsFinite(NormalVariation) && NormalVariation >= 0f && NormalVariation <= 0.2f;
            }
        }

        private static bool IsFinite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
    }

    // Compares stored settings against shipped defaults within a small tolerance.
    internal static class PhotoTonePresetUpgrade
    {
        /// <summary>
        /// True only for a valid profile whose five fields each lie within 0.0001 of
        /// PriorVersionDefault.
        /// </summary>
        internal static bool IsUnmodifiedPreviousDefault(PhotoDistanceToneSettings settings)
        {
            return Same(settings, PhotoDistanceToneSettings.PriorVersionDefault);
        }

        /// <summary>
        /// True only for a valid profile whose five fields each lie within 0.0001 of
        /// DarkVersionDefault.
        /// </summary>
        internal static bool IsUnmodifiedDarkDefault(PhotoDistanceToneSettings settings)
        {
            return Same(settings, PhotoDistanceToneSettings.DarkVersionDefault);
        }

        private static bool Same(PhotoDistanceToneSettings settings, PhotoDistanceToneSettings old)
        {
            // An invalid stored profile never counts as a match, even if its fields happen to
            // equal the preset.
            return settings.IsValid && Math.Abs(settings.NearMeters - old.NearMeters) < 0.0001f &&
                Math.Abs(settings.FarMeters - old.FarMeters) < 0.0001f &&
                Math.Abs(settings.NearGreen - old.NearGreen) < 0.0001f &&
                Math.Abs(settings.FalloffPower - old.FalloffPower) < 0.0001f &&
                Math.Abs(settings.NormalVariation - old.NormalVariation) < 0.0001f;
        }
    }

    // Green = NearGreen*(1-t)^p*cue, t = clamp((d-Near)/(Far-Near)).
    // A non-finite or non-positive depth, or one beyond Far, returns 0.
    internal static class PhotoDistanceTone
    {
        internal static float Green(float cameraDepth, float normalCue, PhotoDistanceToneSettings settings)
        {
            // Invalid settings also return 0, so callers never have to check IsValid themselves.
            if (!settings.IsValid || float.IsNaN(cameraDepth) || float.IsInfinity(cameraDepth) || cameraDepth <= 0f) { return 0f; }
            if (cameraDepth >= settings.FarMeters) { return 0f; }
            // Worked example with Default: depth 9.25 m gives t = 7.75 / 15.5 = 0.5, falloff
            // 0.5^1.4 ≈ 0.379, and green ≈ 48 × 0.379 ≈ 18.2 at a neutral cue. Depths between 0
            // and Near clamp t to 0 and get the full NearGreen.
            float t = (cameraDepth - settings.NearMeters) / (settings.FarMeters - settings.NearMeters);
            if (t < 0f) { t = 0f; }
            if (t > 1f) { t = 1f; }
            float falloff = (float)Math.Pow(1f - t, settings.FalloffPower);
            float cue = normalCue;
            // A non-finite cue falls back to the neutral 0.5, which leaves the green level
            // unchanged.
            if (float.IsNaN(cue) || float.IsInfinity(cue)) { cue = 0.5f; }
            if (cue < 0f) { cue = 0f; }
            if (cue > 1f) { cue = 1f; }
            // Maps cue 0..1 onto a multiplier of 1 ± NormalVariation, so Default gives 0.96 to
            // 1.04.
            float cueMul = 1f + (cue - 0.5f) * 2f * settings.NormalVariation;
            float value = settings.NearGreen * falloff * cueMul;
            return value < 0f ? 0f : value;
        }
    }
}

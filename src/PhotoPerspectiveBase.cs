using System.Diagnostics;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Counts and depths stay zero until a compose fills them. The PNGs are research output and
    /// stay null otherwise.
    /// </summary>
    internal sealed class PhotoPerspectiveBaseResult
    {
        internal string Status = "not applied";
        internal bool Applied;
        internal float CoverageAgreement;
        internal int GpuOnlyPixels, MeshOnlyPixels;
        internal long CompositeMilliseconds;
        internal byte[] BasePng, PreviousBasePng, DistanceOnlyBasePng, CoverageDifferencePng;
        internal PhotoSilhouetteContrastResult SilhouetteContrast = new PhotoSilhouetteContrastResult();
        internal float NearestEnvironmentDepth, FarthestEnvironmentDepth;
        internal int BlackEnvironmentPixels, NearEnvironmentPixels, MiddleEnvironmentPixels, FarEnvironmentPixels;
    }

    /// <summary>
    /// Rebuilds the scan from the CPU mesh buffers. A pixel the GPU class mask shows as environment
    /// and the mesh covers gets the hybrid distance tone of its surface kind; monster pixels and
    /// everything else become black. Pixels are written only when the base is applied.
    /// </summary>
    internal static class PhotoPerspectiveBase
    {
        /// <summary>
        /// Below half, the mesh misses most of what the GPU drew, so the opaque preview is kept.
        /// </summary>
        private const float MinimumAgreement = 0.5f;

        internal static PhotoPerspectiveBaseResult Apply(Texture2D scan, PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult masks, bool researchImages, PhotoDistanceToneSettings tone)
        {
            var pixels = scan.GetPixels32(); int n = pixels.Length;
            Color32[] previous = researchImages ? new Color32[n] : null, distanceOnly = researchImages ? new Color32[n] : null, difference = researchImages ? new Color32[n] : null;
            var result = Compose(pixels, scan.width, scan.height, mesh, masks, tone, previous, distanceOnly, difference, out bool compared);
            // The difference image is kept even for a rejected base, where it shows why.
            if (researchImages && compared) result.CoverageDifferencePng = mesh.Encode(difference);
            if (!result.Applied) return result;
            scan.SetPixels32(pixels); scan.Apply(false, false);
            if (!researchImages) return result;
            result.BasePng = mesh.Encode(pixels); result.PreviousBasePng = mesh.Encode(previous); result.DistanceOnlyBasePng = mesh.Encode(distanceOnly);
            return result;
        }

        /// <summary>
        /// Worker-thread form: plain arrays only, no Unity objects.
        /// </summary>
        internal static PhotoPerspectiveBaseResult ComputePixels(Color32[] pixels, int width, int height, PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult masks, PhotoDistanceToneSettings tone)
        {
            return Compose(pixels, width, height, mesh, masks, tone, null, null, null, out _);
        }

        private static PhotoPerspectiveBaseResult Compose(Color32[] pixels, int w, int h, PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult masks, PhotoDistanceToneSettings tone,
            Color32[] previous, Color32[] distanceOnly, Color32[] difference, out bool compared)
        {
            var result = new PhotoPerspectiveBaseResult(); var watch = Stopwatch.StartNew(); compared = false;
            try
            {
                int n = w * h; Color32[] cls = masks.ClassPixels;
                // Without a visible mask, the class mask alone marks the monster.
                Color32[] visible = masks.VisibleMaskPixels ?? cls;
                if (!string.IsNullOrEmpty(mesh.Failure)) { result.Status = "opaque preview fallback: " + mesh.Failure; return result; }
                if (w < 1 || h < 1 || pixels.Length != n || mesh.Width != w || mesh.Height != h || cls == null || cls.Length != n || visible.Length != n) { result.Status = "opaque preview fallback: incomplete/mismatched mesh buffers or GPU class mask"; return result; }
                if (!tone.IsValid) { result.Status = "opaque preview fallback: invalid distance tone settings"; return result; }
                // Coverage is compared outside the monster only: the mesh holds no monster, just
                // the surfaces behind it. Agreement is the share of GPU environment pixels the
                // mesh also covers, the same share the structural edges need to be reliable.
                int matched = 0;
                for (int i = 0; i < n; i++)
                {
                    bool gpu = IsEnvironment(cls, visible, i), meshCovered = !IsMonster(cls, visible, i) && HasDepth(mesh.LinearDepth[i]);
                    if (gpu && meshCovered) matched++; else if (gpu) result.GpuOnlyPixels++; else if (meshCovered) result.MeshOnlyPixels++;
                    if (difference != null) difference[i] = gpu && meshCovered ? new Color32(20, 90, 50, 255) : gpu ? new Color32(255, 45, 50, 255) : meshCovered ? new Color32(255, 195, 35, 255) : new Color32(0, 0, 0, 255);
                }
                compared = true;
                result.CoverageAgreement = matched > 0 ? (float)matched / (matched + result.GpuOnlyPixels) : 0f;
                if (result.CoverageAgreement < MinimumAgreement) { result.Status = "opaque preview fallback: mesh covers only " + (100f * result.CoverageAgreement).ToString("F1") + "% of GPU environment pixels"; return result; }

                // Side lighting follows how squarely a face meets the camera's forward axis; view
                // space looks down -z. Abs makes both windings of a double-sided face alike.
                Vector3 forward = mesh.ViewToWorld.MultiplyVector(Vector3.back).normalized;
                float nearest = float.PositiveInfinity, farthest = 0f, band = (tone.FarMeters - tone.NearMeters) / 3f;
                for (int i = 0; i < n; i++)
                {
                    float depth = mesh.LinearDepth[i];
                    if (!IsEnvironment(cls, visible, i) || !HasDepth(depth))
                    {
                        pixels[i] = new Color32(0, 0, 0, 255);
                        if (previous != null) { previous[i] = pixels[i]; distanceOnly[i] = pixels[i]; }
                        continue;
                    }
                    Vector3 normal = mesh.WorldNormals[i]; int kind = mesh.SurfaceKinds[i];
                    float vertical = Mathf.Abs(normal.y), directional = Mathf.Abs(Vector3.Dot(normal, forward));
                    pixels[i] = Green(PhotoHybridTone.Green(depth, kind, vertical, directional, tone));
                    if (previous != null) { previous[i] = Green(PhotoHybridTone.OriginalFaceGreen(kind, vertical, directional)); distanceOnly[i] = Green(PhotoDistanceTone.Green(depth, directional, tone)); }
                    if (depth < nearest) nearest = depth;
                    if (depth > farthest) farthest = depth;
                    // Lit pixels fall in thirds of the Near..Far fade; depths before Near count as near.
                    if (pixels[i].g == 0) result.BlackEnvironmentPixels++;
                    else if (depth < tone.NearMeters + band) result.NearEnvironmentPixels++;
                    else if (depth < tone.NearMeters + 2f * band) result.MiddleEnvironmentPixels++;
                    else result.FarEnvironmentPixels++;
                }
                result.NearestEnvironmentDepth = nearest; result.FarthestEnvironmentDepth = farthest;
                result.SilhouetteContrast = PhotoSilhouetteContrast.Measure(pixels, cls, visible, w, h);
                result.Applied = true;
                result.Status = "applied: hybrid distance tone from CPU mesh depth/normals on GPU-confirmed environment; monster black";
                return result;
            }
            finally { result.CompositeMilliseconds = watch.ElapsedMilliseconds; }
        }

        private static bool IsMonster(Color32[] cls, Color32[] visible, int i) => PhotoStructuralEdges.IsMonster(cls[i]) || PhotoStructuralEdges.IsMonster(visible[i]);
        private static bool IsEnvironment(Color32[] cls, Color32[] visible, int i) => !IsMonster(cls, visible, i) && PhotoStructuralEdges.IsGpuEnvironment(cls[i]);
        private static bool HasDepth(float depth) => !float.IsNaN(depth) && !float.IsInfinity(depth) && depth > 0f;

        /// <summary>
        /// The radar edge hue (20, 235, 77) scaled to the green level, so the edges blend in
        /// without a hue shift.
        /// </summary>
        private static Color32 Green(float green)
        {
            int g = Mathf.Clamp(Mathf.RoundToInt(green), 0, 255);
            return new Color32((byte)(g * 20 / 235), (byte)g, (byte)(g * 77 / 235), 255);
        }
    }
}

/*
 * Paints a radar-style overlay onto a copy of a base image. Monster pixels and pixels not classed
 * as GPU environment become opaque black, and environment pixels are tinted in proportion to a
 * structural edge strength. Compose walks every pixel once. Where the edge signal is weak, it asks
 * HasHeightContour, which compares the pixel with its right and lower neighbours through
 * CrossesContour to add bands where floor height crosses a multiple of the contour spacing. Every
 * input array must have the mesh's width times height length, or Compose throws.
 */
using System;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoRadarComposite
    {
        internal static Color32[] Compose(
            Color32[] basePixels, PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult gpu,
            PhotoStructuralEdgeResult edges, PhotoRadarEdgeSettings settings, out int contourPixels)
        {
            contourPixels = 0;
            // checked makes an oversized width times height throw OverflowException instead of
            // wrapping to a wrong pixel count.
            int w = mesh.Width, h = mesh.Height, n = checked(w * h);
            if (!edges.Accepted || gpu.ClassPixels == null || gpu.VisibleMaskPixels == null ||
                basePixels.Length != n || gpu.ClassPixels.Length != n ||
                gpu.VisibleMaskPixels.Length != n || edges.Combined.Length != n)
                throw new InvalidOperationException("Radar composite: incomplete or rejected edge inputs");

            // Working on a clone leaves the caller's base pixels untouched, and pixels skipped
            // below keep their base colour.
            Color32[] output = (Color32[])basePixels.Clone();
            float strength = Mathf.Clamp01(settings.Strength);
            float contourStrength = Mathf.Clamp01(settings.ContourStrength);
            // Spacing is floored at 0.15, so a zero or negative setting never reaches the band
            // division in CrossesContour.
            float spacing = Mathf.Max(0.15f, settings.ContourSpacing);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                Color32 cls = gpu.ClassPixels[i];
                if (PhotoStructuralEdges.IsMonster(cls) ||
                    PhotoStructuralEdges.IsMonster(gpu.VisibleMaskPixels[i]))
                {
                    output[i] = new Color32(0, 0, 0, 255);
                    continue;
                }
                if (!PhotoStructuralEdges.IsGpuEnvironment(cls))
                {
                    output[i] = new Color32(0, 0, 0, 255);
                    continue;
                }
                // Example: a Combined value of 200 with strength 0.8 gives about 0.63. With
                // contourStrength 1, a contour pixel below 0.35 is lifted to 0.65.
                float visibility = edges.Combined[i] / 255f * strength;
                if (contourStrength > 0f && visibility < 0.35f &&
                    HasHeightContour(mesh, gpu, x, y, i, spacing))
                {
                    contourPixels++;
                    visibility = Mathf.Max(visibility, contourStrength * 0.65f);
                }
                if (visibility <= 0f) continue;
                Color32 e = output[i];
                output[i] = new Color32(
                    Blend(e.r, 20, visibility), Blend(e.g, 235, visibility), Blend(e.b, 77, visibility), 255
                );
            }
            return output;
        }

        // Contour bands of a fixed world horizontal plane. Contours require
        // upward-facing, near-parallel floor normals on both sides, so sloped
        // stairs cannot manufacture false bands.
        private static bool HasHeightContour(
            PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult gpu,
            int x, int y, int i, float spacing)
        {
            if (mesh.WorldNormals[i].y < 0.68f || mesh.SurfaceKinds[i] == (byte)PhotoSurfaceKind.Wall ||
                mesh.SurfaceKinds[i] == (byte)PhotoSurfaceKind.Ceiling || !ValidDepth(mesh.LinearDepth[i]))
                return false;
            // Only the right and lower neighbours are compared, guarded against the last column
            // and row, so each adjacent pair is examined from one side only.
            return (x + 1 < mesh.Width && CrossesContour(mesh, gpu, i, i + 1, spacing)) ||
                   (y + 1 < mesh.Height && CrossesContour(mesh, gpu, i, i + mesh.Width, spacing));
        }

        private static bool CrossesContour(
            PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult gpu,
            int i, int j, float spacing)
        {
            if (!PhotoStructuralEdges.IsGpuEnvironment(gpu.ClassPixels[j]) ||
                PhotoStructuralEdges.IsMonster(gpu.VisibleMaskPixels[j])) return false;
            Vector3 a = mesh.WorldNormals[i], b = mesh.WorldNormals[j];
            if (b.y < 0.68f || Vector3.Dot(a.normalized, b.normalized) < 0.95f) return false;
            float za = mesh.LinearDepth[i], zb = mesh.LinearDepth[j];
            if (!ValidDepth(zb) || Mathf.Abs(za - zb) > 0.45f) return false;
            float wa = mesh.WorldHeight[i], wb = mesh.WorldHeight[j];
            float difference = Mathf.Abs(wa - wb);
            if (difference < 0.025f || difference > 0.50f) return false;
            // Example: with spacing 0.5, heights 0.98 and 1.02 differ by 0.04, which is inside the
            // 0.025 to 0.50 window. They floor to bands 1 and 2, so a contour is reported.
            int bandA = Mathf.FloorToInt(wa / spacing), bandB = Mathf.FloorToInt(wb / spacing);
            return bandA != bandB;
        }

        private static bool ValidDepth(float z) { return !float.IsNaN(z) && !float.IsInfinity(z) && z > 0f; }

        private static byte Blend(byte from, byte to, float weight)
        {
            // Example: blending from 100 toward 20 at weight 0.5 lerps to 60. The weight is
            // clamped to the range 0 to 1 first.
            return (byte)Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Lerp(from, to, Mathf.Clamp01(weight))), 0, 255
            );
        }
    }
}

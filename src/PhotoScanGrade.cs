/*
 * Grades a captured frame in place so it looks like a green-tinted scan and returns how much of it
 * was strongly green. Near-black pixels are forced to opaque black. Every other pixel is dimmed on
 * every fourth row and pulled toward bright green wherever a widened Sobel edge map of a
 * green-weighted luminance is strong. The green fraction is counted from the source pixels before
 * any tinting, so the returned value describes the input image, not the graded output.
 */
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoScanGrade
    {
        /// <summary>
        /// A pixel counts as black only when all three channels are below this value; the counting,
        /// luminance and output passes all use the same test.
        /// </summary>
        private const byte BlackThreshold = 12;
        private const float EdgeThreshold = 0.10f;
        /// <summary>
        /// An edge magnitude of EdgeThreshold maps to 0 and one of about 0.41 maps to 1 after
        /// clamping, since (0.41 - 0.10) * 3.2 ≈ 1.0.
        /// </summary>
        private const float EdgeScale = 3.20f;

        internal static float Apply(Texture2D image)
        {
            int width = image.width;
            int height = image.height;
            Color32[] source = image.GetPixels32();
            Color32[] output = new Color32[source.Length];
            float[] luma = new float[source.Length];
            int green = 0;

            for (int i = 0; i < source.Length; i++)
            {
                Color32 p = source[i];
                bool visible = p.g >= BlackThreshold || p.r >= BlackThreshold || p.b >= BlackThreshold;
                // Green test example: r=50, g=100, b=60 passes because 100 > 25, 100 > 72.5 and
                // 100 > 72; r=80, g=100 fails because 100 < 116.
                if (visible && p.g > 25 && p.g > p.r * 1.45f && p.g > p.b * 1.20f)
                    green++;
                // Black pixels get zero luminance, so a lit pixel next to a black area still sees
                // a step and can score as an edge.
                luma[i] = visible ? (0.10f * p.r + 0.78f * p.g + 0.12f * p.b) / 255f : 0f;
            }

            float[] edges = new float[source.Length];
            // Loops start and end one pixel in, so the outer ring of edges stays 0 and the 3x3
            // reads never leave the array.
            for (int y = 1; y < height - 1; y++)
            for (int x = 1; x < width - 1; x++)
            {
                int i = y * width + x;
                if (luma[i] <= 0f)
                {
                    edges[i] = 0f;
                    continue;
                }
                float tl = luma[(y - 1) * width + x - 1], tc = luma[(y - 1) * width + x], tr = luma[(y - 1) * width + x + 1];
                float ml = luma[y * width + x - 1], mr = luma[y * width + x + 1];
                float bl = luma[(y + 1) * width + x - 1], bc = luma[(y + 1) * width + x], br = luma[(y + 1) * width + x + 1];
                // Sobel kernels: gx compares the right column with the left one, gy the top row
                // with the bottom one, with the middle row or column weighted twice.
                float gx = -tl + tr - 2f * ml + 2f * mr - bl + br;
                float gy = tl + 2f * tc + tr - bl - 2f * bc - br;
                float magnitude = Mathf.Sqrt(gx * gx + gy * gy);
                edges[i] = Mathf.Clamp01((magnitude - EdgeThreshold) * EdgeScale);
            }

            float[] linearEdge = new float[edges.Length];
            for (int y = 1; y < height - 1; y++)
            for (int x = 1; x < width - 1; x++)
            {
                // A 3x3 maximum filter that widens each edge by one pixel, so thin outlines come
                // out about three pixels wide.
                float neighborhood = 0f;
                for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    neighborhood = Mathf.Max(neighborhood, edges[(y + dy) * width + x + dx]);
                linearEdge[y * width + x] = neighborhood;
            }

            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                Color32 p = source[i];
                if (p.g < BlackThreshold && p.r < BlackThreshold && p.b < BlackThreshold)
                {
                    output[i] = new Color32(0, 0, 0, 255);
                    continue;
                }
                // Rows 0, 4, 8 and so on are darkened by 8% before the edge tint to draw
                // scanlines.
                float scanline = (y % 4 == 0) ? 0.92f : 1f;
                float edge = linearEdge[i];
                float r = p.r * scanline, g = p.g * scanline, b = p.b * scanline;
                // With edge = 1, red moves 55% of the way to 18, green reaches 255 and blue moves
                // 35% of the way to 32; with edge = 0 the dimmed source colour is kept.
                float outR = Mathf.Lerp(r, 18f, edge * 0.55f);
                float outG = Mathf.Lerp(g, 255f, edge);
                float outB = Mathf.Lerp(b, 32f, edge * 0.35f);
                output[i] = new Color32(
                    (byte)Mathf.Clamp(Mathf.RoundToInt(outR), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt(outG), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt(outB), 0, 255),
                    255
                );
            }

            image.SetPixels32(output);
            // Uploads the changed pixels to the GPU without rebuilding mipmaps, and keeps the
            // texture readable.
            image.Apply(false, false);
            // Divides by the total pixel count, black pixels included, so the result lies between
            // 0 and 1.
            return (float)green / source.Length;
        }
    }
}

using System;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Display-only CRT finishing for main-monitor images, done in place: green phosphor glow, a
    /// wider halo around bright green pixels, a faint green raster and dark scanlines. Alpha is left
    /// unchanged and every channel is clamped to 0..255.
    /// </summary>
    internal static class ThreatComputerCrtEffects
    {
        /// <summary>
        /// Radius 2 gives the five taps per axis of the glow.
        /// </summary>
        private const int GlowRadius = 2;

        internal static void Apply(Color32[] pixels, int width, int height, float scanline, float glow, float ambientRaster, float haloStrength, int haloRadius, int haloThresholdGreen)
        {
            if (pixels == null || width <= 0 || height <= 0 || pixels.Length < width * height) return;
            int n = width * height;
            haloRadius = Math.Max(0, haloRadius);
            // Both blurs read the untouched green channel, so the halo does not feed on the glow.
            // Only pixels at or above the threshold can start a halo.
            var glowSum = new int[n];
            var haloSum = new int[n];
            for (int i = 0; i < n; i++)
            {
                int g = pixels[i].g;
                glowSum[i] = g;
                haloSum[i] = g >= haloThresholdGreen ? g : 0;
            }
            var scratch = new int[n];
            if (glow > 0f) BoxSum(glowSum, scratch, width, height, GlowRadius);
            if (haloStrength > 0f && haloRadius > 0) BoxSum(haloSum, scratch, width, height, haloRadius);
            float glowNorm = 1f / ((2 * GlowRadius + 1) * (2 * GlowRadius + 1));
            float haloNorm = 1f / ((2 * haloRadius + 1) * (2 * haloRadius + 1));
            for (int y = 0; y < height; y++)
            {
                // Rows count from the top of the picture (the array starts bottom-left). Every third
                // row is a dark scanline; the ambient raster lights only the other two, so it shows
                // even on an all-black STANDBY image.
                bool dark = (height - 1 - y) % 3 == 2;
                float keep = dark ? 1f - scanline : 1f, raster = dark ? 0f : ambientRaster;
                for (int i = y * width, end = i + width; i < end; i++)
                {
                    Color32 p = pixels[i];
                    // Glow and halo only spill into pixels darker than their neighbourhood average,
                    // so flat bright areas keep their level instead of washing out.
                    float g = p.g + raster
                        + glow * Math.Max(0f, glowSum[i] * glowNorm - p.g)
                        + haloStrength * Math.Max(0f, haloSum[i] * haloNorm - p.g);
                    pixels[i] = new Color32(ToByte(p.r * keep), ToByte(g * keep), ToByte(p.b * keep), p.a);
                }
            }
        }

        /// <summary>
        /// Replaces values with their sum over a (2·radius+1)² window, repeating edge pixels past
        /// the border. Sliding sums keep the cost independent of the radius.
        /// </summary>
        private static void BoxSum(int[] values, int[] scratch, int width, int height, int radius)
        {
            SumLines(values, scratch, width, height, width, 1, radius);
            SumLines(scratch, values, height, width, 1, width, radius);
        }

        private static void SumLines(int[] src, int[] dst, int length, int lines, int lineStep, int step, int radius)
        {
            for (int line = 0; line < lines; line++)
            {
                int o = line * lineStep, sum = 0;
                for (int k = -radius; k <= radius; k++) sum += src[o + Math.Min(Math.Max(k, 0), length - 1) * step];
                for (int i = 0; i < length; i++)
                {
                    dst[o + i * step] = sum;
                    sum += src[o + Math.Min(i + radius + 1, length - 1) * step] - src[o + Math.Max(i - radius, 0) * step];
                }
            }
        }

        private static byte ToByte(float v) => v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)(v + 0.5f);
    }
}

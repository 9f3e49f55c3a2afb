using System;
using System.Threading;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Inward-only block pixelation of the monster. Only pixels either GPU mask marks as monster
    /// change, and each moves toward the average of its whole block, background included, so
    /// colour never leaks out of the silhouette and the silhouette's edge blocks take the block colour.
    /// </summary>
    internal static class PhotoMonsterPixelation
    {
        /// <summary>
        /// A channel must move by more than this to count as strongly changed, the same tolerance
        /// PhotoHelperComparison uses for a visible difference.
        /// </summary>
        private const int StrongChangeThreshold = 13;

        internal struct Result { internal int ChangedPixels, StronglyChangedPixels, MixedBlocks; internal bool Applied; }

        internal static Result ApplyInPlace(Color32[] pixels, Color32[] visibleMask, Color32[] classPixels, int width, int height, int blockSize, float strength, CancellationToken cancel)
        {
            var result = new Result();
            int n = checked(width * height);
            if (width <= 0 || height <= 0 || pixels.Length != n || visibleMask.Length != n || classPixels.Length != n)
                throw new ArgumentException("Monster pixelation: buffers do not match " + width + "x" + height);
            strength = Mathf.Clamp01(strength);
            if (blockSize < 2 || strength <= 0f) return result;
            for (int by = 0; by < height; by += blockSize)
            {
                cancel.ThrowIfCancellationRequested();
                int yEnd = Math.Min(by + blockSize, height);
                for (int bx = 0; bx < width; bx += blockSize)
                {
                    int xEnd = Math.Min(bx + blockSize, width);
                    int r = 0, g = 0, b = 0, monster = 0;
                    for (int y = by; y < yEnd; y++)
                        for (int i = y * width + bx; i < y * width + xEnd; i++)
                        {
                            r += pixels[i].r; g += pixels[i].g; b += pixels[i].b;
                            if (IsMonster(visibleMask[i], classPixels[i])) monster++;
                        }
                    if (monster == 0) continue;
                    // Blocks at the right and top edges can be smaller, so the full count is taken
                    // from the clipped size.
                    int size = (yEnd - by) * (xEnd - bx);
                    if (monster < size) result.MixedBlocks++;
                    float ar = (float)r / size, ag = (float)g / size, ab = (float)b / size;
                    for (int y = by; y < yEnd; y++)
                        for (int i = y * width + bx; i < y * width + xEnd; i++)
                        {
                            if (!IsMonster(visibleMask[i], classPixels[i])) continue;
                            Color32 p = pixels[i];
                            var q = new Color32(Blend(p.r, ar, strength), Blend(p.g, ag, strength), Blend(p.b, ab, strength), p.a);
                            int delta = Math.Max(Math.Abs(q.r - p.r), Math.Max(Math.Abs(q.g - p.g), Math.Abs(q.b - p.b)));
                            if (delta == 0) continue;
                            result.ChangedPixels++;
                            if (delta > StrongChangeThreshold) result.StronglyChangedPixels++;
                            pixels[i] = q;
                        }
                }
            }
            result.Applied = result.ChangedPixels > 0;
            return result;
        }

        // The same monster test as the radar composite: white in either GPU mask.
        private static bool IsMonster(Color32 visible, Color32 cls) =>
            PhotoStructuralEdges.IsMonster(visible) || PhotoStructuralEdges.IsMonster(cls);

        private static byte Blend(byte from, float to, float t) => (byte)(from + (to - from) * t + 0.5f);
    }
}

/*
 * Tests whether a square block of a row-major visible-mask image holds any silhouette pixel by
 * applying a per-channel brightness threshold to each pixel in the block.
 */
using System;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoPhysicsBlockSelector
    {
        /// <summary>
        /// Matches the RendererId visible-mask threshold: a pixel is visible only
        /// when every channel is greater than 160.
        /// </summary>
        internal static bool IsVisibleSilhouette(Color32 pixel)
        {
            return pixel.r > 160 && pixel.g > 160 && pixel.b > 160;
        }

        internal static bool ContainsVisibleSilhouette(
            Color32[] visibleMask,
            int width,
            int height,
            int startX,
            int startY,
            int step)
        {
            // The block is clipped at the image edge: with width 100, startX 96 and step 8, endX
            // becomes 100, so only columns 96 to 99 are scanned and no index runs past the row.
            int endY = Math.Min(startY + step, height);
            int endX = Math.Min(startX + step, width);
            for (int y = startY; y < endY; y++)
            {
                int row = y * width;
                for (int x = startX; x < endX; x++)
                {
                    if (IsVisibleSilhouette(visibleMask[row + x])) return true;
                }
            }
            return false;
        }
    }
}

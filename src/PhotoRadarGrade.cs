/*
 * Returns the fraction of an image's pixels whose green channel exceeds 10 and clearly dominates
 * red and blue; for example, (40, 60, 30) counts because 60 > 50 and 60 > 34.5.
 */
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoRadarGrade
    {
        internal static float Measure(Texture2D image)
        {
            Color32[] pixels = image.GetPixels32();
            int greenPixels = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                if (p.g > 10 && p.g > p.r * 1.25f && p.g > p.b * 1.15f) greenPixels++;
            }
            return (float)greenPixels / pixels.Length;
        }
    }
}

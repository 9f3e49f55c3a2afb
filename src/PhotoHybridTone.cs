/*
 * Produces a green tone value by scaling PhotoDistanceTone's distance-based green with a per-class
 * face factor, divided by a reference face green of 90.
 */
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoHybridTone
    {
        /// <summary>
        /// Indexed by surface class after clamping to 0..5.
        /// </summary>
        private static readonly float[] ClassScales = { .29f, .40f, .22f, .48f, .46f, .40f };
        private const float ReferenceFaceGreen = 90f;

        internal static float OriginalFaceGreen(int surfaceClass, float vertical, float directional)
        {
            var validClass = Mathf.Clamp(surfaceClass, 0, 5);
            var up = Clamp01(vertical);
            var side = Clamp01(directional);
            // Side-facing raises and upward-facing lowers the factor: side 1 and up 0 give 1.04,
            // while side 0 and up 1 give 0.78×0.79 = 0.6162. For class 1 the first case returns
            // 255×0.40×1.04 = 106.08.
            var face = Lerp(.78f, 1.04f, side) * Lerp(1f, .79f, up);
            return 255f * ClassScales[validClass] * face;
        }

        internal static float Green(float cameraDepth, int surfaceClass, float vertical,
            float directional, PhotoDistanceToneSettings settings)
        {
            // Invalid settings and a non-finite or non-positive depth all give 0.
            if (!settings.IsValid || float.IsNaN(cameraDepth) || float.IsInfinity(cameraDepth)
                || cameraDepth <= 0f)
                return 0f;
            var distance = PhotoDistanceTone.Green(cameraDepth, Clamp01(directional), settings);
            var face = OriginalFaceGreen(surfaceClass, vertical, directional);
            var value = distance * face / ReferenceFaceGreen;
            return value < 0f ? 0f : value;
        }

        /// <summary>
        /// NaN becomes the midpoint 0.5 instead of spreading NaN into the tone.
        /// </summary>
        private static float Clamp01(float value) => float.IsNaN(value) ? .5f : Mathf.Clamp01(value);
        private static float Lerp(float start, float end, float amount)
            => start + (end - start) * amount;
    }
}

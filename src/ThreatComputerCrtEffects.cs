using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    // PLACEHOLDER: replaced by the real implementation (issue 6).
    internal static class ThreatComputerCrtEffects
    {
        internal static void Apply(Color32[] pixels, int width, int height, float scanline, float glow, float ambientRaster, float haloStrength, int haloRadius, int haloThresholdGreen) { }
    }
}

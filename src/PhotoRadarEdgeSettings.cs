/*
 * Tuning values for the structural edge pass. Compute floors DepthAbsolute at 0.015, clamps
 * DepthRelative to 0.001–0.2 and NormalDegrees to 5–85, and thickens only when ThicknessPixels is
 * at least 2.
 */
namespace ThreatDetectionComputer.PhotoPrototype
{
    internal sealed class PhotoRadarEdgeSettings
    {
        internal bool PixelateMonsterSilhouette;
        internal bool Enabled = true; internal float Strength = 0.75f; internal int ThicknessPixels = 1;
        internal float DepthAbsolute = 0.12f; internal float DepthRelative = 0.025f; internal float NormalDegrees = 35f;
        internal float ContourStrength = 0.12f; internal float ContourSpacing = 1.5f; internal bool SaveEdgeMasks = true;
        internal int MonsterPixelBlockSize = 10; internal float MonsterPixelationStrength = 1f;
    }
}

using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Source materials for the retired transparent radar style. They need the radar shaders to
    /// be loaded by the game; when they are not, the caller reports the error and the capture
    /// keeps the opaque HDRP/Unlit scan.
    /// </summary>
    internal static class RadarShaderAssets
    {
        internal const string ContourShader = "ThreatComputer/UniversalRadarContour";
        internal const string ObjectShader = "ThreatComputer/UniversalRadarObject";
        private static Material _contour;
        private static Material _object;

        internal static bool TryGetMaterials(out Material contour, out Material obj, out string error)
        {
            contour = null; obj = null; error = "";
            if (_contour == null || _object == null)
            {
                Shader contourShader = Shader.Find(ContourShader), objectShader = Shader.Find(ObjectShader);
                if (contourShader == null || objectShader == null)
                {
                    error = "radar shaders not loaded (" + ContourShader + ", " + ObjectShader + ")";
                    return false;
                }
                _contour = new Material(contourShader) { name = "ThreatPhoto_RadarContourSource", hideFlags = HideFlags.HideAndDontSave };
                _object = new Material(objectShader) { name = "ThreatPhoto_RadarObjectSource", hideFlags = HideFlags.HideAndDontSave };
            }
            contour = _contour; obj = _object;
            return true;
        }
    }
}

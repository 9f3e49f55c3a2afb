using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    // PLACEHOLDER: replaced by the real implementation (issue 7).
    internal sealed class PhotoPerspectiveBaseResult
    {
        internal string Status = "not applied";
        internal bool Applied;
        internal float CoverageAgreement;
        internal int GpuOnlyPixels, MeshOnlyPixels;
        internal long CompositeMilliseconds;
        internal byte[] BasePng, PreviousBasePng, DistanceOnlyBasePng, CoverageDifferencePng;
        internal PhotoSilhouetteContrastResult SilhouetteContrast = new PhotoSilhouetteContrastResult();
        internal float NearestEnvironmentDepth, FarthestEnvironmentDepth;
        internal int BlackEnvironmentPixels, NearEnvironmentPixels, MiddleEnvironmentPixels, FarEnvironmentPixels;
    }

    internal static class PhotoPerspectiveBase
    {
        internal static PhotoPerspectiveBaseResult Apply(Texture2D scan, PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult masks, bool researchImages, PhotoDistanceToneSettings tone)
        { return new PhotoPerspectiveBaseResult(); }

        internal static PhotoPerspectiveBaseResult ComputePixels(Color32[] pixels, int width, int height, PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult masks, PhotoDistanceToneSettings tone)
        { return new PhotoPerspectiveBaseResult(); }
    }
}

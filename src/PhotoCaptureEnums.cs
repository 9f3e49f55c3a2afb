namespace ThreatDetectionComputer.PhotoPrototype
{
    // Option and classification enums shared by the capture pipeline and its config entries.

    internal enum PhotoSceneStyle
    {
        Legacy,
        SyntheticScan,
        Compare,
        ProductionSilhouetteOnly
    }

    internal enum ScanMaterialStyle
    {
        PriorDistanceEdges,
        UniversalRadarContour,
        OriginalUniversalRadarGradient
    }

    internal enum PhotoCaptureExecutionMode
    {
        Staged,
        LegacySynchronous
    }

    internal enum PhotoDiagnosticMaskCutoff
    {
        Both,
        ClassOnly,
        VisibleOnly
    }

    /// <summary>How the camera-only custom pass redraws the monster's own renderers.</summary>
    internal enum MonsterOverrideMode
    {
        Disabled,
        Black,
        White
    }

    /// <summary>
    /// Surface classes, in ClassColors and ClassProxyCounts order. The numbers are stored as
    /// bytes in PhotoMeshBuffers.SurfaceKinds.
    /// </summary>
    internal enum PhotoSurfaceKind
    {
        Floor = 0,
        Wall = 1,
        Ceiling = 2,
        Detail = 3,
        Prop = 4,
        Door = 5
    }
}

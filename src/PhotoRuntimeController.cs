/*
 * Photographs indoor enemies. Initialize binds and migrates BepInEx settings, then Tick, driven by
 * an update hook, tracks hotkeys, expedition transitions, vent releases from ObserveVentRelease
 * and a throttled enemy scan. RequestCapture claims the single _busy slot and starts
 * CaptureAfterFrame on StartOfRound. That coroutine runs either a staged capture, pumped one step
 * per frame by PumpStagedCapture, or the synchronous TryCapture, and CompleteDeferredCapture may
 * finish the pixel work on a background task. Outside diagnostic-only isolation, a capture still
 * in its round ends in CompleteCaptureResult, which submits the image and releases _busy.
 * _roundGeneration changes at each expedition start and exit so stale coroutines stop, and
 * _handledAutomaticEnemies holds the instance IDs that automatic capture skips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal sealed class PhotoRuntimeController
    {
        private const string Version = "0.1.12i42";
        private ConfigFile _config;
        private ManualLogSource _logger;
        private ConfigEntry<KeyCode> _captureKey;
        private ConfigEntry<KeyCode> _cycleKey;
        private ConfigEntry<int> _width;
        private ConfigEntry<int> _height;
        private ConfigEntry<int> _photoResolutionPresetRevision;
        private ConfigEntry<bool> _saveRaw;
        private ConfigEntry<bool> _autoCaptureFirstIndoor;
        private ConfigEntry<float> _automaticSpawnDelay;
        private ConfigEntry<int> _automaticSpawnDelayPresetRevision;
        private ConfigEntry<PhotoSceneStyle> _sceneStyle;
        private ConfigEntry<ScanMaterialStyle> _scanMaterialStyle;
        private ConfigEntry<float> _radarSpacing;
        private ConfigEntry<float> _radarLineWidth;
        private ConfigEntry<int> _maxSceneMeshes;
        private ConfigEntry<int> _maxSceneTriangles;
        private ConfigEntry<bool> _saveGeometryDiagnostics;
        /// <summary>
        /// Evaluated again on every read: the GenerateResearchDiagnostics entry goes through
        /// ThreatComputerReleasePolicy.EnableExperimental together with the release profile's
        /// investigation flag. When true, staged capture is not used, and deferred CPU processing,
        /// silhouette-aware physics and proxy reuse are switched off for the capture. The optional
        /// research PNGs and text audits are then written. When false, those research outputs are
        /// suppressed whatever their own settings say.
        /// </summary>
        private bool ResearchMode
        {
            get { return ThreatComputerReleasePolicy.EnableExperimental(_produceResearchDiagnostics.Value, ThreatComputerReleaseProfile.InvestigationsEnabled); }
        }
        private ConfigEntry<bool> _produceResearchDiagnostics;
        private ConfigEntry<bool> _deferCpuProcessing;
        private ConfigEntry<bool> _silhouetteAwarePhysics;
        private ConfigEntry<bool> _reuseTemporarySceneGeometry;
        private ConfigEntry<PhotoCaptureExecutionMode> _captureExecutionMode;
        private ConfigEntry<float> _stagedFrameBudgetMs;
        private ConfigEntry<float> _stagedCaptureTimeoutSeconds;
        private ConfigEntry<bool> _oneShotZeroVisibleRetryTest;
        /// <summary>
        /// Starts disabled so the field is never null. Initialize replaces it with a probe whose
        /// enabled state comes from OneShotZeroVisibleRetryTest passed through the release policy.
        /// CaptureAfterFrame asks it on each staged attempt and marks it used once an outcome
        /// reports that the probe fired.
        /// </summary>
        private PhotoZeroVisibleRetryProbe _zeroVisibleTestProbe = new PhotoZeroVisibleRetryProbe(false);
        /// <summary>
        /// Cleared for the rest of the session the first time a legacy Input.GetKeyDown call
        /// throws; after that only the new Input System is read for hotkeys, and LogCensus reports
        /// the flag.
        /// </summary>
        private bool _legacyInputUsable = true;
        private ConfigEntry<int> _maxCachedSceneProxies;
        private ConfigEntry<float> _deferredCpuTimeout;
        private ConfigEntry<int> _diagnosticPixelStep;
        private ConfigEntry<bool> _enablePerspectiveBase;
        private ConfigEntry<int> _meshRasterTriangleBudget;
        private ConfigEntry<bool> _enableStructuralEdges;
        private ConfigEntry<float> _toneNearMeters;
        private ConfigEntry<float> _toneFarMeters;
        private ConfigEntry<float> _toneNearGreen;
        private ConfigEntry<float> _toneFalloffPower;
        private ConfigEntry<float> _toneNormalVariation;
        private ConfigEntry<int> _tonePresetRevision;
        private ConfigEntry<float> _edgeStrength;
        private ConfigEntry<int> _edgeThickness;
        private ConfigEntry<float> _depthEdgeAbsolute;
        private ConfigEntry<float> _depthEdgeRelative;
        private ConfigEntry<float> _normalEdgeDegrees;
        private ConfigEntry<float> _contourStrength;
        private ConfigEntry<float> _contourSpacing;
        private ConfigEntry<bool> _saveEdgeMasks;
        private ConfigEntry<bool> _pixelateMonsterSilhouette;
        private ConfigEntry<int> _monsterPixelBlockSize;
        private ConfigEntry<float> _monsterPixelationStrength;
        private ConfigEntry<bool> _refineEdgeContinuity;
        /// <summary>
        /// Current manual target. CycleTarget moves it, PickIndoorEnemy keeps it while it stays
        /// eligible, the automatic paths overwrite it with the enemy they photograph, and leaving
        /// the expedition clears it.
        /// </summary>
        private EnemyAI _selectedEnemy;
        /// <summary>
        /// Diagnostic output directory. It is null when the release profile needs none, when
        /// creating it failed, or after a later append in Record failed. Every file write checks it
        /// before touching disk.
        /// </summary>
        private string _folder;
        private string _lastEvent = "Initializing";
        /// <summary>
        /// Set from the moment RequestCapture accepts a request until it is cleared by
        /// CompleteCaptureResult's finally block, the isolation branch, a coroutine start failure
        /// or round exit. At most one capture pipeline therefore runs at a time, and automatic
        /// scheduling waits while the flag is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Incremented on every transition into and out of an expedition. Coroutines copy it when
        /// they start and compare it later; a mismatch means their round is gone, so they stop
        /// without publishing.
        /// </summary>
        private int _roundGeneration;
        /// <summary>
        /// Cancellation source of the background CPU job that CompleteDeferredCapture is waiting
        /// on. It is published so round exit in Tick can cancel it, and CompleteDeferredCapture
        /// clears it only while it still holds its own source.
        /// </summary>
        private System.Threading.CancellationTokenSource _activeCpuCancellation;
        /// <summary>
        /// Step enumerator currently driven by PumpStagedCapture. Tick keeps a reference so it can
        /// dispose the enumerator on round exit and run its cleanup without waiting for the next
        /// pump frame.
        /// </summary>
        private IEnumerator _activeStagedCapture;
        /// <summary>
        /// Last seen expedition state. Tick compares it with the ship-phase check each frame, so
        /// the entry and exit resets run exactly once per transition.
        /// </summary>
        private bool _wasExpeditionActive;
        /// <summary>
        /// Pending vent-release event. ObserveVentRelease sets it with the release time in game
        /// time, the vent position and the enemy type, and Tick's vent branch consumes it.
        /// ResetPendingAutomatic clears it after a capture starts, when it expires after 12 s, or
        /// when it is discarded.
        /// </summary>
        private bool _firstVentReleaseObserved;
        private float _firstVentReleaseAt;
        private Vector3 _firstVentPosition = Vector3.zero;
        private EnemyType _firstVentEnemyType;
        /// <summary>
        /// Fallback tracking for enemies not tied to an observed vent release: the enemy currently
        /// being timed, when it was first seen, and when it was judged emerged. A value of -1 in
        /// the emerged timestamp means the emergence delay has not started.
        /// </summary>
        private EnemyAI _firstObservedIndoor;
        private float _firstObservedAt;
        private float _firstObservedEligibleAt;
        /// <summary>
        /// Running counter shared by successful shot names and failed placement-audit prefixes.
        /// Numbers in file names are unique across both kinds but not contiguous within either.
        /// </summary>
        private int _captureNumber;
        /// <summary>
        /// Instance IDs of enemies that automatic capture must not photograph again in this
        /// expedition. Entries are added on acceptance, when a capture ends without a pending
        /// photo, by isolation runs, and by the consume helpers while the screen is blocked. The
        /// set is emptied at each expedition start and exit. Manual captures ignore it.
        /// </summary>
        private readonly HashSet<int> _handledAutomaticEnemies = new HashSet<int>();
        /// <summary>
        /// State for a bounded automatic retry after a camera-placement failure: the enemy to
        /// retry, how many retries were scheduled for the current automatic sequence (at most 2),
        /// and the game time before which Tick must not retry.
        /// </summary>
        private EnemyAI _autoPlacementRetryTarget;
        private int _autoPlacementRetryCount;
        private float _nextAutoPlacementRetryAt;
        /// <summary>
        /// Number of Tick calls on the host. The value 1 marks the first update for one-time
        /// logging, and multiples of 1200 throttle input warnings.
        /// </summary>
        private long _updateFrames;
        /// <summary>
        /// Real-time deadlines, measured with Time.realtimeSinceStartup, for the verbose heartbeat
        /// census and the throttled enemy scan. Both start at 0, so the first Tick that reaches
        /// them runs them at once.
        /// </summary>
        private float _nextHeartbeat;
        private float _nextEnemyScan;
        /// <summary>
        /// The heartbeat runs every 20 real seconds, and the enemy scan runs at most four times per
        /// second (every 0.25 s).
        /// </summary>
        private const float HeartbeatSeconds = 20f;
        private const float ScanSeconds = 0.25f;

        /// <summary>
        /// Must run before Tick. Every setting is bound inside one try block, so a binding failure
        /// is logged and rethrown rather than leaving a half-configured controller. After binding,
        /// it prepares the optional diagnostic directory, configures the proxy pool and helper
        /// subsystems, and logs the effective configuration. The migration steps assign entry
        /// values, so later reads in this session see the migrated numbers.
        /// </summary>
        internal void Initialize(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _logger = log;

            try
            {
                // Only the legacy input path reads these two entries. The new Input System branch
                // in Tick always listens for F6/P and F7/O, whatever is configured here.
                _captureKey = _config.Bind("Controls", "TakePicture", KeyCode.F6,
                    "Debug: photograph the selected living *interior* enemy.");
                _cycleKey = _config.Bind("Controls", "SelectNextEnemy", KeyCode.F7,
                    "Debug: cycle available living *interior* enemies.");
                _autoCaptureFirstIndoor = _config.Bind("Diagnostics", "AutoCaptureFirstIndoorEnemy", true,
                    "Automatically capture eligible new indoor monster spawns (one pending photo, no queue). Also enables the first vent-release delay.");
                // Range is 0 to 10 seconds. Tick compares it with the game time elapsed since a
                // vent release, or since a fallback enemy was judged emerged; manual requests
                // never wait for it.
                _automaticSpawnDelay = _config.Bind("Photography", "AutomaticSpawnDelaySeconds", PhotoAutomaticSpawnDelayDefaults.Seconds,
                    new ConfigDescription("Default 5 seconds after a real indoor vent release before automatic photography. Other eligible/non-vent spawns use the same delay after vent-ready observation. Manual F6/P remains immediate.", new AcceptableValueRange<float>(0f, 10f)));
                // Migration marker: a stored value below
                // PhotoAutomaticSpawnDelayDefaults.PresetRevision means the delay has not been
                // evaluated yet.
                _automaticSpawnDelayPresetRevision = _config.Bind("Photography", "AutomaticSpawnDelayPresetRevision", 0,
                    "Internal i29 spawn-delay default migration marker. Other custom delays are preserved.");
                if (_automaticSpawnDelayPresetRevision.Value < PhotoAutomaticSpawnDelayDefaults.PresetRevision)
                {
                    // ShouldMigrate uses the old marker and the current delay to decide whether
                    // the delay is replaced by the default; otherwise the stored value is kept. In
                    // both branches the marker is then raised to the current revision, so this
                    // check happens once per config file.
                    if (PhotoAutomaticSpawnDelayDefaults.ShouldMigrate(_automaticSpawnDelayPresetRevision.Value, _automaticSpawnDelay.Value))
                    {
                        _automaticSpawnDelay.Value = PhotoAutomaticSpawnDelayDefaults.Seconds;
                        _logger.LogInfo("[PhotoTest] i29: Migrated prior 2-second default to a 5-second automatic spawn delay.");
                    }
                    else
                    {
                        _logger.LogInfo("[PhotoTest] i29: Preserved automatic spawn delay=" + _automaticSpawnDelay.Value.ToString("F2") + "s.");
                    }
                    _automaticSpawnDelayPresetRevision.Value = PhotoAutomaticSpawnDelayDefaults.PresetRevision;
                }
                // Width and height are entries owned by ThreatComputerPlayerSettings and are not
                // bound here. The migration below may overwrite them, and every capture reads them
                // at request time.
                _width = ThreatComputerPlayerSettings.Width;
                _height = ThreatComputerPlayerSettings.Height;
                _photoResolutionPresetRevision = _config.Bind("Photography", "PhotoResolutionPresetRevision", 0,
                    "Internal i25 resolution-default migration marker. Custom photography dimensions are preserved.");
                // Same one-time pattern as the delay migration. ShouldMigrateResolution decides
                // whether the stored size is replaced by the PhotoCaptureDefaults size. The other
                // two branches only log whether the size already equals the default or is custom,
                // and the marker is raised either way.
                if (_photoResolutionPresetRevision.Value < PhotoCaptureDefaults.ResolutionPresetRevision)
                {
                    if (PhotoCaptureDefaults.ShouldMigrateResolution(_photoResolutionPresetRevision.Value, _width.Value, _height.Value))
                    {
                        int oldWidth = _width.Value;
                        int oldHeight = _height.Value;
                        _width.Value = PhotoCaptureDefaults.Width;
                        _height.Value = PhotoCaptureDefaults.Height;
                        _logger.LogInfo("[PhotoTest] i25: Upgraded previous standard capture resolution " + oldWidth + "x" + oldHeight + " to 294x180. Custom sizes remain available.");
                    }
                    else if (_width.Value == PhotoCaptureDefaults.Width && _height.Value == PhotoCaptureDefaults.Height)
                    {
                        _logger.LogInfo("[PhotoTest] i25: Using default photography resolution 294x180.");
                    }
                    else
                    {
                        _logger.LogInfo("[PhotoTest] i25: Preserved custom photography resolution " + _width.Value + "x" + _height.Value + ".");
                    }
                    _photoResolutionPresetRevision.Value = PhotoCaptureDefaults.ResolutionPresetRevision;
                }
                // The aspect check runs after any resolution migration, so it warns about the size
                // that captures will actually use.
                ThreatComputerPlayerSettings.WarnIfAspectMismatch(_logger);
                _logger.LogInfo("[PhotoTest] Active photography output resolution=" + _width.Value + "x" + _height.Value + ".");
                _saveRaw = _config.Bind("Photography", "AlsoSaveUnprocessedImage", true,
                    "Write a raw HDRP image as well as the processed green image.");
                _saveGeometryDiagnostics = _config.Bind("Diagnostics", "SaveGeometryDiagnosticBuffers", true,
                    "Legacy research output setting. In v0.1.12i9 it controls optional geometry PNGs ONLY if PerformanceOptimization.GenerateResearchDiagnostics is true. Physics silhouette safety is ALWAYS active.");
                _produceResearchDiagnostics = _config.Bind("PerformanceOptimization", "GenerateResearchDiagnostics", false,
                    "Research mode (default OFF): create legacy/raw comparisons, extra HDRP identity/white passes, physics visualization PNGs, and other optional capture diagnostics. Physics occlusion and silhouette-leak rejection remain ON regardless. Restart to change.");
                // Staged is the default, but CaptureAfterFrame takes the staged path only when
                // isolation mode, scene style, the final-view check and research mode also allow
                // it. Otherwise the synchronous TryCapture runs.
                _captureExecutionMode = _config.Bind("Photography", "CaptureExecutionMode", PhotoCaptureExecutionMode.Staged,
                    "i36: staged i35 renderer plus verified-zero-monster mask rejection, up to two strict alternate capture attempts, conditional enemy-only diagnostics and unsorted private-layer occupancy checks. LegacySynchronous retains original i33 renderer.");
                // The budget (5 to 60 ms) and the timeout (2 to 30 s) are passed to every staged
                // attempt. The timeout is shared across all zero-visible retries of one capture,
                // not granted per attempt.
                _stagedFrameBudgetMs = _config.Bind("Photography", "StagedFrameBudgetMs", 25.0f,
                    new ConfigDescription("Soft per-frame budget for staged candidate discovery. Indivisible Unity calls, LOD/occlusion audit, proxy binding and HDRP rendering may exceed it.", new AcceptableValueRange<float>(5f, 60f)));
                _stagedCaptureTimeoutSeconds = _config.Bind("Photography", "StagedCaptureTimeoutSeconds", 8.0f,
                    new ConfigDescription("Maximum time for scene preparation before the photo is rejected and its temporary camera is disposed.", new AcceptableValueRange<float>(2f, 30f)));
                _oneShotZeroVisibleRetryTest = _config.Bind("Diagnostics", "OneShotZeroVisibleRetryTest", false,
                    "i37 TEST ONLY (OFF by default). Once per game process, deliberately reject one otherwise valid staged GPU view as if it had zero visible enemy pixels, to verify i36 strict alternate-view retry and no-publication behavior. May discard a real photo if no safe alternative exists. Restart the game after disabling.");
                // The probe is enabled only if the test flag survives EnableExperimental with the
                // release profile's investigation flag, and the warning below is logged only in
                // that case.
                _zeroVisibleTestProbe = new PhotoZeroVisibleRetryProbe(ThreatComputerReleasePolicy.EnableExperimental(_oneShotZeroVisibleRetryTest.Value, ThreatComputerReleaseProfile.InvestigationsEnabled));
                if (_zeroVisibleTestProbe.IsEnabled)
                {
                    _logger.LogWarning("[i37 TEST] OneShotZeroVisibleRetryTest ENABLED: the next safe staged view will be deliberately rejected once. Disable for normal gameplay.");
                }
                // Research mode overrides this setting: the synchronous path passes it combined
                // with !ResearchMode, and the staged path never runs in research mode.
                _deferCpuProcessing = _config.Bind("PerformanceOptimization", "DeferCpuPhotoProcessing", true,
                    "v0.1.12i10: freeze camera pixels, masks and geometry on the Unity main thread; rasterize, shade and draw edges on a background worker, then publish the final image on the main thread. False is the synchronous v0.1.12i9 comparison mode. Research diagnostics continue using the original synchronous path.");
                _silhouetteAwarePhysics = _config.Bind("PerformanceOptimization", "SilhouetteAwarePhysicsSafety", true,
                    "v0.1.12i11: production occlusion validation casts the unchanged physics ray only for image blocks containing visible monster pixels. All original silhouette-leak rejection tests still apply; research mode always runs the exhaustive physics reference. False provides an exact full-grid comparison.");
                // Read once here for PhotoSceneProxyPool.Configure and again on each capture
                // combined with !ResearchMode. Changing it at runtime affects only the per-capture
                // flag.
                _reuseTemporarySceneGeometry = _config.Bind("PerformanceOptimization", "ReuseTemporarySceneGeometry", true,
                    "v0.1.12i12 controlled A/B test: retain inactive, detached, render-only scan proxies instead of Destroy() after every photo. False uses the original immediate-destruction path. Restart to change.");
                _maxCachedSceneProxies = _config.Bind("PerformanceOptimization", "MaxCachedSceneProxies", 400,
                    new ConfigDescription("Upper bound of reusable inactive scan proxy GameObjects per expedition; extra meshes use the original temporary path and are destroyed. Restart to change.", new AcceptableValueRange<int>(64, 1000)));
                // Real-time limit (5 to 120 s) that CompleteDeferredCapture applies while polling
                // the worker task; exceeding it cancels the token and rejects the photo.
                _deferredCpuTimeout = _config.Bind("PerformanceOptimization", "DeferredCpuTimeoutSeconds", 20.0f,
                    new ConfigDescription("Fail closed if one CPU snapshot takes too long; never leave the console busy indefinitely.", new AcceptableValueRange<float>(5f, 120f)));

                _enablePerspectiveBase = _config.Bind("Photography", "EnablePerspectiveMeshBase", true,
                    "v0.1.11a: distance + orientation shading using camera-aligned SOFTWARE triangle-depth/normals validated against GPU class + white monster masks. No claim of native HDRP depth/normal access. Disable for v0.1.10c opaque baseline.");
                // Triangle cap passed to both capture paths; the capture code, not this
                // controller, chooses what happens when the cap is exceeded.
                _meshRasterTriangleBudget = _config.Bind("Photography", "MaxMeshBufferTriangles", 65000,
                    new ConfigDescription("Safety cap on CPU triangle rasterization work per photo. Above the limit, the validated opaque-green scan is used.", new AcceptableValueRange<int>(10000, 200000)));
                // The five tone entries are read together into PhotoDistanceToneSettings for every
                // capture and for the one-time preset migration below.
                _toneNearMeters = _config.Bind("Photography", "ToneNearMeters", 1.5f,
                    new ConfigDescription("Camera-depth in Unity meters at which all environment surfaces reach their maximum green fill. The same curve applies to walls, floors, ceilings and props.", new AcceptableValueRange<float>(0f, 8f)));
                _toneFarMeters = _config.Bind("Photography", "ToneFarMeters", 17f,
                    new ConfigDescription("Camera-depth where environment fill reaches black after hybrid face shading. Must exceed ToneNearMeters by at least 0.5.", new AcceptableValueRange<float>(8f, 50f)));
                _toneNearGreen = _config.Bind("Photography", "ToneNearGreen", 48f,
                    new ConfigDescription("Reference near-camera green brightness (0-255). Each face retains the v0.1.11d class/orientation variation, then attenuates with distance.", new AcceptableValueRange<float>(1f, 180f)));
                _toneFalloffPower = _config.Bind("Photography", "ToneFalloffPower", 1.4f,
                    new ConfigDescription("Nonlinear depth falloff; values above 1 make distant geometry darken faster.", new AcceptableValueRange<float>(0.4f, 5f)));
                _toneNormalVariation = _config.Bind("Photography", "ToneNormalVariation", 0.04f,
                    new ConfigDescription("Small extra directional modulation on top of the restored v0.1.11d per-face lighting. 0 disables ONLY this extra modulation.", new AcceptableValueRange<float>(0f, 0.2f)));
                _tonePresetRevision = _config.Bind("Photography", "TonePresetRevision", 0,
                    "Internal config migration marker: 2 = v0.1.11h hybrid preset evaluated. Avoid editing manually.");
                // Must come after TonePresetRevision and all five tone entries are bound, because
                // it reads those entries and may overwrite them.
                MigratePreviousToneDefaultsIfUntouched();
                _enableStructuralEdges = _config.Bind("Photography", "EnableStructuralEdges", true,
                    "v0.1.11b: add camera-aligned depth and normal outlines to the verified 11a mesh-shaded base. Disable to retain 11a green output.");
                _edgeStrength = _config.Bind("Photography", "EdgeStrength", 0.75f,
                    new ConfigDescription("Blend strength for bright structural green outlines.", new AcceptableValueRange<float>(0f, 1f)));
                _edgeThickness = _config.Bind("Photography", "EdgeThicknessPixels", 1,
                    new ConfigDescription("Structural outline width in pixels. 1 recommended for 320x240.", new AcceptableValueRange<int>(1, 2)));
                _depthEdgeAbsolute = _config.Bind("Photography", "DepthEdgeAbsolute", 0.12f,
                    new ConfigDescription("Minimum depth discontinuity in Unity units.", new AcceptableValueRange<float>(0.015f, 2f)));
                _depthEdgeRelative = _config.Bind("Photography", "DepthEdgeRelative", 0.025f,
                    new ConfigDescription("Depth discontinuity threshold proportional to distance.", new AcceptableValueRange<float>(0.001f, 0.2f)));
                _normalEdgeDegrees = _config.Bind("Photography", "NormalEdgeDegrees", 35f,
                    new ConfigDescription("Angle required to highlight a corner or change in surface orientation.", new AcceptableValueRange<float>(5f, 85f)));
                _contourStrength = _config.Bind("Photography", "ContourStrength", 0.12f,
                    new ConfigDescription("Secondary height contours on suitable sloped/upward surfaces only. 0 disables.", new AcceptableValueRange<float>(0f, 0.5f)));
                _contourSpacing = _config.Bind("Photography", "ContourSpacing", 1.5f,
                    new ConfigDescription("World vertical distance between subtle optional contour levels.", new AcceptableValueRange<float>(0.15f, 6f)));
                // Forced back to false on every start, so a stored true value is overwritten
                // before any capture runs.
                _refineEdgeContinuity = _config.Bind("Photography", "RefineEdgeContinuity", false,
                    "Disabled in v0.1.12i19; the i12 original edge detection is used without the later continuity filter.");
                if (_refineEdgeContinuity.Value)
                {
                    _refineEdgeContinuity.Value = false;
                }
                // The pixelation settings go into PhotoRadarEdgeSettings unchanged on both capture
                // paths and are repeated in the per-shot log.
                _pixelateMonsterSilhouette = _config.Bind("Photography", "PixelateMonsterSilhouette", false,
                    "Optional inward-only block pixelation of GPU-visible monster pixels. Default OFF; enable manually if desired.");
                _monsterPixelBlockSize = _config.Bind("Photography", "MonsterPixelBlockSize", 10,
                    new ConfigDescription("Monster pixelation block width. 10 is the accepted default.", new AcceptableValueRange<int>(2, 24)));
                _monsterPixelationStrength = _config.Bind("Photography", "MonsterPixelationStrength", 1.0f,
                    new ConfigDescription("Pixelation strength. 1.0 is the accepted default.", new AcceptableValueRange<float>(0f, 1f)));
                _saveEdgeMasks = _config.Bind("Diagnostics", "SaveEdgeMasks", true,
                    "Save separate depth, normal and combined edge PNGs for v0.1.11b tuning. Turn off after validation.");
                // Sampling step (1 to 8) for the physics reference raycasts, passed unchanged to
                // both capture paths.
                _diagnosticPixelStep = _config.Bind("Diagnostics", "PhysicsReferencePixelStep", 2,
                    new ConfigDescription("Physics depth/normal raycast sampling interval in pixels. 2 means quarter-resolution sampling expanded to the full PNG size; 1 is more accurate and more expensive.", new AcceptableValueRange<int>(1, 8)));
                // Compare is the default. A Legacy style disables the staged path and skips the
                // zero-visible publication gate. Compare and SyntheticScan log a scan fallback
                // when no valid scan is produced.
                _sceneStyle = _config.Bind("Photography", "SceneStyle", PhotoSceneStyle.Compare,
                    "Legacy = old HDRP scene; SyntheticScan = light-independent scan with legacy fallback; Compare = save both from same camera/pose.");
                // Still bound and passed to both capture paths, together with the two radar
                // parameters below.
                _scanMaterialStyle = _config.Bind("Photography", "ScanMaterialStyle", ScanMaterialStyle.UniversalRadarContour,
                    "Retained for compatibility with older prototype config files. v0.1.11a ALWAYS uses opaque HDRP/Unlit scan proxies; the former transparent radar materials are inactive. Use EnablePerspectiveMeshBase for v0.1.11a shading.");
                _radarSpacing = _config.Bind("Photography", "UniversalRadarContourSpacing", 0.65f,
                    new ConfigDescription("World-space height between contour lines for the original shader, adapted to facility-scale geometry.", new AcceptableValueRange<float>(0.15f, 5f)));
                _radarLineWidth = _config.Bind("Photography", "UniversalRadarLineWidth", 0.07f,
                    new ConfigDescription("Width parameter on the original Custom/ContourMap shader. Increase slightly for thicker lines.", new AcceptableValueRange<float>(0.01f, 0.5f)));
                // The mesh and triangle limits for temporary scene geometry are passed unchanged
                // to both capture paths.
                _maxSceneMeshes = _config.Bind("Photography", "MaxScanSceneMeshes", 350,
                    new ConfigDescription("Upper bound for temporary environment mesh renderers in a scan. More may cause frame hitches.", new AcceptableValueRange<int>(50, 1000)));
                _maxSceneTriangles = _config.Bind("Photography", "MaxScanSceneTriangles", 900000,
                    new ConfigDescription("Upper bound for temporary scan geometry triangle count.", new AcceptableValueRange<int>(100000, 3000000)));
            }
            catch (Exception e)
            {
                _logger.LogError("[PhotoTest] Config initialization failed: " + e);
                throw;
            }

            // Reset first, so that every failure below leaves diagnostics disabled rather than
            // pointing at a missing directory.
            _folder = null;
            // Only release profiles that need a diagnostic folder create one under BepInEx's
            // config path. Any exception leaves _folder null, and capture continues with in-memory
            // images only.
            if (ThreatComputerReleaseProfile.NeedsDiagnosticFolder)
            {
                try
                {
                    _folder = Path.Combine(Paths.ConfigPath, "ThreatComputerPhotoTest");
                    Directory.CreateDirectory(_folder);
                    if (ThreatComputerReleaseProfile.VerboseCaptureLogging)
                    {
                        // Created fresh on each start, because WriteAllText replaces any existing
                        // file; Record appends to it later when verbose logging is on.
                        File.WriteAllText(Path.Combine(_folder, "session_diagnostics.txt"), "Threat Detection Computer i42 diagnostic session UTC " + DateTime.UtcNow.ToString("O") + "\n");
                    }
                    _logger.LogInfo("[Release] Optional diagnostic output directory enabled.");
                }
                catch (Exception e)
                {
                    _folder = null;
                    _logger.LogWarning("[Release] Optional diagnostic directory unavailable: " + e.GetType().Name);
                }
            }
            // The pool is configured once from the startup values, which is why its entries need a
            // restart. The profiler, stall monitor and investigation helpers receive _folder,
            // which may be null.
            PhotoSceneProxyPool.Configure(_reuseTemporarySceneGeometry.Value, _maxCachedSceneProxies.Value);
            PhotoCaptureProfiler.Initialize(_config, _logger, _folder);
            PhotoCaptureIsolation.Initialize(_config, _logger);
            PhotoNativeCleanupQueue.Initialize(_logger);
            PhotoFrameStallMonitor.Initialize(_config, _logger, _folder);
            PhotoFrameInvestigation.Initialize(_config, _logger, _folder);
            PhotoMicrophoneInvestigation.Initialize(_config, _logger, _folder);
            // These startup log lines describe the effective flags; the ones that depend on
            // research mode use the ResearchMode value at this moment.
            _logger.LogInfo("[Pixelation] v0.1.12i19 one-worker i12 path enabled=" + _pixelateMonsterSilhouette.Value
                + " blockSize=" + _monsterPixelBlockSize.Value
                + " strength=" + _monsterPixelationStrength.Value.ToString("F2")
                + " RefineEdgeContinuity=False (forced) extraWorkers=False cameraPassReuse=False postSnapshotWaitFrames=0");
            _logger.LogInfo("[ProxyPool] v0.1.12i12 reuse=" + _reuseTemporarySceneGeometry.Value
                + " capacity=" + _maxCachedSceneProxies.Value
                + " researchBypass=True roundReset=True idleTrimAfter=180s; source meshes/materials never retained.");
            _logger.LogInfo("[CapturePerf] v0.1.12i11 researchExtras=" + ResearchMode
                + " geometryResearchPngs=" + (ResearchMode && _saveGeometryDiagnostics.Value)
                + " edgeResearchPngs=" + (ResearchMode && _saveEdgeMasks.Value)
                + " fullPhysicsOcclusionSafety=True (not configurable)"
                + " silhouetteAwareRayOptimization=" + (_silhouetteAwarePhysics.Value && !ResearchMode)
                + "; final scan output unaffected.");
            // Only a log note. The setting itself reaches captures only when combined with
            // ResearchMode.
            if (!_saveGeometryDiagnostics.Value)
            {
                _logger.LogInfo("[CapturePerf] Legacy SaveGeometryDiagnosticBuffers=false now disables ONLY optional research outputs; physics leak detection stays enabled.");
            }
            _logger.LogInfo("[PhotoTest] v0.1.12i42 initialized. manualPhotoKeys=" + ThreatComputerReleaseProfile.ManualHotkeysEnabled + "; Indoor only; sceneStyle=" + _sceneStyle.Value + "; sceneMaterial=opaque HDRP/Unlit; perspectiveBase=" + _enablePerspectiveBase.Value + "; structuralEdges=" + _enableStructuralEdges.Value + ".");
            _logger.LogInfo("[PhotoTest] Automatic first-indoor-enemy capture: " + _autoCaptureFirstIndoor.Value + "; post-spawn delay=" + _automaticSpawnDelay.Value.ToString("F2") + "s. Diagnostic file writing=" + PhotoCaptureProfiler.WriteDiagnosticFiles + ".");
            // Record messages are kept as the last event and reach the log only under verbose
            // capture logging.
            Record("v0.1.11h active tone: near=" + _toneNearMeters.Value.ToString("F2") + "m far=" + _toneFarMeters.Value.ToString("F2") + "m greenMax=" + _toneNearGreen.Value.ToString("F0") + " power=" + _toneFalloffPower.Value.ToString("F2") + " normalVariation=" + _toneNormalVariation.Value.ToString("F3") + " tonePresetRevision=" + _tonePresetRevision.Value);
            Record("Managed controller initialized; no Unity GameObject required; awaiting StartOfRound/RoundManager Harmony update callbacks");
            _logger.LogInfo("[PhotoTest] Managed controller initialized; no Unity GameObject required.");
        }

        /// <summary>
        /// One-time tone migration keyed on TonePresetRevision 2. The five current values are
        /// packed into PhotoDistanceToneSettings. If PhotoTonePresetUpgrade recognises them as
        /// either earlier untouched preset, all five are replaced by
        /// PhotoDistanceToneSettings.Default; otherwise nothing changes. The marker is set to 2 in
        /// both cases, so a later edit that happens to equal an old preset is never migrated.
        /// </summary>
        private void MigratePreviousToneDefaultsIfUntouched()
        {
            if (_tonePresetRevision.Value >= 2)
            {
                return;
            }

            // One-time migration: replace only untouched older presets and
            // preserve deliberate custom tuning.
            PhotoDistanceToneSettings current = new PhotoDistanceToneSettings(
                _toneNearMeters.Value,
                _toneFarMeters.Value,
                _toneNearGreen.Value,
                _toneFalloffPower.Value,
                _toneNormalVariation.Value);

            if (PhotoTonePresetUpgrade.IsUnmodifiedDarkDefault(current)
                || PhotoTonePresetUpgrade.IsUnmodifiedPreviousDefault(current))
            {
                PhotoDistanceToneSettings defaults = PhotoDistanceToneSettings.Default;
                _toneNearMeters.Value = defaults.NearMeters;
                _toneFarMeters.Value = defaults.FarMeters;
                _toneNearGreen.Value = defaults.NearGreen;
                _toneFalloffPower.Value = defaults.FalloffPower;
                _toneNormalVariation.Value = defaults.NormalVariation;
                _logger.LogInfo("[PhotoTest] v0.1.11h: Migrated untouched older tone preset to hybrid face/depth defaults (far=17m, reference green=48). Custom settings were not modified.");
            }
            else
            {
                _logger.LogInfo("[PhotoTest] v0.1.11h: Existing custom/hybrid tone values preserved.");
            }

            _tonePresetRevision.Value = 2;
        }

        /// <summary>
        /// Per-frame host logic, in this order: profiler and proxy-pool upkeep, first-update and
        /// heartbeat logging, manual hotkeys, expedition entry and exit resets, then automatic
        /// scheduling. Automatic scheduling has a fixed priority: a blocked screen first, then a
        /// scheduled placement retry, then a pending vent release, and only then the throttled
        /// fallback scan. Each branch returns, so at most one automatic request is made per call.
        /// </summary>
        internal void Tick(string hookName)
        {
            // Clients never create scan captures. They rebuild only
            // lightweight custody/display state from authenticated delivery metadata.
            if (ThreatComputerNetworkBridge.IsReplicaClient)
            {
                return;
            }
            PhotoCaptureProfiler.ObserveFrame(Time.frameCount, Time.unscaledDeltaTime, Time.realtimeSinceStartup);
            // The pool is told whether the controller is idle, meaning no capture is running and
            // no photo is pending or printing.
            PhotoSceneProxyPool.Maintain(!_busy && !ThreatComputerScreenPresenter.IsCaptureBlocked);
            _updateFrames++;

            // First update only: confirms which hook delivered it and whether the new Input System
            // exposes a keyboard. An exception there is logged as an error but does not stop Tick.
            if (_updateFrames == 1)
            {
                Record("FIRST UPDATE via " + hookName + "; frame=" + Time.frameCount);
                try { Record("Keyboard.current exists=" + (Keyboard.current != null)); }
                catch (Exception e) { Record("Keyboard.current initialization failed: " + e.GetType().Name, true); }
            }

            float now = Time.realtimeSinceStartup;
            // The heartbeat census runs only under verbose capture logging, every 20 real seconds.
            if (ThreatComputerReleaseProfile.VerboseCaptureLogging && now >= _nextHeartbeat)
            {
                _nextHeartbeat = now + HeartbeatSeconds;
                LogCensus("Heartbeat");
            }

            // Exploration/release builds ignore manual photo hotkeys and publish
            // only the original StartOfRound-selected target.
            if (ThreatComputerReleaseProfile.ManualHotkeysEnabled)
            {
                // Both input systems are polled each frame. A key counts once even if both report
                // it, and the source string records which system saw it first.
                bool cyclePressed = false;
                bool capturePressed = false;
                string cycleSource = "";
                string captureSource = "";
                try
                {
                    var keyboard = Keyboard.current;
                    if (keyboard != null)
                    {
                        // This branch checks the fixed keys F7/O and F6/P; a null Keyboard.current
                        // simply leaves both flags false.
                        if (keyboard.f7Key.wasPressedThisFrame || keyboard.oKey.wasPressedThisFrame)
                        { cyclePressed = true; cycleSource = "InputSystem F7/O"; }
                        if (keyboard.f6Key.wasPressedThisFrame || keyboard.pKey.wasPressedThisFrame)
                        { capturePressed = true; captureSource = "InputSystem F6/P"; }
                    }
                }
                catch (Exception e)
                {
                    // Warnings are throttled to the first update and every 1200th update, so a
                    // persistent failure does not log every frame.
                    if (_updateFrames == 1 || _updateFrames % 1200 == 0)
                    {
                        _logger.LogWarning("[PhotoTest] New Input System read failed: " + e.GetType().Name);
                    }
                }

                // Legacy input is also checked for keys the new input system did not report.
                if (_legacyInputUsable)
                {
                    try
                    {
                        // Legacy input fills in only the commands the new system did not report,
                        // and it checks the configured key plus the fixed O or P.
                        if (!cyclePressed && (Input.GetKeyDown(_cycleKey.Value) || Input.GetKeyDown(KeyCode.O)))
                        { cyclePressed = true; cycleSource = "Legacy F7/O"; }
                        if (!capturePressed && (Input.GetKeyDown(_captureKey.Value) || Input.GetKeyDown(KeyCode.P)))
                        { capturePressed = true; captureSource = "Legacy F6/P"; }
                    }
                    catch (Exception e)
                    {
                        // After one exception, legacy input is not polled again in this session.
                        _legacyInputUsable = false;
                        _logger.LogWarning("[PhotoTest] Legacy input unavailable (" + e.GetType().Name + "); falling back to Unity Input System and auto-capture.");
                        Record("Legacy input exception " + e.GetType().Name);
                    }
                }

                // Cycle is handled before capture, so pressing both keys in one frame photographs
                // the newly selected enemy.
                if (cyclePressed)
                {
                    _logger.LogInfo("[PhotoTest] CYCLE command received via " + cycleSource + ".");
                    CycleTarget();
                }
                if (capturePressed)
                {
                    _logger.LogInfo("[PhotoTest] CAPTURE command received via " + captureSource + ".");
                    RequestCapture(captureSource);
                }
            }

            // A missing StartOfRound counts as ship phase, so no automatic logic runs before the
            // round object exists.
            StartOfRound start = StartOfRound.Instance;
            bool inShip = start == null || start.inShipPhase;
            if (inShip)
            {
                // Exit transition, run once. The generation is bumped first so any coroutine still
                // running sees a mismatch. Then the CPU worker is cancelled, the staged enumerator
                // disposed and _busy released. Finally the helper subsystems are flushed, the
                // proxy pool emptied, and handled enemies, retries, pending events and the manual
                // selection forgotten.
                if (_wasExpeditionActive)
                {
                    _wasExpeditionActive = false;
                    // Do not publish, enqueue or retry after the scene
                    // that created the photo has been left.
                    _roundGeneration++;
                    // Cancel on a disposed source throws ObjectDisposedException; that case is
                    // ignored, and the reference is dropped either way.
                    try { _activeCpuCancellation?.Cancel(); } catch (ObjectDisposedException) { }
                    _activeCpuCancellation = null;
                    // The field is cleared before disposal, so PumpStagedCapture's finally block,
                    // if it runs later, sees that this enumerator is no longer the active one.
                    // Disposal errors are logged, not rethrown.
                    IEnumerator captureToStop = _activeStagedCapture;
                    _activeStagedCapture = null;
                    if (captureToStop is IDisposable disposable)
                    {
                        try { disposable.Dispose(); }
                        catch (Exception e)
                        {
                            // Logged as an error so it is visible even without verbose logging.
                            Record("[i34] round-exit staged cleanup failed: " + e.GetType().Name + ": " + e.Message, true);
                        }
                    }
                    // Released at once even though a coroutine may still be suspended. The staged
                    // and deferred paths check the generation when they resume and stop without
                    // touching _busy again.
                    _busy = false;

                    PhotoFrameStallMonitor.Mark("expedition-left");
                    PhotoFrameStallMonitor.ResetForRoundExit();
                    PhotoNativeCleanupQueue.Flush("expedition-ended");
                    PhotoCaptureProfiler.OnRoundLeft();
                    PhotoFrameStallMonitor.Flush("expedition-ended");
                    PhotoFrameInvestigation.RoundExit();
                    PhotoMicrophoneInvestigation.RoundExit();
                    // Clear reports how many proxies it destroyed; a count of zero is not
                    // recorded.
                    int poolCleared = PhotoSceneProxyPool.Clear();
                    if (poolCleared > 0)
                    {
                        Record("[ProxyPool] Expedition ended: destroyed " + poolCleared + " cached/in-use scan proxies.");
                    }
                    _handledAutomaticEnemies.Clear();
                    _autoPlacementRetryTarget = null;
                    _autoPlacementRetryCount = 0;
                    ResetPendingAutomatic();
                    _selectedEnemy = null;
                    Record("Round left expedition; clearing handled spawn identities and pending capture event");
                }
                return;
            }

            // Entry transition: a new generation, an empty handled set and no retry target.
            // Pending vent state was already cleared on the previous exit.
            if (!_wasExpeditionActive)
            {
                _wasExpeditionActive = true;
                _roundGeneration++;
                _handledAutomaticEnemies.Clear();
                _autoPlacementRetryTarget = null;
                _autoPlacementRetryCount = 0;
                // The delay shown here is read again on every Tick, so a changed value applies to
                // later events.
                Record("Expedition detected; per-spawn indoor automatic capture armed; delay=" + _automaticSpawnDelay.Value.ToString("F2") + " seconds after first real vent release");
            }

            // With automatic capture disabled, only the manual hotkeys above stay active.
            if (!_autoCaptureFirstIndoor.Value)
            {
                return;
            }

            // Pending/printing scans are not queued. A vent, fallback or
            // enemy-poll event is discarded while the previous photo is still
            // pending, and present monsters are marked as handled.
            if (ThreatComputerScreenPresenter.IsCaptureBlocked)
            {
                // The discard happens only when a vent event or a retry is actually pending, and
                // the consume pass follows the 0.25 s scan interval. Returning here also stops the
                // retry, vent and fallback branches until the screen frees.
                if (_firstVentReleaseObserved || _autoPlacementRetryTarget != null)
                {
                    ResetPendingAutomatic();
                    _autoPlacementRetryTarget = null;
                    _autoPlacementRetryCount = 0;
                    Record("Scheduled automatic capture discarded: photo pending or printing (no queue).");
                }
                if (now >= _nextEnemyScan)
                {
                    _nextEnemyScan = now + ScanSeconds;
                    ConsumeAllPresentEnemies();
                }
                return;
            }

            // A scheduled placement retry has priority over vent and fallback events. It waits
            // until no capture is running and the 3-second delay has passed, then clears the
            // target before requesting. A further placement failure in CompleteCaptureResult can
            // therefore schedule the next retry, while the retry count keeps counting.
            if (_autoPlacementRetryTarget != null)
            {
                if (_busy || Time.time < _nextAutoPlacementRetryAt)
                {
                    return;
                }
                EnemyAI retryTarget = _autoPlacementRetryTarget;
                _autoPlacementRetryTarget = null;
                // The retry runs only if the same enemy is still eligible and nothing has consumed
                // it in the meantime; otherwise it is dropped and normal scheduling resumes on the
                // next frame.
                if (IsEligible(retryTarget) && !_handledAutomaticEnemies.Contains(retryTarget.GetInstanceID()))
                {
                    Record("StrictInterior retry #" + _autoPlacementRetryCount + " for " + Describe(retryTarget));
                    RequestCapture("Automatic strict-interior retry #" + _autoPlacementRetryCount, retryTarget);
                }
                else
                {
                    Record("StrictInterior retry canceled: original enemy was already handled or is no longer eligible.");
                }
                return;
            }

            if (_busy)
            {
                return;
            }

            // Vent branch: runs on every Tick, without the 0.25 s throttle, from the configured
            // delay after the release until a capture starts or 12 s have passed. Example with a 5
            // s delay: nothing happens for 5 s, then each frame looks for a candidate. If
            // RequestCapture refuses it, the event stays armed and is tried again next frame; if
            // no candidate is found by 12 s, the event expires.
            if (_firstVentReleaseObserved)
            {
                if (Time.time - _firstVentReleaseAt < _automaticSpawnDelay.Value)
                {
                    return;
                }

                // The list's own player-distance order is ignored here; the selection is made by
                // distance to the vent.
                List<EnemyAI> releaseCandidates = FindLivingIndoorEnemies();
                EnemyAI candidate = null;
                float best = float.MaxValue;
                foreach (EnemyAI enemy in releaseCandidates)
                {
                    if (_handledAutomaticEnemies.Contains(enemy.GetInstanceID())) continue;
                    // ObserveVentRelease always stores a type, so the null test lets any type
                    // match only when the state was set some other way.
                    if (_firstVentEnemyType != null && enemy.enemyType != _firstVentEnemyType) continue;
                    float distanceSq = (enemy.transform.position - _firstVentPosition).sqrMagnitude;
                    if (distanceSq < best)
                    {
                        candidate = enemy;
                        best = distanceSq;
                    }
                }

                // The logged distance is the square root of the best squared distance, in metres
                // from the vent.
                if (candidate != null)
                {
                    Record("Indoor vent release capture eligible: " + Describe(candidate) +
                        "; released " + (Time.time - _firstVentReleaseAt).ToString("F2") +
                        "s ago; distance=" + Mathf.Sqrt(best).ToString("F2") + "m");
                    _selectedEnemy = candidate;
                    // The Automatic prefix makes RequestCapture clear the pending vent event after
                    // the coroutine starts; a refused request leaves the event armed.
                    RequestCapture("Automatic vent spawn, delayed", candidate);
                }
                else if (Time.time - _firstVentReleaseAt > 12f)
                {
                    // The 12 s limit is above the 10 s maximum delay, so every event gets at least
                    // 2 s to find its enemy.
                    Record("Vent event expired: no unhandled matching living indoor target after 12 seconds.");
                    ResetPendingAutomatic();
                }
                return;
            }

            // The fallback scan is throttled to four runs per real second.
            if (now < _nextEnemyScan)
            {
                return;
            }
            _nextEnemyScan = now + ScanSeconds;

            // The list is sorted by distance to the local player, so the nearest unhandled
            // eligible enemy becomes the candidate.
            List<EnemyAI> enemies = FindLivingIndoorEnemies();
            EnemyAI present = null;
            foreach (EnemyAI enemy in enemies)
            {
                if (!_handledAutomaticEnemies.Contains(enemy.GetInstanceID()))
                {
                    present = enemy;
                    break;
                }
            }

            // No candidate resets the fallback timers, so an enemy that reappears later starts its
            // delay from scratch.
            if (present == null)
            {
                _firstObservedIndoor = null;
                _firstObservedEligibleAt = -1f;
                return;
            }

            // A different candidate restarts both timers, for example when the player moves closer
            // to another enemy. Only a candidate that stays the nearest unhandled enemy for the
            // whole delay is captured.
            if (_firstObservedIndoor != present)
            {
                _firstObservedIndoor = present;
                _firstObservedAt = Time.time;
                _firstObservedEligibleAt = -1f;
                PhotoCaptureProfiler.NoteSpawn(Describe(present), "non-vent-observed");
                Record("Unprocessed indoor monster observed: " + Describe(present) + " instance=" + present.GetInstanceID() + "; ventAnimationFinished=" + present.ventAnimationFinished);
            }

            // Never let fallback/session-resume scans consume a
            // monster before its physical vent-exit sequence has finished.
            if (IsAssignedToOccupiedVent(present))
            {
                // Any occupied vent holding the same enemy type postpones the fallback for this
                // candidate, even when that vent is not the one it came from, because the check is
                // by type only.
                return;
            }
            // An enemy still playing a vent-exit animation is left to the vent-release event for
            // up to 15 s after it was first observed. After that the fallback proceeds even if the
            // animation never reports finished.
            if (!present.ventAnimationFinished && present.exitVentAnimationTime > 0f && Time.time - _firstObservedAt < 15f)
            {
                // During normal ejection, wait for the vent release event
                // rather than using fallback logic early.
                return;
            }

            // The emergence delay starts once, on the first Tick that passes the vent checks, and
            // later checks for the same candidate do not restart it.
            if (_firstObservedEligibleAt < 0f)
            {
                _firstObservedEligibleAt = Time.time;
                Record("Non-vent/fallback spawn considered emerged: " + Describe(present) +
                    "; capture due in " + _automaticSpawnDelay.Value.ToString("F2") + "s");
            }

            // Example: with a 5 s delay, a candidate judged emerged at t=20 is requested on the
            // first scan at or after t=25, provided it stayed the chosen candidate.
            if (Time.time - _firstObservedEligibleAt < _automaticSpawnDelay.Value)
            {
                return;
            }

            // As in the vent branch, a refused request leaves the timers in place, so the next
            // scan tries again.
            _selectedEnemy = present;
            RequestCapture("Automatic non-vent/fallback spawn, delayed", present);
        }

        /// <summary>
        /// Host-side handler for a vent releasing an enemy. It accepts only indoor, non-daytime
        /// enemy types during an expedition with automatic capture on, and only when no capture,
        /// vent event or placement retry is already in progress. If the screen is blocked, the
        /// release is consumed instead of scheduled; otherwise it arms the single pending event
        /// that Tick's vent branch turns into a delayed capture.
        /// </summary>
        internal void ObserveVentRelease(EnemyVent vent)
        {
            // Replica release notices are never enqueued as local
            // photo events, preventing a client from claiming or retrying a host
            // server capture.
            if (ThreatComputerNetworkBridge.IsReplicaClient)
            {
                return;
            }
            // Called before any filter, so even ignored releases advance the presenter's pending
            // clock.
            ThreatComputerScreenPresenter.AdvancePendingClock();
            if (vent == null || !_autoCaptureFirstIndoor.Value || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                return;
            }

            EnemyType type = vent.enemyType;
            if (type == null || type.isOutsideEnemy || type.isDaytimeEnemy)
            {
                return;
            }

            // A second release arriving while another is being handled is dropped. The enemy it
            // released stays unhandled, so the fallback scan may capture it later.
            if (_busy || _firstVentReleaseObserved || _autoPlacementRetryTarget != null)
            {
                Record("Additional vent release ignored while another event is in progress (no queue): " + type.enemyName);
                return;
            }

            // Respect the one-pending-scan policy. ConsumeAllPresentEnemies
            // prevents the next automatic cycle from treating monsters that are
            // already visible when the pending photo finally becomes Ready.
            if (ThreatComputerScreenPresenter.IsCaptureBlocked)
            {
                // The released enemy is consumed first, because it may still be in its exit
                // animation and would then be skipped by ConsumeAllPresentEnemies.
                ConsumeReleasedVentTarget(vent);
                ConsumeAllPresentEnemies();
                Record("Vent release ignored while photo pending/printing (no queue): " + type.enemyName);
                return;
            }

            // Window is armed for THIS spawn only. Even if idle/heartbeat or
            // another debug path already processed an enemy of this type, a
            // real vent release schedules a new photo.
            _firstVentReleaseObserved = true;
            // Arming clears any fallback candidate timing. While this event is pending, Tick's
            // vent branch returns before the fallback scan is reached.
            _firstVentReleaseAt = Time.time;
            _firstVentPosition = vent.transform.position;
            _firstVentEnemyType = type;
            _firstObservedIndoor = null;
            _firstObservedEligibleAt = -1f;
            PhotoCaptureProfiler.NoteSpawn(type.enemyName, "vent-release");
            Record("Indoor vent spawn released: type=" + type.enemyName + " vent=" + vent.name +
                "; automatic photo scheduled after " + _automaticSpawnDelay.Value.ToString("F2") + "s");
        }

        /// <summary>
        /// Marks as handled every eligible enemy that has finished its vent exit or has no exit
        /// animation time; enemies still emerging are left unhandled so a later event can
        /// photograph them. The unsorted object list is used because order does not matter here.
        /// </summary>
        private void ConsumeAllPresentEnemies()
        {
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (IsEligible(enemy) && (enemy.ventAnimationFinished || enemy.exitVentAnimationTime <= 0f))
                {
                    _handledAutomaticEnemies.Add(enemy.GetInstanceID());
                }
            }
        }

        /// <summary>
        /// Marks the nearest unhandled eligible enemy of the vent's type within 25 m of the vent.
        /// Example: matching enemies at 4 m and 30 m mark the 4 m one; a single match at 30 m marks
        /// nothing.
        /// </summary>
        private void ConsumeReleasedVentTarget(EnemyVent vent)
        {
            EnemyAI released = null;
            float bestSq = 625f; // 25 m, squared.
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (!IsEligible(enemy) || enemy.enemyType != vent.enemyType || _handledAutomaticEnemies.Contains(enemy.GetInstanceID()))
                    continue;
                float distanceSq = (enemy.transform.position - vent.transform.position).sqrMagnitude;
                if (distanceSq < bestSq)
                {
                    released = enemy;
                    bestSq = distanceSq;
                }
            }

            if (released != null)
            {
                _handledAutomaticEnemies.Add(released.GetInstanceID());
            }
        }

        /// <summary>
        /// True when any vent in RoundManager.allEnemyVents is occupied by the same enemy type; a
        /// missing RoundManager or vent list gives false.
        /// </summary>
        private static bool IsAssignedToOccupiedVent(EnemyAI enemy)
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.allEnemyVents == null)
            {
                return false;
            }

            foreach (EnemyVent vent in rm.allEnemyVents)
            {
                if (vent != null && vent.occupied && vent.enemyType == enemy.enemyType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the pending vent event and the fallback timing together. It leaves the handled
        /// set, the retry target and the retry count alone; callers reset those themselves where
        /// needed.
        /// </summary>
        private void ResetPendingAutomatic()
        {
            _firstVentReleaseObserved = false;
            _firstVentReleaseAt = 0f;
            _firstVentEnemyType = null;
            _firstVentPosition = Vector3.zero;
            _firstObservedIndoor = null;
            _firstObservedAt = 0f;
            _firstObservedEligibleAt = -1f;
        }

        /// <summary>
        /// Requires a present, enabled component on an object that is active in the hierarchy, not
        /// dead, and with an enemy type.
        /// </summary>
        private static bool IsLiving(EnemyAI enemy)
        {
            return enemy != null && enemy.enabled && enemy.gameObject.activeInHierarchy && !enemy.isEnemyDead && enemy.enemyType != null;
        }

        /// <summary>
        /// Eligible means living, not flagged as outside on the instance, and of a type that is
        /// neither an outdoor nor a daytime enemy; the instance flag and the type flags must both
        /// agree.
        /// </summary>
        private static bool IsEligible(EnemyAI enemy)
        {
            if (!IsLiving(enemy) || enemy == null || enemy.isOutside) return false;
            EnemyType type = enemy.enemyType;
            return type != null && !type.isOutsideEnemy && !type.isDaytimeEnemy;
        }

        /// <summary>
        /// Collects all eligible enemies and sorts them by squared distance to the local player, or
        /// to the world origin when there is no player. List.Sort is not stable, so enemies at
        /// equal distance may come back in any order.
        /// </summary>
        private List<EnemyAI> FindLivingIndoorEnemies()
        {
            var results = new List<EnemyAI>();
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (IsEligible(enemy))
                {
                    results.Add(enemy);
                }
            }

            Vector3 reference = Vector3.zero;
            if (StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null)
            {
                reference = StartOfRound.Instance.localPlayerController.transform.position;
            }
            results.Sort((a, b) => (a.transform.position - reference).sqrMagnitude.CompareTo((b.transform.position - reference).sqrMagnitude));
            return results;
        }

        /// <summary>
        /// Keeps the current selection while it is eligible; otherwise it selects and remembers the
        /// nearest eligible enemy, or null.
        /// </summary>
        private EnemyAI PickIndoorEnemy()
        {
            if (IsEligible(_selectedEnemy))
            {
                return _selectedEnemy;
            }

            List<EnemyAI> enemies = FindLivingIndoorEnemies();
            _selectedEnemy = enemies.Count > 0 ? enemies[0] : null;
            return _selectedEnemy;
        }

        /// <summary>
        /// Advances to the next enemy in the current distance order. A selection not in the list
        /// gives index -1, so (-1+1) % n picks the nearest. With three candidates and the selection
        /// at index 2, (2+1) % 3 wraps to index 0. The list is sorted again on each call, so the
        /// cycle order follows the player's current position.
        /// </summary>
        private void CycleTarget()
        {
            List<EnemyAI> candidates = FindLivingIndoorEnemies();
            if (candidates.Count == 0)
            {
                _selectedEnemy = null;
                Record("No living interior enemies to cycle");
                LogCensus("F7/O no targets");
                return;
            }

            int index = candidates.FindIndex(e => e == _selectedEnemy);
            _selectedEnemy = candidates[(index + 1) % candidates.Count];
            Record("Selected " + Describe(_selectedEnemy) + " [INDOOR] (" + candidates.Count + " eligible candidates)");
        }

        /// <summary>
        /// Entry point for every capture. It rejects a running capture, a blocked screen and the
        /// ship phase, then resolves the enemy; a named enemy that is no longer eligible is
        /// rejected outright instead of falling back to another target. On success _busy is set and
        /// CaptureAfterFrame starts on StartOfRound. The return value tells callers whether a
        /// capture began.
        /// </summary>
        private bool RequestCapture(string trigger, EnemyAI requestedEnemy = null)
        {
            if (ThreatComputerNetworkBridge.IsReplicaClient)
            {
                return false; // clients acquire no camera/private-layer resources
            }
            ThreatComputerScreenPresenter.AdvancePendingClock();
            if (_busy)
            {
                Record("Capture skipped: already busy (" + trigger + ")");
                return false;
            }
            // A new camera/HDRP event is suppressed while the decision
            // screen already has a pending or printed foreground scan. No queue.
            if (ThreatComputerScreenPresenter.IsCaptureBlocked)
            {
                Record("Capture skipped: a scan is PHOTO_PENDING or PRINTING; no queue (" + trigger + ")");
                return false;
            }
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                Record("Capture rejected: no active moon expedition (" + trigger + ")");
                return false;
            }

            // Manual requests pass no enemy and use PickIndoorEnemy; automatic ones pass the enemy
            // they chose.
            EnemyAI enemy = requestedEnemy == null ? PickIndoorEnemy() : (IsEligible(requestedEnemy) ? requestedEnemy : null);
            if (enemy == null)
            {
                Record("Capture rejected: no living interior enemy (" + trigger + ")");
                LogCensus("F6/P no target");
                return false;
            }

            // _busy is claimed before the coroutine starts. If the start fails, the catch below
            // releases it and closes the profiler and stall-monitor records.
            _busy = true;
            PhotoFrameStallMonitor.CaptureStarted(PhotoCaptureIsolation.Mode.ToString());
            Record("Capture queued from " + trigger + " for " + Describe(enemy) + " [INDOOR]");
            try
            {
                StartOfRound host = StartOfRound.Instance;
                if (host == null || !host.isActiveAndEnabled)
                {
                    throw new InvalidOperationException("StartOfRound coroutine host is unavailable");
                }
                // BeginCapture opens the profiling record that FinishCapture closes on the failure
                // path below, in the isolation branch of CaptureAfterFrame, or in
                // CompleteCaptureResult. The context string lists the effective flags after
                // research-mode masking.
                PhotoCaptureProfiler.BeginCapture(
                    Describe(enemy),
                    trigger,
                    "size=" + _width.Value + "x" + _height.Value + " style=" + _sceneStyle.Value
                    + " fullPhysicsSafety=True researchDiagnostics=" + ResearchMode
                    + " geometryResearch=" + (ResearchMode && _saveGeometryDiagnostics.Value)
                    + " edgeResearch=" + (ResearchMode && _saveEdgeMasks.Value)
                    + " rawOutput=" + (ResearchMode && _saveRaw.Value)
                    + " fileOutput=" + PhotoCaptureProfiler.WriteDiagnosticFiles
                    + " perspective=" + _enablePerspectiveBase.Value
                    + " edges=" + _enableStructuralEdges.Value
                    + " deferCpu=" + (_deferCpuProcessing.Value && !ResearchMode)
                    + " silhouettePhysics=" + (_silhouetteAwarePhysics.Value && !ResearchMode)
                    + " reuseSceneProxies=" + (_reuseTemporarySceneGeometry.Value && !ResearchMode)
                    + " maxCachedProxies=" + _maxCachedSceneProxies.Value
                    + " i35CaptureMode=" + _captureExecutionMode.Value
                    + " i35BudgetMs=" + _stagedFrameBudgetMs.Value.ToString("F1")
                    + " isolationMode=" + PhotoCaptureIsolation.Mode
                    + " nativeCleanup=" + PhotoCaptureIsolation.CleanupMode
                    + " i25FinalViewLegacy=" + PhotoCaptureIsolation.UseFinalViewLegacyReference(PhotoCaptureIsolation.Mode)
                    + " i25NormalFinalView=" + (PhotoCaptureIsolation.Mode == PhotoIsolationMode.Normal && PhotoCaptureIsolation.ExperimentalNormalFinalViewLegacyReference)
                    + " viewAndPassProfiling=True");
                // Unity runs a coroutine up to its first yield inside StartCoroutine, so
                // CaptureAfterFrame's first Record happens before this method returns.
                host.StartCoroutine(CaptureAfterFrame(enemy, trigger));
                // Only triggers that begin with Automatic clear the pending vent or fallback
                // event; manual captures leave automatic scheduling untouched.
                if (trigger.StartsWith("Automatic", StringComparison.Ordinal))
                {
                    ResetPendingAutomatic();
                }
                return true;
            }
            catch (Exception e)
            {
                _busy = false;
                PhotoCaptureProfiler.FinishCapture("coroutine-start-failed", false);
                PhotoFrameStallMonitor.CaptureFinished("coroutine-start-failed");
                _logger.LogError("[PhotoTest] Could not start capture coroutine: " + e);
                Record("Coroutine start failed: " + e.GetType().Name + ": " + e.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Drives a staged step enumerator by hand, one MoveNext per frame. Before each step it
        /// cancels on a round change, an ineligible target or the watchdog, and an exception or
        /// cancellation finishes the outcome as a failure. It yields the enumerator's own Current
        /// value, so whatever wait the step asked Unity for is honoured. It always leaves the
        /// outcome finished.
        /// </summary>
        private IEnumerator PumpStagedCapture(
            IEnumerator steps,
            PhotoStagedCaptureOutcome outcome,
            EnemyAI enemy,
            StartOfRound host,
            int generation,
            float timeoutSeconds)
        {
            float started = Time.realtimeSinceStartup;
            int stageFrames = 0;
            double largestSliceMs = 0d;
            // Published so Tick can dispose the enumerator on round exit.
            _activeStagedCapture = steps;
            try
            {
                while (true)
                {
                    string cancellation = "";
                    // A round change here covers a new generation, a replaced or disabled
                    // StartOfRound host, the ship phase and the cleared expedition flag.
                    if (generation != _roundGeneration || host == null || StartOfRound.Instance != host || host.inShipPhase || !host.isActiveAndEnabled || !_wasExpeditionActive)
                    {
                        cancellation = "i34 staged capture canceled: round changed";
                    }
                    else if (!IsEligible(enemy))
                    {
                        cancellation = "i34 staged capture canceled: target no longer eligible";
                    }
                    else if (Time.realtimeSinceStartup - started > timeoutSeconds)
                    {
                        cancellation = "i34 staged capture watchdog exceeded " + timeoutSeconds.ToString("F1") + "s";
                    }

                    if (cancellation.Length > 0)
                    {
                        outcome.Finish(false, null, cancellation, outcome.PlacementAudit);
                        PhotoCaptureProfiler.Event("i34-cancel:" + cancellation);
                        break;
                    }

                    bool hasMore = false;
                    // Each MoveNext is timed with Stopwatch ticks to find the longest main-thread
                    // slice.
                    long tick = System.Diagnostics.Stopwatch.GetTimestamp();
                    try
                    {
                        using (PhotoCaptureProfiler.Measure("i34.StagedMainThreadSlice"))
                        {
                            hasMore = steps.MoveNext();
                        }
                    }
                    catch (Exception e)
                    {
                        // A step that throws leaves hasMore false, so the loop ends once this
                        // slice has been timed.
                        outcome.Finish(false, null, "i34 staged photo exception: " + e.GetType().Name + ": " + e.Message, outcome.PlacementAudit);
                        PhotoCaptureProfiler.Event("i34-staged-exception:" + e.GetType().Name);
                    }

                    // Converts the tick difference to milliseconds: with a 10,000,000 Hz
                    // Stopwatch, 300,000 ticks give 30 ms. A slice of 75 ms or more gets a
                    // profiler event.
                    double sliceMs = (System.Diagnostics.Stopwatch.GetTimestamp() - tick) * 1000d / System.Diagnostics.Stopwatch.Frequency;
                    largestSliceMs = Math.Max(largestSliceMs, sliceMs);
                    if (sliceMs >= 75d)
                    {
                        PhotoCaptureProfiler.Event("i34-long-slice:" + sliceMs.ToString("F1") + "ms");
                    }
                    // The steps themselves may finish the outcome, so a finished outcome stops the
                    // pump even when the enumerator still has steps.
                    if (outcome.Finished || !hasMore)
                    {
                        break;
                    }
                    stageFrames++;
                    // The frame counter counts yields only, not the final step.
                    yield return steps.Current;
                }
            }
            finally
            {
                // The registration is cleared only if no other capture has replaced it. Dispose
                // also runs when Tick already disposed the same enumerator at round exit.
                if (ReferenceEquals(_activeStagedCapture, steps))
                {
                    _activeStagedCapture = null;
                }
                try
                {
                    if (steps is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
                catch (Exception e)
                {
                    PhotoCaptureProfiler.Event("i34-cleanup-exception:" + e.GetType().Name);
                    if (!outcome.Finished)
                    {
                        outcome.Finish(false, null, "i34 cleanup failed: " + e.Message, outcome.PlacementAudit);
                    }
                }

                // Statistics are recorded only for the current round; a pump from an old round
                // ends silently.
                if (generation == _roundGeneration)
                {
                    PhotoCaptureProfiler.Event("i34-staged-frames:" + stageFrames);
                    PhotoCaptureProfiler.RecordMilliseconds("i34.PeakMainThreadSlice", largestSliceMs);
                    PhotoCaptureProfiler.RecordMilliseconds("i35.PeakMainThreadSlice", largestSliceMs);
                    Record("[i35] stages yielded=" + stageFrames + " longestSliceMs=" + largestSliceMs.ToString("F2") + " wallSeconds=" + (Time.realtimeSinceStartup - started).ToString("F2"));
                    PhotoFrameStallMonitor.Mark("i34-stage-pump-exit");
                }
            }

            // Ensures callers never see an unfinished outcome, for example when the enumerator
            // ended without finishing it.
            if (!outcome.Finished)
            {
                outcome.Finish(false, null, "i34 staged capture ended without final outcome", outcome.PlacementAudit);
            }
        }

        /// <summary>
        /// Capture coroutine. It waits for the end of the next frame, checks eligibility again, and
        /// runs the staged or synchronous capture. It then either stops in diagnostic-only
        /// isolation, hands the result to CompleteDeferredCapture, or completes it here. On the
        /// staged path, a scan rejected for zero visible enemy pixels is retried from a different
        /// camera position until the policy or the shared timeout forbids it.
        /// </summary>
        private IEnumerator CaptureAfterFrame(EnemyAI enemy, string trigger)
        {
            Record("Capture coroutine entered: " + Describe(enemy) + "; waiting one full frame for animation/render sync");
            // Yielding null resumes on the next frame, and WaitForEndOfFrame then waits until that
            // frame has finished rendering, so capture begins after that frame's update and
            // rendering.
            yield return null;
            yield return new WaitForEndOfFrame();
            Record("Capture coroutine resumed after end-of-frame: " + Describe(enemy));
            PhotoCaptureProfiler.Event("after-end-of-frame");
            PhotoFrameStallMonitor.Mark("capture-after-end-of-frame");

            bool captured = false;
            string failure = "";
            string placementAudit = "";
            CaptureResult result = null;
            // An enemy that died or left during the wait ends the capture with captured false and
            // a failure message, which CompleteCaptureResult logs.
            if (!IsEligible(enemy))
            {
                failure = "target was no longer living/eligible after frame";
                Record("Capture stopped: " + failure);
            }
            else
            {
                Record("HDRP capture pipeline started: " + Describe(enemy) + " [INDOOR]");
                // Staged execution is used only in Normal isolation mode,
                // for non-Legacy scenes and outside research mode.
                bool useStaged = _captureExecutionMode.Value == PhotoCaptureExecutionMode.Staged
                    && PhotoCaptureIsolation.Mode == PhotoIsolationMode.Normal
                    && _sceneStyle.Value != PhotoSceneStyle.Legacy
                    && PhotoCaptureIsolation.UseFinalViewLegacyReference(PhotoIsolationMode.Normal)
                    && !ResearchMode;
                // Beyond the conditions noted above, the configured mode must be Staged and
                // PhotoCaptureIsolation.UseFinalViewLegacyReference must accept Normal mode;
                // otherwise the synchronous TryCapture runs.
                if (useStaged)
                {
                    // State shared across retries: the generation at the start, a single start
                    // time so the timeout covers all attempts, and the rejected camera positions
                    // passed to each new attempt.
                    int captureRoundGeneration = _roundGeneration;
                    float stagedStartedAt = Time.realtimeSinceStartup;
                    int emptyRetries = 0;
                    bool retriesExhausted = false;
                    List<Vector3> emptyEyes = new List<Vector3>();
                    PhotoStagedCaptureOutcome stagedOutcome;
                    while (true)
                    {
                        // Each attempt gets a fresh outcome object; only the last one is read
                        // after the loop.
                        stagedOutcome = new PhotoStagedCaptureOutcome();
                        // Test-only: one-shot when enabled.
                        bool deliberateZero = _zeroVisibleTestProbe.ShouldOffer(useStaged, emptyRetries);
                        // Arguments match the synchronous path, except that deferred CPU
                        // processing is passed without the research mask because this branch only
                        // runs with research mode off. emptyEyes and the probe flag steer the
                        // retry behaviour.
                        IEnumerator steps = HDRPPhotoCapture.TryCaptureStagedSteps(
                            enemy,
                            _width.Value,
                            _height.Value,
                            _saveRaw.Value && ResearchMode,
                            _sceneStyle.Value,
                            _maxSceneMeshes.Value,
                            _maxSceneTriangles.Value,
                            _scanMaterialStyle.Value,
                            _radarSpacing.Value,
                            _radarLineWidth.Value,
                            _saveGeometryDiagnostics.Value && ResearchMode,
                            _diagnosticPixelStep.Value,
                            _enablePerspectiveBase.Value,
                            _meshRasterTriangleBudget.Value,
                            _deferCpuProcessing.Value,
                            _silhouetteAwarePhysics.Value && !ResearchMode,
                            _reuseTemporarySceneGeometry.Value && !ResearchMode,
                            new PhotoDistanceToneSettings(
                                _toneNearMeters.Value,
                                _toneFarMeters.Value,
                                _toneNearGreen.Value,
                                _toneFalloffPower.Value,
                                _toneNormalVariation.Value),
                            new PhotoRadarEdgeSettings
                            {
                                Enabled = _enableStructuralEdges.Value,
                                Strength = _edgeStrength.Value,
                                ThicknessPixels = _edgeThickness.Value,
                                DepthAbsolute = _depthEdgeAbsolute.Value,
                                DepthRelative = _depthEdgeRelative.Value,
                                NormalDegrees = _normalEdgeDegrees.Value,
                                ContourStrength = _contourStrength.Value,
                                ContourSpacing = _contourSpacing.Value,
                                SaveEdgeMasks = _saveEdgeMasks.Value && ResearchMode,
                                PixelateMonsterSilhouette = _pixelateMonsterSilhouette.Value,
                                MonsterPixelBlockSize = _monsterPixelBlockSize.Value,
                                MonsterPixelationStrength = _monsterPixelationStrength.Value
                            },
                            PhotoCaptureIsolation.Mode,
                            stagedOutcome,
                            _stagedFrameBudgetMs.Value,
                            emptyEyes,
                            deliberateZero);
                        // Remaining time of the shared timeout. Example: an 8 s timeout with 3.5 s
                        // already used leaves 4.5 s for this attempt. Zero or less finishes the
                        // outcome as failed without starting the attempt.
                        var watchdog = _stagedCaptureTimeoutSeconds.Value - (Time.realtimeSinceStartup - stagedStartedAt);
                        if (watchdog <= 0f)
                        {
                            stagedOutcome.Finish(false, null, "i36 empty-view retry capture watchdog expired", "");
                            break;
                        }
                        yield return PumpStagedCapture(
                            steps,
                            stagedOutcome,
                            enemy,
                            StartOfRound.Instance,
                            captureRoundGeneration,
                            watchdog);
                        // A round change during the pump ends the coroutine without completion;
                        // Tick has already released _busy.
                        if (captureRoundGeneration != _roundGeneration)
                        {
                            yield break;
                        }
                        CaptureResult attemptResult = stagedOutcome.Result;
                        // The probe is consumed as soon as an outcome reports that it fired,
                        // before the retry decision is made.
                        if (stagedOutcome.ZeroVisibleTestProbeFired)
                        {
                            _zeroVisibleTestProbe.MarkUsed();
                            Record("[i37 TEST] One-shot simulated zero-visible capture rejection fired (real GPU mask nonempty and unchanged); running real i36 alternate-eye retry.");
                            PhotoCaptureProfiler.Event("i37-TEST-one-shot-consumed");
                        }
                        // Only a scan failure with the zero-visible prefix leads to a retry; a
                        // success, a missing result or any other failure leaves the loop.
                        if (attemptResult == null || !attemptResult.ScanFailure.StartsWith("i36 ZERO_VISIBLE_MONSTER_PIXELS", StringComparison.Ordinal))
                        {
                            break;
                        }
                        // Logs the eye position and the enemy-only pixel count of each rejected
                        // attempt; if Diagnostics is null, the count prints empty.
                        Record((stagedOutcome.ZeroVisibleTestProbeFired ? "[i37 TEST] simulated zero-visible mask: attempt=" : "[i36] zero-visible GPU mask: attempt=") + (emptyRetries + 1) + " eye=" + attemptResult.CameraPosition.ToString("F3") + " classification=" + attemptResult.ScanFailure + " enemyOnlyPixels=" + attemptResult.Diagnostics?.MonsterOnlyWhitePixels);
                        PhotoCaptureProfiler.Event("i36-zero-mask-capture-rejected:" + emptyRetries);
                        // The enemy-only, visible-mask and class PNGs are written only when the
                        // enemy-only image exists, file output is enabled and a folder is
                        // available. A write error is recorded and does not stop the retry.
                        if (attemptResult.Diagnostics?.MonsterOnlyWhitePng != null && PhotoCaptureProfiler.WriteDiagnosticFiles && !string.IsNullOrEmpty(_folder))
                        {
                            try
                            {
                                string diagnosticShot = "i36_empty_monster_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_attempt" + (emptyRetries + 1) + "_ENEMY_ONLY.png";
                                File.WriteAllBytes(Path.Combine(_folder, diagnosticShot), attemptResult.Diagnostics.MonsterOnlyWhitePng);
                                // The shared prefix is the file name without its suffix, so the
                                // three images of one attempt sort together.
                                string diagnosticPrefix = diagnosticShot.Substring(0, diagnosticShot.Length - "_ENEMY_ONLY.png".Length);
                                if (attemptResult.Diagnostics.ScanSilhouetteMaskPng != null)
                                {
                                    File.WriteAllBytes(Path.Combine(_folder, diagnosticPrefix + "_VISIBLE_MASK.png"), attemptResult.Diagnostics.ScanSilhouetteMaskPng);
                                }
                                if (attemptResult.Diagnostics.ScanClassPng != null)
                                {
                                    File.WriteAllBytes(Path.Combine(_folder, diagnosticPrefix + "_WORLD_CLASS.png"), attemptResult.Diagnostics.ScanClassPng);
                                }
                                Record("[i36] conditional GPU diagnostic triplet saved: " + diagnosticPrefix);
                            }
                            catch (Exception e)
                            {
                                Record("[i36] isolated monster diagnostic write failed: " + e.GetType().Name);
                            }
                        }
                        // MayRetryEmpty decides from the retries so far and the elapsed shared
                        // time, and an ineligible enemy also ends retrying. The last zero-visible
                        // outcome is then used as the result.
                        if (!PhotoStagedVisibilityPolicy.MayRetryEmpty(
                                emptyRetries,
                                Time.realtimeSinceStartup - stagedStartedAt,
                                _stagedCaptureTimeoutSeconds.Value)
                            || !IsEligible(enemy))
                        {
                            retriesExhausted = true;
                            break;
                        }
                        emptyRetries++;
                        // The rejected camera position is remembered so the next attempt must
                        // choose another one.
                        emptyEyes.Add(attemptResult.CameraPosition);
                        PhotoCaptureProfiler.Event("i36-retry-strict-alternate:" + emptyRetries);
                        Record("[i36] retrying with another strictly validated camera; count=" + emptyRetries + "/2");
                        // One frame passes between attempts.
                        yield return null;
                    }
                    // Only logged when retrying stopped on the policy or eligibility check, not
                    // when an attempt succeeded or failed for another reason.
                    if (retriesExhausted)
                    {
                        Record("[i36] no more zero-silhouette retries; preserving prior displayed image");
                    }
                    PhotoCaptureProfiler.Event("i36-empty-visible-retries:" + emptyRetries);
                    // A capture counts only if the outcome finished successfully; the rest of the
                    // outcome is copied for completion below.
                    captured = stagedOutcome.Success && stagedOutcome.Finished;
                    result = stagedOutcome.Result;
                    failure = stagedOutcome.Error;
                    placementAudit = stagedOutcome.PlacementAudit;
                    // These two flags only feed the log line: they show whether a deferred CPU job
                    // or an immediately usable final scan came back.
                    bool stagedCore = captured && result != null && result.DeferredCpu != null && string.IsNullOrEmpty(result.ScanFailure);
                    bool stagedScan = captured && result != null && result.HasScan && string.IsNullOrEmpty(result.ScanFailure) && result.ScanFinalPng != null;
                    Record("[i36] staged execution completed: captureCore=" + captured + " deferredWorker=" + stagedCore + " immediateValidatedScan=" + stagedScan + " scanFailure=" + (result != null && !string.IsNullOrEmpty(result.ScanFailure) ? result.ScanFailure : "none") + " reason=" + (string.IsNullOrEmpty(failure) ? "none" : failure));
                }
                else
                {
                    // Synchronous path: any exception becomes a failure string, and captured stays
                    // false.
                    try
                    {
                        using (PhotoCaptureProfiler.Measure("SynchronousTryCapture"))
                        {
                            // TryCapture fills the result, failure and placement audit through out
                            // parameters. The deferred flag is masked by research mode here, so
                            // research captures finish synchronously.
                            captured = HDRPPhotoCapture.TryCapture(
                                enemy,
                                _width.Value,
                                _height.Value,
                                _saveRaw.Value && ResearchMode,
                                _sceneStyle.Value,
                                _maxSceneMeshes.Value,
                                _maxSceneTriangles.Value,
                                _scanMaterialStyle.Value,
                                _radarSpacing.Value,
                                _radarLineWidth.Value,
                                _saveGeometryDiagnostics.Value && ResearchMode,
                                _diagnosticPixelStep.Value,
                                _enablePerspectiveBase.Value,
                                _meshRasterTriangleBudget.Value,
                                _deferCpuProcessing.Value && !ResearchMode,
                                _silhouetteAwarePhysics.Value && !ResearchMode,
                                _reuseTemporarySceneGeometry.Value && !ResearchMode,
                                new PhotoDistanceToneSettings(
                                    _toneNearMeters.Value,
                                    _toneFarMeters.Value,
                                    _toneNearGreen.Value,
                                    _toneFalloffPower.Value,
                                    _toneNormalVariation.Value),
                                new PhotoRadarEdgeSettings
                                {
                                    Enabled = _enableStructuralEdges.Value,
                                    Strength = _edgeStrength.Value,
                                    ThicknessPixels = _edgeThickness.Value,
                                    DepthAbsolute = _depthEdgeAbsolute.Value,
                                    DepthRelative = _depthEdgeRelative.Value,
                                    NormalDegrees = _normalEdgeDegrees.Value,
                                    ContourStrength = _contourStrength.Value,
                                    ContourSpacing = _contourSpacing.Value,
                                    SaveEdgeMasks = _saveEdgeMasks.Value && ResearchMode,
                                    PixelateMonsterSilhouette = _pixelateMonsterSilhouette.Value,
                                    MonsterPixelBlockSize = _monsterPixelBlockSize.Value,
                                    MonsterPixelationStrength = _monsterPixelationStrength.Value
                                },
                                PhotoCaptureIsolation.Mode,
                                out result,
                                out failure,
                                out placementAudit);
                        }
                    }
                    catch (Exception e)
                    {
                        failure = "capture exception " + e.GetType().Name + ": " + e.Message;
                        Record("Capture exception: " + failure, true);
                    }
                }
                // Both paths reach these marks unless the staged path stopped on a round change.
                PhotoCaptureProfiler.Event("hdrp-snapshot-returned");
                PhotoFrameStallMonitor.Mark("hdrp-capture-returned");
            }

            // Diagnostic-only isolation never delivers a photo. It logs the view and pass traces,
            // marks the enemy handled, clears retries and pending events, releases _busy and
            // closes the profiler record itself, so CompleteCaptureResult is not called.
            if (PhotoCaptureIsolation.DiagnosticOnly)
            {
                if (result != null)
                {
                    Record("[CaptureIsolation] i23 viewTrace=" + result.DiagnosticViewTrace
                        + " altLegacyRendered=" + result.DiagnosticAlternateLegacyRendered
                        + " altLegacySkipped=" + result.DiagnosticAlternateLegacySkipped
                        + " finalViewLegacy=" + result.DiagnosticFinalViewLegacy
                        + " firstViewFallback=" + result.DiagnosticLegacyFallbackFirstView
                        + " referenceAligned=" + result.DiagnosticLegacyAlignedToScan
                        + " legacyRenderCount=" + result.DiagnosticLegacyRenderCount
                        + " referenceEye=" + result.DiagnosticLegacyReferenceEye
                        + " passTrace=" + result.DiagnosticPassTrace
                        + " scanFailure=" + (result.ScanFailure.Length == 0 ? "none" : result.ScanFailure));
                }
                // Marking the enemy handled keeps automatic scheduling from photographing it again
                // in isolation runs.
                _handledAutomaticEnemies.Add(enemy.GetInstanceID());
                _autoPlacementRetryTarget = null;
                _autoPlacementRetryCount = 0;
                ResetPendingAutomatic();
                Record("[CaptureIsolation] " + PhotoCaptureIsolation.Mode + " outcome="
                    + (captured ? "pipeline reached selected stop" : "rejected: " + failure)
                    + "; NO PHOTO DELIVERED, no UI/alarm state changes.");
                _busy = false;
                PhotoCaptureProfiler.FinishCapture("isolation-" + PhotoCaptureIsolation.Mode + (captured ? "-completed" : "-rejected:" + failure), false);
                PhotoFrameStallMonitor.CaptureFinished("isolation-" + PhotoCaptureIsolation.Mode);
                yield break;
            }

            // A result with a frozen CPU request is finished in a separate coroutine. This one
            // ends, and _busy stays set until that coroutine completes or the round ends. The
            // generation passed is the one current at this moment.
            if (captured && result != null && result.DeferredCpu != null)
            {
                try
                {
                    StartOfRound host = StartOfRound.Instance;
                    if (host == null || !host.isActiveAndEnabled)
                    {
                        throw new InvalidOperationException("Coroutine host unavailable before CPU processing");
                    }
                    host.StartCoroutine(CompleteDeferredCapture(host, enemy, trigger, result, placementAudit, _roundGeneration));
                    yield break;
                }
                catch (Exception e)
                {
                    // If the worker coroutine cannot start, the deferred request is dropped and
                    // the failure is stored as ScanFailure. captured stays true, so
                    // CompleteCaptureResult takes the captured branch but submits nothing, because
                    // the scan has a failure.
                    failure = "could not start CPU worker: " + e.GetType().Name + ": " + e.Message;
                    result.ScanFailure = failure;
                    result.DeferredCpu = null;
                }
            }
            CompleteCaptureResult(enemy, trigger, captured, result, failure, placementAudit);
        }

        /// <summary>
        /// Runs the frozen pixel work on a thread-pool task and polls it once per frame. The photo
        /// is rejected on timeout, round change, cancellation, fault or a finalization exception.
        /// When the task succeeds, the image is finished on the main thread through
        /// HDRPPhotoCapture.FinishDeferred. Unless the round changed, the accepted flag is then
        /// passed to CompleteCaptureResult as the captured value.
        /// </summary>
        private IEnumerator CompleteDeferredCapture(StartOfRound host, EnemyAI enemy, string trigger, CaptureResult result, string placementAudit, int roundGeneration)
        {
            PhotoDeferredCpuRequest frozen = null;
            var token = new System.Threading.CancellationTokenSource();
            // Registered before the task starts, so round exit in Tick can cancel it.
            _activeCpuCancellation = token;
            System.Threading.Tasks.Task<PhotoDeferredCpuResult> task = null;
            long workerScheduledTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            string failure = "";
            bool accepted = true;
            try
            {
                frozen = result.DeferredCpu;
                PhotoCaptureProfiler.Event("cpu-worker-scheduled");
                PhotoFrameStallMonitor.Mark("cpu-worker-scheduled");
                workerScheduledTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                // The same token goes to the work and to Task.Run, so a token cancelled before the
                // task starts leaves the task in the canceled state.
                task = System.Threading.Tasks.Task.Run(() => frozen.Execute(token.Token), token.Token);
                PhotoCaptureProfiler.Event("cpu-worker-started");
            }
            catch (Exception e)
            {
                accepted = false;
                failure = "CPU worker unavailable: " + e.GetType().Name + ": " + e.Message;
            }

            // A null task means scheduling threw; the failure is already set and polling is
            // skipped.
            if (task != null)
            {
                // The timeout is measured from here in real time, not from when the worker thread
                // actually began.
                float workerStartedAt = Time.realtimeSinceStartup;
                while (!task.IsCompleted)
                {
                    // Example: with the 20 s default, a task still running 20 real seconds after
                    // polling began is cancelled and the photo rejected. The task is not awaited
                    // further, and its result is never used.
                    if (Time.realtimeSinceStartup - workerStartedAt > _deferredCpuTimeout.Value)
                    {
                        accepted = false;
                        failure = "CPU snapshot exceeded " + _deferredCpuTimeout.Value.ToString("F1") + "s watchdog";
                        token.Cancel();
                        break;
                    }
                    // These round checks mirror PumpStagedCapture; stopping here also rejects the
                    // photo.
                    if (StartOfRound.Instance != host || !host.isActiveAndEnabled || host.inShipPhase || !_wasExpeditionActive || roundGeneration != _roundGeneration)
                    {
                        accepted = false;
                        failure = "round ended before CPU snapshot finished";
                        token.Cancel();
                        break;
                    }
                    yield return null;
                }

                try
                {
                    if (accepted)
                    {
                        // Checked again after the loop, because the loop can exit on IsCompleted
                        // in a frame where it did not reach the round check.
                        if (roundGeneration != _roundGeneration || StartOfRound.Instance != host || host.inShipPhase)
                        {
                            accepted = false;
                            failure = "round changed during CPU snapshot processing";
                        }
                    }
                    if (accepted)
                    {
                        // Canceled is tested before faulted and success; any other completed state
                        // is treated as unexpected and rejected.
                        if (task.IsCanceled)
                        {
                            accepted = false;
                            failure = "CPU worker canceled";
                        }
                        else if (task.IsFaulted)
                        {
                            accepted = false;
                            failure = "CPU worker failed: " + task.Exception?.GetBaseException().Message;
                        }
                        else if (task.IsCompletedSuccessfully)
                        {
                            PhotoDeferredCpuResult cpu = task.Result;
                            PhotoCaptureProfiler.RecordWorkerTimeline(workerScheduledTicks, cpu.WorkerStartedTicks, cpu.WorkerFinishedTicks, cpu.WorkerThreadId, cpu.WorkerAllocatedBytes);
                            PhotoCaptureProfiler.Event("cpu-worker-complete");
                            PhotoFrameStallMonitor.Mark("cpu-worker-result-observed");
                            PhotoCaptureProfiler.RecordMilliseconds("DeferredCpuMeshRaster", cpu.RasterMs);
                            PhotoCaptureProfiler.RecordMilliseconds("DeferredCpuPerspective", cpu.ComposeMs);
                            PhotoCaptureProfiler.RecordMilliseconds("DeferredCpuEdges", cpu.EdgeMs);
                            PhotoCaptureProfiler.RecordMilliseconds("DeferredCpuEdgeComposite", cpu.EdgeCompositeMs);
                            PhotoCaptureProfiler.RecordMilliseconds("DeferredCpuMonsterPixelation", cpu.PixelationMs);
                            PhotoCaptureProfiler.RecordMilliseconds("DeferredCpuTotal", cpu.TotalMs);
                            using (PhotoCaptureProfiler.Measure("MainThreadFinalImageEncode"))
                            {
                                // The final encoding happens here on the Unity main thread, after
                                // all worker timings are recorded.
                                HDRPPhotoCapture.FinishDeferred(result, cpu);
                            }
                            PhotoCaptureProfiler.Event("image-encoded");
                            Record("[CapturePerf] ASYNC CPU job completed: raster=" + cpu.RasterMs.ToString("F1")
                                + "ms perspective=" + cpu.ComposeMs.ToString("F1")
                                + "ms edges=" + cpu.EdgeMs.ToString("F1")
                                + "ms pixelation=" + cpu.PixelationMs.ToString("F1")
                                + "ms total=" + cpu.TotalMs.ToString("F1")
                                + "ms workerThread=" + cpu.WorkerThreadId + " across frames; photo ready.");
                        }
                        else
                        {
                            accepted = false;
                            failure = "unexpected incomplete CPU task";
                        }
                    }
                }
                catch (Exception e)
                {
                    accepted = false;
                    failure = "deferred image finalization failed: " + e.GetType().Name + ": " + e.Message;
                }
            }

            // Cancelling after completion has no effect on a finished task, and it makes sure an
            // abandoned worker sees the request. The shared field is cleared only if it still
            // refers to this source, and then the source is disposed.
            token.Cancel();
            if (ReferenceEquals(_activeCpuCancellation, token))
            {
                _activeCpuCancellation = null;
            }
            token.Dispose();
            // A round that has changed ends here without completion, relying on the reset Tick
            // already performed.
            if (roundGeneration != _roundGeneration)
            {
                yield break;
            }
            // A rejected job drops the frozen request and stores the reason, so the completion
            // step sees a failed capture.
            if (!accepted)
            {
                result.DeferredCpu = null;
                result.ScanFailure = failure;
                // Logged as an error so rejections show even without verbose logging.
                Record("[CapturePerf] ASYNC photo rejected: " + failure, true);
            }
            CompleteCaptureResult(enemy, trigger, accepted, result, failure, placementAudit);
        }

        /// <summary>
        /// Final step of every non-isolation capture that is still in its round. It first blocks a
        /// scan verified to show no enemy pixels, then handles either failure, with a bounded
        /// placement retry for automatic triggers, or success, with submission to the screen, logs
        /// and optional file export. The finally block releases _busy, closes the profiler and
        /// stall records, and consumes an automatic event that produced no pending photo and
        /// scheduled no retry.
        /// </summary>
        private void CompleteCaptureResult(EnemyAI enemy, string trigger, bool captured, CaptureResult result, string failure, string placementAudit)
        {
            bool presentedCapturedPhoto = false;
            string captureOutcome = "stopped";
            try
            {
                // Last gate before publication for non-Legacy captures in Normal isolation. If the
                // policy rates the completed visible mask as verified empty and no scan failure is
                // set, the final PNG and the deferred request are removed. captured stays true, so
                // the outcome is logged as captured, but nothing is submitted.
                if (captured && result != null && _sceneStyle.Value != PhotoSceneStyle.Legacy && PhotoCaptureIsolation.Mode == PhotoIsolationMode.Normal
                    && result.Diagnostics != null && PhotoStagedVisibilityPolicy.IsVerifiedEmpty(
                        result.Diagnostics.VisibleSilhouettePixels,
                        result.Diagnostics.VisibleMaskCompleted,
                        !string.IsNullOrEmpty(result.Diagnostics.Failure))
                    && string.IsNullOrEmpty(result.ScanFailure))
                {
                    result.ScanFailure = "i36 ZERO_VISIBLE_MONSTER_PIXELS:publication-safety-gate";
                    result.ScanFinalPng = null;
                    result.DeferredCpu = null;
                    PhotoCaptureProfiler.Event("i36-final-publish-zero-mask-blocked");
                    Record("[i36] refused zero-silhouette image at final publication; previous completed image retained");
                }
                if (!captured)
                {
                    captureOutcome = "failed:" + failure;
                    Record("HDRP capture failed: " + failure, true);
                    // Placement failures save the rejection audit when file output is on.
                    // Automatic triggers retry the same enemy after 3 s, at most twice: the first
                    // failure raises the count to 1 and the second to 2. A third failure finds the
                    // count at 2 and schedules nothing, so the finally block consumes the event.
                    // Manual triggers never retry.
                    if (failure.StartsWith("camera placement:", StringComparison.Ordinal))
                    {
                        SavePlacementAudit(null, placementAudit, true);
                        if (trigger.StartsWith("Automatic", StringComparison.Ordinal) && _autoPlacementRetryCount < 2 && IsEligible(enemy))
                        {
                            _autoPlacementRetryCount++;
                            _autoPlacementRetryTarget = enemy;
                            _nextAutoPlacementRetryAt = Time.time + 3.0f;
                            Record("StrictInterior no safe view; scheduled bounded automatic retry #" + _autoPlacementRetryCount + " in 3s");
                        }
                    }
                }
                else if (result != null)
                {
                    captureOutcome = "captured";
                    // Extra trace, written only when the experimental final-view reference is
                    // enabled in Normal isolation.
                    if (PhotoCaptureIsolation.Mode == PhotoIsolationMode.Normal && PhotoCaptureIsolation.ExperimentalNormalFinalViewLegacyReference && _sceneStyle.Value != PhotoSceneStyle.Legacy)
                    {
                        Record("[FinalViewLegacy] i25 Normal final-view result: referenceEye=" + result.DiagnosticLegacyReferenceEye + " finalEye=" + result.CameraPosition.ToString("F3") + " legacyRenderCount=" + result.DiagnosticLegacyRenderCount + " referenceAligned=" + result.DiagnosticLegacyAlignedToScan + " firstViewFallback=" + result.DiagnosticLegacyFallbackFirstView + " attempts=" + result.ScanGeometryAttempts + " alternates=" + result.ScanAlternateViewsUsed + " gpuMasks=" + (result.Diagnostics != null && result.Diagnostics.ClassMaskCompleted && result.Diagnostics.VisibleMaskCompleted) + " physics=" + (result.Diagnostics != null && result.Diagnostics.PhysicsReferenceCompleted) + " scanFailure=" + (string.IsNullOrEmpty(result.ScanFailure) ? "none" : result.ScanFailure));
                    }
                    try
                    {
                        // Only a successful scan with a final PNG is offered to the presenter, and
                        // its return value decides whether the photo is accepted.
                        if (result.HasScan && string.IsNullOrEmpty(result.ScanFailure) && result.ScanFinalPng != null)
                        {
                            using (PhotoCaptureProfiler.Measure("PresenterSubmit"))
                            {
                                presentedCapturedPhoto = ThreatComputerScreenPresenter.SubmitCapturedPhoto(result.ScanFinalPng);
                            }
                        }
                        // Besides this enemy, ConsumeAllPresentEnemies marks every emerged
                        // eligible enemy, and retries and pending events are cleared.
                        if (presentedCapturedPhoto)
                        {
                            captureOutcome = "accepted";
                            PhotoCaptureProfiler.Event("photo-pending");
                            // Only the accepted image owns/consumes the event.
                            // A rejected scan must not silently destroy queued
                            // or unseen custody spawns in a multi-spawn round.
                            _handledAutomaticEnemies.Add(enemy.GetInstanceID());
                            // Enemies still in their vent-exit animation remain unhandled and can
                            // start a new event later.
                            ConsumeAllPresentEnemies();
                            _autoPlacementRetryTarget = null;
                            _autoPlacementRetryCount = 0;
                            ResetPendingAutomatic();
                            Record("Accepted scan consumed spawn instance " + enemy.GetInstanceID() + "; stale vent/fallback events canceled; subsequent new spawns still eligible.");
                        }
                    }
                    catch (Exception e)
                    {
                        // A presenter exception is logged; the photo counts as not accepted, and
                        // the remaining logging still runs.
                        Record("Display-preview transfer failed: " + e.Message, true);
                    }
                    // The publication summary is written only in Staged mode, even when this
                    // capture came from the synchronous path.
                    if (_captureExecutionMode.Value == PhotoCaptureExecutionMode.Staged)
                    {
                        Record("[i36] photo publication=" + (presentedCapturedPhoto ? "ACCEPTED_PENDING" : "NOT_SUBMITTED") + " coreCapture=" + captured + " hasScan=" + result.HasScan + " scanFailure=" + (string.IsNullOrEmpty(result.ScanFailure) ? "none" : result.ScanFailure));
                    }
                    // The physics summary is recorded for every captured result that carries
                    // diagnostics, whether or not files are written.
                    if (result.Diagnostics != null)
                    {
                        var diag = result.Diagnostics;
                        Record("[CapturePerf] SAFETY physicsRays=" + diag.PhysicsRayTests
                            + " skippedEmptyBlocks=" + diag.PhysicsRaySkipped
                            + " silhouetteOnly=" + diag.SilhouetteAwarePhysics
                            + " physicsHits=" + diag.PhysicsRayHits
                            + " raySaturated=" + diag.PhysicsRaySaturations
                            + " possibleSilhouetteLeakPixels=" + diag.SuspectedSilhouetteLeaks
                            + " referenceTimeMs=" + diag.PhysicsMilliseconds
                            + " accepted=" + (result.HasScan && string.IsNullOrEmpty(result.ScanFailure))
                            + " researchPngs=" + ResearchMode);
                    }
                    // The scan styles log a fallback when no usable scan exists; in that case the
                    // presenter was given nothing.
                    if ((_sceneStyle.Value == PhotoSceneStyle.Compare || _sceneStyle.Value == PhotoSceneStyle.SyntheticScan)
                        && (!result.HasScan || !string.IsNullOrEmpty(result.ScanFailure)))
                    {
                        Record("SCAN FALLBACK: " + (result.ScanFailure.Length > 0 ? result.ScanFailure : "no scan image produced") + " (legacy image retained; no unsafe x-ray scan displayed)", true);
                    }
                    // File export needs both a folder and WriteDiagnosticFiles. When files are
                    // wanted but the folder is missing, only an error note is recorded.
                    if (string.IsNullOrEmpty(_folder) || !PhotoCaptureProfiler.WriteDiagnosticFiles)
                    {
                        if (PhotoCaptureProfiler.WriteDiagnosticFiles && string.IsNullOrEmpty(_folder))
                        {
                            Record("Optional image export unavailable; in-memory photo and multiplayer unaffected", true);
                        }
                    }
                    else
                    {
                        using (PhotoCaptureProfiler.Measure("DiagnosticFileIO"))
                        {
                            // The name is shot_ plus the counter padded to four digits plus the
                            // UTC timestamp, for example shot_0001_ followed by the time. The
                            // counter is shared with failed placement audits.
                            string shot = "shot_" + (++_captureNumber).ToString("D4") + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                            bool hasScan = result.HasScan && string.IsNullOrEmpty(result.ScanFailure);
                            // The primary GREEN and RAW files come from the scan when it is
                            // usable, and from the legacy images otherwise; null images are
                            // skipped.
                            byte[] primaryGreen = hasScan ? result.ScanGreenPng : result.LegacyGreenPng;
                            byte[] primaryRaw = hasScan ? result.ScanRawPng : result.LegacyRawPng;
                            if (primaryGreen != null)
                            {
                                File.WriteAllBytes(Path.Combine(_folder, shot + "_GREEN.png"), primaryGreen);
                            }
                            if (primaryRaw != null)
                            {
                                File.WriteAllBytes(Path.Combine(_folder, shot + "_RAW.png"), primaryRaw);
                            }
                            // The per-style comparison images are written only in research mode;
                            // Compare writes both image pairs, and SyntheticScan writes only the
                            // scan pair.
                            if (ResearchMode && _sceneStyle.Value == PhotoSceneStyle.Compare)
                            {
                                SaveNamedPng(shot, "LEGACY_GREEN", result.LegacyGreenPng);
                                SaveNamedPng(shot, "LEGACY_RAW", result.LegacyRawPng);
                                SaveNamedPng(shot, "SCAN_GREEN", result.ScanGreenPng);
                                SaveNamedPng(shot, "SCAN_RAW", result.ScanRawPng);
                            }
                            else if (ResearchMode && _sceneStyle.Value == PhotoSceneStyle.SyntheticScan)
                            {
                                SaveNamedPng(shot, "SCAN_GREEN", result.ScanGreenPng);
                                SaveNamedPng(shot, "SCAN_RAW", result.ScanRawPng);
                            }
                            if (ResearchMode)
                            {
                                SavePlacementAudit(shot, result.CameraPlacementAuditText, false);
                            }
                            if (ResearchMode && _sceneStyle.Value != PhotoSceneStyle.Legacy && !string.IsNullOrEmpty(result.ScanOcclusionAuditText))
                            {
                                File.WriteAllText(Path.Combine(_folder, shot + "_SCAN_OCCLUSION_AUDIT.txt"), result.ScanOcclusionAuditText);
                                Record("LOD/occlusion audit saved: " + shot + "_SCAN_OCCLUSION_AUDIT.txt attempts=" + result.ScanGeometryAttempts + " alternateViews=" + result.ScanAlternateViewsUsed + " lodGroups=" + result.ScanLODGroups + " lodTiers=" + result.ScanLODTiers);
                            }
                            // Helper-comparison images and the material audit also need
                            // SaveGeometryDiagnosticBuffers in addition to research mode.
                            if (ResearchMode && _saveGeometryDiagnostics.Value)
                            {
                                SaveNamedPng(shot, "SCAN_HELPERS_INCLUDED_RAW", result.ScanHelpersIncludedRawPng);
                                SaveNamedPng(shot, "SCAN_HELPERS_DIFFERENCE", result.ScanHelpersDifferencePng);
                                if (!string.IsNullOrEmpty(result.SourceMaterialAuditText))
                                {
                                    File.WriteAllText(Path.Combine(_folder, shot + "_SCAN_SOURCE_MATERIALS.txt"), result.SourceMaterialAuditText);
                                }
                            }
                            if (ResearchMode && _saveGeometryDiagnostics.Value && !string.IsNullOrEmpty(result.RendererAuditText))
                            {
                                File.WriteAllText(Path.Combine(_folder, shot + "_RENDERER_AUDIT.txt"), result.RendererAuditText);
                                Record("Renderer identity audit saved: " + shot + "_RENDERER_AUDIT.txt (original renderers, camera-only pass, no baked clones)");
                            }
                            // The geometry diagnostic PNGs are written in research mode whenever
                            // diagnostics exist, without checking the geometry setting.
                            if (ResearchMode && result.Diagnostics != null)
                            {
                                var diag = result.Diagnostics;
                                SaveNamedPng(shot, "SCAN_CLASS", diag.ScanClassPng);
                                SaveNamedPng(shot, "SCAN_SILHOUETTE_MASK", diag.ScanSilhouetteMaskPng);
                                SaveNamedPng(shot, "MONSTER_ONLY_WHITE", diag.MonsterOnlyWhitePng);
                                SaveNamedPng(shot, "SCAN_DEPTH_PHYSICS", diag.PhysicsDepthPng);
                                SaveNamedPng(shot, "SCAN_NORMALS_PHYSICS", diag.PhysicsNormalsPng);
                                SaveNamedPng(shot, "SCAN_COVERAGE_DIFFERENCE", diag.CoverageDifferencePng);
                                // The six class counts are logged as floor, wall, ceiling, detail,
                                // prop and door, in that index order.
                                Record("v0.1.10c geometry diagnostics: failure=" + (diag.Failure.Length > 0 ? diag.Failure : "none")
                                    + " classPixels=" + diag.ClassVisiblePixels
                                    + " visibleEnemyPixels=" + diag.VisibleSilhouettePixels
                                    + " unoccludedMonsterPixels=" + diag.MonsterOnlyWhitePixels
                                    + " physicsHits=" + diag.PhysicsRayHits
                                    + " physicsMisses=" + diag.PhysicsRayMisses
                                    + " physicsSaturations=" + diag.PhysicsRaySaturations
                                    + " physicsOnlyPixels=" + diag.PhysicsOnlyPixels
                                    + " rendererOnlyPixels=" + diag.RendererOnlyPixels
                                    + " possibleSilhouetteLeakPixels=" + diag.SuspectedSilhouetteLeaks
                                    + " meshClasses=[floor:" + diag.ClassProxyCounts[0]
                                    + ",wall:" + diag.ClassProxyCounts[1]
                                    + ",ceiling:" + diag.ClassProxyCounts[2]
                                    + ",detail:" + diag.ClassProxyCounts[3]
                                    + ",prop:" + diag.ClassProxyCounts[4]
                                    + ",door:" + diag.ClassProxyCounts[5]
                                    + "] gpuDiagnosticMs=" + diag.RenderMilliseconds
                                    + " physicsMs=" + diag.PhysicsMilliseconds);
                            }
                            // The base-shading variants and mesh buffers follow the same
                            // research-plus-geometry gate as the helper images above.
                            if (ResearchMode && _saveGeometryDiagnostics.Value)
                            {
                                SaveNamedPng(shot, "SCAN_BASE", result.ScanBasePng);
                                SaveNamedPng(shot, "SCAN_BASE_PREVIOUS", result.ScanBasePreviousPng);
                                SaveNamedPng(shot, "SCAN_BASE_DISTANCE_ONLY", result.ScanBaseDistanceOnlyPng);
                                SaveNamedPng(shot, "SCAN_DEPTH_MESH", result.ScanDepthMeshPng);
                                SaveNamedPng(shot, "SCAN_NORMALS_MESH", result.ScanNormalsMeshPng);
                                SaveNamedPng(shot, "SCAN_MESH_GPU_COVERAGE", result.ScanMeshCoveragePng);
                            }
                            // Edge masks need research mode and SaveEdgeMasks.
                            if (ResearchMode && _saveEdgeMasks.Value)
                            {
                                SaveNamedPng(shot, "SCAN_EDGE_DEPTH", result.ScanEdgeDepthPng);
                                SaveNamedPng(shot, "SCAN_EDGE_NORMAL", result.ScanEdgeNormalPng);
                                SaveNamedPng(shot, "SCAN_EDGE_MASK", result.ScanEdgeMaskPng);
                                SaveNamedPng(shot, "SCAN_EDGE_PLANAR_SUPPRESSED", result.ScanEdgePlanarSuppressedPng);
                            }
                            // The renderer-ID image, its legend and the two identity summaries
                            // share the research-plus-geometry gate.
                            if (ResearchMode && _saveGeometryDiagnostics.Value)
                            {
                                SaveNamedPng(shot, "SCAN_RENDERER_IDS", result.ScanRendererIdsPng);
                                if (!string.IsNullOrEmpty(result.ScanRendererIdsLegend))
                                {
                                    File.WriteAllText(Path.Combine(_folder, shot + "_SCAN_RENDERER_IDS.txt"), result.ScanRendererIdsLegend);
                                }
                                Record("v0.1.11d visibility diagnostics: disabledHallwayBlockersExcluded=" + result.DisabledHallwayBlockersRejected
                                    + " helperComparisonSources=" + result.HelperCompareSources
                                    + " helperComparisonChangedPixels=" + result.HelperCompareChangedPixels
                                    + " helperComparisonStatus=" + result.HelperCompareStatus
                                    + " materialAuditSaved=" + (!string.IsNullOrEmpty(result.SourceMaterialAuditText)));

                                Record("v0.1.11c source-ID pass: " + result.ScanRendererIdsStatus
                                    + " calibrated=" + result.RendererIdsCalibrated
                                    + " decodedPixels=" + result.RendererIdsDecodedPixels
                                    + " unmatchedPixels=" + result.RendererIdsUnmatchedPixels
                                    + " identityMs=" + result.RendererIdsMilliseconds
                                    + " audioHelpersExcluded=" + result.AudioHelpersExcluded
                                    + " singularReverbExcluded=" + result.SingularReverbHelpersExcluded
                                    + " collisionHelpersExcluded=" + result.CollisionHelpersExcluded
                                    + " ambiguousCollisionRetained=" + result.AmbiguousCollisionRenderers);
                            }
                            if (ResearchMode)
                            {
                                SaveNamedPng(shot, "SCAN_FINAL", result.ScanFinalPng);
                            }
                            // The following summaries are recorded for every exported shot,
                            // whatever the research mode, and reach the log only under verbose
                            // capture logging.
                            Record("v0.1.11i structural edges: status=" + result.EdgeStatus
                                + " applied=" + result.EdgeApplied
                                + " depthPixels=" + result.EdgeDepthPixels
                                + " normalPixels=" + result.EdgeNormalPixels
                                + " objectSupported=" + result.EdgeObjectReinforced
                                + " acceptedPixels=" + result.EdgeTotalPixels
                                + " fraction=" + result.EdgeFraction.ToString("F3")
                                + " suppressedNoise=" + result.EdgeSuppressedNoise
                                + " planarTest=" + result.EdgePlanarTestAvailable
                                + " planarPairsSuppressed=" + result.EdgeSuppressedPlanarPairs
                                + " planarPixelsRemoved=" + result.EdgeSuppressedPlanarPixels
                                + " protectedMonster=" + result.EdgeMonsterProtected
                                + " protectedHalo=" + result.EdgeHaloProtected
                                + " invalidEnvironment=" + result.EdgeInvalidEnvironment
                                + " contourPixels=" + result.RadarContourPixels
                                + " edgeMs=" + result.EdgeMilliseconds
                                + " edgeCompositeMs=" + result.EdgeCompositeMilliseconds);
                            Record("v0.1.11a perspective base: status=" + result.PerspectiveStatus
                                + " applied=" + result.PerspectiveApplied
                                + " gpuMeshCoverage=" + result.PerspectiveCoverage.ToString("F3")
                                + " gpuOnly=" + result.PerspectiveGpuOnlyPixels
                                + " meshOnly=" + result.PerspectiveMeshOnlyPixels
                                + " triangles=" + result.PerspectiveReadableTriangles
                                + " unreadableMeshes=" + result.PerspectiveUnreadableMeshes
                                + " rasterMs=" + result.PerspectiveRasterMilliseconds
                                + " composeMs=" + result.PerspectiveCompositeMilliseconds
                                + " hdrpBuffers=" + result.HDRPBufferAvailability);
                            Record("v0.1.12i19 monster pixelation: configured=" + _pixelateMonsterSilhouette.Value
                                + " applied=" + result.MonsterPixelationApplied
                                + " blockSize=" + _monsterPixelBlockSize.Value
                                + " strength=" + _monsterPixelationStrength.Value.ToString("F2")
                                + " mixedBlocks=" + result.MonsterPixelationBlocks
                                + " changedMonsterPixels=" + result.MonsterPixelationPixels
                                + " visiblyChangedPixels=" + result.MonsterPixelationStrongPixels
                                + " processingMs=" + result.MonsterPixelationMilliseconds.ToString("F2")
                                + " failure=" + (result.MonsterPixelationFailure.Length > 0 ? result.MonsterPixelationFailure : "none"));
                            // The contrast summary is advisory and appears only when the capture
                            // produced a contrast result.
                            if (result.SilhouetteContrast != null)
                            {
                                var contrast = result.SilhouetteContrast;
                                Record("v0.1.11h silhouette contrast: status=" + contrast.Status
                                    + " visibleMonsterPixels=" + contrast.VisibleMonsterPixels
                                    + " sampledSurroundingEnvironment=" + contrast.NearbyEnvironmentPixels
                                    + " meanBaseGreen=" + contrast.MeanNearbyGreen.ToString("F1")
                                    + " nearlyBlackFraction=" + contrast.NearlyBlackFraction.ToString("F3")
                                    + " (non-blocking advisory; no silhouette material change)");
                            }
                            Record("v0.1.11h hybrid tone: near=" + _toneNearMeters.Value.ToString("F2") + "m far=" + _toneFarMeters.Value.ToString("F2")
                                + "m greenMax=" + _toneNearGreen.Value.ToString("F0") + " power=" + _toneFalloffPower.Value.ToString("F2")
                                + " normalVariation=" + _toneNormalVariation.Value.ToString("F3")
                                + " actualDepthRange=[" + result.ToneNearestDepth.ToString("F2") + "," + result.ToneFarthestDepth.ToString("F2")
                                + "] nearPixels=" + result.ToneNearEnvironmentPixels
                                + " midPixels=" + result.ToneMiddleEnvironmentPixels
                                + " farPixels=" + result.ToneFarEnvironmentPixels
                                + " trueBlackSurfacePixels=" + result.ToneBlackEnvironmentPixels
                                + " applied=" + result.PerspectiveApplied);
                            // Camera-visible samples are printed out of a fixed total of five.
                            Record("SAVED " + shot + " target=" + Describe(enemy) + " style=" + _sceneStyle.Value
                                + " primary=" + (hasScan ? "SCAN" : "LEGACY")
                                + " originalEnemyRenderers=" + result.EnemyMeshCount + " silhouetteShader=" + result.SilhouetteShaderName
                                + " usedCulled=" + result.UsedCulledRenderers
                                + " camera=" + result.CameraPosition.ToString("F2")
                                + " interiorFloor=" + result.CameraNavFloor.ToString("F2")
                                + " visibleSamples=" + result.CameraVisibleSamples + "/5 placementScore=" + result.CameraPlacementScore.ToString("F2")
                                + " passExec=" + result.CameraPassExecutions + " blackExec=" + result.CameraPassBlackExecutions + " whiteExec=" + result.CameraPassWhiteExecutions + " submittedDraws=" + result.CameraPassDrawCalls + " sourceIntegrity=" + result.SourceIntegrity
                                + " bridge=" + result.CameraPassBridge);
                            Record("Scan inventory: meshes=" + result.SceneMeshCount + " triangles=" + result.SceneTriangleCount
                                + " examined=" + result.SceneExamined + " rejected=" + result.SceneRejected
                                + " culledWorldCandidates=" + result.SceneCulledCandidates + " budgetSkipped=" + result.SceneBudgetSkipped
                                + " colliderSaturated=" + result.ColliderScanSaturated
                                + " occluderHits=" + result.SceneOccluderHits
                                + " doors=" + result.SceneMovableSurfaces
                                + " terrainsNearby=" + result.SceneTerrainComponents
                                + " privateLayer=" + result.SceneLayer + " shader=" + result.SceneShaderName
                                + " palette=" + result.ScanMaterialStyleName
                                + " contourMeshes=" + result.RadarContourMeshes
                                + " objectMeshes=" + result.RadarObjectMeshes
                                + " heightRange=[" + result.RadarHeightMin.ToString("F2") + "," + result.RadarHeightMax.ToString("F2") + "]"
                                + " spacing=" + result.RadarContourSpacing.ToString("F2") + " width=" + result.RadarContourWidth.ToString("F2")
                                + " volumesIsolated=" + result.IsolatedHDRPVolumes + " setupMs=" + result.SetupMilliseconds
                                + " legacyMs=" + result.LegacyRenderMilliseconds + " scanMs=" + result.ScanRenderMilliseconds
                                + " visibleFraction=" + result.ScanVisibleFraction.ToString("F3")
                                + " occlusionAttempts=" + result.ScanGeometryAttempts
                                + " safeAlternateViews=" + result.ScanAlternateViewsUsed
                                + " actualLODGroups=" + result.ScanLODGroups
                                + " selectedLODTiers=" + result.ScanLODTiers);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from publication, logging or file export is caught here, so the
                // finally block can still release the controller.
                captureOutcome = "exception:" + e.GetType().Name;
                _logger.LogError("[PhotoTest] Capture exception: " + e);
                Record("Capture exception " + e.GetType().Name + ": " + e.Message, true);
            }
            finally
            {
                // An automatic capture that left no pending or printing photo and scheduled no
                // placement retry is consumed here. The same enemy is therefore not photographed
                // again after a rejection, the zero-visible gate or a failure.
                if (trigger.StartsWith("Automatic", StringComparison.Ordinal)
                    && !ThreatComputerScreenPresenter.IsCaptureBlocked
                    && _autoPlacementRetryTarget == null)
                {
                    _handledAutomaticEnemies.Add(enemy.GetInstanceID());
                    _autoPlacementRetryCount = 0;
                    ResetPendingAutomatic();
                    Record("Automatic capture finished without a pending photo; event consumed to avoid retries.");
                }
                // Always runs, so _busy is released even after an exception above.
                _busy = false;
                PhotoCaptureProfiler.FinishCapture(captureOutcome, presentedCapturedPhoto);
                PhotoFrameStallMonitor.CaptureFinished(captureOutcome);
            }
        }

        /// <summary>
        /// Writes a camera placement audit when a folder, audit text and file output are all
        /// available. Write errors are recorded, not thrown.
        /// </summary>
        private void SavePlacementAudit(string shotName, string audit, bool placementFailed)
        {
            if (string.IsNullOrEmpty(_folder) || string.IsNullOrEmpty(audit) || !PhotoCaptureProfiler.WriteDiagnosticFiles)
            {
                return;
            }

            try
            {
                // Without a shot name, the prefix is failed_ plus a millisecond UTC timestamp plus
                // the next shared counter value padded to three digits.
                string prefix = shotName ?? ("failed_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + (++_captureNumber).ToString("D3"));
                string path = Path.Combine(_folder, prefix + "_CAMERA_PLACEMENT_AUDIT.txt");
                File.WriteAllText(path, audit);
                Record((placementFailed ? "Rejected" : "Accepted") + " strict interior camera audit saved: " + Path.GetFileName(path));
            }
            catch (Exception e)
            {
                Record("Could not save camera placement audit: " + e.GetType().Name, true);
            }
        }

        /// <summary>
        /// Skips null data, a missing folder or disabled file output. Unlike the audit writer, a
        /// write exception propagates to CompleteCaptureResult's catch and skips the remaining
        /// exports.
        /// </summary>
        private void SaveNamedPng(string prefix, string variant, byte[] data)
        {
            if (data != null && !string.IsNullOrEmpty(_folder) && PhotoCaptureProfiler.WriteDiagnosticFiles)
            {
                File.WriteAllBytes(Path.Combine(_folder, prefix + "_" + variant + ".png"), data);
            }
        }

        /// <summary>
        /// Logs how many enemies are enabled and alive, how many of those are not outside, and how
        /// many pass IsEligible, together with input and round state. The living count here does
        /// not require an active GameObject, unlike IsLiving. Failures become a warning.
        /// </summary>
        private void LogCensus(string reason)
        {
            try
            {
                EnemyAI[] all = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                int living = 0;
                int notOutsideLiving = 0;
                int eligible = 0;
                foreach (EnemyAI enemy in all)
                {
                    if (enemy != null && enemy.enabled && !enemy.isEnemyDead)
                    {
                        living++;
                        if (!enemy.isOutside) notOutsideLiving++;
                        if (IsEligible(enemy)) eligible++;
                    }
                }

                StartOfRound start = StartOfRound.Instance;
                bool roundReady = start != null;
                Record(reason + ": updates=" + _updateFrames + ", focused=" + Application.isFocused +
                    ", newKeyboard=" + (Keyboard.current != null) + ", legacyInput=" + _legacyInputUsable +
                    ", round=" + roundReady + ", shipPhase=" + (roundReady && start.inShipPhase) +
                    ", activeLiving=" + living + ", notOutside=" + notOutsideLiving + ", eligibleIndoor=" + eligible + ", busy=" + _busy);

                if (eligible == 0 && all.Length > 0 && reason != "Heartbeat")
                {
                    int shown = 0;
                    foreach (EnemyAI enemy in all)
                    {
                        // Up to eight enemies are described, with every flag that affects
                        // eligibility, only when nothing is eligible and the reason is not the
                        // heartbeat; listing stops early at a null entry.
                        if (enemy == null || shown >= 8) break;
                        EnemyType type = enemy.enemyType;
                        Record("Enemy diagnostic: " + Describe(enemy)
                            + " alive=" + !enemy.isEnemyDead
                            + " active=" + enemy.gameObject.activeInHierarchy
                            + " scriptEnabled=" + enemy.enabled
                            + " isOutside=" + enemy.isOutside
                            + " typeOutside=" + (type != null && type.isOutsideEnemy)
                            + " typeDaytime=" + (type != null && type.isDaytimeEnemy));
                        shown++;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("[PhotoTest] Enemy census failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Every message becomes _lastEvent, whichever logging branch follows.
        /// </summary>
        private void Record(string message, bool error = false)
        {
            _lastEvent = message;
            // Routine notes are remembered but only logged with verbose
            // capture logging; errors are always logged.
            if (!error && !ThreatComputerReleaseProfile.VerboseCaptureLogging) return;
            string full = "[PhotoTest] " + message;
            if (error)
            {
                _logger.LogError(full);
            }
            else
            {
                _logger.LogInfo(full);
            }
            // The session file is appended only when a folder exists and verbose logging is on. A
            // failed append sets _folder to null, which also stops every later image and audit
            // export for the session.
            if (!string.IsNullOrEmpty(_folder) && ThreatComputerReleaseProfile.VerboseCaptureLogging)
            {
                try
                {
                    File.AppendAllText(Path.Combine(_folder, "session_diagnostics.txt"), DateTime.UtcNow.ToString("HH:mm:ss.fff") + " UTC | " + message + "\n");
                }
                catch (Exception e)
                {
                    _folder = null;
                    _logger.LogWarning("[PhotoTest] Diagnostics file no longer writable: " + e.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Prefers the enemy type's display name, falls back to the component's runtime type name,
        /// and returns (missing) for null.
        /// </summary>
        private static string Describe(EnemyAI enemy)
        {
            if (enemy == null) return "(missing)";
            if (enemy.enemyType == null || string.IsNullOrEmpty(enemy.enemyType.enemyName))
            {
                return enemy.GetType().Name;
            }
            return enemy.enemyType.enemyName;
        }
    }
}

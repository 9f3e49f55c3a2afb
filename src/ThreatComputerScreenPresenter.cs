/*
 * Runs the main monitor through four states. A received scan PNG waits as pending until the
 * main-display E interaction starts printing. Printing reveals the letterboxed image row by row
 * over a set duration, and the finished image then stays on screen. State, photo bytes, photo ids
 * and a revision counter are shared statics: every change bumps _revision, and Tick redraws the
 * material texture only when that differs from _appliedRevision. Initialize must run first, Attach
 * clones the main display material and Detach restores it. On a replica client,
 * ApplyReplicatedState copies the host's state, and the print clock follows server time instead of
 * local realtime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Main-display state machine:
    /// STANDBY -> (final scan) PHOTO_PENDING -> (E on main display) PRINTING -> PHOTO_DISPLAYED.
    /// Bottom half is reserved; the circular display material is independent and never changed here.
    /// A pending photo expires if E is not pressed in time; further captures are not queued.
    /// Printing reveals the fitted PNG row by row in real time.
    /// </summary>
    internal static class ThreatComputerScreenPresenter
    {
        /// <summary>
        /// Values are cast to and from a byte for replication (NetworkStateCode,
        /// remote.ScreenState), so member order is part of the wire format: Standby=0,
        /// PhotoPending=1, Printing=2, PhotoDisplayed=3.
        /// </summary>
        private enum DisplayState { Standby, PhotoPending, Printing, PhotoDisplayed }

        /// <summary>
        /// Upper bound checked in SubmitCapturedPhoto before any decoding: 8 * 1024 * 1024 =
        /// 8,388,608 bytes.
        /// </summary>
        private const int MaxPhotoPngBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Limit on the decoded source width and height in DecodeAndFit; letterboxing may still
        /// enlarge one side, which is capped separately at 4096.
        /// </summary>
        private const int MaxPhotoDimension = 2048;
        /// <summary>
        /// Used only when no lifetime entry is bound; PendingLifetimeSeconds clamps either value to
        /// 1..120 seconds.
        /// </summary>
        internal const float DefaultPendingPhotoLifetimeSeconds = 10f;
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _flipPhotoY;
        private static ConfigEntry<float> _printDuration;
        private static ConfigEntry<float> _pendingPhotoLifetime;
        private static ConfigEntry<bool> _crtEnabled;
        private static ConfigEntry<float> _crtScanlineStrength;
        private static ConfigEntry<float> _crtGlowStrength;
        private static ConfigEntry<float> _crtBloomHaloStrength;
        private static ConfigEntry<int> _crtBloomHaloRadius;
        private static ConfigEntry<int> _crtBloomThreshold;
        private static ConfigEntry<float> _crtAmbientRaster;
        private static ConfigEntry<float> _crtFlickerStrength;
        /// <summary>
        /// Renderer of the MainDisplay object found by Attach; null when not attached or when
        /// attaching failed.
        /// </summary>
        private static Renderer _mainRenderer;
        /// <summary>
        /// The material the renderer had before Attach, put back by Detach; it is never modified
        /// here.
        /// </summary>
        private static Material _originalMainMaterial;
        /// <summary>
        /// Private copy of the main material that all texture and tint changes go to; created by
        /// Attach and destroyed by Detach.
        /// </summary>
        private static Material _mainMaterialInstance;
        /// <summary>
        /// First of _UnlitColor, _BaseColor or _Color found on the instance; it stays null when CRT
        /// is off or none exists, and flicker then does nothing.
        /// </summary>
        private static string _crtTintProperty;
        /// <summary>
        /// Unflickered tint, used as the base that TickCrtFlicker scales, so repeated flicker steps
        /// do not compound.
        /// </summary>
        private static Color _crtOriginalTint;
        /// <summary>
        /// Realtime at which the next flicker step is allowed; zero lets the first Tick after
        /// Attach apply one at once.
        /// </summary>
        private static float _nextFlickerAt;
        private static int _crtPhotoGraded;
        /// <summary>
        /// Texture now showing a finished photo; owned here and destroyed whenever it is replaced
        /// or the display detaches.
        /// </summary>
        private static Texture2D _capturedTexture;
        /// <summary>
        /// Cached status images, loaded on first use and reused; nothing in this class destroys
        /// them.
        /// </summary>
        private static Texture2D _standbyTexture;
        private static Texture2D _pendingTexture;
        private static DisplayState _state = DisplayState.Standby;

        // Most recent received evidence. A pending photo is never overwritten; a new capture
        // is ignored until this one is printed or discarded.
        private static byte[] _pendingPng;
        /// <summary>
        /// Id counter for captured photos; 0 means "no photo" in every id field, so it is skipped
        /// when the counter wraps.
        /// </summary>
        private static uint _nextPhotoId;
        /// <summary>
        /// Ids of the photo in each slot, 0 when the slot is empty; NetworkPhotoBytes resolves an
        /// id back to the matching byte array.
        /// </summary>
        private static uint _pendingPhotoId;
        private static uint _printingPhotoId;
        private static uint _displayedPhotoId;
        /// <summary>
        /// Host-side server timestamps copied in by ApplyReplicatedState; the replica print clock
        /// measures elapsed time from _replicaPrintAtServer.
        /// </summary>
        private static double _replicaPendingAtServer;
        private static double _replicaPrintAtServer;
        /// <summary>
        /// Local realtime when the current photo became pending, 0 when none; ExpirePendingIfDue
        /// measures the lifetime from here.
        /// </summary>
        private static float _pendingStartRealtime;
        /// <summary>
        /// PNG of the last finished print; Tick decodes it again whenever the display has to be
        /// rebuilt.
        /// </summary>
        private static byte[] _displayedPng;

        // PRINTING row-reveal state.
        private static byte[] _printingPng;
        /// <summary>
        /// Fitted, graded pixels of the photo being printed, in Unity's bottom-row-first order,
        /// copied slice by slice into _printTexture.
        /// </summary>
        private static Color32[] _printSourcePixels;
        private static Texture2D _printTexture;
        private static int _printWidth;
        private static int _printHeight;
        private static int _revealedRows;
        /// <summary>
        /// Local realtime at which printing started; only the host uses it for elapsed time.
        /// </summary>
        private static float _printStartRealtime;
        /// <summary>
        /// Duration fixed when the print starts (or received from the host), so changing the
        /// setting mid-print does not move the reveal.
        /// </summary>
        private static float _currentPrintDuration;
        /// <summary>
        /// Last quarter (0..3) already logged, so each progress message appears once per print.
        /// </summary>
        private static int _lastPrintProgressLog;

        /// <summary>
        /// _revision increases on every visible change; Tick stores the revision it drew in
        /// _appliedRevision, and -1 forces the next Tick to redraw.
        /// </summary>
        private static int _revision;
        private static int _appliedRevision = -1;
        /// <summary>
        /// Width/height ratio of the panel mesh; Attach replaces this default with the measured
        /// ratio, and DecodeAndFit letterboxes photos to it.
        /// </summary>
        private static float _mainAspect = 1.635f;
        private static readonly Color32 PrintBoundaryGreen = new Color32(60, 215, 110, 255);
        /// <summary>
        /// Log-once flags so a missing display object or status image does not flood the log each
        /// frame.
        /// </summary>
        private static bool _loggedMissingRenderer;
        private static bool _loggedMissingStatusTexture;

        /// <summary>
        /// Also checks the bytes, so the state value alone never counts as a pending photo.
        /// </summary>
        internal static bool HasPendingPhoto => _state == DisplayState.PhotoPending && _pendingPng != null;
        internal static bool IsPrinting => _state == DisplayState.Printing;
        /// <summary>
        /// State sent to clients as its enum byte value.
        /// </summary>
        internal static byte NetworkStateCode
        {
            get { return (byte)_state; }
        }
        internal static int NetworkRevision
        {
            get { return _revision; }
        }
        internal static int NetworkPendingBytes
        {
            get { return _pendingPng == null ? 0 : _pendingPng.Length; }
        }
        internal static int NetworkPrintingBytes
        {
            get { return _printingPng == null ? 0 : _printingPng.Length; }
        }
        internal static int NetworkDisplayedBytes
        {
            get { return _displayedPng == null ? 0 : _displayedPng.Length; }
        }
        internal static uint NetworkPendingPhotoId
        {
            get { return _pendingPhotoId; }
        }
        internal static uint NetworkPrintingPhotoId
        {
            get { return _printingPhotoId; }
        }
        internal static uint NetworkDisplayedPhotoId
        {
            get { return _displayedPhotoId; }
        }
        internal static float NetworkPendingStartRealtime
        {
            get { return _pendingStartRealtime; }
        }
        internal static float NetworkPendingLifetime
        {
            get { return PendingLifetimeSeconds; }
        }
        internal static float NetworkPrintStartRealtime
        {
            get { return _printStartRealtime; }
        }
        /// <summary>
        /// After a print starts, this returns the duration fixed then; otherwise it returns the
        /// configured value with a 1 s floor (60 s if unbound). A configured 0.5 yields 1.
        /// </summary>
        internal static float NetworkPrintDuration
        {
            get
            {
                return _currentPrintDuration > 0f
                    ? _currentPrintDuration
                    : Mathf.Max(1f, _printDuration != null ? _printDuration.Value : 60f);
            }
        }
        /// <summary>
        /// Gives the stored array for the slot holding this id (pending first, then printing, then
        /// displayed); 0 and unknown ids give null. The caller gets the same array the presenter
        /// holds.
        /// </summary>
        internal static byte[] NetworkPhotoBytes(uint id)
        {
            if (id == 0)
            {
                return null;
            }
            if (id == _pendingPhotoId)
            {
                return _pendingPng;
            }
            if (id == _printingPhotoId)
            {
                return _printingPng;
            }
            if (id == _displayedPhotoId)
            {
                return _displayedPng;
            }
            return null;
        }
        /// <summary>True while a photograph is pending or printing: further captures must not start.</summary>
        internal static bool IsCaptureBlocked => HasPendingPhoto || IsPrinting;

        /// <summary>
        /// Binds all display settings and resets every photo slot, id counter and print resource to
        /// a fresh STANDBY. The print-duration and lifetime entries come from
        /// ThreatComputerPlayerSettings and are read without null checks in the final log line, so
        /// those entries must be bound before this runs.
        /// </summary>
        internal static void Initialize(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            cfg.Bind("Priority2Display", "ShowLatestScanOnMainScreen", false,
                "Obsolete in v0.1.12f: captures now wait for E on the large display, regardless of this legacy option.");
            _flipPhotoY = cfg.Bind("Priority2Display", "FlipCapturedPhotoVertically", false,
                "Flip only the captured image if it is upside down on the main screen.");
            _printDuration = ThreatComputerPlayerSettings.PrintDurationSeconds;
            _pendingPhotoLifetime = ThreatComputerPlayerSettings.PendingPhotoLifetimeSeconds;
            _crtEnabled = cfg.Bind("Priority4CRT", "Enabled", true,
                "Apply display-only CRT scanlines, local phosphor glow and subtle material flicker to the main monitor. Restart to change.");
            _crtScanlineStrength = cfg.Bind("Priority4CRT", "ScanlineStrength", 0.24f,
                new ConfigDescription("Darkening of every third main-monitor image row; 0=off.",
                    new AcceptableValueRange<float>(0f, 0.65f)));
            _crtGlowStrength = cfg.Bind("Priority4CRT", "GlowStrength", 0.42f,
                new ConfigDescription("Five-tap separable green-phosphor spill applied once per main-display image; 0=off.",
                    new AcceptableValueRange<float>(0f, 0.9f)));
            _crtBloomHaloStrength = cfg.Bind("Priority4CRT", "BrightHaloStrength", 0.72f,
                new ConfigDescription(
                    "Visible glow around bright green edges and text, independent of the HDRP postprocess bloom.",
                    new AcceptableValueRange<float>(0f, 1.5f)));
            _crtBloomHaloRadius = cfg.Bind("Priority4CRT", "BrightHaloRadiusPixels", 12,
                new ConfigDescription("Radius of the soft green halo (screen texture pixels).",
                    new AcceptableValueRange<int>(2, 16)));
            _crtBloomThreshold = cfg.Bind("Priority4CRT", "BrightHaloThresholdGreen", 78,
                new ConfigDescription(
                    "Minimum green channel value that can create a bloom halo; 78 excludes most scene fill.",
                    new AcceptableValueRange<int>(45, 220)));
            _crtAmbientRaster = cfg.Bind("Priority4CRT", "AmbientRasterStrength", 5.0f,
                new ConfigDescription(
                    "Faint green raster visible even in the mostly black STANDBY state; 0=off.",
                    new AcceptableValueRange<float>(0f, 15f)));
            _crtFlickerStrength = cfg.Bind("Priority4CRT", "FlickerStrength", 0.028f,
                new ConfigDescription("Subtle 10Hz main-monitor material brightness modulation; 0=off.",
                    new AcceptableValueRange<float>(0f, 0.12f)));
            // Id counter restarts at 0 here, unlike ResetSession, which keeps it running.
            _state = DisplayState.Standby;
            _pendingPng = null;
            _pendingStartRealtime = 0f;
            _displayedPng = null;
            _nextPhotoId = _pendingPhotoId = _printingPhotoId = _displayedPhotoId = 0;
            _replicaPendingAtServer = _replicaPrintAtServer = 0d;
            ClearPrintResources();
            _revision = 0;
            _crtPhotoGraded = 0;
            _log.LogInfo("[CRT] v0.1.12i6 display-only finishing: enabled=" + (_crtEnabled?.Value ?? false)
                + " scanline=" + (_crtScanlineStrength?.Value ?? 0f).ToString("F2")
                + " glow=" + (_crtGlowStrength?.Value ?? 0f).ToString("F2")
                + " brightHalo=" + (_crtBloomHaloStrength?.Value ?? 0f).ToString("F2")
                + " radius=" + (_crtBloomHaloRadius?.Value ?? 0) + " threshold=" + (_crtBloomThreshold?.Value ?? 0)
                + " ambientRaster=" + (_crtAmbientRaster?.Value ?? 0f).ToString("F1")
                + " flicker=" + (_crtFlickerStrength?.Value ?? 0f).ToString("F3")
                + "; uniform HDRP emission disabled; photographic PNGs remain unchanged; FlipCapturedPhotoVertically="
                + (_flipPhotoY != null && _flipPhotoY.Value) + ".");
            _log.LogInfo("[ScreenPreview] Priority 3 initialized: STANDBY -> PHOTO_PENDING (expires after "
                + _pendingPhotoLifetime.Value.ToString("F1") + "s without E) -> PRINTING (" + _printDuration.Value.ToString("F1")
                + "s after E) -> PHOTO_DISPLAYED; circular screen independent.");
        }

        /// <summary>
        /// Detach runs first, so attaching twice releases the previous material instance and
        /// textures before new ones are made. Both named objects are searched depth-first under
        /// root. If either is missing, nothing is attached and only the first failure is logged.
        /// </summary>
        internal static void Attach(GameObject root)
        {
            Detach();
            var main = FindChild(root.transform, "MainDisplay");
            var circular = FindChild(root.transform, "CircularDisplay");
            if (main == null || circular == null)
            {
                if (!_loggedMissingRenderer)
                {
                    _log?.LogError("[ScreenPreview] Missing independent display objects.");
                }

                _loggedMissingRenderer = true;
                return;
            }

            _mainRenderer = main.GetComponent<Renderer>();
            // Without a renderer and material there is nothing to draw on; _mainRenderer is
            // cleared so the state stays "not attached".
            if (_mainRenderer == null || _mainRenderer.sharedMaterial == null)
            {
                _log?.LogError("[ScreenPreview] MainDisplay has no renderer/material.");
                _mainRenderer = null;
                return;
            }

            var circularRenderer = circular.GetComponent<Renderer>();
            if (circularRenderer == null || circularRenderer.sharedMaterial == null)
            {
                _log?.LogWarning("[ScreenPreview] CircularDisplay has no independent material.");
            }
            else if (circularRenderer.sharedMaterial == _mainRenderer.sharedMaterial)
            {
                _log?.LogWarning("[ScreenPreview] Screen materials are shared; isolating main display instance.");
            }

            _originalMainMaterial = _mainRenderer.sharedMaterial;
            // Cloning isolates every later SetTexture/SetColor from other objects using the
            // original material, including a CircularDisplay that shares it.
            _mainMaterialInstance = new Material(_originalMainMaterial)
            {
                name = "MainDisplay_v012i4_CRT_Instance"
            };
            _mainRenderer.sharedMaterial = _mainMaterialInstance;
            _crtTintProperty = null;
            _nextFlickerAt = 0f;
            // Tint lookup happens only with CRT enabled. The first matching property name wins,
            // and its current colour becomes the flicker base.
            if (_crtEnabled?.Value ?? false)
            {
                foreach (var candidate in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                {
                    if (_mainMaterialInstance.HasProperty(candidate))
                    {
                        _crtTintProperty = candidate;
                        _crtOriginalTint = _mainMaterialInstance.GetColor(candidate);
                        break;
                    }
                }

                _log?.LogInfo("[CRT] MainDisplay attached: shader=" + _mainMaterialInstance.shader.name
                    + " textureGrade=scanlines+bright-edge-halo tintProperty=" + (_crtTintProperty ?? "none")
                    + " noUniformEmission=True; state=" + _state + ".");
            }
            var mainFilter = main.GetComponent<MeshFilter>();
            if (mainFilter != null && mainFilter.sharedMesh != null)
            {
                // Preserve physical panel proportions.
                Vector3 size = mainFilter.sharedMesh.bounds.size;
                // Near-zero extents are skipped to avoid dividing by zero. Otherwise the ratio is
                // clamped to 1..3: bounds 1.6 x 0.8 give 2.0, and a tall 0.5 ratio becomes 1.
                if (size.x > 0.001f && size.y > 0.001f)
                {
                    _mainAspect = Mathf.Clamp(size.x / size.y, 1f, 3f);
                }
            }

            // Bumping the revision and resetting _appliedRevision makes the next Tick paint the
            // current state onto the newly cloned material.
            _revision++;
            _appliedRevision = -1;
            _log?.LogInfo("[ScreenPreview] Main screen connected; panel aspect="
                + _mainAspect.ToString("F3") + "; state=" + _state + "; circular display unchanged.");
        }

        /// <summary>
        /// A prototype final scan has just been captured. It is shown only after E is pressed on the
        /// main display. If a photo is already pending, the new scan is ignored entirely (no queue).
        /// </summary>
        internal static bool SubmitCapturedPhoto(byte[] finalScanPng)
        {
            // Only the length is checked here: arrays shorter than 20 bytes or larger than 8 MiB
            // are refused. Whether the bytes decode as an image is only known later in
            // DecodeAndFit.
            if (finalScanPng == null || finalScanPng.Length < 20 || finalScanPng.Length > MaxPhotoPngBytes)
            {
                _log?.LogWarning("[ScreenPreview] Ignored invalid/oversized scan PNG.");
                return false;
            }

            // Expiring first means a pending photo that has outlived its deadline no longer blocks
            // this capture.
            ExpirePendingIfDue(Time.realtimeSinceStartup);
            if (IsCaptureBlocked)
            {
                _log?.LogInfo("[ScreenPreview] Ignored additional capture: a photograph is pending or printing (no queue).");
                return false;
            }

            // The array is copied, so later writes by the caller to its buffer cannot change the
            // stored evidence.
            _pendingPng = (byte[])finalScanPng.Clone();
            // Wrap example: at uint.MaxValue the increment yields 0, which is reserved, so it
            // moves on to 1.
            _nextPhotoId++;
            if (_nextPhotoId == 0)
            {
                _nextPhotoId++;
            }

            _pendingPhotoId = _nextPhotoId;
            // The displayed photo is kept; Tick keeps showing it while this photo is pending,
            // since _displayedPng takes priority over the status image.
            bool hadPreviousImage = _displayedPng != null; // STANDBY or last photo stays unchanged
            _pendingStartRealtime = Time.realtimeSinceStartup;
            _state = DisplayState.PhotoPending;
            _revision++;
            _log?.LogInfo("[ScreenPreview] PHOTO_PENDING: stored " + _pendingPng.Length
                + " image bytes; E must be pressed within " + PendingLifetimeSeconds.ToString("F1")
                + "s; previous image held=" + hadPreviousImage + ".");
            return true;
        }

        /// <summary>
        /// Clamp example: a setting of 300 gives 120, a setting of 0.2 gives 1.
        /// </summary>
        private static float PendingLifetimeSeconds
        {
            get
            {
                return Mathf.Clamp(_pendingPhotoLifetime != null
                    ? _pendingPhotoLifetime.Value : DefaultPendingPhotoLifetimeSeconds, 1f, 120f);
            }
        }

        /// <summary>
        /// Pure deadline check. Any NaN or infinite input returns false, so a bad clock never
        /// expires a photo. The lifetime has a 1 s floor. Example: now 15, since 4, lifetime 10
        /// gives 11 &gt;= 10, so true.
        /// </summary>
        internal static bool PendingDeadlineReached(float now, float since, float lifetime)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)
                || float.IsNaN(since) || float.IsInfinity(since)
                || float.IsNaN(lifetime) || float.IsInfinity(lifetime))
            {
                return false;
            }

            return (now - since) >= Math.Max(1d, lifetime);
        }

        /// <summary>
        /// Host-side expiry only; a replica's pending state changes only through
        /// ApplyReplicatedState.
        /// </summary>
        internal static void AdvancePendingClock()
        {
            if (ThreatComputerNetworkBridge.IsReplicaClient)
            {
                return;
            }

            if (_state == DisplayState.PhotoPending)
            {
                ExpirePendingIfDue(Time.realtimeSinceStartup);
            }
        }

        /// <summary>
        /// Returns true only when a photo was actually discarded. The screen falls back to the last
        /// finished photo if there is one, otherwise to STANDBY, and the revision bump makes Tick
        /// redraw.
        /// </summary>
        private static bool ExpirePendingIfDue(float now)
        {
            if (_state != DisplayState.PhotoPending || _pendingPng == null)
            {
                return false;
            }
            if (!PendingDeadlineReached(now, _pendingStartRealtime, PendingLifetimeSeconds))
            {
                return false;
            }

            _pendingPng = null;
            _pendingPhotoId = 0;
            _pendingStartRealtime = 0f;
            bool restoredDisplayed = _displayedPng != null;
            _state = restoredDisplayed ? DisplayState.PhotoDisplayed : DisplayState.Standby;
            _revision++;
            _log?.LogInfo("[ScreenPreview] PHOTO_PENDING expired: no E within "
                + PendingLifetimeSeconds.ToString("F1") + "s; discarded pending photo, stopped pending alarm/light, restoredDisplayed="
                + restoredDisplayed + "; next eligible new spawn may be captured (no queue).");
            return true;
        }

        /// <summary>Main-display E interaction: moves the pending photo into PRINTING.</summary>
        internal static bool TryStartPrinting()
        {
            // Only the host starts prints; a replica sees the print through ApplyReplicatedState.
            if (ThreatComputerNetworkBridge.IsReplicaClient) { return false; }
            // If the deadline has passed when E is pressed, the photo is discarded and no print
            // starts.
            if (ExpirePendingIfDue(Time.realtimeSinceStartup)) { return false; }
            if (!HasPendingPhoto || _pendingPng == null || _mainMaterialInstance == null) { return false; }

            Texture2D source = null;
            Texture2D printTexture = null;
            try
            {
                // keepReadable is required because GetPixels32 is called on the result; the pixels
                // are the letterboxed, CRT-graded display copy.
                source = DecodeAndFit(
                    _pendingPng, _mainAspect, _flipPhotoY != null && _flipPhotoY.Value,
                    keepReadable: true);
                Color32[] pixels = source.GetPixels32();
                int width = source.width, height = source.height;
                printTexture = CreateBlackPrintTexture(width, height);
                // The black texture is assigned before any state changes, so if the material has
                // no texture slot the method returns with the pending photo and state untouched,
                // and finally destroys both textures.
                if (!SetMainTexture(printTexture))
                {
                    _log?.LogError("[ScreenPreview] Main display material has no image texture property.");
                    return false;
                }
                _printSourcePixels = pixels;
                _printWidth = width;
                _printHeight = height;
                _revealedRows = 0;
                // The bytes and id move from the pending slot to the printing slot, leaving the
                // pending slot empty.
                _printingPng = _pendingPng;
                _printingPhotoId = _pendingPhotoId;
                _pendingPhotoId = 0;
                _pendingPng = null;
                _pendingStartRealtime = 0f;
                _printStartRealtime = Time.realtimeSinceStartup;
                _currentPrintDuration = Mathf.Max(1f, _printDuration != null ? _printDuration.Value : 60f);
                _lastPrintProgressLog = 0;
                _printTexture = printTexture;
                // Clearing the local stops the finally block from destroying the texture now owned
                // by _printTexture.
                printTexture = null;
                // The previous finished photo's texture is no longer on the material, so it is
                // released; _displayedPng stays until this print completes.
                if (_capturedTexture != null) { UnityEngine.Object.Destroy(_capturedTexture); }
                _capturedTexture = null;
                _state = DisplayState.Printing;
                _revision++;
                // Marks the material as already showing the print texture.
                _appliedRevision = _revision;
                // Zero rows draws only the green boundary, at row height-1, which is the top of
                // the image in Unity's bottom-up layout.
                UpdatePrintRows(0);
                _log?.LogInfo("[ScreenPreview] PRINTING started by main-screen E: " + width + "x" + height
                    + ", duration=" + _currentPrintDuration.ToString("F2") + "s; alarm stopped; no additional captures.");
                return true;
            }
            catch (Exception e)
            {
                _log?.LogError("[ScreenPreview] Could not start printing; pending image preserved: " + e);
                return false;
            }
            finally
            {
                if (source != null) { UnityEngine.Object.Destroy(source); }
                if (printTexture != null) { UnityEngine.Object.Destroy(printTexture); }
            }
        }

        /// <summary>
        /// Replica-only. Each non-zero id from the host is resolved through lookup, and photo
        /// arrays are compared by reference. A probe matching the local ids, arrays, state and
        /// (while printing) print start time changes nothing.
        /// </summary>
        internal static void ApplyReplicatedState(
            ThreatComputerNetworkCodec.StateProbe remote, Func<uint, byte[]> lookup)
        {
            if (!ThreatComputerNetworkBridge.IsReplicaClient)
            {
                return;
            }

            DisplayState remoteState = (DisplayState)remote.ScreenState;
            byte[] remotePending = remote.PendingId != 0 ? lookup(remote.PendingId) : null;
            byte[] remotePrinting = remote.PrintingId != 0 ? lookup(remote.PrintingId) : null;
            byte[] remoteDisplayed = remote.DisplayedId != 0 ? lookup(remote.DisplayedId) : null;
            bool sameState = _state == remoteState
                && _pendingPhotoId == remote.PendingId && _printingPhotoId == remote.PrintingId
                && _displayedPhotoId == remote.DisplayedId
                && _pendingPng == remotePending && _printingPng == remotePrinting && _displayedPng == remoteDisplayed
                && !(_state == DisplayState.Printing && _replicaPrintAtServer != remote.PrintStartedAt);
            if (sameState)
            {
                return;
            }

            // A print in progress is kept only if the host still reports the same print (same id,
            // start time and bytes). Leaving PRINTING or starting a different print discards the
            // local print texture and the shown photo texture.
            bool newPrint = _state != DisplayState.Printing || _printingPhotoId != remote.PrintingId
                || _replicaPrintAtServer != remote.PrintStartedAt || _printingPng != remotePrinting;
            if (remoteState != DisplayState.Printing || newPrint)
            {
                ClearPrintResources();
                if (_capturedTexture != null) { UnityEngine.Object.Destroy(_capturedTexture); }
                _capturedTexture = null;
            }
            _state = remoteState;
            _pendingPhotoId = remote.PendingId;
            _printingPhotoId = remote.PrintingId;
            _displayedPhotoId = remote.DisplayedId;
            _pendingPng = remotePending;
            _printingPng = remotePrinting;
            _displayedPng = remoteDisplayed;
            _replicaPendingAtServer = remote.PendingStartedAt;
            _replicaPrintAtServer = remote.PrintStartedAt;
            _currentPrintDuration = remote.PrintDuration;
            // Local pending realtime is unused on a replica; timing comes from the server
            // timestamps stored above.
            _pendingStartRealtime = 0f;
            // Only the pixels are decoded here; Tick creates and attaches the black print texture
            // on its next pass.
            if (remoteState == DisplayState.Printing && newPrint && remotePrinting != null)
            {
                PrepareReplicatedPrint();
            }
            _revision++;
            // Forces Tick to repaint whatever the new state shows.
            _appliedRevision = -1;
            _log?.LogInfo("[i39 Screen] Applied host state=" + remoteState.ToString() + " pending="
                + remote.PendingId + "/" + (remotePending != null ? remotePending.Length : 0)
                + " printing=" + remote.PrintingId + "/" + (remotePrinting != null ? remotePrinting.Length : 0)
                + " displayed=" + remote.DisplayedId + "/" + (remoteDisplayed != null ? remoteDisplayed.Length : 0) + ".");
        }

        /// <summary>
        /// Decodes the replicated print into _printSourcePixels, skipping work if pixels already
        /// exist. On failure the pixels stay null, and Tick calls this again each frame while the
        /// state is PRINTING.
        /// </summary>
        private static void PrepareReplicatedPrint()
        {
            if (_printingPng == null || _printSourcePixels != null)
            {
                return;
            }

            Texture2D source = null;
            try
            {
                source = DecodeAndFit(
                    _printingPng, _mainAspect, _flipPhotoY != null && _flipPhotoY.Value,
                    keepReadable: true);
                _printSourcePixels = source.GetPixels32();
                _printWidth = source.width;
                _printHeight = source.height;
                _revealedRows = 0;
                _lastPrintProgressLog = 0;
            }
            catch (Exception error)
            {
                _printSourcePixels = null;
                _log?.LogWarning("[i39 Screen] Cannot prepare replicated print: " + error.Message);
            }
            finally
            {
                if (source != null) { UnityEngine.Object.Destroy(source); }
            }
        }

        /// <summary>
        /// The warning plays for the whole time a photo is pending and stops on expiry or when
        /// printing starts.
        /// </summary>
        internal static bool NetworkWarningShouldPlay => _state == DisplayState.PhotoPending;
        internal static double NetworkPendingStartedServer => _replicaPendingAtServer;

        /// <summary>Opaque black texture into which the print is revealed row by row.</summary>
        private static Texture2D CreateBlackPrintTexture(int width, int height)
        {
            // Filtering matches DecodeAndFit's output because CompletePrinting keeps this texture
            // as the displayed photo.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
            {
                name = "ThreatComputer_MainDisplay_Printing",
                wrapMode = TextureWrapMode.Clamp,
                // Must match the photo's filtering.
                filterMode = FilterMode.Bilinear
            };
            Color32[] black = new Color32[width * height];
            Color32 dark = new Color32(0, 0, 0, 255);
            for (int i = 0; i < black.Length; i++) { black[i] = dark; }
            texture.SetPixels32(black);
            // The texture stays readable so UpdatePrintRows can keep writing rows into it.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>Reveals display rows from the top down, with a green boundary line below the revealed part.</summary>
        private static void UpdatePrintRows(int rowsVisible)
        {
            // Copies newly due rows from _printSourcePixels into _printTexture and redraws the
            // boundary. Does nothing until both the texture and pixels exist.
            if (_printTexture == null || _printSourcePixels == null || _printHeight < 1 || _printWidth < 1)
            {
                return;
            }

            rowsVisible = Mathf.Clamp(rowsVisible, 0, _printHeight);
            // Rows already revealed are never overwritten.
            if (rowsVisible < _revealedRows) { return; } // never regress

            // An unchanged non-zero count needs no upload; zero is allowed through so the first
            // call draws the boundary.
            if (rowsVisible == _revealedRows && rowsVisible > 0) { return; }

            int deltaRows = rowsVisible - _revealedRows;
            if (deltaRows > 0)
            {
                // Row 0 is the bottom, so revealing top-down copies the block just below the rows
                // already shown. Example: height 100, 30 revealed, 40 due gives srcStartRow 60,
                // copying rows 60..69.
                int srcStartRow = _printHeight - rowsVisible;
                Color32[] slice = new Color32[_printWidth * deltaRows];
                System.Array.Copy(_printSourcePixels, srcStartRow * _printWidth, slice, 0, slice.Length);
                _printTexture.SetPixels32(0, srcStartRow, _printWidth, deltaRows, slice);
                _revealedRows = rowsVisible;
            }

            // Green boundary line just below the revealed rows.
            int boundaryYFlipped = _printHeight - rowsVisible - 1;
            if (boundaryYFlipped >= 0)
            {
                Color32[] line = new Color32[_printWidth];
                for (int i = 0; i < line.Length; i++) { line[i] = PrintBoundaryGreen; }
                _printTexture.SetPixels32(0, boundaryYFlipped, _printWidth, 1, line);
            }

            // Each call uploads the full texture to the GPU, so updates happen only when the row
            // count changes.
            _printTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        /// <summary>Deterministic row reveal (pure function, smoke-testable): monotonic blocks over [0..height].</summary>
        internal static int RowsForElapsed(float elapsed, float duration, int height)
        {
            // Bad inputs (NaN, non-positive duration or height) give 0 rows. Otherwise the result
            // is floor(elapsed / duration * height + 1e-6). Example: 15 s of 60 s over 400 rows
            // gives 100. The epsilon keeps a product such as 2.9999999 from losing a row.
            if (float.IsNaN(elapsed) || float.IsNaN(duration) || duration <= 0f || height <= 0)
            {
                return 0;
            }
            if (elapsed <= 0f)
            {
                return 0;
            }
            if (elapsed >= duration)
            {
                return height;
            }
            return (int)Math.Floor(elapsed / duration * height + 1e-6);
        }

        /// <summary>
        /// Called from Tick only while printing. The host measures local realtime since the print
        /// started; a replica measures server time since the host's start stamp.
        /// </summary>
        internal static void AdvancePrintClock()
        {
            if (_state != DisplayState.Printing)
            {
                return;
            }

            bool replica = ThreatComputerNetworkBridge.IsReplicaClient;
            float elapsed = replica
                ? (float)Math.Max(0d, ThreatComputerNetworkBridge.ServerNow - _replicaPrintAtServer)
                : Mathf.Max(0f, Time.realtimeSinceStartup - _printStartRealtime);
            // Fraction complete, 0..1; it drives the progress log and host completion. The row
            // count comes from RowsForElapsed.
            float normalized = Mathf.Clamp01(elapsed / Mathf.Max(1f, _currentPrintDuration));
            int rows = RowsForElapsed(elapsed, _currentPrintDuration, _printHeight);
            if (_printTexture != null)
            {
                UpdatePrintRows(rows);
            }

            // Logs 25%, 50% and 75% once each; 100% is reported by CompletePrinting.
            int progressStep = Mathf.Clamp(Mathf.FloorToInt(normalized * 4f), 0, 4);
            if (progressStep > _lastPrintProgressLog && progressStep < 4)
            {
                _lastPrintProgressLog = progressStep;
                _log?.LogInfo("[ScreenPreview] PRINTING progress: " + (progressStep * 25).ToString()
                    + "% (elapsed " + elapsed.ToString("F1") + "s).");
            }

            // Only the host finishes a print; a replica stays in PRINTING until the host's new
            // state arrives.
            if (normalized >= 1f && !replica)
            {
                CompletePrinting();
            }
        }

        /// <summary>
        /// Moves the printing photo into the displayed slot. When it completes through
        /// AdvancePrintClock, every row has been revealed, so the print texture already holds the
        /// finished image without a boundary line.
        /// </summary>
        private static void CompletePrinting()
        {
            if (_state != DisplayState.Printing)
            {
                return;
            }

            _displayedPng = _printingPng;
            _displayedPhotoId = _printingPhotoId;
            _printingPhotoId = 0;
            _printingPng = null;
            _printSourcePixels = null;
            _state = DisplayState.PhotoDisplayed;
            _revision++;

            // Reusing the finished print texture avoids decoding the PNG again. If it cannot be
            // put on the material, it is dropped and _appliedRevision = -1 makes Tick rebuild from
            // _displayedPng.
            if (_printTexture != null && _mainMaterialInstance != null && SetMainTexture(_printTexture))
            {
                if (_capturedTexture != null) { UnityEngine.Object.Destroy(_capturedTexture); }
                _capturedTexture = _printTexture; // now owned as the displayed photo
                _printTexture = null;
                _appliedRevision = _revision;
            }
            else
            {
                if (_printTexture != null) { UnityEngine.Object.Destroy(_printTexture); }
                _printTexture = null;
                _appliedRevision = -1; // Tick reloads displayed photo from PNG
            }

            _revealedRows = 0;
            _log?.LogInfo("[ScreenPreview] PRINTING complete (100%): PHOTO_DISPLAYED; finished image retained until next scan is opened.");
        }

        /// <summary>
        /// Releases only print data; state and photo ids are left for the caller to set.
        /// </summary>
        private static void ClearPrintResources()
        {
            if (_printTexture != null) { UnityEngine.Object.Destroy(_printTexture); }
            _printTexture = null;
            _printingPng = null;
            _printSourcePixels = null;
            _printWidth = _printHeight = 0;
            _revealedRows = 0;
            _lastPrintProgressLog = 0;
        }

        /// <summary>
        /// Per-frame refresh. It needs an attached material and applies flicker first. While
        /// printing, it only advances the reveal (rebuilding the print texture if needed). In other
        /// states it redraws only when _revision has changed since the last successful paint.
        /// </summary>
        internal static void Tick()
        {
            if (_mainMaterialInstance == null)
            {
                return;
            }

            TickCrtFlicker();

            if (_state == DisplayState.Printing)
            {
                try
                {
                    // A replica may reach PRINTING before pixels exist (decode failed or not yet
                    // tried); decoding is retried here.
                    if (_printTexture == null && _printSourcePixels == null
                        && _printingPng != null && ThreatComputerNetworkBridge.IsReplicaClient)
                    {
                        PrepareReplicatedPrint();
                    }
                    // The print texture may be missing after Detach/Attach or on a replica; a new
                    // black one is made and the reveal restarts from row 0.
                    if (_printTexture == null && _printSourcePixels != null)
                    {
                        _printTexture = CreateBlackPrintTexture(_printWidth, _printHeight);
                        _revealedRows = 0;
                        // If no texture slot exists, the texture is released and the next Tick
                        // tries again.
                        if (!SetMainTexture(_printTexture))
                        {
                            UnityEngine.Object.Destroy(_printTexture);
                            _printTexture = null;
                            _log?.LogError("[ScreenPreview] Cannot reattach printing texture to the main screen.");
                            return;
                        }

                        _appliedRevision = _revision;
                    }

                    AdvancePrintClock();
                }
                catch (Exception e)
                {
                    _log?.LogError("[ScreenPreview] Printing display refresh failed: " + e);
                }

                return;
            }

            if (_appliedRevision == _revision)
            {
                return;
            }

            long displayStarted = Stopwatch.GetTimestamp();
            try
            {
                // A finished photo takes priority in every non-printing state, so the pending
                // status image only appears when no photo has been displayed yet.
                if (_displayedPng != null)
                {
                    Texture2D fitted = DecodeAndFit(
                        _displayedPng, _mainAspect,
                        _flipPhotoY != null && _flipPhotoY.Value);
                    if (!SetMainTexture(fitted))
                    {
                        UnityEngine.Object.Destroy(fitted);
                        _log?.LogError("[ScreenPreview] Display shader has no texture property.");
                        return;
                    }

                    if (_capturedTexture != null) { UnityEngine.Object.Destroy(_capturedTexture); }
                    _capturedTexture = fitted;
                }
                else
                {
                    // If the status image is unavailable or cannot be assigned, the old texture
                    // stays on the material, and the revision is still marked applied, so there is
                    // no retry until the next change.
                    Texture2D status = GetStatusTexture(_state == DisplayState.PhotoPending);
                    if (status != null && SetMainTexture(status))
                    {
                        if (_capturedTexture != null) { UnityEngine.Object.Destroy(_capturedTexture); }
                        _capturedTexture = null;
                    }
                }

                _appliedRevision = _revision;
            }
            catch (Exception e)
            {
                _log?.LogError("[ScreenPreview] Failed to update main display: " + e);
            }
            finally
            {
                // Runs even on early return. Timing example: 50,000 ticks at a Frequency of
                // 10,000,000 per second is 5 ms.
                PhotoCaptureProfiler.NoteInteraction(
                    "display-refresh-" + _state.ToString(),
                    1000.0 * (Stopwatch.GetTimestamp() - displayStarted)
                        / Stopwatch.Frequency);
            }
        }

        /// <summary>
        /// Dims the tint at most every 0.1 s. The product of two sines lies in -1..1, so wave is
        /// 0..1 and scale is 1-strength..1. At 0.028 strength, RGB ranges over 97.2%..100% of the
        /// original; alpha is kept.
        /// </summary>
        private static void TickCrtFlicker()
        {
            if (!(_crtEnabled?.Value ?? false) || _mainMaterialInstance == null || _crtTintProperty == null)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (now < _nextFlickerAt)
            {
                return;
            }

            _nextFlickerAt = now + 0.1f; // deliberately slow; no text/bar/photo repaint per frame
            float strength = Mathf.Clamp(_crtFlickerStrength?.Value ?? 0f, 0f, 0.12f);
            float wave = 0.5f + 0.5f * Mathf.Sin(now * 19.7f) * Mathf.Sin(now * 7.3f + 0.3f);
            float scale = 1f - strength * wave;
            _mainMaterialInstance.SetColor(_crtTintProperty, new Color(
                _crtOriginalTint.r * scale,
                _crtOriginalTint.g * scale,
                _crtOriginalTint.b * scale,
                _crtOriginalTint.a));
        }

        /// <summary>
        /// Grades the pixel array in place when CRT is enabled. The fallback values equal the
        /// Initialize defaults and apply only if the entries are unbound.
        /// </summary>
        private static void GradeForCrt(Color32[] pixels, int width, int height)
        {
            if (!(_crtEnabled?.Value ?? false))
            {
                return;
            }

            ThreatComputerCrtEffects.Apply(pixels, width, height,
                _crtScanlineStrength?.Value ?? 0.24f,
                _crtGlowStrength?.Value ?? 0.42f,
                _crtAmbientRaster?.Value ?? 5f,
                _crtBloomHaloStrength?.Value ?? 0.72f,
                _crtBloomHaloRadius?.Value ?? 12,
                _crtBloomThreshold?.Value ?? 78);
        }

        /// <summary>
        /// Assigns the texture to every known texture slot the shader has; returns true if at least
        /// one was set.
        /// </summary>
        private static bool SetMainTexture(Texture texture)
        {
            if (_mainMaterialInstance == null)
            {
                return false;
            }

            bool assigned = false;
            if (_mainMaterialInstance.HasProperty("_UnlitColorMap"))
            {
                _mainMaterialInstance.SetTexture("_UnlitColorMap", texture);
                assigned = true;
            }
            if (_mainMaterialInstance.HasProperty("_BaseColorMap"))
            {
                _mainMaterialInstance.SetTexture("_BaseColorMap", texture);
                assigned = true;
            }
            if (_mainMaterialInstance.HasProperty("_MainTex"))
            {
                _mainMaterialInstance.SetTexture("_MainTex", texture);
                assigned = true;
            }

            return assigned;
        }

        /// <summary>
        /// Returns the cached status image, or loads it from a Textures folder beside this
        /// assembly, grades it once and caches it. A failure is not cached, so the next call tries
        /// the file again, but the warning is logged only once.
        /// </summary>
        private static Texture2D GetStatusTexture(bool pending)
        {
            if (pending && _pendingTexture != null)
            {
                return _pendingTexture;
            }
            if (!pending && _standbyTexture != null)
            {
                return _standbyTexture;
            }

            string assetName = pending ? "MainDisplay_Pending.png" : "MainDisplay_Standby.png";
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            try
            {
                string dllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                      ?? throw new DirectoryNotFoundException("No DLL folder");
                string path = Path.Combine(dllDirectory, "Textures", assetName);
                if (!File.Exists(path)
                    || !ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
                {
                    throw new InvalidDataException("Missing/invalid status image " + assetName);
                }

                if (_crtEnabled?.Value ?? false)
                {
                    Color32[] pixels = texture.GetPixels32();
                    GradeForCrt(pixels, texture.width, texture.height);
                    texture.SetPixels32(pixels);
                    // The cached image is never edited after this, so its CPU copy is released.
                    texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                    _log?.LogInfo("[CRT] Prepared " + (pending ? "SCAN RECEIVED" : "STANDBY")
                        + " texture with display-only scanlines and bright-edge halo: " + texture.width + "x" + texture.height + ".");
                }
                else
                {
                    texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.name = assetName;
                if (pending) { _pendingTexture = texture; }
                else { _standbyTexture = texture; }
                return texture;
            }
            catch (Exception e)
            {
                UnityEngine.Object.Destroy(texture);
                if (!_loggedMissingStatusTexture)
                {
                    _loggedMissingStatusTexture = true; // log once
                    _log?.LogWarning("[ScreenPreview] Status texture unavailable; keeping static sample: " + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns to STANDBY for a new session. The id counter is not reset, so ids keep
        /// increasing. The revision bump makes Tick show the standby image and release the last
        /// photo texture.
        /// </summary>
        internal static void ResetSession()
        {
            _pendingPng = null;
            _pendingStartRealtime = 0f;
            _displayedPng = null;
            _pendingPhotoId = _printingPhotoId = _displayedPhotoId = 0;
            _replicaPendingAtServer = _replicaPrintAtServer = 0d;
            ClearPrintResources();
            _state = DisplayState.Standby;
            _revision++;
            _log?.LogInfo("[ScreenPreview] New lobby/session: pending/photo display state reset.");
        }

        /// <summary>
        /// Decodes a PNG, letterboxes it to panelAspect with black bars (optionally flipped
        /// vertically), grades the copy for CRT and returns a new texture the caller owns. Example:
        /// 800x600 at aspect 2 gives 1200x600 with a 200-pixel left bar; 900x300 at aspect 2 gives
        /// 900x450 with a 75-row bottom bar.
        /// </summary>
        private static Texture2D DecodeAndFit(byte[] png, float panelAspect, bool flipY,
            bool keepReadable = false)
        {
            var source = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            try
            {
                // The 2x2 texture is only a placeholder; LoadImage resizes it to the PNG's real
                // dimensions.
                if (!ImageConversion.LoadImage(source, png, false))
                {
                    throw new InvalidOperationException("Invalid SCAN_FINAL image bytes");
                }
                if (source.width < 16 || source.height < 16
                    || source.width > MaxPhotoDimension || source.height > MaxPhotoDimension)
                {
                    throw new InvalidOperationException(
                        "Unexpected photograph size: " + source.width + "x" + source.height);
                }
                Color32[] srcPx = source.GetPixels32();
                int srcW = source.width, srcH = source.height;
                float imgAspect = (float)srcW / srcH;

                // Letterbox to the screen aspect ratio (preserve proportions, black bars),
                // never cropping away part of the evidence image.
                int outW = srcW, outH = srcH;
                if (panelAspect > imgAspect) { outW = Mathf.CeilToInt(srcH * panelAspect); }
                else if (panelAspect < imgAspect) { outH = Mathf.CeilToInt(srcW / panelAspect); }
                // Limits the letterboxed texture size, since panelAspect can be up to 3 and widen
                // a tall image threefold.
                if (outW > 4096 || outH > 4096)
                {
                    throw new InvalidOperationException("Fitted display image exceeds 4096 pixels");
                }

                Color32[] outPx = new Color32[outW * outH];
                Color32 black = new Color32(0, 0, 0, 255);
                for (int i = 0; i < outPx.Length; i++) { outPx[i] = black; }

                int xOffset = (outW - srcW) / 2;
                int yOffset = (outH - srcH) / 2;
                for (int y = 0; y < srcH; y++)
                {
                    // With flipY, output row y takes source row srcH-1-y, reversing the image
                    // vertically.
                    int srcY = flipY ? (srcH - 1 - y) : y;
                    System.Array.Copy(srcPx, srcY * srcW, outPx, (yOffset + y) * outW + xOffset, srcW);
                    // Padding of up to two texels repeats the edge; wider padding is left
                    // black by the initial fill.
                    if (outW - srcW <= 2)
                    {
                        Color32 edge = srcPx[srcY * srcW + srcW - 1];
                        for (int x = xOffset + srcW; x < outW; x++) { outPx[(yOffset + y) * outW + x] = edge; }
                    }
                }
                // Same rule vertically: the last copied row is repeated into the one or two rows
                // above it.
                if (outH - srcH <= 2 && outH > srcH)
                {
                    for (int y = yOffset + srcH; y < outH; y++)
                    {
                        System.Array.Copy(outPx, (yOffset + srcH - 1) * outW, outPx, y * outW, outW);
                    }
                }

                // Grading touches only the display copy; the source PNG stays unchanged.
                GradeForCrt(outPx, outW, outH);
                if (_crtEnabled?.Value ?? false)
                {
                    _crtPhotoGraded++;
                    _log?.LogInfo("[CRT] Main-display photo graded #" + _crtPhotoGraded + ": "
                        + outW + "x" + outH + " scanlines+bright-edge-halo, source SCAN_FINAL PNG unchanged.");
                }

                var output = new Texture2D(outW, outH, TextureFormat.RGBA32, false, false);
                try
                {
                    output.name = "ThreatComputer_MainDisplay_LatestScan";
                    output.wrapMode = TextureWrapMode.Clamp;
                    output.filterMode = FilterMode.Bilinear;
                    output.SetPixels32(outPx);
                    // Textures stay readable only for the print path, which needs GetPixels32;
                    // displayed photos release their CPU copy.
                    output.Apply(updateMipmaps: false, makeNoLongerReadable: !keepReadable);
                    return output;
                }
                catch
                {
                    // On failure the half-built output is destroyed; the outer finally always
                    // destroys the decode source.
                    UnityEngine.Object.Destroy(output);
                    throw;
                }
            }
            finally { UnityEngine.Object.Destroy(source); }
        }

        /// <summary>
        /// Releases the print and photo textures, puts the original material back and destroys the
        /// clone. Photo bytes and state are kept, so a later Attach and Tick can redraw them.
        /// </summary>
        internal static void Detach()
        {
            if (_printTexture != null)
            {
                UnityEngine.Object.Destroy(_printTexture);
            }
            _printTexture = null;
            _revealedRows = 0;

            if (_capturedTexture != null)
            {
                UnityEngine.Object.Destroy(_capturedTexture);
            }
            _capturedTexture = null;

            if (_mainRenderer != null && _originalMainMaterial != null && _mainMaterialInstance != null)
            {
                // The original is restored only if the renderer still uses our clone, so a
                // material set by other code is left alone.
                if (_mainRenderer.sharedMaterial == _mainMaterialInstance)
                {
                    _mainRenderer.sharedMaterial = _originalMainMaterial;
                }
            }

            if (_mainMaterialInstance != null)
            {
                UnityEngine.Object.Destroy(_mainMaterialInstance);
            }

            _mainMaterialInstance = null;
            _originalMainMaterial = null;
            _mainRenderer = null;
            _crtTintProperty = null;
            _nextFlickerAt = 0f;
            _appliedRevision = -1;
        }

        /// <summary>
        /// Depth-first, pre-order search that includes parent itself and returns the first
        /// transform with the exact name, or null.
        /// </summary>
        private static Transform FindChild(Transform parent, string target)
        {
            if (parent.name == target)
            {
                return parent;
            }

            foreach (Transform child in parent)
            {
                var found = FindChild(child, target);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}

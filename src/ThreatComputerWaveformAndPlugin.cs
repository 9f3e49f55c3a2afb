/*
 * Drives a live scrolling trace on a ship screen, sets the rules for trusting networked threat
 * readings, and starts the plugin, which hooks game updates through Harmony. The waveform
 * presenter keeps all its state in static fields. Initialize binds the config, Attach swaps a
 * cloned material and texture onto the child named CircularDisplay, and each Tick smooths the
 * latest threat reading, appends samples to a ring buffer and redraws the texture. The plugin's
 * Awake initializes the subsystems and installs the Harmony patches last. Postfixes on
 * StartOfRound.Update and RoundManager.Update then call PhotoPatchDispatcher.Tick, which runs its
 * per-frame work at most once per frame.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using Random = System.Random;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Only one screen can be attached at a time, because all state is static. Initialize must run
    /// first: until it does, _enabled is null, so Attach returns early and IsAttached stays false.
    /// </summary>
    internal static class ThreatComputerWaveformPresenter
    {
        /// <summary>
        /// Texture width and height in pixels. The drawing constants below are tied to it: 192 is
        /// the centre row and column, 149.76 is 384 × 0.39, and the trace's last column is 384 − 21
        /// = 363.
        /// </summary>
        internal const int TextureSize = 384;
        /// <summary>
        /// Holds one sample per drawn column, from x = 20 to x = 20 + 343 = 363.
        /// </summary>
        private const int HistorySize = 344;
        private const float TwoPi = (float)(Math.PI * 2.0);
        /// <summary>
        /// Added to the existing pixel colour per channel rather than replacing it, so overlapping
        /// glow brightens up to saturation.
        /// </summary>
        private static readonly Color32 TraceColor = new Color32(48, 235, 100, 255);

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _framesPerSecond;
        private static ConfigEntry<float> _countReference;
        private static ConfigEntry<float> _powerReference;
        private static ConfigEntry<float> _responseSeconds;
        private static ConfigEntry<int> _scrollPixelsPerFrame;
        private static ConfigEntry<float> _wavelengthStretch;

        private static Renderer _renderer;
        private static Material _originalMaterial;
        private static Material _dynamicMaterial;
        private static Texture2D _outputTexture;
        private static Color32[] _background;
        private static Color32[] _frame;
        /// <summary>
        /// Ring buffer of recent trace heights, kept in [-0.95, 0.95].
        /// </summary>
        private static readonly float[] History = new float[HistorySize];
        /// <summary>
        /// Index of the newest sample. The value -1 means the buffer is empty, and RenderFrame then
        /// draws no trace.
        /// </summary>
        private static int _historyHead = -1;
        private static double _phase;
        private static float _smoothCount;
        private static float _smoothPower;
        /// <summary>
        /// Seed for the linear congruential noise generator. ResetSession restores it, so every
        /// session replays the same noise sequence.
        /// </summary>
        private static uint _random = 0x5EED1234u;
        /// <summary>
        /// A value of 0 means the next Tick draws immediately.
        /// </summary>
        private static float _nextFrameAt;
        /// <summary>
        /// A value of 0 means there was no previous frame, so Tick uses a fixed dt of 0.05 s.
        /// </summary>
        private static float _previousFrameAt;
        private static float _lastLogAt;
        private static int _renderErrorCount;
        private static bool _loggedMissingRenderer;

        /// <summary>
        /// Turning Enabled off at runtime makes Tick return at once but does not detach or restore
        /// the screen.
        /// </summary>
        internal static bool IsAttached { get { return _renderer != null && _dynamicMaterial != null && _outputTexture != null && (_enabled != null && _enabled.Value); } }

        /// <summary>
        /// Uses the configured CountReference, floored at 1. If Initialize has not yet run, it uses
        /// the default reference instead.
        /// </summary>
        internal static float HostNormalizedCount(int living)
        {
            return ThreatComputerWaveformSyncPolicy.NormalizeCount(living,
                Mathf.Max(1f, _countReference != null ? _countReference.Value : ThreatComputerWaveformMath.DefaultCountReference));
        }

        /// <summary>
        /// Same as HostNormalizedCount, but for combined power against PowerReference.
        /// </summary>
        internal static float HostNormalizedPower(float combinedPower)
        {
            return ThreatComputerWaveformSyncPolicy.NormalizePower(combinedPower,
                Mathf.Max(1f, _powerReference != null ? _powerReference.Value : ThreatComputerWaveformMath.DefaultPowerReference));
        }

        /// <summary>
        /// Binds every setting under Priority4Waveform, runs the one-time CountReference migration,
        /// and clears all signal state. _countReference must be bound before the migration block
        /// reads and may overwrite it.
        /// </summary>
        internal static void Initialize(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _enabled = cfg.Bind("Priority4Waveform", "Enabled", true,
                "Animate the secondary circular display using living interior enemy count and combined power.");
            _framesPerSecond = cfg.Bind("Priority4Waveform", "FramesPerSecond", 20,
                new ConfigDescription("Target redraw rate for the circular waveform only, not the main photo display.", new AcceptableValueRange<int>(5, 30)));
            _countReference = cfg.Bind("Priority4Waveform", "CountReference", ThreatComputerWaveformMath.DefaultCountReference,
                new ConfigDescription("Number of living interior monsters giving full waveform frequency/agitation. Default 10; combined power determines amplitude separately.", new AcceptableValueRange<float>(1f, 64f)));
            // The count reference default is now 10 entities. Preserve any other
            // manually-customized value already stored by an earlier release.
            ConfigEntry<int> countReferenceMigrationRevision = cfg.Bind("Priority4Waveform", "CountReferencePresetRevision", 0,
                "Internal i26 one-time migration marker. Once set to 1, later custom CountReference values are retained.");
            // Runs only while the stored marker is below the current preset revision. The stored
            // value is replaced with the default only when the helper says it should be; otherwise
            // the user's value is kept.
            if (countReferenceMigrationRevision.Value < ThreatComputerWaveformMath.CountReferencePresetRevision)
            {
                if (ThreatComputerWaveformMath.ShouldMigrateCountReference(
                    countReferenceMigrationRevision.Value, _countReference.Value))
                {
                    _countReference.Value = ThreatComputerWaveformMath.DefaultCountReference;
                    log.LogInfo("[ThreatWaveform] i26 upgraded previous standard CountReference 8 -> 10; you may change it manually afterward.");
                }
                else
                {
                    log.LogInfo("[ThreatWaveform] i26 preserved custom CountReference=" + _countReference.Value.ToString("F2") + ".");
                }

                // Recording the revision means this block is skipped on every later start, so
                // later manual changes survive.
                countReferenceMigrationRevision.Value = ThreatComputerWaveformMath.CountReferencePresetRevision;
            }
            _powerReference = cfg.Bind("Priority4Waveform", "PowerReference", ThreatComputerWaveformMath.DefaultPowerReference,
                new ConfigDescription("Combined interior monster power giving full waveform peak height.", new AcceptableValueRange<float>(1f, 200f)));
            _responseSeconds = cfg.Bind("Priority4Waveform", "SmoothingSeconds", 1.0f,
                new ConfigDescription("Rise/fall smoothing time for the threat signal.", new AcceptableValueRange<float>(0.1f, 5f)));
            _scrollPixelsPerFrame = cfg.Bind("Priority4Waveform", "ScrollPixelsPerFrame", 3,
                new ConfigDescription("Trace pixels advanced per waveform redraw: 3 is 3x the v0.1.12i horizontal scroll.", new AcceptableValueRange<int>(1, 6)));
            _wavelengthStretch = cfg.Bind("Priority4Waveform", "WavelengthStretch", 1.25f,
                new ConfigDescription("Additional horizontal wave widening (above the natural widening from the faster scroll).", new AcceptableValueRange<float>(0.75f, 2.5f)));
            ResetSession();
            _log.LogInfo("[ThreatWaveform] v0.1.12i26 waveform presenter initialized: " + TextureSize + "x" + TextureSize + ", fps=" + _framesPerSecond.Value + ", enabled=" + _enabled.Value + ", countReference=" + _countReference.Value.ToString("F2") + ", powerReference=" + _powerReference.Value.ToString("F2") + ".");
        }

        /// <summary>
        /// Always calls Detach first, so a second Attach restores the previous renderer and frees
        /// the old material and texture before searching the new root.
        /// </summary>
        internal static void Attach(GameObject root)
        {
            Detach();
            if (!(_enabled != null && _enabled.Value)) return;
            Transform screen = FindChild(root.transform, "CircularDisplay");
            _renderer = screen != null ? screen.GetComponent<Renderer>() : null;
            if (_renderer == null || _renderer.sharedMaterial == null)
            {
                // The warning is logged once per process, because this flag is never cleared in
                // the code here.
                if (!_loggedMissingRenderer && _log != null) _log.LogWarning("[ThreatWaveform] CircularDisplay renderer/material not available; static sample retained.");
                _loggedMissingRenderer = true;
                _renderer = null;
                return;
            }
            _originalMaterial = _renderer.sharedMaterial;
            try
            {
                // Works on a copy, so other renderers that share the original material keep their
                // look.
                _dynamicMaterial = new Material(_originalMaterial);
                _dynamicMaterial.name = "ThreatComputer_Circular_LiveWaveform";
                _outputTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false, false);
                _outputTexture.name = "ThreatComputer_Circular_Waveform_384";
                _outputTexture.wrapMode = TextureWrapMode.Clamp;
                _outputTexture.filterMode = FilterMode.Bilinear;
                _background = new Color32[TextureSize * TextureSize];
                _frame = new Color32[TextureSize * TextureSize];
                // Fills the texture with the empty grid, so the screen shows the background before
                // the first Tick draws a trace.
                BuildBackground(_background);
                Array.Copy(_background, _frame, _frame.Length);
                _outputTexture.SetPixels32(_frame);
                _outputTexture.Apply(false, false);
                // Throwing sends control to the catch block, whose Detach destroys the half-built
                // material and texture.
                if (!SetDisplayTexture(_dynamicMaterial, _outputTexture))
                    throw new InvalidOperationException("Circular material lacks supported HDRP texture property.");
                // The material swap happens only after the texture is bound, so a failure never
                // leaves the renderer on an incomplete material.
                _renderer.sharedMaterial = _dynamicMaterial;
                // dt for the first Tick is measured from the moment of attaching, and _nextFrameAt
                // = 0 makes that Tick draw at once.
                _previousFrameAt = Time.realtimeSinceStartup;
                _nextFrameAt = 0f;
                if (_log != null) _log.LogInfo("[ThreatWaveform] Attached independent circular screen: shader=" + _dynamicMaterial.shader.name + ", resolution=" + TextureSize + "x" + TextureSize + ", scrollPixelsPerFrame=" + (_scrollPixelsPerFrame != null ? _scrollPixelsPerFrame.Value : 3) + ", wavelengthStretch=" + (_wavelengthStretch != null ? _wavelengthStretch.Value : 1.25f).ToString("F2") + "; main screen untouched.");
            }
            catch (Exception e)
            {
                if (_log != null) _log.LogError("[ThreatWaveform] Could not initialize live circular screen; leaving static sample: " + e);
                Detach();
            }
        }

        /// <summary>
        /// Puts the original material back only if the renderer still shows this class's material,
        /// so a material assigned by other code is left alone. It is safe to call repeatedly;
        /// resources are destroyed and every reference cleared.
        /// </summary>
        internal static void Detach()
        {
            if (_renderer != null && _dynamicMaterial != null && object.ReferenceEquals(_renderer.sharedMaterial, _dynamicMaterial) && _originalMaterial != null)
                _renderer.sharedMaterial = _originalMaterial;
            if (_dynamicMaterial != null) UnityEngine.Object.Destroy(_dynamicMaterial);
            if (_outputTexture != null) UnityEngine.Object.Destroy(_outputTexture);
            _renderer = null; _originalMaterial = null; _dynamicMaterial = null; _outputTexture = null;
            _background = null; _frame = null; _previousFrameAt = 0f; _nextFrameAt = 0f;
        }

        /// <summary>
        /// Clears the signal state and the noise seed but keeps the renderer, material and texture,
        /// so an attached screen simply starts a new, flat trace.
        /// </summary>
        internal static void ResetSession()
        {
            Array.Clear(History, 0, History.Length); _historyHead = -1; _phase = 0.0;
            _smoothCount = 0f; _smoothPower = 0f; _random = 0x5EED1234u;
            _nextFrameAt = 0f; _previousFrameAt = 0f; _lastLogAt = 0f; _renderErrorCount = 0;
        }

        internal static void Tick()
        {
            // Exits when nothing is attached or the buffers were freed by Detach.
            if (!IsAttached || _background == null || _frame == null || _outputTexture == null) return;
            float now = Time.realtimeSinceStartup;
            if (now < _nextFrameAt) return;
            // Throttles redraws to the configured rate, clamped to 5–30 fps. For example, at 20
            // fps the next draw is due 0.05 s later.
            _nextFrameAt = now + 1f / Mathf.Clamp(_framesPerSecond != null ? _framesPerSecond.Value : 20, 5, 30);
            // dt is capped at 2 s, so a long pause cannot advance the phase or the smoothing in
            // one large jump.
            float dt = _previousFrameAt <= 0f ? 0.05f : Mathf.Clamp(now - _previousFrameAt, 0f, 2f);
            _previousFrameAt = now;

            try
            {
                // Relay clients use the local host's replicated packet so
                // preview/print and remote waveforms read the same source.
                ThreatComputerThreatReading threat = ThreatComputerThreatSampler.Latest;
                // Host-normalized values are used when the reading carries them, so every machine
                // scales the trace the same way. Otherwise the reading is normalized with this
                // machine's references.
                float targetCount = threat.HasHostNormalization
                    ? threat.HostNormalizedCount : HostNormalizedCount(threat.LivingCount);
                float targetPower = threat.HasHostNormalization
                    ? threat.HostNormalizedPower : HostNormalizedPower(threat.CombinedPower);
                // Smoothing time is floored at 0.1 s even if the config holds a smaller value.
                float response = Mathf.Max(0.1f, _responseSeconds != null ? _responseSeconds.Value : 1.0f);
                _smoothCount = ThreatComputerWaveformMath.Smooth(_smoothCount, targetCount, dt, response);
                _smoothPower = ThreatComputerWaveformMath.Smooth(_smoothPower, targetPower, dt, response);

                float stretch = Mathf.Max(0.75f, _wavelengthStretch != null ? _wavelengthStretch.Value : 1.25f);
                // The phase accumulates in double precision. Dividing by stretch slows the phase
                // advance, so a stretch of 1.25 scales it by 0.8 and widens each wave on screen.
                _phase += (double)TwoPi * ThreatComputerWaveformMath.Frequency(_smoothCount) * dt / stretch;
                // One LCG step with the common 1664525 and 1013904223 constants. unchecked makes
                // the arithmetic wrap modulo 2^32.
                _random = unchecked(_random * 1664525u + 1013904223u);
                // Takes bits 8–23 (0..65535) and maps them to [-1, 1]: 0 gives -1 and 65535 gives
                // 1.
                float noise = (_random >> 8 & 0xffff) / 32767.5f - 1f;
                // Mixes a main sine and a faster, offset sine, scaled by power-derived amplitude.
                // The noise weight grows with smoothed count, from 0.02 at count 0 to 0.14 at
                // count 1.
                float target = ThreatComputerWaveformMath.Amplitude(_smoothPower) *
                    (float)(0.72 * Math.Sin(_phase) + 0.23 * Math.Sin(_phase * 2.47 + 0.3) + noise * (0.020f + _smoothCount * 0.120f));
                int steps = Mathf.Clamp(_scrollPixelsPerFrame != null ? _scrollPixelsPerFrame.Value : 3, 1, 6);
                // On an empty buffer the start value equals the target, so the first frame draws a
                // flat segment instead of a ramp from zero.
                float first = _historyHead < 0 ? target : History[_historyHead];
                // Appends `steps` samples that move in a straight line from the newest stored
                // value to the target. For example, with 3 steps, a start of 0 and a target of
                // 0.6, it stores 0.2, 0.4 and 0.6.
                for (int step = 1; step <= steps; step++)
                {
                    float sample = first + (target - first) * (step / (float)steps);
                    _historyHead = (_historyHead + 1) % HistorySize;
                    History[_historyHead] = Mathf.Clamp(sample, -0.95f, 0.95f);
                }
                RenderFrame();
                // Logs a status line at most every 30 s. Because _lastLogAt starts at 0, the first
                // line appears once the realtime clock reaches 30 s.
                if (now - _lastLogAt >= 30f)
                {
                    _lastLogAt = now;
                    if (_log != null) _log.LogInfo("[ThreatWaveform] Running: source=" +
                        (threat.HasHostNormalization ? "host-replicated" : "local-authority") +
                        " living=" + threat.LivingCount + " power=" + threat.CombinedPower.ToString("F1") +
                        " smoothedCount=" + _smoothCount.ToString("F2") + " smoothedPower=" + _smoothPower.ToString("F2") + ".");
                }
                // A successful frame resets the error count, so the log throttle starts again
                // after the next failure.
                _renderErrorCount = 0;
            }
            catch (Exception e)
            {
                // Logs the first three consecutive failures and then every 120th failure, so a
                // persistent fault does not flood the log.
                if ((++_renderErrorCount <= 3 || _renderErrorCount % 120 == 0) && _log != null) _log.LogWarning("[ThreatWaveform] Draw failed; next frame will retry: " + e.Message);
            }
        }

        /// <summary>
        /// Restores the background on every frame, then draws the history from oldest sample at the
        /// left to newest at the right.
        /// </summary>
        private static void RenderFrame()
        {
            if (_background == null || _frame == null || _outputTexture == null) return;
            Array.Copy(_background, _frame, _frame.Length);
            if (_historyHead >= 0)
            {
                int previousY = 192;
                for (int i = 0; i < HistorySize; i++)
                {
                    // The slot after the newest one holds the oldest sample.
                    int index = (_historyHead + 1 + i) % HistorySize;
                    int x = 20 + i;
                    // Scales a sample to pixels around centre row 192. The largest sample, 0.95,
                    // gives about ±142, so y stays between 50 and 334, within the 22..361 clamp.
                    int y = 192 + Mathf.RoundToInt(History[index] * 149.76f);
                    y = Mathf.Clamp(y, 22, 361);
                    if (i > 0)
                    {
                        // Fills every pixel between the previous row and this row in the current
                        // column, so steep jumps still draw as an unbroken line.
                        int dy = y - previousY;
                        int span = Mathf.Max(1, Mathf.Abs(dy));
                        // Brightness rises linearly from 0.38 at the oldest column to 1.0 at the
                        // newest, which makes the old trace fade.
                        float strength = 0.38f + 0.62f * i / (HistorySize - 1);
                        for (int e = 0; e <= span; e++) PaintTrace(x, previousY + dy * e / span, strength);
                    }
                    previousY = y;
                }
                // Uses the same 149.76 scale but no clamp. The marker lands on column 363, the
                // same column as the newest trace point.
                int newestY = 192 + Mathf.RoundToInt(History[_historyHead] * TextureSize * 0.39f);
                PaintTrace(TextureSize - 21, newestY, 1.10f);
            }
            _outputTexture.SetPixels32(_frame);
            _outputTexture.Apply(false, false);
        }

        /// <summary>
        /// Draws a five-pixel vertical glow that fades from the centre, plus a faint pixel to the
        /// left.
        /// </summary>
        private static void PaintTrace(int x, int y, float intensity)
        {
            if (_frame == null) return;
            BlendPixel(x, y, intensity);
            BlendPixel(x, y - 1, intensity * 0.40f);
            BlendPixel(x, y + 1, intensity * 0.40f);
            BlendPixel(x, y - 2, intensity * 0.15f);
            BlendPixel(x, y + 2, intensity * 0.15f);
            BlendPixel(x - 1, y, intensity * 0.14f);
        }

        private static void BlendPixel(int x, int y, float strength)
        {
            // Coordinates outside the texture are ignored, so callers may pass unclamped
            // positions.
            if (_frame == null || x < 0 || x >= TextureSize || y < 0 || y >= TextureSize) return;
            float dx = x - ((TextureSize - 1) / 2f), dy = y - ((TextureSize - 1) / 2f);
            // Masks to a circle of radius about 173.95, the square root of 30259.297. That equals
            // 384 × 0.453, the radius of the ring drawn by BuildBackground.
            if (dx * dx + dy * dy > 30259.297f) return;
            int i = y * TextureSize + x;
            Color32 old = _frame[i];
            // Strength above 1 is clamped, so the newest-sample marker's 1.10 draws at full trace
            // colour.
            float s = Mathf.Clamp01(strength);
            _frame[i] = new Color32((byte)Mathf.Min(255f, old.r + TraceColor.r * s), (byte)Mathf.Min(255f, old.g + TraceColor.g * s), (byte)Mathf.Min(255f, old.b + TraceColor.b * s), 255);
        }

        /// <summary>
        /// Paints a dark field and a green ring about 2 px wide where the distance from centre is
        /// within 1 of radius 173.95. Inside the ring it adds a brighter zero band on rows 191–192
        /// and dimmer guide lines at 96 and 288 on both axes.
        /// </summary>
        private static void BuildBackground(Color32[] pixels)
        {
            int size = TextureSize, center = size / 2;
            float radius = size * 0.453f, radiusSq = radius * radius;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = x - ((size - 1) / 2f), dy = y - ((size - 1) / 2f), dSq = dx * dx + dy * dy;
                Color32 c = new Color32(0, 3, 1, 255);
                if (Mathf.Abs(Mathf.Sqrt(dSq) - radius) < 1f) c = new Color32(12, 100, 44, 255);
                else if (dSq < radiusSq)
                {
                    bool zero = y == center || y == center - 1;
                    bool guide = x == size / 4 || x == size * 3 / 4 || y == size / 4 || y == size * 3 / 4;
                    c = zero ? new Color32(8, 52, 24, 255) : (guide ? new Color32(4, 28, 12, 255) : new Color32(0, 3, 1, 255));
                }
                pixels[y * size + x] = c;
            }
        }

        /// <summary>
        /// Sets the texture on every supported property the shader has: the HDRP unlit map, the
        /// HDRP base map and the legacy main texture. It returns false only when none exist.
        /// </summary>
        private static bool SetDisplayTexture(Material material, Texture texture)
        {
            bool set = false;
            if (material.HasProperty("_UnlitColorMap")) { material.SetTexture("_UnlitColorMap", texture); set = true; }
            if (material.HasProperty("_BaseColorMap")) { material.SetTexture("_BaseColorMap", texture); set = true; }
            if (material.HasProperty("_MainTex")) { material.SetTexture("_MainTex", texture); set = true; }
            return set;
        }

        /// <summary>
        /// Searches depth first in child order and returns the first match. The parent itself is
        /// never checked.
        /// </summary>
        private static Transform FindChild(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++) { Transform child = parent.GetChild(i); if (child.name == name) return child; Transform nested = FindChild(child, name); if (nested != null) return nested; }
            return null;
        }
    }

    // The host-measured normalized frequency/power values already define the
    // secondary waveform. This pure helper documents the authority rule:
    // network/listen/local winners may sample and advertise; relay clients
    // consume the replicated reading and clear only when the computer or
    // expedition closes.
    internal static class ThreatComputerWaveformSyncPolicy
    {
        /// <summary>
        /// Clients that receive replicated readings do not sample; every other machine does.
        /// </summary>
        internal static bool ShouldSampleLocally(bool replicaClient)
        { return !replicaClient; }

        /// <summary>
        /// Clears when either the expedition has ended or the computer is not deployed.
        /// </summary>
        internal static bool ShouldClearLocal(bool expeditionActive, bool computerDeployed)
        {
            return !expeditionActive || !computerDeployed;
        }

        /// <summary>
        /// Routes through the same Unit helper as the host path, so local and host normalization
        /// agree.
        /// </summary>
        internal static float NormalizeCount(int living, float countReference)
        {
            return ThreatComputerWaveformMath.Unit(living, countReference);
        }

        internal static float NormalizePower(float combinedPower, float powerReference)
        {
            return ThreatComputerWaveformMath.Unit(combinedPower, powerReference);
        }

        // Reject malformed or impossible readings. Power may legitimately be
        // 0, but any real threat has a positive combined value.
        internal static bool ValidNetworkReading(int living, float power,
            float count01, float power01)
        {
            const float MaxFiniteGameThreat = 512f;
            // Bounds: living 0–128, power finite and in 0–512, and both normalized values finite
            // and in 0–1.
            if (living < 0 || living > 128 || !Finite(power)
                || power < 0f || power > MaxFiniteGameThreat
                || !Finite(count01) || !Finite(power01)
                || count01 < 0f || count01 > 1f || power01 < 0f || power01 > 1f)
                return false;
            // An empty interior accumulates with float 0, exactly like the
            // host sampler. Non-zero normalized values without a supporting
            // threat object are malformed.
            if (living == 0 && (power != 0f || count01 != 0f || power01 != 0f)) return false;
            // A zero power with a non-zero normalized power is rejected. For example, living 3
            // with power 0 is accepted when power01 is 0 but rejected when power01 is 0.1.
            if (power == 0f && power01 != 0f) return false;
            return true;
        }

        private static bool Finite(float x)
        { return !float.IsNaN(x) && !float.IsInfinity(x); }
    }

    /// <summary>
    /// The hard dependency stops BepInEx from loading this plugin unless LethalLib is present, and
    /// makes LethalLib load first.
    /// </summary>
    [BepInPlugin("ThreatDetectionComputer.PhotoPrototype", "Threat Detection Terminal", "0.1.12.72")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class ThreatPhotoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Initializes the subsystems, then installs the Harmony patches last, so the patched
        /// Update hooks find their state ready. An exception at any step skips all later steps,
        /// including the patching, and is only logged.
        /// </summary>
        private void Awake()
        {
            try
            {
                ThreatComputerReleaseProfile.Initialize(Config, Logger);
                ThreatComputerPlayerSettings.Initialize(Config, Logger);

                PhotoRuntimeController controller = new PhotoRuntimeController();
                controller.Initialize(Config, Logger);
                ThreatComputerScreenPresenter.Initialize(Config, Logger);
                ThreatComputerScreenEnvironmentLight.Initialize(Config, Logger);
                ThreatComputerScreenInteraction.Initialize(Logger);
                ThreatComputerWarningIndicator.Initialize(Config, Logger);
                ThreatComputerWaveformPresenter.Initialize(Config, Logger);
                ThreatComputerThreatSampler.Initialize(Config, Logger);
                ThreatComputerShipFurniture.Initialize(Config, Logger);
                ThreatComputerNetworkBridge.Initialize(Config, Logger);
                PhotoPatchDispatcher.Install(controller, Logger);
                Logger.LogInfo("[PhotoTest] v0.1.12i42h3 (0.1.12.72) PLAYER CONFIG GROUP: legacy microphone/frame diagnostics, file exports and manual hotkeys default OFF; i41 photo/network/furniture/waveform logic preserved.");
            }
            catch (Exception error)
            {
                Logger.LogError("[PhotoTest] Could not initialize managed photography runtime: " + error);
            }
        }

        /// <summary>
        /// Only logs. Nothing here removes the Harmony patches, so the per-frame work keeps running
        /// after this component is disabled or destroyed.
        /// </summary>
        private void OnDisable()
        {
            if (ThreatComputerReleaseProfile.VerboseCaptureLogging && Logger != null)
                Logger.LogInfo("[PhotoTest] BepInEx bootstrap disabled; managed Harmony update remains installed.");
        }

        private void OnDestroy()
        {
            if (ThreatComputerReleaseProfile.VerboseCaptureLogging && Logger != null)
                Logger.LogInfo("[PhotoTest] BepInEx bootstrap destroyed; managed Harmony update remains installed.");
        }
    }

    /// <summary>
    /// Receives the patched game callbacks and fans them out to the subsystems. Each stage is
    /// isolated so one failure does not stop the others.
    /// </summary>
    internal static class PhotoPatchDispatcher
    {
        private static PhotoRuntimeController _controller;
        private static ManualLogSource _logger;
        private static Harmony _harmony;
        private static int _failureCount;
        private static int _furnitureFailureCount;

        internal static void Install(PhotoRuntimeController controller, ManualLogSource logger)
        {
            _controller = controller; _logger = logger;
            _harmony = new Harmony("ThreatDetectionComputer.PhotoPrototype.HarmonyRuntime");
            // Applies every HarmonyPatch class in this assembly, including the Update, vent, spawn
            // and placement patches below.
            _harmony.PatchAll(typeof(ThreatPhotoPlugin).Assembly);
            PhotoOptionalLateUpdateHooks.Install(_harmony, logger);
            PhotoMicrophoneInvestigation.Install(_harmony, logger);
            logger.LogInfo("[PhotoTest] Harmony patched game-owned StartOfRound.Update and RoundManager.Update; waiting for first callback.");
        }

        /// <summary>
        /// Shares _failureCount with Tick, so vent errors and frame errors count against one log
        /// throttle.
        /// </summary>
        internal static void NotifyVentRelease(EnemyVent vent)
        {
            try { if (_controller != null) _controller.ObserveVentRelease(vent); }
            catch (Exception error) { if (++_failureCount <= 6 || _failureCount % 600 == 0) { if (_logger != null) _logger.LogError("[PhotoTest] Vent release observation failed: " + error); } }
        }

        /// <summary>
        /// Both StartOfRound.Update and RoundManager.Update call Tick. Comparing against this frame
        /// number lets only the first call in a frame do work, and that call's source is the one
        /// passed to the controller.
        /// </summary>
        private static int _lastFrame = -1;

        internal static void Tick(string source)
        {
            if (_controller == null) return;
            try
            {
                int frame = Time.frameCount;
                if (frame == _lastFrame) return;
                _lastFrame = frame;
                PhotoFrameInvestigation.OnFrameTick(frame, Time.unscaledDeltaTime * 1000f);
                PhotoMicrophoneInvestigation.Tick(frame);
                PhotoFrameStallMonitor.Tick(frame, Time.unscaledDeltaTime,
                    Time.realtimeSinceStartup);
                PhotoNativeCleanupQueue.Tick(frame);
            }
            catch (Exception error) { if (++_failureCount <= 6 || _failureCount % 600 == 0) { if (_logger != null) _logger.LogError("[PhotoTest] Could not read game frame: " + error); } return; }
            // Stage order: network bridge, pending photo clock, controller, print clock, threat
            // sampler, furniture. Each stage has its own try, and errors are logged for the first
            // six and then every 600th.
            try { ThreatComputerNetworkBridge.Tick(); }
            catch (Exception error) { if (++_failureCount <= 6 || _failureCount % 600 == 0) { if (_logger != null) _logger.LogError("[i38 Net] Connection update failed: " + error); } }
            try { ThreatComputerScreenPresenter.AdvancePendingClock(); }
            catch (Exception error) { if (++_failureCount <= 6 || _failureCount % 600 == 0) { if (_logger != null) _logger.LogError("[ScreenPreview] Pending photo clock failed: " + error); } }
            try { _controller.Tick(source); }
            catch (Exception error) { if (++_failureCount <= 6 || _failureCount % 600 == 0) { if (_logger != null) _logger.LogError("[PhotoTest] managed Update hook failed (" + source + "): " + error); } }
            try { ThreatComputerScreenPresenter.AdvancePrintClock(); }
            catch (Exception error) { if (++_failureCount <= 6 || _failureCount % 600 == 0) { if (_logger != null) _logger.LogError("[ScreenPreview] Printing clock failed: " + error); } }
            try { ThreatComputerThreatSampler.Tick(); }
            catch (Exception error) { if (++_failureCount <= 6 || _failureCount % 600 == 0) { if (_logger != null) _logger.LogError("[ThreatWaveform] Threat sampler update failed: " + error); } }
            // Furniture failures use a separate counter, so they neither consume nor reset the
            // main log throttle.
            try { ThreatComputerShipFurniture.Tick(); }
            catch (Exception error) { if (++_furnitureFailureCount <= 6 || _furnitureFailureCount % 600 == 0) { if (_logger != null) _logger.LogError("[FurnitureStore] Native furniture update failed: " + error); } }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class PhotoStartOfRoundUpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix() { PhotoFrameInvestigation.GameUpdateEnter("StartOfRound.Update"); }

        [HarmonyPostfix]
        private static void Postfix() {
            PhotoFrameInvestigation.GameUpdatePostfixEnter("StartOfRound.Update");
            try { PhotoPatchDispatcher.Tick("StartOfRound.Update"); }
            finally { PhotoFrameInvestigation.GameUpdatePostfixExit("StartOfRound.Update"); } }
    }

    [HarmonyPatch(typeof(RoundManager), "Update")]
    internal static class PhotoRoundManagerUpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix() { PhotoFrameInvestigation.GameUpdateEnter("RoundManager.Update"); }

        [HarmonyPostfix]
        private static void Postfix() {
            PhotoFrameInvestigation.GameUpdatePostfixEnter("RoundManager.Update");
            try { PhotoPatchDispatcher.Tick("RoundManager.Update"); }
            finally { PhotoFrameInvestigation.GameUpdatePostfixExit("RoundManager.Update"); } }
    }

    [HarmonyPatch(typeof(RoundManager), "SpawnEnemyFromVent")]
    internal static class PhotoActualVentSpawnPatch
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyVent vent) { PhotoPatchDispatcher.NotifyVentRelease(vent); }
    }

    [HarmonyPatch(typeof(StartOfRound), "SpawnUnlockable")]
    internal static class ThreatComputerNativeSpawnPatch
    {
        /// <summary>
        /// Receives the method's first argument as __0. Because this prefix returns void, the
        /// game's method always runs afterward.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(StartOfRound __instance, int __0)
        {
            // Any exception leaves the original vanilla handler untouched.
            try { ThreatComputerShipFurniture.BeforeVanillaSpawn(__instance, __0); }
            catch (Exception error) { UnityEngine.Debug.LogWarning("[FurnitureStore] Spawn ID preparation failed: " + error); }
        }

        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance, int __0)
        {
            // Runs after the game's spawn, and errors are only logged as warnings.
            try { ThreatComputerShipFurniture.AfterVanillaSpawn(__instance, __0); }
            catch (Exception error) { UnityEngine.Debug.LogWarning("[FurnitureStore] Spawn completion report failed: " + error); }
        }
    }

    [HarmonyPatch(typeof(AutoParentToShip), "Awake")]
    internal static class ThreatComputerSpawnedClonePatch
    {
        [HarmonyPostfix]
        private static void Postfix(AutoParentToShip __instance)
        {
            // Runs after every AutoParentToShip Awake, not only for this console's objects. The
            // furniture code decides what to prepare.
            try { ThreatComputerShipFurniture.PrepareSpawnedClone(__instance); }
            catch (Exception error) { UnityEngine.Debug.LogWarning("[FurnitureStore] Spawned clone preparation failed: " + error); }
        }
    }

    [HarmonyPatch(typeof(ShipBuildModeManager), "PlayPlaceObjectSFX")]
    internal static class ThreatComputerPlacementSoundPatch
    {
        /// <summary>
        /// Returning false skips the game's own placement sound for this console only.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlaceableShipObject __0)
        {
            // If the helper throws, returning true lets the game's own placement sound play.
            try { return ThreatComputerShipFurniture.PrepareNativePlacementSound(__0); }
            catch (Exception error) { UnityEngine.Debug.LogWarning("[FurnitureStore] Placement sound preparation failed: " + error); return true; }
        }
    }
}

/*
 * Drives one console's red warning lamp and positional alarm sound from shared static state.
 * Initialize binds the config entries. Attach takes over one furniture object: it finds the lens
 * child, gives it a fresh HDRP material and an audio source, and starts an asynchronous load of
 * the alarm file. Tick is called repeatedly; it polls that load and blinks the lens while the
 * networked warning flag says a photo is pending. The blink repeats every second, lit for the
 * first half, and the clip restarts once per lit half. Detach clears the state, and Attach calls
 * it first, so only one console is driven at a time.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class ThreatComputerWarningIndicator
    {
        private const float OnSeconds = 0.5f;
        private const float PeriodSeconds = 1.0f;
        private static ManualLogSource _log;
        private static ConfigEntry<float> _volume;
        private static ConfigEntry<bool> _testAlwaysLit;
        /// <summary>
        /// Index of the last blink cycle that started the clip; -1 means none yet, so cycle 0 will
        /// play.
        /// </summary>
        private static int _lastPlayedCycle = -1;
        private static Renderer _lens;
        private static Material _lensMaterial;
        private static AudioSource _audio;
        private static GameObject _instance;
        private static AudioClip _clip;
        private static UnityWebRequest _request;
        /// <summary>
        /// Set on the first load attempt and never cleared, so the alarm files are looked up only
        /// once per process, even across Attach and Detach.
        /// </summary>
        private static bool _attemptedLoad;
        private static string _fallbackWavFile;
        /// <summary>
        /// Tells PollAudioLoad whether the finished request was the MP3, which is the only case
        /// that retries with the WAV.
        /// </summary>
        private static bool _loadingOriginalMp3;
        private static bool _wasPending;
        /// <summary>
        /// Local start time of the current pending period, used when this instance is not a replica
        /// client.
        /// </summary>
        private static float _epoch;
        /// <summary>
        /// Last lit state written by SetLens, which skips the write when the requested state is
        /// unchanged.
        /// </summary>
        private static bool _wasOn;

        internal static void Initialize(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _volume = cfg.Bind("WarningIndicator", "AlarmVolume", 0.65f, new ConfigDescription("3D photo-ready alarm volume (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            _testAlwaysLit = cfg.Bind("WarningIndicator", "DiagnosticForceLightOn", false, "Optional lamp-only diagnostic: illuminate steadily when no photo is pending (no alarm). Normal behavior is false.");

            _log.LogInfo("[WarningIndicator] v0.1.12g7 artist-authored lens 35% further recessed; synchronized bundled fallback/original alarm; 0.5 s on/0.5 s off warning. DiagnosticForceLightOn=" + _testAlwaysLit.Value);
        }

        /// <summary>
        /// Only checks that both authored children exist and logs the result; it changes nothing on
        /// the object.
        /// </summary>
        internal static void CreatePrefabIndicator(GameObject furniture)
        {
            Transform lens = FindChild(furniture.transform, "WarningLightLens");
            Transform rim = FindChild(furniture.transform, "WarningLightRim");
            if (lens == null || rim == null)
            {
                _log?.LogError("[WarningIndicator] Missing authored WarningLightLens/WarningLightRim. No guessed-position fallback will be drawn.");
                return;
            }
            _log?.LogInfo("[WarningIndicator] Authored lamp children present; g7 further lens recess and independent outward face baked into OBJ geometry; no runtime offsets.");
        }

        internal static void Attach(GameObject furniture)
        {
            // Releases any previous console's material and audio before taking this one.
            Detach();
            _instance = furniture;
            Transform lens = FindChild(furniture.transform, "WarningLightLens");
            if (lens == null)
            {
                _log?.LogWarning("[WarningIndicator] No warning lens on live console.");
                return;
            }

            _lens = lens.GetComponent<Renderer>();
            if (_lens == null)
            {
                _log?.LogWarning("[WarningIndicator] Warning lens has no Renderer.");
                return;
            }

            // Prefers the unlit HDRP shader and falls back to the lit one. Without either, the
            // lens keeps its own material, and SetLens does nothing because _lensMaterial stays
            // null.
            Shader hdrp = Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit");
            if (hdrp == null)
            {
                _log?.LogWarning("[WarningIndicator] No HDRP material available for warning lens.");
                return;
            }
            _lensMaterial = new Material(hdrp);
            _lensMaterial.name = "ThreatComputer_WarningRed_Dynamic";
            // Culling value 0 turns off back-face culling, so the lens shows from either side;
            // each property is set only if the shader exposes it.
            if (_lensMaterial.HasProperty("_CullMode")) _lensMaterial.SetFloat("_CullMode", 0f);
            if (_lensMaterial.HasProperty("_CullModeForward")) _lensMaterial.SetFloat("_CullModeForward", 0f);
            if (_lensMaterial.HasProperty("_DoubleSidedEnable")) _lensMaterial.SetFloat("_DoubleSidedEnable", 1f);
            _lens.sharedMaterial = _lensMaterial;
            _lens.shadowCastingMode = ShadowCastingMode.Off;
            _lens.receiveShadows = false;

            // Reuses an AudioSource already on the lens if there is one.
            _audio = lens.gameObject.GetComponent<AudioSource>() ?? lens.gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.loop = false;
            _audio.spatialBlend = 1f; // A 2D alarm verifies the file but cannot locate the photo task.
            // With linear rolloff the alarm is at full level within 1.25 m of the lens and fades
            // to silence at 15 m.
            _audio.minDistance = 1.25f;
            _audio.maxDistance = 15f;
            _audio.rolloffMode = AudioRolloffMode.Linear;
            // Source volume stays at 1; the configured volume is applied per play as the
            // PlayOneShot scale.
            _audio.volume = 1f;

            _wasPending = false;
            _lastPlayedCycle = -1;
            // _wasOn is forced true so the following SetLens(false) is not skipped by its
            // unchanged-state check and actually writes the dim colour into the new material.
            _wasOn = true;
            SetLens(false);

            if (_testAlwaysLit != null && _testAlwaysLit.Value)
            {
                SetLens(true);
            }
            if (_testAlwaysLit != null && _testAlwaysLit.Value) _log?.LogWarning("[WarningIndicator] DIAGNOSTIC OVERRIDE: bright red in STANDBY; set DiagnosticForceLightOn=false to restore normal behavior.");

            // The audio load starts here rather than in Initialize, and only the first time any
            // console attaches.
            BeginLoadIfNeeded();

            Transform rim = FindChild(furniture.transform, "WarningLightRim");
            Renderer rimRenderer = rim?.GetComponent<Renderer>();
            _log?.LogInfo("[WarningIndicator] Ready: lens=" + lens.name + " renderer=" + _lens.enabled + " shader=" + _lensMaterial.shader.name + " worldBounds=" + _lens.bounds.center + " size=" + _lens.bounds.size + " rimRenderer=" + (rimRenderer != null) + "; separate positional alarm source attached.");
        }

        private static void BeginLoadIfNeeded()
        {
            // Avoids a second request while one is in flight or once a clip exists.
            if (_attemptedLoad || _clip != null || _request != null) return;
            _attemptedLoad = true;
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir)) return;
                string audioDir = Path.Combine(dir, "Audio");
                string originalMp3 = Path.Combine(audioDir, "threat_computer_alarm.mp3");
                _fallbackWavFile = Path.Combine(audioDir, "ThreatComputer_AlarmFallback.wav");

                // The MP3 wins when both files exist. The WAV is used up front only when the MP3
                // is absent, or later if the MP3 fails.
                if (File.Exists(originalMp3))
                {
                    StartAudioLoad(originalMp3, AudioType.MPEG, true);
                }
                else if (File.Exists(_fallbackWavFile))
                {
                    _log?.LogInfo("[WarningIndicator] Original MP3 not installed; using bundled synthesized warning fallback. It will be overridden by threat_computer_alarm.mp3 on the next game start.");
                    StartAudioLoad(_fallbackWavFile, AudioType.WAV, false);
                }
                else _log?.LogWarning("[WarningIndicator] Neither original alarm MP3 nor bundled WAV was found; light blink remains functional.");
            }
            catch (Exception ex) { _log?.LogWarning("[WarningIndicator] Failed to prepare alarm audio: " + ex); }
        }

        private static void StartAudioLoad(string path, AudioType type, bool original)
        {
            _loadingOriginalMp3 = original;
            try
            {
                // The path becomes an absolute file URI for UnityWebRequest. The request is only
                // started here; PollAudioLoad collects the result.
                _request = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri, type);
                _request.SendWebRequest();
                _log?.LogInfo("[WarningIndicator] Loading " + (original ? "original MP3" : "bundled fallback WAV") + " alarm audio.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[WarningIndicator] Unable to open " + (original ? "original" : "fallback") + " alarm: " + ex);
                _request?.Dispose();
                _request = null;
                // An MP3 open failure falls through to the WAV; a WAV failure ends the chain, and
                // the lamp blinks silently.
                if (original) TryFallbackAfterOriginalError();
            }
        }

        private static void TryFallbackAfterOriginalError()
        {
            if (!string.IsNullOrEmpty(_fallbackWavFile) && File.Exists(_fallbackWavFile))
            {
                _log?.LogWarning("[WarningIndicator] Original MP3 did not load; reverting to packaged synthesized alarm.");
                StartAudioLoad(_fallbackWavFile, AudioType.WAV, false);
            }
        }

        private static void PollAudioLoad()
        {
            // Returns while nothing is loading or the request is still in flight, so calling it
            // every Tick is cheap.
            if (_request == null || !_request.isDone) return;
            bool original = _loadingOriginalMp3;
            bool loaded = false;
            try
            {
                if (_request.result != UnityWebRequest.Result.Success) _log?.LogWarning("[WarningIndicator] Alarm file load failed: " + _request.error);
                else
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(_request);
                    // A clip with zero samples counts as a failure, which for the MP3 triggers the
                    // WAV retry.
                    if (clip != null && clip.samples > 0) { _clip = clip; loaded = true; _log?.LogInfo("[WarningIndicator] Alarm loaded (" + (original ? "user MP3" : "bundled fallback WAV") + "): " + _clip.length.ToString("F3") + " s."); }
                }
            }
            catch (Exception ex) { _log?.LogWarning("[WarningIndicator] Alarm decoding failed: " + ex); }
            finally { _request.Dispose(); _request = null; }
            // The request was disposed and cleared just above, so the retry's StartAudioLoad can
            // assign a new one.
            if (!loaded && original) TryFallbackAfterOriginalError();
        }

        internal static void Tick()
        {
            // Does nothing until Attach has found a lens renderer.
            if (_lens == null || _instance == null) return;
            PollAudioLoad();
            // Build mode or an inactive console suppresses the warning even when the network flag
            // is set.
            bool building = ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode;
            bool pending = ThreatComputerScreenPresenter.NetworkWarningShouldPlay && !building && _instance.activeInHierarchy;
            // On leaving the pending state the alarm stops and the cycle resets. The lamp shows
            // dim, or steadily bright only with the diagnostic option.
            if (!pending)
            {
                if (_wasPending && _audio != null) _audio.Stop();
                _wasPending = false;
                _lastPlayedCycle = -1;
                SetLens(_testAlwaysLit != null && _testAlwaysLit.Value && !building && _instance.activeInHierarchy);
                return;
            }

            // On the first pending Tick this records the local start time and resets the cycle
            // counter.
            if (!_wasPending)
            {
                _wasPending = true;
                _epoch = Time.unscaledTime;
                _lastPlayedCycle = -1;
                _log?.LogInfo("[WarningIndicator] Scan pending: red flash and alarm cycle started.");
            }

            // Replica clients measure from the server's pending start time, so the blink and alarm
            // line up with the server. Other instances use the local epoch. Negative differences
            // are clamped to zero.
            float elapsed = ThreatComputerNetworkBridge.IsReplicaClient ? (float)Math.Max(0d, ThreatComputerNetworkBridge.ServerNow - ThreatComputerScreenPresenter.NetworkPendingStartedServer) : Mathf.Max(0f, Time.unscaledTime - _epoch);
            int cycle = Mathf.FloorToInt(elapsed / PeriodSeconds);
            // Example: at 2.3 s elapsed, cycle is 2 and the phase is 0.3 s, below 0.5 s, so the
            // lens is lit; at 2.7 s the phase is 0.7 s and it goes dark.
            bool on = elapsed - cycle * PeriodSeconds < OnSeconds;
            SetLens(on);
            // A clip still sounding is cut at the end of the lit half, so each beep lasts at most
            // 0.5 s.
            if (!on && _audio != null && _audio.isPlaying) _audio.Stop();
            // Plays at most once per cycle: the first Tick inside a lit half starts the clip and
            // records the cycle.
            if (on && cycle != _lastPlayedCycle)
            {
                _lastPlayedCycle = cycle;
                if (_audio != null && _clip != null)
                {
                    _audio.Stop();
                    _audio.PlayOneShot(_clip, _volume != null ? _volume.Value : 0.65f);
                }
            }
        }

        private static void SetLens(bool enabled)
        {
            if (_lensMaterial == null || enabled == _wasOn) return;
            _wasOn = enabled;
            // Channel values above 1 make the lit lens HDR-bright; the dim colour keeps a dark red
            // tint, and emission goes black when off.
            Color c = enabled ? new Color(2.0f, 0.035f, 0.012f, 1f) : new Color(0.40f, 0.028f, 0.016f, 1f);
            // Each colour property is set only if the shader has it, so the same code serves
            // whichever shader was chosen.
            if (_lensMaterial.HasProperty("_UnlitColor")) _lensMaterial.SetColor("_UnlitColor", c);
            if (_lensMaterial.HasProperty("_BaseColor")) _lensMaterial.SetColor("_BaseColor", c);
            if (_lensMaterial.HasProperty("_EmissiveColor")) _lensMaterial.SetColor("_EmissiveColor", enabled ? new Color(4f, 0f, 0f, 1f) : Color.black);
            if (_lensMaterial.HasProperty("_Color")) _lensMaterial.SetColor("_Color", c);
        }

        internal static void Detach()
        {
            if (_audio != null) _audio.Stop();
            _audio = null;
            _instance = null;
            _lens = null;
            // The material was created in Attach, so it is destroyed here rather than left behind.
            if (_lensMaterial != null) UnityEngine.Object.Destroy(_lensMaterial);
            _lensMaterial = null;
            _wasPending = false;
            _wasOn = false;
            _lastPlayedCycle = -1;
        }

        /// <summary>
        /// Depth-first search that checks the node itself, then each child subtree in order, and
        /// returns the first match or null.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                Transform found = FindChild(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}

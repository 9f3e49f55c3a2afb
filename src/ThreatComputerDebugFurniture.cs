/*
 * Manages one local-only preview GameObject placed against the ship's inner room bounds.
 * Initialize binds the config entries and runs a one-time scale migration, and it must run before
 * Tick does anything. Tick is called each frame. While a preview exists, Tick keeps it posed and
 * ticks the screen presenter. Otherwise, every 45th frame it loads the assets once (bundle prefab
 * first, then the procedural OBJ fallback) and spawns a new instance. The shared fields _instance,
 * _shipAnchor and _instanceIsProcedural describe the live preview, and DestroyCurrent clears them.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Preview only. Creates one isolated local object placed relative to the ship bounds;
    /// it is not a Netcode prefab, deployable, or source of network behaviour.
    /// </summary>
    internal static class ThreatComputerDebugFurniture
    {
        /// <summary>
        /// File name looked up beside this assembly; PrefabPath is the asset name loaded from
        /// inside that bundle.
        /// </summary>
        private const string BundleFile = "threatcomputerassets";
        private const string PrefabPath =
            "Assets/ThreatDetectionComputer/Prefabs/ThreatComputer_Debug.prefab";

        /// <summary>
        /// Set only by Initialize; Tick returns at once while _log or _enabled is still null.
        /// </summary>
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _scale;
        private static ConfigEntry<float> _offsetX, _offsetZ, _floorOffset, _yaw;
        private static AssetBundle _bundle;
        private static GameObject _prefab;
        /// <summary>
        /// The live preview, from a successful spawn in Tick until DestroyCurrent; _shipAnchor
        /// records the bounds transform it was placed against.
        /// </summary>
        private static GameObject _instance;
        private static Transform _shipAnchor;
        /// <summary>
        /// Set on the first LoadPrefab call and cleared only by Initialize, so the asset files are
        /// probed once per Initialize.
        /// </summary>
        private static bool _triedLoad;
        /// <summary>
        /// True when the OBJ fallback files exist, which lets Tick build procedurally while _prefab
        /// is null.
        /// </summary>
        private static bool _proceduralReady;
        private static bool _instanceIsProcedural;
        private static bool _loggedUnavailable;
        private static string _assetFolder = "";
        /// <summary>
        /// Stops a second spawn attempt within the same frame.
        /// </summary>
        private static int _lastAttemptFrame = -1;

        internal static void Initialize(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _enabled = cfg.Bind("Priority2DebugFurniture", "Enabled", true,
                "Local debug model only; not networked/purchasable. Loads a Unity AssetBundle or the shipped OBJ+texture fallback beside the DLL.");
            // Persisted marker so the scale check below runs only once and later user edits to
            // ModelScale are left alone.
            var migrated = cfg.Bind("Priority2DebugFurniture", "Scale3xMigrationApplied_v012b3", false,
                "One-time scale migration marker for v0.1.12b3. Leave true after the first launch to preserve manual scale adjustments.");
            _scale = cfg.Bind("Priority2DebugFurniture", "ModelScale", 3.0f,
                new ConfigDescription("Uniform world-space size of the debug computer (default 3x the original imported model).", new AcceptableValueRange<float>(0.30f, 12.0f)));
            // Example: a stored 4.0 or 1.0 becomes 3.0, while 2.5 stays 2.5; either way the marker
            // is set and the file saved.
            if (!migrated.Value)
            {
                // A v0.1.12 configuration with exactly 4.0 is the previous default: migrate it
                // once to 3.0. A value of 1.0 also migrates; any other custom value is kept.
                float existing = _scale.Value;
                if (Mathf.Abs(existing - 4.0f) < 0.001f || Mathf.Abs(existing - 1.0f) < 0.001f)
                {
                    _scale.Value = 3.0f;
                    log.LogInfo($"[FurnitureDebug] One-time 3x size migration: ModelScale {existing:F2} -> {_scale.Value:F2}.");
                }
                migrated.Value = true;
                cfg.Save();
            }
            _offsetX = cfg.Bind("Priority2DebugFurniture", "OffsetFromShipBoundsCenterX", -1.1f,
                "World-X offset in meters from the center of shipInnerRoomBounds (preview only).");
            _offsetZ = cfg.Bind("Priority2DebugFurniture", "OffsetFromShipBoundsCenterZ", 0.3f,
                "World-Z offset in meters from the center of shipInnerRoomBounds (preview only).");
            _floorOffset = cfg.Bind("Priority2DebugFurniture", "FloorLift", 0.025f,
                "Vertical lift from shipInnerRoomBounds bottom plane, in meters. Adjust if the bound does not match the actual floor.");
            _yaw = cfg.Bind("Priority2DebugFurniture", "YawDegrees", 0f,
                "Preview console orientation relative to the shipInnerRoomBounds transform.");
            // Resetting these lets a repeated Initialize probe the assets again.
            _triedLoad = false;
            _proceduralReady = false;
            _instanceIsProcedural = false;
            _loggedUnavailable = false;
            log.LogInfo("[FurnitureDebug] Priority 2A/2B preview registered; bundle loads on a game-owned update.");
        }

        internal static void Tick()
        {
            if (_enabled == null || _log == null) return;
            // With a live preview, each frame it is destroyed if disabled, re-posed if the anchor
            // is unchanged, or destroyed and respawned below when the bounds are gone or replaced.
            if (_instance != null)
            {
                if (!_enabled.Value) { DestroyCurrent(); return; }
                StartOfRound round = StartOfRound.Instance;
                if (round != null && round.shipInnerRoomBounds != null && _shipAnchor == round.shipInnerRoomBounds.transform)
                {
                    UpdateWorldPose(_instance.transform, _shipAnchor, round.shipInnerRoomBounds.bounds);
                    ThreatComputerScreenPresenter.Tick();
                    return;
                }
                DestroyCurrent();
            }
            // Spawn attempts are throttled: frame 90 tries, frames 91–134 skip.
            if (UnityEngine.Time.frameCount % 45 != 0 || !_enabled.Value) return;
            // Loading happens at most once; if neither the prefab nor the fallback is available,
            // nothing spawns.
            if (_prefab == null && !_proceduralReady && !_triedLoad) LoadPrefab();
            if (_prefab == null && !_proceduralReady) return;

            StartOfRound start = StartOfRound.Instance;
            if (_lastAttemptFrame == UnityEngine.Time.frameCount) return;
            _lastAttemptFrame = UnityEngine.Time.frameCount;
            if (start == null || start.shipInnerRoomBounds == null) return;

            Transform shipAnchor = start.shipInnerRoomBounds.transform;
            // Removes any previous instance and detaches the presenter before building a
            // replacement.
            DestroyCurrent();
            Bounds shipBounds = start.shipInnerRoomBounds.bounds;
            // The bundle prefab is preferred; the procedural build is used only when no prefab was
            // loaded.
            bool proceduralBuild = _prefab == null;
            GameObject instance = proceduralBuild
                ? ThreatComputerProceduralModel.Build(_assetFolder, _log)
                : UnityEngine.Object.Instantiate(_prefab);
            // A null result clears the fallback flag, and because _triedLoad is already set, later
            // ticks stop attempting procedural builds.
            if (instance == null) { _proceduralReady = false; return; }
            instance.name = "ThreatDetectionComputer_PRIORITY2_LOCAL_DEBUG";
            // Unparents while keeping the world pose, so placement comes only from
            // UpdateWorldPose.
            instance.transform.SetParent(null, true);
            UpdateWorldPose(instance.transform, shipAnchor, shipBounds);
            _instance = instance;
            ThreatComputerScreenPresenter.Attach(instance);
            // Tells DestroyCurrent whether to Release through the procedural model or Destroy the
            // object.
            _instanceIsProcedural = proceduralBuild;
            _shipAnchor = shipAnchor;

            // Both named meshes are searched anywhere in the hierarchy; a missing one is only
            // logged and the instance is kept.
            bool left = FindChild(instance.transform, "MainDisplay") != null;
            bool right = FindChild(instance.transform, "CircularDisplay") != null;
            _log.LogInfo($"[FurnitureDebug] Instantiated LOCAL-only console at {instance.transform.position}, "
                + $"world scale={instance.transform.lossyScale}, bounds-anchor scale={shipAnchor.lossyScale}, "
                + $"both screens={left & right}; Priority 2B local-only preview (not networked/purchasable).");
            if (!left || !right)
                _log.LogError("[FurnitureDebug] Missing display mesh. Rebuild the correct prefab/bundle in Unity.");
        }

        /// <summary>
        /// Offsets are along world X/Z from the bounds center, not rotated by yaw. Example: center
        /// (10, _, 5), min.y 0 and default config give (8.9, 0.025, 5.3). Missing entries fall back
        /// to those defaults, and scale falls back to 1.0.
        /// </summary>
        private static void UpdateWorldPose(Transform preview, Transform shipBoundsAnchor, Bounds shipBounds)
        {
            Vector3 worldPosition = new Vector3(
                shipBounds.center.x + (_offsetX?.Value ?? -1.1f),
                shipBounds.min.y + (_floorOffset?.Value ?? 0.025f),
                shipBounds.center.z + (_offsetZ?.Value ?? 0.3f));
            Quaternion worldRotation = shipBoundsAnchor.rotation * Quaternion.Euler(0, _yaw?.Value ?? 0, 0);
            preview.SetPositionAndRotation(worldPosition, worldRotation);
            float uniformScale = _scale?.Value ?? 1.0f;
            // With no parent, this local scale is also the world scale.
            preview.localScale = new Vector3(uniformScale, uniformScale, uniformScale);
        }

        /// <summary>
        /// Depth-first search that checks the node itself first and returns the first match.
        /// </summary>
        private static Transform FindChild(Transform parent, string name)
        {
            if (parent.name == name) return parent;
            foreach (Transform child in parent)
            {
                Transform found = FindChild(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Callable when there is no instance; the three fields are cleared either way.
        /// </summary>
        private static void DestroyCurrent()
        {
            ThreatComputerScreenPresenter.Detach();
            if (_instanceIsProcedural)
                ThreatComputerProceduralModel.Release(_instance);
            else if (_instance != null)
                UnityEngine.Object.Destroy(_instance);
            _instance = null;
            _instanceIsProcedural = false;
            _shipAnchor = null;
        }

        private static void LoadPrefab()
        {
            // Set before any work, so a throw or missing files does not cause a re-probe every 45
            // frames.
            _triedLoad = true;
            try
            {
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Without a folder there is no fallback either, so no preview appears.
                if (string.IsNullOrWhiteSpace(folder)) return;
                _assetFolder = folder;
                string path = Path.Combine(folder, BundleFile);
                // A bundle that is present but has no prefab falls through to the OBJ check.
                if (File.Exists(path))
                {
                    _bundle = AssetBundle.LoadFromFile(path);
                    if (_bundle != null)
                    {
                        _prefab = _bundle.LoadAsset<GameObject>(PrefabPath);
                        if (_prefab != null)
                        {
                            _log?.LogInfo($"[FurnitureDebug] Loaded true Unity prefab with independent screens from {path}");
                            return;
                        }
                        _log?.LogWarning("[FurnitureDebug] Unity bundle loaded but prefab missing: " + PrefabPath);
                    }
                    else _log?.LogWarning($"[FurnitureDebug] Unity could not load AssetBundle {path}");
                }
                if (ThreatComputerProceduralModel.AssetsExist(folder))
                {
                    _proceduralReady = true;
                    _log?.LogInfo("[FurnitureDebug] Unity AssetBundle unavailable. Using local four-OBJ preview fallback for immediate in-game testing.");
                }
                else if (!_loggedUnavailable)
                {
                    // Logged once thanks to _loggedUnavailable.
                    _log?.LogWarning("[FurnitureDebug] No valid AssetBundle or local Geometry/ files beside the DLL. Photography still works; install the complete debug ZIP.");
                    _loggedUnavailable = true;
                }
            }
            catch (Exception ex)
            {
                _log?.LogError("[FurnitureDebug] Preview assets initialization error: " + ex);
                // After an exception, the fallback is still used if the folder was already
                // recorded and its files exist.
                if (!string.IsNullOrEmpty(_assetFolder) && ThreatComputerProceduralModel.AssetsExist(_assetFolder))
                    _proceduralReady = true;
            }
        }
    }
}

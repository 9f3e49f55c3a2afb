/*
 * Registers a single purchasable, movable console as a ship upgrade through LethalLib, building
 * its network prefab from OBJ geometry with placement colliders, selection tag and layer. Each
 * frame it then keeps the spawned scene instance bound to the screen, light, interaction,
 * indicator and waveform components. Initialize must run first: it sets _registered, _prefab and
 * _definition, and every later entry point returns early without them. BeforeVanillaSpawn,
 * PrepareSpawnedClone and Tick all write the same cached store index into the prefab or clone
 * components. Tick finds the instance, asks the host to retry a missing spawn once per round, and
 * attaches or detaches the presenters. The placement helpers borrow the game's MoveShipObjectBig
 * clip so the console sounds like other large furniture.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Unity.Netcode;

namespace ThreatDetectionComputer.PhotoPrototype;
/// <summary>
/// Holds all state in static fields, so there is one console definition and at most one attached
/// scene instance per process.
/// </summary>
internal static class ThreatComputerShipFurniture {
    const string UnlockableName = "Threat Computer";
    const string PrefabName = "ThreatDetectionComputer_Furniture_v012e";
    /// <summary>
    /// Multiplies every transferred model child's local scale; the interaction collider height uses
    /// the same 2.55 value.
    /// </summary>
    const float ApprovedScale = 2.55f;
    const float ApprovedConsoleHeight = 2.55f;
    /// <summary>
    /// Resolved once by reflection; stays null if no SpawnUnlockable(int,bool) exists, which
    /// RecoverMissingPurchase checks before invoking.
    /// </summary>
    static readonly MethodInfo VanillaSpawnMethod = AccessTools.Method(typeof(StartOfRound), "SpawnUnlockable", new[] { typeof(int), typeof(bool) }, null);
    static ManualLogSource _log; static UnlockableItem _definition; static GameObject _prefab; static GameObject _attachedInstance;
    /// <summary>
    /// A _resolvedId of -1 means no store index is known yet; _lastLookupFrame lets Tick's lookup
    /// work run at most once per rendered frame.
    /// </summary>
    static int _resolvedId = -1; static int _lastLookupFrame = -1; static bool _loggedMissingEntry; static bool _registered;
    /// <summary>
    /// _missingSinceFrame is -1 while no missing-instance wait is running; _recoveryAttempted
    /// limits the host respawn to one try until the round changes.
    /// </summary>
    static StartOfRound _trackedRound; static bool _recoveryAttempted; static int _missingSinceFrame = -1; static bool _loggedFirstSpawn;
    /// <summary>
    /// PlacementHalfHeight puts the root 0.5 above the floor while the model is lowered by the same
    /// 0.5, so the visible base sits on the deck.
    /// </summary>
    const string SelectionTag = "PlaceableObject"; const string SelectionLayerName = "PlaceableShipObjects"; const int SelectionLayerIndex = 26; const float PlacementHalfHeight = 0.5f;
    const string NativePlacementClipName = "MoveShipObjectBig";
    static AudioClip _vanillaPlacementClip; static int _nextPlacementAudioSearchFrame; static bool _reportedPlacementAudio; static bool _reportedMissingPlacementAudio;
    static bool _sawBuildMode; static bool _lastBuildMode; internal static bool IsRegistered { get { return _registered; } }
    /// <summary>
    /// Yields 0 when nothing is attached or the NetworkObject is not yet spawned, so log lines
    /// never throw here.
    /// </summary>
    internal static ulong AttachedNetworkId { get { NetworkObject no = _attachedInstance != null ? _attachedInstance.GetComponent<NetworkObject>() : null; return no != null && no.IsSpawned ? no.NetworkObjectId : 0UL; } }
    internal static void Initialize(ConfigFile config, ManualLogSource logger) {
        // Clears per-session caches before building, so a second call does not keep an instance,
        // index or audio clip from an earlier run.
        _log = logger; _attachedInstance = null; _resolvedId = -1; _loggedMissingEntry = false; _trackedRound = null; _missingSinceFrame = -1; _recoveryAttempted = false; _loggedFirstSpawn = false;
        _vanillaPlacementClip = null; _vanillaPlacementSource = ""; _nextPlacementAudioSearchFrame = 0; _reportedPlacementAudio = false; _reportedMissingPlacementAudio = false;
        // Read before the try block, so the configured price is fixed at registration time.
        int price = ThreatComputerPlayerSettings.PurchasePrice.Value;
        try {
            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Throwing here sends control to the catch, which leaves _registered false and turns
            // every other entry point into a no-op.
            if (string.IsNullOrEmpty(dir) || !ThreatComputerProceduralModel.AssetsExist(dir)) throw new FileNotFoundException("The four Geometry/*.obj files are required for ship furniture registration. Install the complete ZIP.");
            GameObject root = NetworkPrefabs.CreateNetworkPrefab(PrefabName);
            _prefab = root;
            ConfigureNativeSelection(root);
            AudioSource sfx = root.AddComponent<AudioSource>(); sfx.playOnAwake = false; sfx.loop = false; sfx.spatialBlend = 0.8f; sfx.minDistance = 1.5f; sfx.maxDistance = 20f;
            AutoParentToShip parent = root.AddComponent<AutoParentToShip>();
            PlaceableShipObject placeable = root.AddComponent<PlaceableShipObject>();
            // -1 is a placeholder; the real store index is only known once the game's list exists
            // and is written later by BeforeVanillaSpawn, PrepareSpawnedClone and Tick.
            placeable.parentObject = parent; placeable.parentObjectSecondary = null; placeable.unlockableID = -1; parent.unlockableID = -1; parent.overrideOffset = true;
            // The parent offset and the placeable yOffset both use the half height, so placement
            // and auto-parenting agree on where the root sits above the floor.
            parent.positionOffset = new Vector3(0f, PlacementHalfHeight, 0f); parent.rotationOffset = Vector3.zero; placeable.yOffset = PlacementHalfHeight; placeable.AllowPlacementOnWalls = false; placeable.AllowPlacementOnCounters = false; placeable.doCollisionPointCheck = false;
            GameObject visual = ThreatComputerProceduralModel.Build(dir, logger);
            if (visual == null) throw new InvalidOperationException("Could not build the approved console model.");
            // Always takes child 0, because SetParent removes that child from visual and the count
            // drops by one each pass; each child is lowered 0.5 and scaled 2.55 under the network
            // root.
            while (visual.transform.childCount > 0) {
                Transform child = visual.transform.GetChild(0); child.SetParent(root.transform, false);
                child.localPosition = new Vector3(0f,-PlacementHalfHeight,0f); child.localRotation = Quaternion.identity; child.localScale = Vector3.one * ApprovedScale;
            }
            // Only the empty container is destroyed here; its children now belong to root.
            UnityEngine.Object.Destroy(visual);
            // Both are added to the prefab, so every network clone made from it already carries
            // the hotspot and indicator.
            ThreatComputerScreenInteraction.CreatePrefabHotspot(root);
            ThreatComputerWarningIndicator.CreatePrefabIndicator(root);
            // The placement preview needs ConsoleBody's mesh and transform, so its absence is a
            // hard registration failure.
            Transform bodyTransform = root.transform.Find("ConsoleBody");
            if (bodyTransform == null) throw new InvalidOperationException("ConsoleBody mesh missing after model transfer.");
            MeshFilter body = bodyTransform.GetComponent<MeshFilter>();
            if (body == null || body.sharedMesh == null) throw new InvalidOperationException("ConsoleBody has no MeshFilter; cannot create furniture placement preview.");
            // The placement box spans y -0.5 to 0.5 around the root, and its bottom matches the
            // lowered model base.
            BoxCollider placementCollider = root.AddComponent<BoxCollider>(); placementCollider.center = Vector3.zero; placementCollider.size = new Vector3(2.2695f,1f,1.5130f); placementCollider.isTrigger = false; placeable.placeObjectCollider = placementCollider;
            // Centre 0.775 with height 2.55 spans 0.775 - 1.275 = -0.5 up to 2.05, so selection
            // covers the whole console from the same base as the placement box.
            BoxCollider interactionCollider = root.AddComponent<BoxCollider>(); interactionCollider.center = new Vector3(0f,0.775f,0f); interactionCollider.size = new Vector3(2.2695f,ApprovedConsoleHeight,1.5130f); interactionCollider.isTrigger = false;
            placeable.mainMesh = body; placeable.mainTransform = bodyTransform;
            // maxNumber 1 and alwaysInStock make the store offer exactly one console; canBeStored
            // lets build mode put it away, which Tick treats as detach.
            _definition = new UnlockableItem(); _definition.unlockableName = UnlockableName; _definition.prefabObject = root; _definition.unlockableType = 1; _definition.spawnPrefab = true; _definition.IsPlaceable = true; _definition.canBeStored = true; _definition.alwaysInStock = true; _definition.maxNumber = 1; _definition.inStorage = false; _definition.alreadyUnlocked = false; _definition.hasBeenUnlockedByPlayer = false; _definition.placedPosition = Vector3.zero; _definition.placedRotation = Vector3.zero;
            var info = ScriptableObject.CreateInstance<TerminalNode>(); info.name = "ThreatComputerFurnitureInfo"; info.displayText = "A shipboard threat surveillance console.\nWhen a scan is ready, press E on the large display to reveal it.\nUse ship build mode to move or store the furniture.\n\n"; info.clearPreviousText = true; info.maxCharactersToType = 35;
            // Registers with the price read above and the info node as the terminal description.
            Unlockables.RegisterUnlockable(_definition, StoreType.ShipUpgrade, null, null, info, price);
            _registered = true;
            logger.LogInfo("[FurnitureStore] Build selection: tag=" + root.tag + ", layer=" + root.layer + "; " +
                "selection size=" + interactionCollider.size + ", center=" + interactionCollider.center + "; native placement footprint=" + placementCollider.size + ".");
            logger.LogInfo("[FurnitureStore] Registered '" + UnlockableName + "' as ship upgrade (movable furniture); price=" + price + ", 2.55x scale, model built from the four verified OBJ files. Old local debug spawn disabled.");
        } catch (Exception ex) { _registered = false; logger.LogError("[FurnitureStore] FAILED to prepare purchasable furniture. Photography remains available: " + ex); }
    }
    /// <summary>
    /// Acts only when the given index names this unlockable, and writes that index into the
    /// prefab's placeable and parent so an instance created from it afterwards copies the correct
    /// ID.
    /// </summary>
    internal static void BeforeVanillaSpawn(StartOfRound round, int unlockableIndex) { if (!_registered || _prefab == null || round.unlockablesList == null) return; if (unlockableIndex < 0 || unlockableIndex >= round.unlockablesList.unlockables.Count) return; if (round.unlockablesList.unlockables[unlockableIndex].unlockableName != UnlockableName) return; _resolvedId = unlockableIndex; PlaceableShipObject placeable = _prefab.GetComponent<PlaceableShipObject>(); AutoParentToShip parent = _prefab.GetComponent<AutoParentToShip>(); if (placeable != null) placeable.unlockableID = _resolvedId; if (parent != null) parent.unlockableID = _resolvedId; _log?.LogInfo("[FurnitureStore] Native SpawnUnlockable(" + _resolvedId + ") preparing prefab; " + "activeSelf=" + _prefab.activeSelf + ", prefabAlive=" + (_prefab != null) + "."); }
    /// <summary>
    /// Identifies the console by prefab-name prefix and skips the prefab itself. It resolves the
    /// index by name rather than trusting the cache, fixes IDs, sound and selection, and clears
    /// hide flags so build mode can see the clone.
    /// </summary>
    internal static void PrepareSpawnedClone(AutoParentToShip parent) { if (!_registered || parent == null || _definition == null) return; GameObject clone = parent.gameObject; if (clone == null || !clone.name.StartsWith(PrefabName, StringComparison.Ordinal)) return; if (_prefab != null && clone == _prefab) return; StartOfRound round = StartOfRound.Instance; if (round == null || round.unlockablesList == null) return; int idx = round.unlockablesList.unlockables.FindIndex(x => x.unlockableName == UnlockableName); if (idx < 0) return; _resolvedId = idx; parent.unlockableID = idx; PlaceableShipObject placeable = clone.GetComponent<PlaceableShipObject>(); if (placeable != null) { placeable.unlockableID = idx; EnsureNativePlacementAudio(placeable, true); } clone.hideFlags = HideFlags.None; if (!clone.CompareTag(SelectionTag) || clone.layer != SelectionLayerIndex) ConfigureNativeSelection(clone);
        // Only for a console never moved, stored or placed (placedPosition still zero) is the
        // default offset replaced with one computed from the ship interior; saved placements keep
        // their own offset.
        UnlockableItem entry = round.unlockablesList.unlockables[idx]; if (!entry.hasBeenMoved && entry.placedPosition == Vector3.zero && !entry.inStorage) { Vector3? offset = CalculateVisibleInitialOffset(round); if (offset.HasValue) { parent.overrideOffset = true; parent.positionOffset = offset.Value; parent.rotationOffset = Vector3.zero; _log?.LogInfo("[FurnitureStore] Initial position set from ship interior: " + "local offset " + parent.positionOffset + "; instance=" + clone.name + "."); } }
        _log?.LogInfo("[FurnitureStore] AutoParentToShip.Awake prepared network furniture instance: " + "index=" + idx + ", activeSelf=" + clone.activeSelf + ", stored=" + entry.inStorage + ", moved=" + entry.hasBeenMoved + "."); }
    /// <summary>
    /// Prefers the layer found by name; when the name is missing it falls back to index 26, and a
    /// different resolved index is logged but still used.
    /// </summary>
    static void ConfigureNativeSelection(GameObject root) { root.tag = SelectionTag; int layer = LayerMask.NameToLayer(SelectionLayerName); if (layer < 0) { layer = SelectionLayerIndex; _log?.LogWarning("[FurnitureStore] Missing named PlaceableShipObjects layer; using V81 layer " + SelectionLayerIndex + "."); } else if (layer != SelectionLayerIndex) _log?.LogWarning("[FurnitureStore] PlaceableShipObjects resolved to layer " + layer + ", not expected V81 " + SelectionLayerIndex + "."); root.layer = layer; }
    /// <summary>
    /// Starts at the first non-null interior marker and moves X/Z to the inner room bounds centre
    /// when those bounds exceed 0.1 on both axes. Height comes from a deck raycast, otherwise from
    /// the marker. Returns null when there is no elevator or marker, so the default offset stays.
    /// </summary>
    static Vector3? CalculateVisibleInitialOffset(StartOfRound round) {
        Transform elevator = round.elevatorTransform; if (elevator == null) return null;
        Transform marker = null; if (round.insideShipPositions != null) foreach (Transform candidate in round.insideShipPositions) { if (candidate != null) { marker = candidate; break; } }
        if (marker == null) { _log?.LogWarning("[FurnitureStore] No interior spawn marker available to establish deck search height."); return null; }
        Vector3 rootPosition = marker.position;
        // default gives zero-size bounds, which the size check below rejects, so X/Z stay at the
        // marker.
        Bounds bounds = round.shipInnerRoomBounds != null ? round.shipInnerRoomBounds.bounds : default;
        if (round.shipInnerRoomBounds != null && bounds.size.x > 0.1f && bounds.size.z > 0.1f) { rootPosition.x = bounds.center.x; rootPosition.z = bounds.center.z; }
        RaycastHit floor;
        // Deck hit at y 1.0 gives root y 1.5, so the box bottom at root - 0.5 rests on the deck.
        if (TryGetDeckAt(rootPosition,marker.position.y,round,out floor)) { rootPosition.y = floor.point.y + PlacementHalfHeight; _log?.LogInfo("[FurnitureStore] Initial deck raycast hit '" + floor.collider.name + "' " + "at y=" + floor.point.y.ToString("F3") + "; spawn root y=" + rootPosition.y.ToString("F3") + " (deck+" + PlacementHalfHeight.ToString("F2") + ")."); }
        else { rootPosition.y = marker.position.y - 0.30f + PlacementHalfHeight; _log?.LogWarning("[FurnitureStore] No valid ship-deck raycast at center X/Z. " + "Using interior marker y - 0.30m as provisional floor (root y=" + rootPosition.y.ToString("F3") + ")."); }
        // Rotating the world difference by the inverse elevator rotation gives the offset in the
        // elevator's local axes, which the caller stores as positionOffset.
        return Quaternion.Inverse(elevator.rotation) * (rootPosition - elevator.position);
    }
    /// <summary>
    /// Casts 7 units down from 2.5 above the marker, so the ray reaches 4.5 below it. Only
    /// upward-facing hits (normal.y at least 0.78) from 2.5 below to 0.1 above the marker count;
    /// the room bounds collider and other placeables are skipped, and the highest hit wins.
    /// </summary>
    static bool TryGetDeckAt(Vector3 target,float markerY,StartOfRound round,out RaycastHit bestHit) {
        bestHit = default(RaycastHit); float best = float.NegativeInfinity; Vector3 origin = new Vector3(target.x, markerY + 2.5f, target.z);
        int nativeMask = 0; ShipBuildModeManager build = ShipBuildModeManager.Instance;
        // The private field may come back boxed as LayerMask or as int; any other type leaves the
        // mask at 0 so only the fallback runs.
        if (build != null && NativePlacementMaskField != null) { object value = NativePlacementMaskField.GetValue(build); if (value is LayerMask) nativeMask = ((LayerMask)value).value; else if (value is int) { nativeMask = (int)value; } }
        // -5 clears only bit 2, so the fallback hits every layer except Unity's Ignore Raycast
        // layer.
        int[] attempts = nativeMask != 0 ? new int[]{nativeMask, -5} : new int[]{-5};
        foreach (int layerMask in attempts) {
            RaycastHit[] hits = Physics.RaycastAll(origin,Vector3.down,7f,layerMask,QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits) { Collider c = hit.collider; if (c == null || c == round.shipInnerRoomBounds || c.GetComponentInParent<PlaceableShipObject>() != null || hit.normal.y < 0.78f) continue; float y = hit.point.y; if (y > markerY + 0.10f || y < markerY - 2.50f) continue; if (y > best) { best = y; bestHit = hit; } }
            // Stops at the first mask that produced a valid hit; the fallback mask is tried only
            // if the build-mode mask found nothing.
            if (best > float.NegativeInfinity) return true;
        }
        return false;
    }
    /// <summary>
    /// Only logs whether the native spawn put this console into SpawnedShipUnlockables; it changes
    /// no state.
    /// </summary>
    internal static void AfterVanillaSpawn(StartOfRound round, int unlockableIndex) {
        if (!_registered || _definition == null || round.unlockablesList == null || unlockableIndex < 0 || unlockableIndex >= round.unlockablesList.unlockables.Count || round.unlockablesList.unlockables[unlockableIndex].unlockableName != UnlockableName) return;
        GameObject spawned = null; if (round.SpawnedShipUnlockables != null) round.SpawnedShipUnlockables.TryGetValue(unlockableIndex, out spawned);
        _log?.LogInfo("[FurnitureStore] Native SpawnUnlockable completed: " + "index=" + unlockableIndex + "; inDictionary=" + (spawned != null) + "; " + "active=" + (spawned != null && spawned.activeInHierarchy) + "; " + "stored=" + round.unlockablesList.unlockables[unlockableIndex].inStorage + ".");
    }
    internal static void Tick() {
        if (!_registered || _definition == null || _prefab == null) return;
        // When no round exists, session presenters are reset only if a round had been tracked, so
        // the reset runs once per session end, not every frame.
        StartOfRound round = StartOfRound.Instance; if (round == null || round.unlockablesList == null) { if (_trackedRound != null) { ThreatComputerScreenPresenter.ResetSession(); ThreatComputerWaveformPresenter.ResetSession(); ThreatComputerThreatSampler.ResetSession(); } _trackedRound = null; Detach(); return; }
        // A new StartOfRound instance means a new session, so presenters are reset and the missing
        // timer, recovery flag and first-spawn log are re-armed.
        if (_trackedRound != round) { ThreatComputerScreenPresenter.ResetSession(); ThreatComputerWaveformPresenter.ResetSession(); ThreatComputerThreatSampler.ResetSession(); _trackedRound = round; _missingSinceFrame = -1; _recoveryAttempted = false; _loggedFirstSpawn = false; }
        if (_lastLookupFrame == Time.frameCount) return; _lastLookupFrame = Time.frameCount;
        // The cached index is re-checked each frame, because the game's list can be rebuilt and an
        // index can then point at another entry or past the end.
        if (_resolvedId < 0 || _resolvedId >= round.unlockablesList.unlockables.Count || round.unlockablesList.unlockables[_resolvedId].unlockableName != UnlockableName) {
            // The waiting message is logged at most once per unresolved stretch, and only on a
            // frame divisible by 300.
            _resolvedId = round.unlockablesList.unlockables.FindIndex(x => x.unlockableName == UnlockableName); if (_resolvedId < 0) { if (!_loggedMissingEntry && Time.frameCount % 300 == 0) { _log?.LogInfo("[FurnitureStore] Awaiting Terminal.Awake to add the unlockable to the current game."); _loggedMissingEntry = true; } Detach(); return; } _loggedMissingEntry = false; _log?.LogInfo("[FurnitureStore] Native unlockable index resolved: " + _resolvedId);
        }
        PlaceableShipObject definitionPlaceable = _prefab.GetComponent<PlaceableShipObject>(); AutoParentToShip definitionParent = _prefab.GetComponent<AutoParentToShip>();
        // Keeps the prefab template IDs in step with the resolved index so later clones start with
        // it.
        if (definitionPlaceable != null) definitionPlaceable.unlockableID = _resolvedId; if (definitionParent != null) definitionParent.unlockableID = _resolvedId;
        UnlockableItem entry = round.unlockablesList.unlockables[_resolvedId];
        // Not bought yet, or put into storage: detach and stop any recovery countdown.
        if (!entry.hasBeenUnlockedByPlayer || entry.inStorage) { _missingSinceFrame = -1; Detach(); return; }

        GameObject actual = null;
        if (round.SpawnedShipUnlockables != null && round.SpawnedShipUnlockables.TryGetValue(_resolvedId, out GameObject spawned) && spawned != null) actual = spawned;
        // The fallback scan runs at once on the first missing frame, then only every 60th frame.
        // On the host, a found console whose NetworkObject is spawned is re-added to the game's
        // dictionary under the resolved index.
        if (actual == null && (_missingSinceFrame < 0 || Time.frameCount % 60 == 0)) { foreach (PlaceableShipObject placeable in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>()) { if (placeable != null && placeable.unlockableID == _resolvedId && placeable.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal)) { actual = placeable.gameObject; if (round.IsServer && round.SpawnedShipUnlockables != null && !round.SpawnedShipUnlockables.ContainsKey(_resolvedId)) { NetworkObject networkObject = actual.GetComponent<NetworkObject>(); if (networkObject != null && networkObject.IsSpawned) { round.SpawnedShipUnlockables.Add(_resolvedId, actual); _log?.LogWarning("[FurnitureStore] Restored missing vanilla dictionary entry for existing network furniture."); } } break; } } }
        // A found console is forced active and its disableObject flag cleared. If it is still not
        // active in the hierarchy (an inactive parent), it counts as absent and the presenters
        // detach.
        if (actual == null) RecoverMissingPurchase(round, entry); else { EnsureNativePlacementAudio(actual.GetComponent<PlaceableShipObject>(), false); _missingSinceFrame = -1; AutoParentToShip spawnedParent = actual.GetComponent<AutoParentToShip>(); if (spawnedParent != null && spawnedParent.disableObject) { spawnedParent.disableObject = false; _log?.LogWarning("[FurnitureStore] Clearing stale disableObject flag on purchased console."); } if (!actual.activeSelf) { actual.SetActive(true); _log?.LogWarning("[FurnitureStore] Purchased furniture was inactive; activated its scene instance."); } if (!entry.inStorage && !_loggedFirstSpawn) { _log?.LogInfo("[FurnitureStore] Purchased console scene instance: " + "world=" + actual.transform.position + "; active=" + actual.activeInHierarchy + "; " + "networkSpawned=" + actual.GetComponent<NetworkObject>()?.IsSpawned + "."); _loggedFirstSpawn = true; } if (!actual.activeInHierarchy) actual = null; }
        // Re-attaching happens only when the instance reference changes, so presenters bind once
        // per instance rather than every frame.
        if (_attachedInstance != actual) { Detach(); if (actual != null) { _attachedInstance = actual; ThreatComputerScreenPresenter.Attach(actual); ThreatComputerScreenEnvironmentLight.Attach(actual); ThreatComputerScreenInteraction.Attach(actual); ThreatComputerWarningIndicator.Attach(actual); ThreatComputerWaveformPresenter.Attach(actual); _log?.LogInfo("[FurnitureStore] Attached main/circular display and main-screen E interaction."); _log?.LogInfo("[i41 Lifecycle] Furniture deployed/reattached: networkId=" + AttachedNetworkId + " state=" + ThreatComputerScreenPresenter.NetworkStateCode + " printingPhoto=" + ThreatComputerScreenPresenter.NetworkPrintingPhotoId + " displayedPhoto=" + ThreatComputerScreenPresenter.NetworkDisplayedPhotoId + "; print timeline is not restarted."); }
        }
        // Presenter ticks run only while an instance is attached, after the attach step, so they
        // always see the current console.
        if (_attachedInstance != null) { ObserveBuildMode(); ThreatComputerScreenPresenter.Tick(); ThreatComputerScreenInteraction.Tick(); ThreatComputerWarningIndicator.Tick(); ThreatComputerWaveformPresenter.Tick(); }
    }
    /// <summary>
    /// Host only, at most once per round. The first missing frame starts a countdown: first miss at
    /// frame 1000 stores 1000, and the respawn runs at frame 1120 or later if the console is still
    /// missing.
    /// </summary>
    static void RecoverMissingPurchase(StartOfRound round, UnlockableItem entry) {
        if (!round.IsServer || !entry.hasBeenUnlockedByPlayer || entry.inStorage || _recoveryAttempted || _resolvedId < 0) { _missingSinceFrame = -1; return; }
        if (_missingSinceFrame < 0) { _missingSinceFrame = Time.frameCount; return; }
        if (Time.frameCount - _missingSinceFrame < 120) return;
        // Set before the call, so an exception or a still-missing result never causes another
        // attempt this round.
        _recoveryAttempted = true;
        try {
            if (VanillaSpawnMethod == null) throw new MissingMethodException("StartOfRound.SpawnUnlockable(int,bool)");
            _log?.LogWarning("[FurnitureStore] Purchased console missing after 120 frames; retrying the V81 native spawn exactly once on the host.");
            // Calls the game's own spawn with the resolved index and true, so the instance comes
            // from the native path and its dictionary entry.
            VanillaSpawnMethod.Invoke(round, new object[] { _resolvedId, true });
            bool found = round.SpawnedShipUnlockables != null && round.SpawnedShipUnlockables.TryGetValue(_resolvedId, out GameObject value) && value != null;
            _log?.LogInfo("[FurnitureStore] Native recovery result: " + (found ? "scene instance found" : "still missing"));
        } catch (Exception ex) { _log?.LogError("[FurnitureStore] Native purchased-furniture recovery failed. Check LethalLib registration and network prefab in log: " + ex); }
    }
    /// <summary>
    /// Always returns true for other furniture. For this console it tries to install the clip, then
    /// reports whether both an AudioSource and a clip are present, warning only the first time they
    /// are not.
    /// </summary>
    internal static bool PrepareNativePlacementSound(PlaceableShipObject placeable) { if (!IsOurFurniture(placeable)) return true; EnsureNativePlacementAudio(placeable, true); bool available = placeable.GetComponent<AudioSource>() != null && placeable.placeObjectSFX != null; if (!available && !_reportedMissingPlacementAudio) { _reportedMissingPlacementAudio = true; _log?.LogWarning("[FurnitureStore] Native MoveShipObjectBig placement sound unavailable; " + "skipping sound for this placement to let vanilla CancelBuildMode clear its ghost previews."); } return available; }
    /// <summary>
    /// Recognition rests on the prefab-name prefix, which clones keep, and is false before
    /// registration succeeds.
    /// </summary>
    static bool IsOurFurniture(PlaceableShipObject placeable) { return _registered && placeable != null && placeable.gameObject != null && placeable.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal); }
    /// <summary>
    /// Null when the field does not exist; TryGetDeckAt then uses only its fallback mask.
    /// </summary>
    static readonly FieldInfo NativePlacementMaskField = AccessTools.Field(typeof(ShipBuildModeManager), "placementMask");
    static string _vanillaPlacementSource = "";
    /// <summary>
    /// Adds an AudioSource with the prefab's settings if missing, and keeps an existing clip only
    /// if it is named MoveShipObjectBig. Otherwise it searches for the native clip at most every 60
    /// frames unless forceSearch is set, and caches the result statically.
    /// </summary>
    static void EnsureNativePlacementAudio(PlaceableShipObject placeable, bool forceSearch) {
        if (!IsOurFurniture(placeable)) return;
        if (placeable == null) return;
        AudioSource sfx = placeable.GetComponent<AudioSource>(); if (sfx == null) { sfx = placeable.gameObject.AddComponent<AudioSource>(); sfx.playOnAwake = false; sfx.loop = false; sfx.spatialBlend = 0.8f; sfx.minDistance = 1.5f; sfx.maxDistance = 20f; }
        if (placeable.placeObjectSFX != null) { if (string.Equals(placeable.placeObjectSFX.name, NativePlacementClipName, StringComparison.OrdinalIgnoreCase)) return; _log?.LogWarning("[FurnitureStore] Ignoring nonstandard placement clip '" + placeable.placeObjectSFX.name + "' in favor of MoveShipObjectBig."); placeable.placeObjectSFX = null; }
        if (_vanillaPlacementClip == null && (forceSearch || Time.frameCount >= _nextPlacementAudioSearchFrame)) { _nextPlacementAudioSearchFrame = Time.frameCount + 60; FindNativePlacementClip(sfx); }
        // The cached clip is also written to the prefab template, so clones spawned later already
        // have the sound.
        if (_vanillaPlacementClip != null) { placeable.placeObjectSFX = _vanillaPlacementClip; if (_prefab != null) { PlaceableShipObject template = _prefab.GetComponent<PlaceableShipObject>(); if (template != null) template.placeObjectSFX = _vanillaPlacementClip; } if (!_reportedPlacementAudio) { _reportedPlacementAudio = true; _log?.LogInfo("[FurnitureStore] Native furniture placement SFX ready: '" + _vanillaPlacementClip.name + "' copied from '" + _vanillaPlacementSource + "'; AudioSource attached to console root."); } }
    }
    /// <summary>
    /// Searches active placeables first, then every loaded placeable including inactive ones, then
    /// any loaded AudioClip by name; the first match wins and stops the search.
    /// </summary>
    static void FindNativePlacementClip(AudioSource output) {
        PlaceableShipObject[] active = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(); if (TrySelectLargeFurnitureSound(active, output)) return;
        PlaceableShipObject[] everything = Resources.FindObjectsOfTypeAll<PlaceableShipObject>(); if (TrySelectLargeFurnitureSound(everything, output)) return;
        // This last fallback copies no AudioSource settings, so output keeps the values set when
        // it was created.
        AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>(); foreach (AudioClip clip in clips) { if (clip != null && string.Equals(clip.name, NativePlacementClipName, StringComparison.OrdinalIgnoreCase)) { _vanillaPlacementClip = clip; _vanillaPlacementSource = "loaded game AudioClip"; output.playOnAwake = false; return; } }
    }
    static bool TrySelectLargeFurnitureSound(PlaceableShipObject[] candidates, AudioSource output) {
        foreach (PlaceableShipObject candidate in candidates) {
            // Skips this console's own instances, so the search never adopts a clip this code
            // assigned.
            if (candidate == null || candidate.gameObject == null || candidate.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal) || candidate.placeObjectSFX == null) continue;
            // Copying volume, spatial, rolloff and mixer settings makes the console play the clip
            // like the furniture it came from.
            if (string.Equals(candidate.placeObjectSFX.name, NativePlacementClipName, StringComparison.OrdinalIgnoreCase)) { _vanillaPlacementClip = candidate.placeObjectSFX; _vanillaPlacementSource = candidate.gameObject.name; AudioSource sourceSfx = candidate.GetComponent<AudioSource>(); if (sourceSfx != null) { output.volume = sourceSfx.volume; output.spatialBlend = sourceSfx.spatialBlend; output.minDistance = sourceSfx.minDistance; output.maxDistance = sourceSfx.maxDistance; output.rolloffMode = sourceSfx.rolloffMode; output.outputAudioMixerGroup = sourceSfx.outputAudioMixerGroup; } output.playOnAwake = false; return true; }
        }
        return false;
    }
    /// <summary>
    /// The first call after attaching only records a baseline, so later calls log actual enter and
    /// exit transitions. Detach clears _sawBuildMode, so each reattach takes a fresh baseline.
    /// </summary>
    static void ObserveBuildMode() {
        if (_attachedInstance == null) { _sawBuildMode = false; return; }
        bool buildMode = ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode;
        if (!_sawBuildMode) { _sawBuildMode = true; _lastBuildMode = buildMode; return; }
        if (_lastBuildMode != buildMode) { _lastBuildMode = buildMode; _log?.LogInfo("[i41 Lifecycle] Local ship build mode " + (buildMode ? "started" : "ended") + "; furnitureNetId=" + AttachedNetworkId + " activePhotoState=" + ThreatComputerScreenPresenter.NetworkStateCode + " worldPosition=" + _attachedInstance.transform.position + "; printing retains the original host start time."); }
    }
    /// <summary>
    /// Detaches in the reverse order of attaching. The check is by reference, because a stored
    /// console's instance is already destroyed when this runs.
    /// </summary>
    static void Detach() {
        // Returns at once when nothing is attached, which makes the per-frame Detach calls from
        // Tick cheap.
        if ((object)_attachedInstance == null) return;
        _log?.LogInfo("[i41 Lifecycle] Furniture detached/stored: networkId=" + AttachedNetworkId + " state=" + ThreatComputerScreenPresenter.NetworkStateCode + " printingPhoto=" + ThreatComputerScreenPresenter.NetworkPrintingPhotoId + " displayedPhoto=" + ThreatComputerScreenPresenter.NetworkDisplayedPhotoId + "; logical photo and host clock retained.");
        // Clearing _sawBuildMode here makes ObserveBuildMode take a new baseline for the next
        // instance instead of logging a false transition.
        ThreatComputerWaveformPresenter.Detach(); ThreatComputerWarningIndicator.Detach(); ThreatComputerScreenInteraction.Detach(); ThreatComputerScreenEnvironmentLight.Detach(); ThreatComputerScreenPresenter.Detach(); _attachedInstance = null; _sawBuildMode = false;
    }
}

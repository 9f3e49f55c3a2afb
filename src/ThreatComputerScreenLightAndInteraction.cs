/*
 * Adds two features to the main display of the placed threat computer: a weak green point light
 * that tints nearby surfaces, and an E-key trigger on the screen that starts printing a pending
 * scan. Both classes keep their live objects in static fields, and each Attach calls Detach first,
 * so only one light and one hooked trigger exist at a time. For the light, Attach averages the
 * screen mesh normals to find the front, places the light just in front of it, and tries HDRP
 * extra light data through reflection before falling back to plain Light settings. For
 * interaction, CreatePrefabHotspot builds a trigger box over the screen face on the prefab, and
 * Attach finds that box again on spawned furniture and subscribes OnInteract. Tick must be called
 * repeatedly to switch the trigger on and off. On E, the host starts printing locally, while a
 * replica client asks the host, which checks the request with HostValidateRemoteInteraction.
 */
#nullable enable annotations
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Unity.Netcode;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Initialize must run before Attach; until it does, the null enable entry counts as false and
    /// Attach returns without creating a light.
    /// </summary>
    internal static class ThreatComputerScreenEnvironmentLight
    {
        private static ManualLogSource? _log;
        private static ConfigEntry<bool>? _enabled;
        private static ConfigEntry<float>? _lumens;
        private static ConfigEntry<float>? _gain;
        private static ConfigEntry<float>? _range;
        /// <summary>
        /// The single live light object, parented under the display so it moves with the screen;
        /// Attach replaces it and Detach destroys it.
        /// </summary>
        private static GameObject? _lightObject;

        /// <summary>
        /// Binds four settings under Priority4CRT. Attach clamps lumens and gain again to these
        /// same ranges, but uses the range value as read.
        /// </summary>
        internal static void Initialize(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            _enabled = cfg.Bind("Priority4CRT", "EnableEnvironmentGlow", true, "Use a dim green point light around the main CRT to tint nearby physical surfaces.");
            _lumens = cfg.Bind("Priority4CRT", "EnvironmentGlowLumens", 8f, new ConfigDescription("Base brightness of the main-screen environmental light (lumens).", new AcceptableValueRange<float>(0f, 40f)));
            _gain = cfg.Bind("Priority4CRT", "EnvironmentGlowGain", 2.4f, new ConfigDescription("Gain applied before the v0.1.12i7 50% overall brightness reduction; retained for existing saved profiles.", new AcceptableValueRange<float>(0.25f, 4f)));
            _range = cfg.Bind("Priority4CRT", "EnvironmentGlowRangeMeters", 1.8f, new ConfigDescription("Maximum reach of the weak green glow in meters.", new AcceptableValueRange<float>(0.6f, 3f)));
        }

        internal static void Attach(GameObject furniture)
        {
            // Clearing first means attaching to new furniture never leaves an older glow behind.
            Detach();
            // A disabled setting or a brightness of zero or less means no light is created at all.
            if (!(_enabled?.Value ?? false) || (_lumens?.Value ?? 0f) <= 0f) return;
            Transform? display = FindChild(furniture.transform, "MainDisplay");
            MeshFilter? filter = display != null ? display.GetComponent<MeshFilter>() : null;
            if (display == null || filter == null || filter.sharedMesh == null)
            {
                _log?.LogWarning("[ScreenGlowLight] Main display mesh not present; environment light disabled.");
                return;
            }

            try
            {
                Mesh mesh = filter.sharedMesh;
                // Summing every vertex normal gives the screen's average facing in the display's
                // local space; a near-zero sum (no normals, or normals that cancel) falls back to
                // a fixed tilted vector.
                Vector3 normal = Vector3.zero;
                foreach (Vector3 n in mesh.normals) normal += n;
                if (normal.sqrMagnitude < 0.001f) normal = new Vector3(0.03f, 0.25f, -0.968f);
                normal.Normalize();
                // Flipping a +Z result puts the light on the mesh's -Z side in every case.
                if (normal.z > 0f) normal = -normal;

                _lightObject = new GameObject("MainDisplay_WeakGreenScreenLight");
                _lightObject.transform.SetParent(display, false);
                // Offsets the light 4.5 cm along the normal from the mesh bounds center, so it
                // sits just off the glass.
                _lightObject.transform.localPosition = mesh.bounds.center + normal * 0.045f;
                _lightObject.transform.localRotation = Quaternion.identity;
                Light light = _lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                Color glow = new Color(0.18f, 1f, 0.36f, 1f);
                light.color = glow;
                light.range = _range?.Value ?? 1.8f;
                light.shadows = LightShadows.None;
                light.bounceIntensity = 0f;

                // Worked example with defaults: 8 lumens times 2.4 gain is 19.2, under the 75 cap,
                // halved to 9.6 effective lumens; dividing by 4π (12.56637) gives about 0.76 for
                // the built-in Light. At the maximum, 40 times 4 is 160, capped to 75 and halved
                // to 37.5.
                float lumens = Mathf.Clamp(_lumens?.Value ?? 8f, 0f, 40f);
                float gain = Mathf.Clamp(_gain?.Value ?? 2.4f, 0.25f, 4f);
                float effectiveLumens = Mathf.Clamp(lumens * gain, 0f, 75f) * 0.5f;
                light.intensity = effectiveLumens / 12.56637f;
                // The HDRP step adds a component to the same object, so type, color and enabled
                // are applied again after it, and these are the last values set on the Light.
                bool hdrp = TryConfigureHdrpLight(_lightObject, effectiveLumens, light.range);
                light.type = LightType.Point;
                light.color = glow;
                light.enabled = true;
                _log?.LogInfo($"[ScreenGlowLight] CRT ambient light attached: {(hdrp ? "HDRP" : "Unity Light fallback")} point; baseLumens={lumens:F1} gain={gain:F2} effectiveLumens={effectiveLumens:F1} range={light.range:F2}m, worldPos={_lightObject.transform.position} normal={normal} enabled={light.enabled}, shadows=off. Light follows the placed screen and is removed on detach.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[ScreenGlowLight] Failed to attach optional environmental glow: {ex}");
                Detach();
            }
        }

        /// <summary>
        /// Returns true only when HDRP's extra light data component was added and given an
        /// intensity; false leaves just the built-in Light. Everything goes through reflection, so
        /// the method also runs when the HDRP assembly is absent.
        /// </summary>
        private static bool TryConfigureHdrpLight(GameObject lightObject, float lumens, float range)
        {
            // Tries the assembly-qualified name first, then scans every loaded assembly for the
            // type by its full name.
            Type? lightDataType = Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, Unity.RenderPipelines.HighDefinition.Runtime");
            if (lightDataType == null)
            {
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    lightDataType = assembly.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData", false);
                    if (lightDataType != null) break;
                }
            }
            if (lightDataType == null)
            {
                _log?.LogWarning("[ScreenGlowLight] HDRP HDAdditionalLightData not found; using Unity Light fallback.");
                return false;
            }
            Component? extraData = null;
            try
            {
                extraData = lightObject.AddComponent(lightDataType);
                // Prefers the two-argument SetIntensity with the LightUnit enum's Lumen value, so
                // the effective lumens are passed in that unit.
                Type? lightUnitType = lightDataType.Assembly.GetType("UnityEngine.Rendering.HighDefinition.LightUnit");
                bool intensitySet = false;
                if (lightUnitType != null && lightUnitType.IsEnum)
                {
                    System.Reflection.MethodInfo? intensitySetter = lightDataType.GetMethod("SetIntensity", new[] { typeof(float), lightUnitType });
                    if (intensitySetter != null)
                    {
                        intensitySetter.Invoke(extraData, new object[] { lumens, Enum.Parse(lightUnitType, "Lumen") });
                        intensitySet = true;
                    }
                }

                // Fallbacks, in order: a one-argument SetIntensity, then a public writable
                // intensity property.
                if (!intensitySet)
                {
                    System.Reflection.MethodInfo? setter = lightDataType.GetMethod("SetIntensity", new[] { typeof(float) });
                    if (setter != null)
                    {
                        setter.Invoke(extraData, new object[] { lumens });
                        intensitySet = true;
                    }
                    else
                    {
                        System.Reflection.PropertyInfo? intensityProp = lightDataType.GetProperty("intensity", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (intensityProp != null && intensityProp.CanWrite) { intensityProp.SetValue(extraData, lumens); intensitySet = true; }
                    }
                }
                // With no usable setter this throws, so the catch below removes the added
                // component.
                if (!intensitySet)
                    throw new MissingMethodException("HDRP light intensity setter not found");
                Color glow = new Color(0.18f, 1f, 0.36f, 1f);
                // Color goes through a writable Color property when one exists; otherwise SetColor
                // is called with -1 as its second argument, and if neither exists the color is
                // left unset.
                System.Reflection.PropertyInfo? colorProp = lightDataType.GetProperty("color", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (colorProp != null && colorProp.CanWrite && colorProp.PropertyType == typeof(Color)) colorProp.SetValue(extraData, glow);
                else
                {
                    System.Reflection.MethodInfo? setColor = lightDataType.GetMethod("SetColor", new[] { typeof(Color), typeof(float) });
                    if (setColor != null) setColor.Invoke(extraData, new object[] { glow, -1f });
                }
                // Best-effort settings: SetOptionalFloat skips any member that is missing or not a
                // float, so these lines never fail the setup.
                SetOptionalFloat(extraData, "range", range);
                SetOptionalFloat(extraData, "lightDimmer", 1f);
                SetOptionalFloat(extraData, "volumetricDimmer", 0f);
                return true;
            }
            catch (Exception ex)
            {
                // Destroying the added component on failure leaves only the built-in Light with
                // the values Attach gave it.
                _log?.LogWarning($"[ScreenGlowLight] HDRP extra-data setup failed; retaining dim Unity Light fallback: {ex.Message}");
                if (extraData != null) UnityEngine.Object.Destroy(extraData);
                return false;
            }
        }

        /// <summary>
        /// Writes to a public instance float property if one is writable, otherwise to a public
        /// float field of that name; any other case is ignored without error.
        /// </summary>
        private static void SetOptionalFloat(Component component, string property, float value)
        {
            System.Reflection.PropertyInfo? prop = component.GetType().GetProperty(property, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (prop != null && prop.CanWrite && prop.PropertyType == typeof(float)) { prop.SetValue(component, value); return; }
            System.Reflection.FieldInfo? field = component.GetType().GetField(property, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (field?.FieldType == typeof(float)) field.SetValue(component, value);
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, but the reference is cleared at
        /// once so a following Attach starts fresh. With no light, only the reference is cleared.
        /// </summary>
        internal static void Detach()
        {
            if (_lightObject != null) UnityEngine.Object.Destroy(_lightObject);
            _lightObject = null;
        }

        /// <summary>
        /// Depth-first search that checks the starting transform itself, then returns the first
        /// descendant with the exact name, or null.
        /// </summary>
        private static Transform? FindChild(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform child in root) { Transform? found = FindChild(child, name); if (found != null) return found; }
            return null;
        }
    }

    // Vanilla E interaction for the main-screen print button, using the same
    // InteractTrigger/InteractEvent path as normal furniture buttons. The B-key furniture
    // collider is left untouched.
    internal static class ThreatComputerScreenInteraction
    {
        /// <summary>
        /// Shared between CreatePrefabHotspot, which names the child, and Attach, which finds it
        /// again on spawned furniture.
        /// </summary>
        private const string HotspotName = "MainScreenInteraction";
        private static ManualLogSource? _log;
        /// <summary>
        /// The trigger currently hooked on spawned furniture; Tick, OnInteract and
        /// HostValidateRemoteInteraction all read it, and Detach clears it.
        /// </summary>
        private static InteractTrigger? _liveTrigger;
        private static UnityEngine.Events.UnityAction<GameNetcodeStuff.PlayerControllerB>? _listener;
        /// <summary>
        /// These two fields limit hover-icon lookups to one every 120 frames until an icon is
        /// found; Detach resets both.
        /// </summary>
        private static bool _iconChecked;
        private static int _nextIconLookupFrame;
        private static AudioSource? _acceptAudio;
        private static AudioClip? _acceptClip;

        /// <summary>
        /// The beep clip is built only once; later calls keep the existing clip.
        /// </summary>
        internal static void Initialize(ManualLogSource log)
        {
            _log = log;
            if (_acceptClip == null) _acceptClip = BuildAcceptDoubleBeep();
        }

        /// <summary>
        /// Runs on the prefab and throws if the display, its mesh or the InteractableObject layer
        /// is missing. The trigger starts with interaction turned off, and Tick turns it on when
        /// allowed.
        /// </summary>
        internal static void CreatePrefabHotspot(GameObject prefab)
        {
            Transform display = FindChild(prefab.transform, "MainDisplay") ?? throw new InvalidOperationException("MainDisplay missing; cannot add screen interaction.");
            MeshFilter filter = display.GetComponent<MeshFilter>() ?? throw new InvalidOperationException("MainDisplay mesh not found for interaction geometry.");
            if (filter.sharedMesh == null) throw new InvalidOperationException("MainDisplay mesh not found for interaction geometry.");
            int layer = LayerMask.NameToLayer("InteractableObject");
            if (layer < 0) throw new InvalidOperationException("Vanilla layer InteractableObject unavailable.");

            Mesh mesh = filter.sharedMesh;
            // Same averaged-normal approach as the light, with a looser 0.01 threshold and a
            // fallback vector that has no X part.
            Vector3 normal = Vector3.zero;
            Vector3[] normals = mesh.normals;
            for (int i = 0; i < normals.Length; i++) normal += normals[i];
            if (normal.sqrMagnitude < 0.01f) normal = new Vector3(0f, 0.25f, -0.968f);
            normal = normal.normalized;
            if (normal.z > 0f) normal = -normal;

            // Rotating each vertex, taken relative to the mesh center, into a frame whose Z axis
            // is the screen normal gives the face's width and height extents and its frontmost
            // depth.
            Quaternion rotation = Quaternion.LookRotation(normal, Vector3.up);
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 center = mesh.bounds.center;
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity,
                  minY = float.PositiveInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
            foreach (Vector3 vertex in mesh.vertices)
            {
                Vector3 local = inverse * (vertex - center);
                minX = Mathf.Min(minX, local.x); maxX = Mathf.Max(maxX, local.x);
                minY = Mathf.Min(minY, local.y); maxY = Mathf.Max(maxY, local.y);
                maxZ = Mathf.Max(maxZ, local.z);
            }

            GameObject hotspot = new GameObject(HotspotName);
            hotspot.transform.SetParent(display, false);
            hotspot.layer = layer;
            hotspot.tag = "InteractTrigger";
            hotspot.transform.localRotation = rotation;
            // Centers the box on those extents and places it 1.2 cm past the frontmost vertex, so
            // it lies just in front of the glass.
            hotspot.transform.localPosition = center + rotation * new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, maxZ + 0.012f);
            BoxCollider collider = hotspot.AddComponent<BoxCollider>();
            // Shrinks the box to 94% of the width and 92% of the height, 2 cm deep; a 0.5 by 0.4
            // face gives a 0.47 by 0.368 box.
            collider.size = new Vector3((maxX - minX) * 0.94f, (maxY - minY) * 0.92f, 0.02f);
            collider.isTrigger = true;

            InteractTrigger trigger = hotspot.AddComponent<InteractTrigger>();
            trigger.interactable = false;
            trigger.holdInteraction = false;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.touchTrigger = false;
            trigger.cooldownTime = 0.35f;
            trigger.timeToHoldSpeedMultiplier = 1f;
            trigger.hoverTip = "Display Captured Scan : [E]";
            trigger.disabledHoverTip = "";
            // Each event gets a fresh instance, so every event on the new trigger is non-null.
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();
            _log?.LogInfo($"[ScreenInteraction] Main display hotspot created; layer={layer}, local size={collider.size}, normal={normal}; secondary display and B-key furniture collider untouched.");
        }

        /// <summary>
        /// Runs for each spawned copy: finds the hotspot child and its trigger again, subscribes
        /// OnInteract, and prepares a 3D AudioSource on the hotspot for the beep. If the child or
        /// trigger is absent, it logs an error and returns early.
        /// </summary>
        internal static void Attach(GameObject furniture)
        {
            Detach();
            Transform? hotspot = FindChild(furniture.transform, HotspotName);
            if (hotspot == null) { _log?.LogError("[ScreenInteraction] No main display interaction child on spawned furniture."); return; }
            _liveTrigger = hotspot.GetComponent<InteractTrigger>();
            if (_liveTrigger == null) { _log?.LogError("[ScreenInteraction] Main screen has no InteractTrigger on its collider."); return; }
            if (_liveTrigger.onInteract == null) _liveTrigger.onInteract = new InteractEvent();
            // Keeping the delegate in _listener lets Detach remove exactly this subscription
            // later.
            _listener = OnInteract; _liveTrigger.onInteract.AddListener(_listener);
            // Reuses an AudioSource already on the hotspot rather than adding a second one.
            _acceptAudio = hotspot.GetComponent<AudioSource>() ?? hotspot.gameObject.AddComponent<AudioSource>();
            _acceptAudio.playOnAwake = false;
            _acceptAudio.loop = false;
            // Fully 3D with linear rolloff: full volume within 0.75 m, fading to silence at 12 m.
            _acceptAudio.spatialBlend = 1f;
            _acceptAudio.minDistance = 0.75f;
            _acceptAudio.maxDistance = 12f;
            _acceptAudio.rolloffMode = AudioRolloffMode.Linear;
            _acceptAudio.volume = 0.8f;
            _acceptAudio.clip = _acceptClip;
            TryCopyVanillaHoverIcon();
            // An immediate Tick sets the interactable state now rather than waiting for the next
            // periodic call.
            Tick();
            _log?.LogInfo($"[ScreenInteraction] E interaction subscribed on spawned main display (pending-only); double-beep confirmation ready={_acceptClip != null}.");
        }

        /// <summary>
        /// Offers E only when all five conditions hold: a pending photo, no build mode, no print
        /// request awaiting a result, an active hotspot, and a hotspot under placed ship furniture.
        /// Does nothing when no trigger is hooked.
        /// </summary>
        internal static void Tick()
        {
            if (_liveTrigger == null) return;
            bool buildMode = ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode;
            bool available = ThreatComputerScreenPresenter.HasPendingPhoto
                             && !buildMode
                             && !ThreatComputerNetworkBridge.PrintRequestAwaitingResult
                             && _liveTrigger.gameObject.activeInHierarchy
                             && _liveTrigger.GetComponentInParent<PlaceableShipObject>() != null;
            _liveTrigger.interactable = available;
            // Retries the hover-icon copy every 120 frames until an icon is found.
            if (!_iconChecked && Time.frameCount >= _nextIconLookupFrame)
            {
                _nextIconLookupFrame = Time.frameCount + 120;
                TryCopyVanillaHoverIcon();
            }
        }

        /// <summary>
        /// Only a press by the owning player acts. Tick runs first, so the check uses the current
        /// state rather than the last periodic update.
        /// </summary>
        private static void OnInteract(GameNetcodeStuff.PlayerControllerB? player)
        {
            if (player == null || !player.IsOwner) return;
            Tick();
            if (_liveTrigger == null || !_liveTrigger.interactable)
            {
                _log?.LogInfo("[ScreenInteraction] Ignored E: no pending scan or furniture in build mode.");
                return;
            }
            // Times the print start or host request in milliseconds from Stopwatch ticks, and
            // reports it to the profiler under a label naming the path taken.
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            bool accepted = ThreatComputerNetworkBridge.IsReplicaClient
                ? ThreatComputerNetworkBridge.RequestPrintFromHost()
                : ThreatComputerScreenPresenter.TryStartPrinting();
            PhotoCaptureProfiler.NoteInteraction(ThreatComputerNetworkBridge.IsReplicaClient ? "E-to-host-request" : "E-to-print-start", 1000d * (System.Diagnostics.Stopwatch.GetTimestamp() - start) / System.Diagnostics.Stopwatch.Frequency);
            // Turning interaction off right away blocks repeat presses until Tick enables it
            // again. Only the host plays the beep here.
            if (accepted)
            {
                _liveTrigger.interactable = false;
                if (!ThreatComputerNetworkBridge.IsReplicaClient) PlayAcceptedChirp();
                _log?.LogInfo(ThreatComputerNetworkBridge.IsReplicaClient
                    ? "[i39 Interaction] Client E request sent to host; awaiting authoritative PRINTING."
                    : "[ScreenInteraction] Host E accepted: PHOTO_PENDING -> PRINTING; confirmation played.");
            }
        }

        /// <summary>
        /// Stops any beep already playing, then plays the clip once at 0.425 scale on a source set
        /// to 0.8 volume. Does nothing before Attach or without a clip.
        /// </summary>
        internal static void PlayAcceptedChirp()
        {
            if (_acceptAudio == null || _acceptClip == null) return;
            _acceptAudio.Stop();
            _acceptAudio.PlayOneShot(_acceptClip, 0.425f);
        }

        /// <summary>
        /// Checks a remote E request on the host in a fixed order: player state, pending photo, a
        /// furniture id matching the attached furniture, the host's own trigger being live on
        /// placed furniture, build mode, then distance. The first failed check sets reason and
        /// returns false; distance stays NaN unless the range check is reached.
        /// </summary>
        internal static bool HostValidateRemoteInteraction(GameNetcodeStuff.PlayerControllerB? player,
                                                           ulong furnitureId,
                                                           out string reason,
                                                           out float distance)
        {
            distance = float.NaN;
            if (player == null) { reason = "authenticated-player-not-resolved"; return false; }
            if (player.isPlayerDead) { reason = "player-dead"; return false; }
            if (!player.isPlayerControlled) { reason = "player-not-controlled"; return false; }
            if (!ThreatComputerScreenPresenter.HasPendingPhoto) { reason = "no-pending-photo"; return false; }
            if (furnitureId == 0UL) { reason = "invalid-furniture-id"; return false; }
            if (furnitureId != ThreatComputerShipFurniture.AttachedNetworkId) { reason = "furniture-id-mismatch"; return false; }
            if (_liveTrigger == null) { reason = "no-host-screen-trigger"; return false; }
            if (!_liveTrigger.gameObject.activeInHierarchy) { reason = "host-screen-trigger-inactive"; return false; }
            if (_liveTrigger.GetComponentInParent<PlaceableShipObject>() == null) { reason = "host-screen-not-on-placed-furniture"; return false; }
            if (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode) { reason = "host-in-build-mode"; return false; }
            distance = Vector3.Distance(player.transform.position, _liveTrigger.transform.position);
            const float defensiveDistance = 4f; // loose host guard
            // A non-finite distance or one over 4 m is rejected; 3.9 m passes and 4.1 m fails.
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance > defensiveDistance)
            {
                reason = "player-out-of-range";
                return false;
            }
            reason = "accepted";
            return true;
        }

        /// <summary>
        /// Borrows the hover icon from the first other trigger in the scene that has one, using its
        /// disabled icon, or the same icon when that is missing. An existing icon or no hooked
        /// trigger marks the lookup done; finding nothing leaves it open so Tick retries.
        /// </summary>
        private static void TryCopyVanillaHoverIcon()
        {
            if (_liveTrigger == null || _liveTrigger.hoverIcon != null) { _iconChecked = true; return; }
            InteractTrigger[] triggers = UnityEngine.Object.FindObjectsOfType<InteractTrigger>();
            for (int i = 0; i < triggers.Length; i++)
            {
                InteractTrigger candidate = triggers[i];
                if (candidate == null || candidate == _liveTrigger || candidate.hoverIcon == null) continue;
                _liveTrigger.hoverIcon = candidate.hoverIcon;
                _liveTrigger.disabledHoverIcon = candidate.disabledHoverIcon != null ? candidate.disabledHoverIcon : candidate.hoverIcon;
                _iconChecked = true;
                return;
            }
        }

        /// <summary>
        /// Turns off and unsubscribes the trigger and stops the audio. The AudioSource component
        /// stays on the hotspot, and icon throttling resets so the next Attach looks up the icon
        /// again.
        /// </summary>
        internal static void Detach()
        {
            if (_liveTrigger != null)
            {
                _liveTrigger.interactable = false;
                if (_listener != null && _liveTrigger.onInteract != null) _liveTrigger.onInteract.RemoveListener(_listener);
            }
            if (_acceptAudio != null) _acceptAudio.Stop();
            _acceptAudio = null;
            _listener = null;
            _liveTrigger = null;
            _iconChecked = false;
            _nextIconLookupFrame = 0;
        }

        /// <summary>
        /// Builds a mono 22050 Hz clip lasting 0.205 s, which is round(0.205 × 22050) = 4520
        /// samples. It holds an 840 Hz tone for 70 ms from time zero, then a 1060 Hz tone for 75 ms
        /// starting at 113 ms. The tones never overlap, so the peak stays at 0.24.
        /// </summary>
        private static AudioClip BuildAcceptDoubleBeep()
        {
            const int rate = 22050; const float duration = 0.205f; const float spacing = 0.113f;
            int count = Mathf.RoundToInt(duration * rate);
            float[] data = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / rate;
                data[i] = 0.24f * (SoftBeep(t, 0f, 0.07f, 840f) + SoftBeep(t, spacing, 0.075f, 1060f));
            }
            AudioClip clip = AudioClip.Create("ThreatComputer_ConfirmDoubleBeep", count, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Returns a sine at hz inside the window from start to start plus length, and zero outside
        /// it. The envelope ramps over 7 ms at each end through smoothstep 3e²−2e³; for example,
        /// 3.5 ms in gives e = 0.5, which maps to 0.5.
        /// </summary>
        private static float SoftBeep(float t, float start, float length, float hz)
        {
            float local = t - start;
            if (local < 0f || local >= length) return 0f;
            float edge = Mathf.Clamp01(Mathf.Min(local, length - local) / 0.007f);
            edge = edge * edge * (3f - 2f * edge);
            return Mathf.Sin(2f * Mathf.PI * hz * local) * edge;
        }

        /// <summary>
        /// Same depth-first name search as the light class, including the starting transform
        /// itself.
        /// </summary>
        private static Transform? FindChild(Transform parent, string name)
        {
            if (parent.name == name) return parent;
            foreach (Transform child in parent) { Transform? found = FindChild(child, name); if (found != null) return found; }
            return null;
        }
    }
}

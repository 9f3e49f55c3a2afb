// The start: lays out a BepInEx folder, loads the plugins the way BepInEx does, builds the game world, runs
// frames at a fixed step and carries out the typed commands listed in the README.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ThreatComputerHost
{
    public sealed class GameHost
    {
        public const float FrameSeconds = 1f / 30f;
        public const string PluginAssembly = "ThreatDetectionComputer.PhotoPrototype";
        public string Root { get; }
        public string BepInExRoot => Path.Combine(Root, "BepInEx");
        public string ConfigPath => Path.Combine(BepInExRoot, "config", PluginAssembly + ".cfg");
        public string LogPath => Path.Combine(BepInExRoot, "LogOutput.log");
        public Assembly Plugin { get; private set; }
        internal World World { get; private set; }
        private const string RoundMessage = "ThreatComputerHost.Round";
        private readonly int _hostPort, _joinPort;
        private byte[] _sentRound;
        private readonly Stopwatch _clock = new Stopwatch();
        private double _nextFrameAt;

        public GameHost(string root, int hostPort = 0, int joinPort = 0)
        {
            Root = Path.GetFullPath(root);
            _hostPort = hostPort; _joinPort = joinPort;
        }

        /// <summary>Starts the game; false when the network cannot start (the port is taken, or no host listens on it).</summary>
        public bool Start()
        {
            string pluginDir = Path.Combine(BepInExRoot, "plugins", PluginAssembly);
            Directory.CreateDirectory(Path.Combine(BepInExRoot, "config"));
            // Copies every file from the program's own "plugin" folder into the plugin's folder,
            // overwriting older copies. It throws when that source folder does not exist.
            CopyTree(Path.Combine(AppContext.BaseDirectory, "plugin"), pluginDir);
            // BepInEx starts a fresh log on every start.
            File.Delete(LogPath);
            // BepInEx is rooted at this folder and given its log file before any plugin component
            // is added below.
            Paths.SetRoot(BepInExRoot);
            BepInEx.Logging.Logger.SetLogFile(LogPath);
            // Layers are named before World.Build puts boxes on them.
            World.DefineLayers();

            // The network manager exists before World.Build, because World.Enemy registers its
            // prefabs through NetworkManager.Singleton.
            GameObject network = new GameObject("NetworkManager");
            network.AddComponent<NetworkManager>();
            // BepInEx puts every plugin on one hidden manager object, dependencies first.
            // A process that already references the plugin (the tests) uses that copy; the host
            // program itself loads it from the plugins folder.
            try { Plugin = Assembly.Load(new AssemblyName(PluginAssembly)); }
            catch (FileNotFoundException) { Plugin = Assembly.LoadFrom(Path.Combine(pluginDir, PluginAssembly + ".dll")); }
            GameObject manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            // LethalLib's plugin component goes on first, as the dependency. After it comes every
            // concrete BaseUnityPlugin subclass in the plugin assembly, in GetTypes order.
            foreach (Type plugin in new[] { typeof(LethalLib.Modules.Plugin) }.Concat(Plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract)))
                manager.AddComponent(plugin);

            World = new World();
            // There are two players: index 0 for the host's own client and index 1 for one joining
            // client. OnClientConnected ignores any client id past the array.
            World.Build(2);
            NetworkManager nm = NetworkManager.Singleton;
            nm.OnClientConnectedCallback += OnClientConnected;
            nm.OnClientDisconnectCallback += OnClientDisconnected;
            // A join port makes this process a client on that port; otherwise it hosts, with port
            // 0 included. If either start fails, Start returns false before the clock starts.
            if (_joinPort > 0 ? !nm.StartClient(_joinPort) : !nm.StartHost(_hostPort)) return false;
            // Only clients take round snapshots; the host is the one that sends them.
            if (!nm.IsServer) nm.CustomMessagingManager.RegisterNamedMessageHandler(RoundMessage, OnRound);
            _clock.Start();
            // One frame runs so that start-up work is done before the first command arrives.
            RunFrames(1);
            return true;
        }

        /// <summary>A client whose host has gone: one more frame handles the loss, and the program can end.</summary>
        public bool HostGone()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // A host always gets false here, and so does a process with no network manager.
            if (_joinPort == 0 || nm == null) return false;
            // When the transport has closed but the manager still listens, one frame lets it
            // process the loss. The return value then says whether it has stopped listening.
            if (nm.IsListening && nm.TransportClosed) RunFrames(1);
            return !nm.IsListening;
        }

        /// <summary>Runs frames at the fixed step, paced to the wall clock as a game's frames are.</summary>
        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // If the clock reads 0.98 s and the next frame is due at 1.0 s, the thread sleeps
                // 0.02 s. A negative wait means the frame is late and runs at once.
                double wait = _nextFrameAt - _clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                // Taking the larger of planned and actual time stops a backlog from building up.
                // If a frame due at 1.0 s starts at 1.5 s, the next is due at 1.5333 s, not 1.0333
                // s, so frames never run back to back to catch up.
                _nextFrameAt = Math.Max(_nextFrameAt, _clock.Elapsed.TotalSeconds) + FrameSeconds;
                EngineLoop.RunFrame(FrameSeconds);
                // The round snapshot is checked after every frame, so a change made by a command
                // reaches clients within one frame.
                SyncRound();
            }
        }

        /// <summary>
        /// Seconds round to whole frames, with at least one: 1 s gives 30 frames and 0.01 s gives
        /// 1.
        /// </summary>
        public void RunSeconds(float seconds) => RunFrames(Math.Max(1, (int)Math.Round(seconds / FrameSeconds)));

        /// <summary>Carries out one typed command and returns what it prints.</summary>
        public string Execute(string line)
        {
            // The line splits at the first space only, so the argument keeps its inner spaces, as
            // place needs for "X Z". A blank or all-space line prints nothing.
            string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            // Command words ignore case. Numbers parse with the invariant culture, and a bad
            // number or key name throws; Program prints that as an error.
            switch (parts[0].ToLowerInvariant())
            {
                // The terminal's reply comes back with trailing whitespace trimmed.
                case "type": return World.Terminal.Submit(arg).TrimEnd();
                // This guard sits before the host-only cases. On a client, those words print a
                // refusal and change nothing.
                case "land" or "leave" or "vent" or "place" or "store" or "unstore" when !NetworkManager.Singleton.IsServer: return "only the host can " + parts[0];
                // Both flags set here are carried in the round snapshot to clients.
                case "land": World.Round.inShipPhase = false; World.Round.shipHasLanded = true; return "landed";
                case "leave": return Leave();
                case "vent": return ReleaseVent(int.Parse(arg, CultureInfo.InvariantCulture));
                case "run": RunSeconds(float.Parse(arg, CultureInfo.InvariantCulture)); return "ran " + arg + " s";
                // This only sets the flag, and it works on clients too. place checks the flag and
                // clears it again.
                case "build": ShipBuildModeManager.Instance.InBuildMode = true; return "build mode";
                case "place": return Place(arg);
                case "store": return Store();
                case "unstore": return Unstore();
                // press acts through the local player controller, which on a client is its own
                // player once connected.
                case "press": return World.Round.localPlayerController.PressInteract() ? "pressed" : "nothing to press";
                // Key names parse into KeyCode without regard to case.
                case "key": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); return "key " + arg;
                case "stall": return Stall(int.Parse(arg, CultureInfo.InvariantCulture));
                // screen and wave write a display's texture as a PNG to the path given as the
                // argument.
                case "screen": return WriteDisplay("MainDisplay", arg);
                case "wave": return WriteDisplay("CircularDisplay", arg);
                case "state": return State();
                default: return "unknown command: " + parts[0];
            }
        }

        public void Quit()
        {
            // The network is shut down only when a manager exists.
            Application.Quit();
            NetworkManager.Singleton?.Shutdown();
        }

        /// <summary>The game's part of a connection: player i belongs to client i, on both sides; a client plays its own.</summary>
        private void OnClientConnected(ulong clientId)
        {
            // This runs on the host and on clients for each connection they see.
            bool server = NetworkManager.Singleton.IsServer;
            // A new connection clears the last snapshot, so the next SyncRound sends a full one
            // even if nothing has changed.
            if (server) _sentRound = null;
            // A client id at or past the player count has no player and gets nothing.
            if (clientId >= (ulong)World.Players.Length) return;
            PlayerControllerB player = World.Players[clientId];
            player.actualClientId = clientId; player.isPlayerControlled = true;
            // On the host, the matching player spawns as that client's player object. On a client,
            // the matching player becomes the local player.
            if (server) player.NetworkObject.SpawnAsPlayerObject(clientId);
            else World.Round.localPlayerController = player;
        }

        private void OnClientDisconnected(ulong clientId)
        {
            // Only the host acts here, and never for its own client id or for an id without a
            // player.
            if (!NetworkManager.Singleton.IsServer || clientId == NetworkManager.ServerClientId || clientId >= (ulong)World.Players.Length) return;
            World.Players[clientId].isPlayerControlled = false;
            // Despawn(false) leaves the player's GameObject in the scene, so the same slot can be
            // spawned again for a later client.
            World.Players[clientId].NetworkObject.Despawn(false);
        }

        /// <summary>
        /// The game's own sync, host to clients, after a frame when it changed: the ship phase, and each bought
        /// unlockable with its storage flag and the network id of its spawned object (0: none).
        /// </summary>
        private void SyncRound()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // ConnectedClients includes the host itself, so fewer than two means no client is
            // there to receive anything.
            if (nm == null || !nm.IsServer || nm.ConnectedClients.Count < 2) return;
            // The snapshot starts with two bools. Each bought unlockable then adds its index as an
            // int, its storage flag as a bool and its object id as a ulong: 13 bytes per item. Two
            // items make 2 + 26 = 28 bytes.
            MemoryStream buffer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(buffer);
            w.Write(World.Round.inShipPhase); w.Write(World.Round.shipHasLanded);
            List<UnlockableItem> items = World.Round.unlockablesList.unlockables;
            for (int i = 0; i < items.Count; i++)
            {
                if (!items[i].hasBeenUnlockedByPlayer) continue;
                // TryGetValue leaves spawned null when the index has no entry, so an unlockable
                // with no scene object writes id 0.
                World.Round.SpawnedShipUnlockables.TryGetValue(i, out GameObject spawned);
                NetworkObject obj = spawned != null ? spawned.GetComponent<NetworkObject>() : null;
                // An object that exists but is not network-spawned also writes 0, for example one
                // just despawned by Store.
                w.Write(i); w.Write(items[i].inStorage); w.Write(obj != null && obj.IsSpawned ? obj.NetworkObjectId : 0UL);
            }
            byte[] round = buffer.ToArray();
            // The comparison is byte by byte, so a frame that leaves the snapshot unchanged sends
            // nothing.
            if (_sentRound != null && round.SequenceEqual(_sentRound)) return;
            _sentRound = round;
            using FastBufferWriter writer = new FastBufferWriter(round.Length, Unity.Collections.Allocator.Temp);
            foreach (byte b in round) writer.WriteByteSafe(b);
            // The snapshot goes to every connected client except the host's own client id.
            foreach (ulong client in nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId)) nm.CustomMessagingManager.SendNamedMessage(RoundMessage, client, writer);
        }

        private void OnRound(ulong sender, FastBufferReader reader)
        {
            // The payload is copied out of the Netcode reader and parsed in the same order
            // SyncRound wrote it.
            byte[] bytes = new byte[reader.Length];
            for (int i = 0; i < bytes.Length; i++) reader.ReadByteSafe(out bytes[i]);
            BinaryReader r = new BinaryReader(new MemoryStream(bytes));
            World.Round.inShipPhase = r.ReadBoolean(); World.Round.shipHasLanded = r.ReadBoolean();
            // Each record is 13 bytes, so a payload in this layout ends exactly on a record
            // boundary.
            while (r.BaseStream.Position < bytes.Length)
            {
                int index = r.ReadInt32();
                // The index refers to this client's own unlockables list, which World builds in
                // the same order on both sides.
                UnlockableItem item = World.Round.unlockablesList.unlockables[index];
                // Every received item is marked bought. Items not in the snapshot keep their
                // current flags.
                item.hasBeenUnlockedByPlayer = true; item.inStorage = r.ReadBoolean();
                ulong id = r.ReadUInt64();
                // The host's network id is looked up among objects spawned on this client. If
                // nothing matches, the dictionary entry stays unchanged.
                NetworkObject obj = UnityEngine.Object.FindObjectsOfType<NetworkObject>().FirstOrDefault(o => o.IsSpawned && o.NetworkObjectId == id);
                if (obj != null) World.Round.SpawnedShipUnlockables[index] = obj.gameObject;
            }
        }

        /// <summary>One frame that takes the given time, as a game's frame does when something blocks it.</summary>
        private static string Stall(int milliseconds)
        {
            // The thread blocks for the full time, then one frame runs with that whole span as its
            // delta. For example, 500 ms gives one frame of 0.5 s, not fifteen. _nextFrameAt does
            // not move, so the next RunFrames is late and starts at once. No snapshot is sent
            // here.
            Thread.Sleep(milliseconds);
            EngineLoop.RunFrame(milliseconds / 1000f);
            return "stalled " + milliseconds + " ms";
        }

        private string Leave()
        {
            // Leaving returns the ship to its phase and marks every vent occupied again, so each
            // vent can be released once more.
            World.Round.inShipPhase = true; World.Round.shipHasLanded = false;
            // Entries whose enemy was already destroyed are skipped.
            foreach (EnemyAI enemy in World.Rounds.SpawnedEnemies) if (enemy != null) UnityEngine.Object.Destroy(enemy.gameObject);
            World.Rounds.SpawnedEnemies.Clear();
            foreach (EnemyVent vent in World.Vents) vent.occupied = true;
            return "left";
        }

        /// <summary>The build-mode placement of the console at ship-local X, Z; it ends build mode.</summary>
        private string Place(string arg)
        {
            GameObject console = Console();
            if (console == null) return "no console to place";
            if (!ShipBuildModeManager.Instance.InBuildMode) return "not in build mode: type build first";
            // The argument must hold two numbers, X and Z. With fewer, the index throws and the
            // error is printed by Program.
            string[] xz = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            PlaceableShipObject placeable = console.GetComponent<PlaceableShipObject>();
            // The height comes from the placeable's own yOffset, not from the command. The ship's
            // transform turns the ship-local point into world space, and rotation is zero.
            Vector3 local = new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), placeable.yOffset, float.Parse(xz[1], CultureInfo.InvariantCulture));
            ShipBuildModeManager.Instance.PlaceShipObject(World.Round.elevatorTransform.TransformPoint(local), Vector3.zero, placeable);
            // Each placement ends build mode, so every place needs its own build first.
            ShipBuildModeManager.Instance.InBuildMode = false;
            return "placed at " + xz[0] + " " + xz[1];
        }

        /// <summary>Build mode's storage: the console's scene object goes away and its unlockable is marked stored.</summary>
        private string Store()
        {
            GameObject console = Console();
            if (console == null) return "no console to store";
            int index = ConsoleIndex();
            // The flag is set, then the dictionary entry is removed so Console and SyncRound stop
            // seeing the object, and only then is the network object despawned.
            World.Round.unlockablesList.unlockables[index].inStorage = true;
            World.Round.SpawnedShipUnlockables.Remove(index);
            console.GetComponent<NetworkObject>().Despawn();
            return "stored";
        }

        /// <summary>Takes the stored console out again through the game's spawn from storage.</summary>
        private string Unstore()
        {
            int index = ConsoleIndex();
            // When the console unlockable is missing, the reply is the same as when nothing is
            // stored.
            if (index < 0 || !World.Round.unlockablesList.unlockables[index].inStorage) return "nothing stored";
            // The storage flag is cleared before the spawn call.
            World.Round.unlockablesList.unlockables[index].inStorage = false;
            World.Round.SpawnUnlockable(index, true);
            return "unstored";
        }

        private string ReleaseVent(int index)
        {
            // Indexes match the vent names World gives, from 0 upward. A vent already released
            // reports itself empty.
            if (index < 0 || index >= World.Vents.Count) return "no vent " + index;
            if (!World.Vents[index].occupied) return "vent " + index + " is empty";
            World.Rounds.SpawnEnemyFromVent(World.Vents[index]);
            return "vent " + index + " released " + World.Vents[index].enemyType.enemyName;
        }

        private string WriteDisplay(string child, string file)
        {
            GameObject console = Console();
            // The display child is found by name at any depth below the console.
            Transform display = console != null ? FindChild(console.transform, child) : null;
            Material material = display != null ? display.GetComponent<Renderer>()?.sharedMaterial : null;
            // The first texture found among the three properties is used, in that order. A texture
            // that is not a Texture2D counts as missing.
            Texture2D texture = material == null ? null : (material.GetTexture("_UnlitColorMap") ?? material.GetTexture("_BaseColorMap") ?? material.GetTexture("_MainTex")) as Texture2D;
            if (texture == null) return "no " + child + " texture";
            // An existing file at the path is overwritten, and a relative path resolves against
            // the current directory.
            File.WriteAllBytes(file, texture.EncodeToPNG());
            return "wrote " + file + " " + texture.width + "x" + texture.height;
        }

        /// <summary>One line: console, screen state, lamp, printed rows and the threat reading.</summary>
        private string State()
        {
            // Plugin types and members are reached by name through reflection. A renamed type or
            // member makes this throw, and Program prints the error.
            Type presenter = Plugin.GetType(PluginAssembly + ".ThreatComputerScreenPresenter");
            Type lamp = Plugin.GetType(PluginAssembly + ".ThreatComputerWarningIndicator");
            Type sampler = Plugin.GetType(PluginAssembly + ".ThreatComputerThreatSampler");
            Type waveform = Plugin.GetType(PluginAssembly + ".ThreatComputerWaveformPresenter");
            object reading = sampler.GetProperty("Latest", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            int living = (int)Field(reading, "LivingCount");
            float power = (float)Field(reading, "CombinedPower");
            bool host = (bool)Field(reading, "HasHostNormalization");
            // When the reading carries host-normalized values, those are printed. Otherwise the
            // waveform presenter's static methods compute them from the living count and the
            // combined power.
            float count01 = host ? (float)Field(reading, "HostNormalizedCount") : (float)waveform.GetMethod("HostNormalizedCount", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { living });
            float power01 = host ? (float)Field(reading, "HostNormalizedPower") : (float)waveform.GetMethod("HostNormalizedPower", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { power });
            GameObject console = Console();
            // The invariant culture keeps the decimal point a dot. Power shows one decimal, and
            // the two normalized values show two.
            return string.Format(CultureInfo.InvariantCulture, "console={0} screen={1} lamp={2} rows={3}/{4} living={5} power={6:F1} count01={7:F2} power01={8:F2}",
                console == null ? "none" : console.name, Static(presenter, "_state"), (bool)Static(lamp, "_wasOn") ? "on" : "off",
                Static(presenter, "_revealedRows"), Static(presenter, "_printHeight"), living, power, count01, power01);
        }

        /// <summary>
        /// The console's unlockable is found by its exact name; -1 when it is absent.
        /// </summary>
        private int ConsoleIndex() => World.Round.unlockablesList.unlockables.FindIndex(u => u.unlockableName == "Threat Computer");

        private GameObject Console()
        {
            int index = ConsoleIndex();
            // The object registered under the console's unlockable index is preferred. Failing
            // that, the first placeable found whose name starts with the furniture prefix is used,
            // so suffixed clone names still match.
            if (index >= 0 && World.Round.SpawnedShipUnlockables.TryGetValue(index, out GameObject spawned) && spawned != null) return spawned;
            return UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>().Select(p => p.gameObject).FirstOrDefault(g => g.name.StartsWith("ThreatDetectionComputer_Furniture"));
        }

        /// <summary>
        /// Static reads a non-public static field. Field reads a public or non-public instance
        /// field declared on the runtime type.
        /// </summary>
        private static object Static(Type type, string name) => type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        private static object Field(object instance, string name) => instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(instance);

        private static Transform FindChild(Transform parent, string name)
        {
            // The search is depth-first: each child is checked before its own children, and the
            // first match wins.
            foreach (Transform child in parent) { if (child.name == name) return child; Transform found = FindChild(child, name); if (found != null) return found; }
            return null;
        }

        private static void CopyTree(string from, string to)
        {
            // Every file keeps its relative path under the target, and folders are created as
            // needed. Files already in the target that have no source copy stay.
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}

// The game's part: builds the ship (deck, terminal, furniture systems, the local player) and a small indoor
// level of boxes under a generated-interior root, with vents that hold enemies.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ThreatComputerHost
{
    /// <summary>
    /// Build fills these fields, and GameHost reads them to drive and inspect the scene.
    /// </summary>
    internal sealed class World
    {
        /// <summary>
        /// These layer numbers are shared by DefineLayers, every box, and the build-mode placement
        /// mask.
        /// </summary>
        internal const int RoomLayer = 8, InteractableLayer = 9, EnemiesLayer = 19, PlaceableLayer = 26;
        internal StartOfRound Round;
        internal RoundManager Rounds;
        internal Terminal Terminal;
        internal PlayerControllerB[] Players;
        internal readonly List<EnemyVent> Vents = new List<EnemyVent>();
        internal readonly List<EnemyType> EnemyTypes = new List<EnemyType>();
        private static Mesh _cube;
        /// <summary>
        /// Build fetches the shader once; Box finds it itself if Build has not run.
        /// </summary>
        private static Shader _lit;
        /// <summary>
        /// Build sets this root, so Enemy only works after Build has started.
        /// </summary>
        private Transform _prefabs;

        /// <summary>The game's project settings: its named layers.</summary>
        internal static void DefineLayers()
        {
            LayerMask.DefineLayer(3, "Player"); LayerMask.DefineLayer(RoomLayer, "Room"); LayerMask.DefineLayer(InteractableLayer, "InteractableObject");
            LayerMask.DefineLayer(14, "MapRadar"); LayerMask.DefineLayer(EnemiesLayer, "Enemies"); LayerMask.DefineLayer(22, "ScanNode");
            LayerMask.DefineLayer(PlaceableLayer, "PlaceableShipObjects");
        }

        internal void Build(int playerCount)
        {
            _lit = Shader.Find("HDRP/Lit");
            // Prefabs live under an inactive hidden root, out of the scene; their clones are scene objects.
            GameObject prefabs = new GameObject("PrefabAssets") { hideFlags = HideFlags.HideAndDontSave };
            // Because the root is inactive, components on the prefabs beneath it do not run.
            prefabs.SetActive(false);
            _prefabs = prefabs.transform;
            // The ship is built first because the level's vents register with Rounds, which
            // BuildShip creates.
            BuildShip(playerCount);
            BuildLevel();
        }

        private void BuildShip(int playerCount)
        {
            GameObject ship = new GameObject("HangarShip");
            // The deck's top sits at y 0: centre -0.25 with a thickness of 0.5.
            Box("ShipDeck", ship.transform, new Vector3(0f, -0.25f, 0f), new Vector3(12f, 0.5f, 10f), new Color(0.3f, 0.3f, 0.32f), RoomLayer);
            GameObject bounds = new GameObject("ShipInnerRoomBounds");
            bounds.transform.SetParent(ship.transform, false);
            bounds.transform.localPosition = new Vector3(0f, 2f, 0f);
            BoxCollider room = bounds.AddComponent<BoxCollider>();
            // The bounds are 10 by 4 by 8 m and span y 0 to 4, centred 2 m up. That leaves them 1
            // m inside the 12 by 10 m deck on each side.
            room.size = new Vector3(10f, 4f, 8f); room.isTrigger = true;
            GameObject marker = new GameObject("InsideShipSpawn");
            marker.transform.SetParent(ship.transform, false);
            marker.transform.localPosition = new Vector3(0f, 0.3f, -3f);

            GameObject systems = new GameObject("Systems");
            Round = systems.AddComponent<StartOfRound>();
            Round.elevatorTransform = ship.transform;
            Round.shipInnerRoomBounds = room;
            Round.insideShipPositions = new[] { marker.transform };
            // Entry indexes are the keys SyncRound and SpawnedShipUnlockables use, so host and
            // client must add entries in the same order.
            Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", alreadyUnlocked = true, hasBeenUnlockedByPlayer = true });
            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Cozy lights", unlockableType = 1, canBeStored = true });
            Rounds = systems.AddComponent<RoundManager>();
            // The mask holds only the Room layer: 1 << 8 is 256.
            systems.AddComponent<ShipBuildModeManager>().placementMask = 1 << RoomLayer;
            // One piece of the game's own furniture, with its large-furniture placement sound (silence).
            GameObject cabinet = Box("FileCabinet", ship.transform, new Vector3(-4f, 1f, 3f), new Vector3(1f, 2f, 0.6f), new Color(0.35f, 0.4f, 0.35f), PlaceableLayer).gameObject;
            cabinet.AddComponent<AudioSource>().playOnAwake = false;
            // The clip is 22050 samples at 44100 Hz on one channel, half a second, and no data is
            // written into it.
            cabinet.AddComponent<PlaceableShipObject>().placeObjectSFX = AudioClip.Create("MoveShipObjectBig", 22050, 1, 44100, false);

            // Every player stands in the ship facing the console's spawn point, from which the
            // main display is within reach.
            Players = new PlayerControllerB[playerCount];
            for (int i = 0; i < playerCount; i++)
            {
                // Players are named "Player", "Player (1)", and so on.
                GameObject body = new GameObject("Player" + (i == 0 ? "" : " (" + i + ")"));
                body.layer = 3;
                // Players stand 0.6 m apart along X at z -2.2.
                body.transform.position = new Vector3(i * 0.6f, 0f, -2.2f);
                PlayerControllerB player = body.AddComponent<PlayerControllerB>();
                body.AddComponent<NetworkObject>();
                // Only player 0 starts controlled; OnClientConnected marks the others when their
                // client arrives.
                player.isPlayerControlled = i == 0;
                GameObject eye = new GameObject("PlayerEye");
                eye.transform.SetParent(body.transform, false);
                eye.transform.localPosition = new Vector3(0f, 1.9f, 0f);
                // LookAt takes a world point, and the body is already placed. So every player's
                // eye, 1.9 m up, aims at the same spot 2.05 m high at z -0.4, whatever its own X.
                eye.transform.LookAt(new Vector3(0f, 2.05f, -0.4f));
                player.gameplayCamera = eye.AddComponent<Camera>();
                // The camera is disabled so it renders nothing by itself.
                player.gameplayCamera.enabled = false;
                Players[i] = player;
            }
            Round.allPlayerScripts = Players;
            // Player 0 is local by default; a client switches to its own player on connect.
            Round.localPlayerController = Players[0];

            GameObject terminalObject = new GameObject("Terminal");
            terminalObject.SetActive(false);
            Terminal = terminalObject.AddComponent<Terminal>();
            Terminal.terminalNodes = BuildTerminalNodes();
            // The terminal wakes once its keywords are in place, as the scene object would.
            terminalObject.SetActive(true);
        }

        private static TerminalNodesList BuildTerminalNodes()
        {
            TerminalNodesList nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            // Special nodes are stored with bracketed placeholders left exactly as written.
            nodes.specialNodes.Add(Node("ParserError", "[There was no action supplied with the word.]\n\n"));
            nodes.specialNodes.Add(Node("Cancelled", "Cancelled order.\n\n"));
            nodes.specialNodes.Add(Node("NotEnoughCredits", "You could not afford these items!\nYour balance is [playerCredits]. Total cost of these items is [totalCost].\n\n"));
            nodes.specialNodes.Add(Node("AlreadyUnlocked", "You already have this item.\n\n"));
            // buy and info are marked as verbs; confirm and deny are not.
            nodes.allKeywords = new[] { Keyword("buy", true), Keyword("info", true), Keyword("confirm", false), Keyword("deny", false) };
            return nodes;
        }

        private static TerminalNode Node(string name, string text)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name; node.displayText = text; node.clearPreviousText = true;
            return node;
        }

        private static TerminalKeyword Keyword(string word, bool verb)
        {
            TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = word; keyword.word = word; keyword.isVerb = verb;
            return keyword;
        }

        /// <summary>
        /// One room under a generated-interior root: floor, four walls, a ceiling and a crate,
        /// three open vents, and a fourth vent boxed in by walls in a corner closet.
        /// </summary>
        private void BuildLevel()
        {
            Transform root = new GameObject("Level1Facility_LevelGenerationRoot").transform;
            // The level sits 100 m below and 40 m ahead of the ship, well away from it.
            root.position = new Vector3(0f, -100f, 40f);
            Transform room = new GameObject("Room_MainHall").transform;
            room.SetParent(root, false);
            Color wall = new Color(0.45f, 0.45f, 0.42f);
            // Only the floor is added to the navigation mesh; walls, crate and closet are not.
            NavMesh.AddFloor(Box("Floor", room, new Vector3(0f, -0.25f, 0f), new Vector3(24f, 0.5f, 24f), wall, RoomLayer));
            Box("Ceiling", room, new Vector3(0f, 5.25f, 0f), new Vector3(24f, 0.5f, 24f), wall, RoomLayer);
            // The walls are 0.5 m thick and centred at ±12.25, so their inner faces lie at ±12,
            // the edges of the 24 m floor.
            Box("Wall_North", room, new Vector3(0f, 2.5f, 12.25f), new Vector3(24f, 5f, 0.5f), wall, RoomLayer);
            Box("Wall_South", room, new Vector3(0f, 2.5f, -12.25f), new Vector3(24f, 5f, 0.5f), wall, RoomLayer);
            Box("Wall_East", room, new Vector3(12.25f, 2.5f, 0f), new Vector3(0.5f, 5f, 24f), wall, RoomLayer);
            Box("Wall_West", room, new Vector3(-12.25f, 2.5f, 0f), new Vector3(0.5f, 5f, 24f), wall, RoomLayer);
            Box("Crate_Prop", room, new Vector3(3f, 0.6f, 4f), new Vector3(1.2f, 1.2f, 1.2f), new Color(0.5f, 0.35f, 0.2f), RoomLayer);
            // The closet is 1.3 m square and 2.2 m tall, walled on every side.
            Vector3 closet = new Vector3(-10.5f, 0f, -10.5f);
            // Closet walls are 0.2 m thick and centred 0.75 m from the closet's middle, so their
            // inner faces are 0.65 m out. Each is 1.7 m long so the corners close. The ceiling
            // spans 2.2 to 2.4 m.
            Box("Closet_WallA", room, closet + new Vector3(0f, 1.1f, 0.75f), new Vector3(1.7f, 2.2f, 0.2f), wall, RoomLayer);
            Box("Closet_WallB", room, closet + new Vector3(0.75f, 1.1f, 0f), new Vector3(0.2f, 2.2f, 1.7f), wall, RoomLayer);
            Box("Closet_WallC", room, closet + new Vector3(0f, 1.1f, -0.75f), new Vector3(1.7f, 2.2f, 0.2f), wall, RoomLayer);
            Box("Closet_WallD", room, closet + new Vector3(-0.75f, 1.1f, 0f), new Vector3(0.2f, 2.2f, 1.7f), wall, RoomLayer);
            Box("Closet_Ceiling", room, closet + new Vector3(0f, 2.3f, 0f), new Vector3(1.7f, 0.2f, 1.7f), wall, RoomLayer);

            // The second argument becomes the type's PowerLevel.
            EnemyType crawler = Enemy("Crawler", 2f, new Color(0.55f, 0.1f, 0.1f));
            EnemyType lurker = Enemy("Lurker", 3f, new Color(0.2f, 0.1f, 0.5f));
            Vent(room, new Vector3(-4f, 0f, 2f), crawler);
            Vent(room, new Vector3(5f, 0f, -3f), crawler);
            Vent(room, new Vector3(-2f, 0f, 7f), lurker);
            // The closet vent is vent 3, a crawler, with its middle at the closet's floor point.
            Vent(room, closet, crawler);
        }

        private void Vent(Transform room, Vector3 local, EnemyType type)
        {
            // Names are numbered by position in Vents, matching the index the vent command takes.
            GameObject vent = new GameObject("EnemyVent (" + Vents.Count + ")");
            vent.transform.SetParent(room, false);
            vent.transform.localPosition = local;
            EnemyVent component = vent.AddComponent<EnemyVent>();
            // Every vent starts occupied, and its own transform serves as its floor node.
            component.enemyType = type; component.occupied = true; component.floorNode = vent.transform;
            Vents.Add(component);
            // The array is rebuilt after each vent so it always matches Vents.
            Rounds.allEnemyVents = Vents.ToArray();
        }

        /// <summary>An enemy prefab: hidden until a vent instantiates it, and registered for network spawns.</summary>
        private EnemyType Enemy(string name, float power, Color color)
        {
            GameObject prefab = new GameObject(name);
            // Parenting under the inactive root keeps the prefab inactive in the hierarchy.
            prefab.transform.SetParent(_prefabs, false);
            prefab.layer = EnemiesLayer;
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<NavMeshAgent>();
            EnemyAI ai = prefab.AddComponent<EnemyAI>();
            ai.exitVentAnimationTime = 1.5f;
            Box("Body", prefab.transform, new Vector3(0f, 0.7f, 0f), new Vector3(0.8f, 1.4f, 0.8f), color, EnemiesLayer);
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = name; type.enemyName = name; type.enemyPrefab = prefab; type.PowerLevel = power;
            EnemyTypes.Add(type);
            // The prefab is registered only when a network manager exists; GameHost creates one
            // before Build.
            NetworkManager.Singleton?.AddNetworkPrefab(prefab);
            return type;
        }

        /// <summary>
        /// A box is the shared unit cube, scaled to size at the given local centre, with a new
        /// material of its own. The returned collider takes the cube's unit bounds, so after
        /// scaling it matches the box.
        /// </summary>
        internal static BoxCollider Box(string name, Transform parent, Vector3 center, Vector3 size, Color color, int layer)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = Cube();
            Material material = new Material(_lit ?? Shader.Find("HDRP/Lit")) { name = name + "_Material" };
            material.SetColor("_BaseColor", color);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go.AddComponent<BoxCollider>();
        }

        /// <summary>A unit cube with one quad per face, so each face has its own normal.</summary>
        private static Mesh Cube()
        {
            // The cube is built once and shared by every box; DontUnloadUnusedAsset keeps Unity
            // from unloading it.
            if (_cube != null) return _cube;
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            var vertices = new List<Vector3>(); var faceNormals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            foreach (Vector3 n in normals)
            {
                // For each face, a is up for side faces and right for top and bottom, so it is
                // never parallel to n, and b is n × a. On the right face, a is up and b is
                // forward, so the corners sit at x 0.5 with y and z at ±0.5.
                Vector3 a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
                int start = vertices.Count;
                // Each face gets four vertices of its own, 24 in all, and two triangles: 0-1-2 and
                // 0-2-3.
                vertices.Add((n - a - b) * 0.5f); vertices.Add((n + a - b) * 0.5f); vertices.Add((n + a + b) * 0.5f); vertices.Add((n - a + b) * 0.5f);
                for (int i = 0; i < 4; i++) faceNormals.Add(n);
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f)); uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(0f, 1f));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            _cube = new Mesh { name = "UnitCube", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _cube.vertices = vertices.ToArray(); _cube.normals = faceNormals.ToArray(); _cube.uv = uvs.ToArray(); _cube.triangles = triangles.ToArray();
            _cube.RecalculateBounds();
            return _cube;
        }
    }
}

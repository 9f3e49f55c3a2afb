// Stand-in for the game's round classes (StartOfRound, RoundManager, enemies and vents, players): the
// fields and methods the plugin reads or patches, with plain game behaviour in their bodies.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public bool spawnPrefab;
    public bool IsPlaceable;
    public bool canBeStored;
    public bool alwaysInStock;
    public int maxNumber;
    public bool inStorage;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public UnlockablesList unlockablesList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public Collider shipInnerRoomBounds;
    public Transform elevatorTransform;
    public Transform[] insideShipPositions;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool inShipPhase = true;
    public bool shipHasLanded;

    private void Awake() { Instance = this; }

    /// <summary>
    /// Empty in this stub, whereas the game's StartOfRound does its per-frame round work in Update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)] private void LateUpdate() { }

    /// <summary>A purchase from the terminal: the unlockable is unlocked and, on the host, spawned.</summary>
    public void BuyShipUnlockable(int unlockableIndex)
    {
        UnlockableItem item = unlockablesList.unlockables[unlockableIndex];
        item.hasBeenUnlockedByPlayer = true;
        item.inStorage = false;
        if (IsServer) SpawnUnlockable(unlockableIndex, true);
    }

    /// <summary>Instantiates a bought unlockable's prefab into the ship and records it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnUnlockable(int unlockableIndex, bool spawnFromStorage)
    {
        UnlockableItem item = unlockablesList.unlockables[unlockableIndex];
        if (item.prefabObject == null || !item.spawnPrefab) return;
        if (SpawnedShipUnlockables.TryGetValue(unlockableIndex, out GameObject existing) && existing != null) return;
        GameObject spawned = Instantiate(item.prefabObject, elevatorTransform.position, elevatorTransform.rotation, elevatorTransform);
        SpawnedShipUnlockables[unlockableIndex] = spawned;
        NetworkObject netObject = spawned.GetComponent<NetworkObject>();
        if (netObject != null && IsServer) netObject.Spawn();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];

    private void Awake() { Instance = this; }

    /// <summary>
    /// Empty in this stub, whereas the game's RoundManager runs its per-frame round and enemy logic
    /// in Update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)] private void LateUpdate() { }

    /// <summary>Instantiates the vent's waiting enemy at the vent and frees the vent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnEnemyFromVent(EnemyVent vent)
    {
        if (vent == null || vent.enemyType == null || vent.enemyType.enemyPrefab == null) return;
        GameObject enemy = Instantiate(vent.enemyType.enemyPrefab, vent.floorNode.position, vent.floorNode.rotation);
        EnemyAI ai = enemy.GetComponent<EnemyAI>();
        ai.enemyType = vent.enemyType;
        ai.isOutside = false;
        SpawnedEnemies.Add(ai);
        NetworkObject netObject = enemy.GetComponent<NetworkObject>();
        if (netObject != null && IsServer) netObject.Spawn();
        vent.occupied = false;
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
}

public class EnemyVent : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool occupied;
    public Transform floorNode;
}

/// <summary>An enemy finishes its vent animation exitVentAnimationTime seconds after it spawns.</summary>
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isOutside;
    public bool isEnemyDead;
    public bool ventAnimationFinished;
    public float exitVentAnimationTime = 1f;
    public float timeSinceSpawn;

    private void Update()
    {
        timeSinceSpawn += Time.deltaTime;
        if (!ventAnimationFinished && timeSinceSpawn >= exitVentAnimationTime) ventAnimationFinished = true;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public Camera gameplayCamera;
        public float grabDistance = 3f;

        /// <summary>The interact key: the trigger under the view ray, within reach, is used if interactable.</summary>
        public bool PressInteract()
        {
            Transform eye = gameplayCamera.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, grabDistance, 1 << LayerMask.NameToLayer("InteractableObject"), QueryTriggerInteraction.Collide)) return false;
            InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>();
            if (trigger == null || !trigger.interactable) return false;
            trigger.Interact(transform);
            return true;
        }

        /// <summary>
        /// Empty in this stub, whereas the game's player controller updates its camera and
        /// interaction state in LateUpdate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private void LateUpdate() { }
    }
}

// Stand-in for the game's ship furniture and interaction classes: PlaceableShipObject, AutoParentToShip,
// ShipBuildModeManager and InteractTrigger.
using GameNetcodeStuff;
using Unity.Netcode;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public AutoParentToShip parentObjectSecondary;
    public int unlockableID;
    public float yOffset;
    public bool AllowPlacementOnWalls;
    public bool AllowPlacementOnCounters;
    public bool doCollisionPointCheck;
    public Collider placeObjectCollider;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public AudioClip placeObjectSFX;
}

/// <summary>Keeps furniture at its offset from the ship's elevator.</summary>
public class AutoParentToShip : MonoBehaviour
{
    public int unlockableID;
    public bool overrideOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public bool disableObject;

    /// <summary>
    /// Empty in this stub, whereas the game's AutoParentToShip does its start-up work in Awake.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { }

    private void LateUpdate()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.elevatorTransform == null || !overrideOffset) return;
        transform.position = round.elevatorTransform.position + round.elevatorTransform.rotation * positionOffset;
        transform.rotation = round.elevatorTransform.rotation * Quaternion.Euler(rotationOffset);
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }
    public bool InBuildMode;
    public LayerMask placementMask;

    private void Awake() { Instance = this; }

    /// <summary>Moves a piece of furniture and plays its placement sound.</summary>
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject)
    {
        placeableObject.parentObject.positionOffset = Quaternion.Inverse(StartOfRound.Instance.elevatorTransform.rotation) * (placementPosition - StartOfRound.Instance.elevatorTransform.position);
        placeableObject.parentObject.rotationOffset = placementRotation;
        PlayPlaceObjectSFX(placeableObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayPlaceObjectSFX(PlaceableShipObject placeableObject)
    {
        AudioSource source = placeableObject.GetComponent<AudioSource>();
        if (source != null && placeableObject.placeObjectSFX != null) source.PlayOneShot(placeableObject.placeObjectSFX);
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "";
    public string disabledHoverTip = "";
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHoldSpeedMultiplier = 1f;
    public float cooldownTime;
    public bool touchTrigger;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();

    /// <summary>The player presses the interact key while looking at this trigger.</summary>
    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

// Stand-in for the game's own classes (its Assembly-CSharp): four player slots owned by client = slot with a camera
// at eye height, items that are held, pocketed and dropped, dead bodies with body parts and a grabbable ragdoll,
// and the round, sound and noise managers. The world commands that drive them are Machine's.
using System.Collections.Generic;
using Dissonance;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, isTypingChat, inTerminalMenu, inSpecialInteractAnimation, disableLookInput, disableMoveInput;
        public bool isClimbingLadder, jetpackControls, inVehicleAnimation, isFreeCamera, isJumping, isInHangarShipRoom;
        public DeadBodyInfo deadBody;
        public GrabbableObject currentlyHeldObjectServer, ItemOnlySlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;
        public VoicePlayerState voicePlayerState;
        public Vector2 moveInputVector;
        internal readonly InputAction moveAction = new("Move");
        private float cameraUp;
        private double jumpEnds;
        internal float Pitch => cameraUp;

        private void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            moveInputVector = moveAction.ReadValue<Vector2>();
            // Walks 4 m/s on the input, in the player's own frame: y forward, x right.
            transform.position += transform.rotation * new Vector3(moveInputVector.x, 0, moveInputVector.y) * (4 * Time.deltaTime);
            if (isJumping && Time.realtimeSinceStartupAsDouble >= jumpEnds) isJumping = false;
        }

        // A jump lasts half a second.
        private void Jump_performed(InputAction.CallbackContext context)
        {
            if (isPlayerControlled && !isPlayerDead && !isJumping) { isJumping = true; jumpEnds = Time.realtimeSinceStartupAsDouble + 0.5; }
        }

        internal void Look(float pitch) { cameraUp = pitch; gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0); }
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
    public bool isHeld, isPocketed, grabbable, isHeldByEnemy, grabbableToEnemies;
    public Item itemProperties;
    public Collider[] propColliders;
    public MeshRenderer mainObjectRenderer;
    public virtual void Update() { }
    public virtual void LateUpdate() { }
    public virtual void PocketItem() => isPocketed = true;
    public virtual void DiscardItem() { isHeld = isPocketed = false; playerHeldBy = null; transform.SetParent(null, true); }
}

public sealed class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}

public sealed class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public Rigidbody[] bodyParts;
    public bool deactivated, detachedHead;
    public Transform attachedTo, secondaryAttachedTo;
    public GrabbableObject grabBodyObject;
}

public sealed class Item : ScriptableObject
{
    public string itemName, grabAnim, pocketAnim, useAnim, throwAnim;
    public int itemId, creditsWorth, highestSalePercentage;
    public float weight, grabAnimationTime, verticalOffset;
    public bool isScrap, requiresBattery, canBeGrabbedBeforeGameStart, canBeInspected, twoHanded, twoHandedAnimation, isConductiveMetal;
    public List<ItemGroup> spawnPositionTypes;
    public string[] toolTips;
    public Vector3 rotationOffset, positionOffset, restingRotation;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public sealed class ItemGroup : ScriptableObject { }

public sealed class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public sealed class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts;
    public bool inShipPhase = true, shipIsLeaving, firingPlayersCutsceneRunning, hangarDoorsClosed;
    private void Awake() => Instance = this;
}

public sealed class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    internal int noises;
    private void Awake() => Instance = this;
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false)
    {
        // Only counts and prints the noise. The game's own method also hands the noise to enemies
        // within range, and nothing here reads timesPlayedInSameSpot or noiseIsInsideClosedShip.
        noises++;
        Machine.Print($"noise: at {noisePosition} range {noiseRange} loudness {noiseLoudness}");
    }
}

public sealed class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioMixer diageticMixer;
    private void Awake() => Instance = this;
}

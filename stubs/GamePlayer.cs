/*
 * Stand-in for the game's player controller and the things a player handles: items, the shovel,
 * the terminal and interact triggers. The player walks by its move input on the flat ground,
 * jumps for about half a second, grabs the item its camera looks at, and takes damage; each of
 * these prints a line.
 */
using System;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        /// <summary>The layers the camera's grab ray meets.</summary>
        private const int GrabMask = 832;
        private bool isJumping;
        private float _jumpTime;

        public string playerUsername = "Player";
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerDead;
        public float movementSpeed = 4.6f;
        public float carryWeight = 1f;
        public float drunkness;
        public float insanityLevel;
        public bool isPlayerAlone;
        public Vector2 moveInputVector;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool isCrouching;
        public bool isClimbingLadder;
        public bool inVehicleAnimation;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isInsideFactory;
        public bool inSpecialInteractAnimation;
        public bool inSpecialMenu;
        public bool inTerminalMenu;
        public bool isGrabbingObjectAnimation;
        public bool isHoldingObject;
        public bool twoHanded;
        public float grabDistance = 3f;
        public GrabbableObject currentlyHeldObjectServer;
        public Transform thisPlayerBody;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;

        /// <summary>
        /// Moves by the input, turned to the player's facing, at movementSpeed slowed by
        /// carryWeight; a jump lands after half a second.
        /// </summary>
        public void Update()
        {
            SetHoverTipAndCurrentInteractTrigger();
            SetPlayerSanityLevel();
            if (isJumping && (_jumpTime += Time.deltaTime) >= 0.5f)
            {
                isJumping = false;
                // Assigning isGrounded works only with this stub's controller; Unity's
                // CharacterController.isGrounded is read-only and reflects the last Move call.
                thisController.isGrounded = true;
            }
            if (disableMoveInput || isPlayerDead)
                return;
            Vector3 direction = transform.rotation * new Vector3(moveInputVector.x, 0f, moveInputVector.y);
            transform.position += direction * (movementSpeed / carryWeight * Time.deltaTime);
        }

        public void SetPlayerSanityLevel()
        {
        }

        public void Jump_performed()
        {
            if (thisController == null || !thisController.isGrounded || isJumping)
                return;
            isJumping = true;
            _jumpTime = 0f;
            thisController.isGrounded = false;
            Console.WriteLine($"[player] {playerUsername} jumps");
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
            Console.WriteLine(crouch ? $"[player] {playerUsername} crouches" : $"[player] {playerUsername} stands up");
        }

        public void Crouch_performed() => Crouch(!isCrouching);

        /// <summary>Shows a grab tip while the camera looks at an item within reach.</summary>
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            if (cursorTip == null)
                return;
            GrabbableObject item = LookedAtItem();
            cursorTip.text = item != null ? $"Grab : {item.itemProperties.itemName}" : "";
            cursorIcon.enabled = item != null;
        }

        public void BeginGrabObject()
        {
            GrabbableObject item = LookedAtItem();
            if (item == null)
                return;
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this;
            isHoldingObject = true;
            twoHanded = item.itemProperties.twoHanded;
            carryWeight += item.itemProperties.weight;
            Console.WriteLine($"[player] {playerUsername} picks up {item.itemProperties.itemName}");
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null)
                return;
            currentlyHeldObjectServer = null;
            item.playerHeldBy = null;
            isHoldingObject = false;
            twoHanded = false;
            carryWeight -= item.itemProperties.weight;
            Console.WriteLine($"[player] {playerUsername} drops {item.itemProperties.itemName}");
        }

        /// <summary>The local player's HUD shows the new health; at 0 the player dies.</summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead)
                return;
            health = Mathf.Max(0, health - damageNumber);
            Console.WriteLine($"[player] {playerUsername} takes {damageNumber} damage, health {health}");
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this && HUDManager.Instance != null)
                HUDManager.Instance.UpdateHealthUI(health, true);
            if (health == 0)
                KillPlayer(Vector3.zero, causeOfDeath);
        }

        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit) =>
            DamagePlayer(damageAmount, causeOfDeath: CauseOfDeath.Bludgeoning);

        public void KillPlayer(Vector3 bodyVelocity, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            isPlayerDead = true;
            Console.WriteLine($"[player] {playerUsername} died ({causeOfDeath})");
        }

        public void SpectateNextPlayer() => Console.WriteLine($"[player] {playerUsername} spectates the next player");

        private GrabbableObject LookedAtItem()
        {
            if (gameplayCamera == null)
                return null;
            Transform view = gameplayCamera.transform;
            return Physics.Raycast(new Ray(view.position, view.forward), out RaycastHit hit, grabDistance, GrabMask)
                ? hit.collider.GetComponent<GrabbableObject>()
                : null;
        }
    }
}

public class Item
{
    public string itemName;
    public bool twoHanded;
    public float weight;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
}

public class Shovel : GrabbableObject
{
    private const float Reach = 1.5f;
    private const int PlayersMask = 1 << 3;
    private PlayerControllerB previousPlayerHeldBy;

    public int shovelHitForce = 1;

    /// <summary>The holder swings: the swing is remembered as theirs, then it hits.</summary>
    public void SwingShovel()
    {
        previousPlayerHeldBy = playerHeldBy;
        HitShovel(false);
    }

    /// <summary>Hits the first other player that the swinger's camera looks at within reach.</summary>
    public void HitShovel(bool cancel)
    {
        if (cancel || previousPlayerHeldBy == null)
            return;
        Transform view = previousPlayerHeldBy.gameplayCamera.transform;
        if (!Physics.Raycast(new Ray(view.position, view.forward), out RaycastHit hit, Reach, PlayersMask))
            return;
        PlayerControllerB target = hit.collider.GetComponentInParent<PlayerControllerB>();
        if (target == null || target == previousPlayerHeldBy)
            return;
        Console.WriteLine($"[shovel] {previousPlayerHeldBy.playerUsername} hits {target.playerUsername} with force {shovelHitForce}");
        target.DamagePlayerFromOtherClientServerRpc(shovelHitForce, view.forward, (int)previousPlayerHeldBy.playerClientId);
    }
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;

    public void ParsePlayerSentence() => Console.WriteLine($"[terminal] parses \"{screenText.text}\"");
}

public class InteractTrigger : NetworkBehaviour
{
    public void Interact(Transform playerTransform) => Console.WriteLine($"[interact] {gameObject.name} used by {playerTransform.gameObject.name}");
}

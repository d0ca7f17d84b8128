// Stand-in for the game's player controller (the game cannot be had here): a CharacterController body that walks
// with the "Move" action, falls through fallValue, turns with "Look", and answers its button actions with one plain
// thing each. Only the owner (the local player) runs Update and listens to input. Harmony patches Update,
// PlayerLookInput and the *_performed handlers by name, so they are real, non-inlined methods declared here.
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    internal const float WalkSpeed = 4.5f, Gravity = 38f, MaxFallSpeed = 38f, JumpSpeed = 13f, LookScale = 0.01f;
    // A plain fall-damage rule: landing while takingFallDamage is set (it is, once fallValueUncapped passes
    // -FallDamageSpeed) costs 40 health, or 100 past -50 m/s.
    internal const float FallDamageSpeed = 38f;

    public CharacterController thisController;
    public Camera gameplayCamera;
    public Transform cameraContainerTransform, localVisor, usernameBillboard;
    public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms, thisPlayerModelLOD1, thisPlayerModelLOD2;
    public AudioSource movementAudio;
    public QuickMenuManager quickMenuManager;
    public GrabbableObject[] ItemSlots = new GrabbableObject[4];
    public GrabbableObject currentlyHeldObjectServer;
    public string playerUsername = "Player";
    public ulong actualClientId, playerClientId;
    public int health = 100;
    public bool isPlayerControlled, isPlayerDead, isHostPlayerObject;
    public bool disableMoveInput, disableLookInput, isCrouching;
    public float fallValue, fallValueUncapped;
    public bool takingFallDamage;
    public bool inSpecialInteractAnimation, inSpecialMenu, inTerminalMenu, isTypingChat, isFreeCamera;
    public bool isClimbingLadder, IsInspectingItem;
    public bool isInElevator, isInHangarShipRoom, isInsideFactory;
    public bool holdingWalkieTalkie, speakingToWalkieTalkie;

    // What the button handlers did, for whoever wants to see it.
    internal int interactCount, activateItemCount, emote1Count, emote2Count;
    private InputActionAsset listening;

    // The owner's frame: look, walk, fall.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsOwner || !isPlayerControlled || isPlayerDead || thisController == null)
        {
            return;
        }
        PlayerLookInput();
        float dt = Time.deltaTime;
        Vector2 move = disableMoveInput || inTerminalMenu || isTypingChat ? Vector2.zero : Read("Move");
        Vector3 walk = (transform.right * move.x + transform.forward * move.y) * (isCrouching ? WalkSpeed * 0.5f : WalkSpeed);
        if (thisController.isGrounded && fallValue <= 0f)
        {
            if (takingFallDamage)
            {
                DamagePlayer(fallValueUncapped < -50f ? 100 : 40, true, true, CauseOfDeath.Gravity, 0, true, Vector3.zero);
            }
            // A small push down keeps the feet on the ground.
            takingFallDamage = false;
            fallValue = fallValueUncapped = -2f;
        }
        else
        {
            fallValue = Mathf.Max(fallValue - Gravity * dt, -MaxFallSpeed);
            fallValueUncapped -= Gravity * dt;
            if (fallValueUncapped < -FallDamageSpeed)
            {
                takingFallDamage = true;
            }
        }
        thisController.Move((walk + Vector3.up * fallValue) * dt);
    }

    // Yaw on the body, pitch on the camera, from the mouse times the look sensitivity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerLookInput()
    {
        if (disableLookInput || inTerminalMenu || isTypingChat || quickMenuManager != null && quickMenuManager.isMenuOpen)
        {
            return;
        }
        IngamePlayerSettings settings = IngamePlayerSettings.Instance;
        float sensitivity = settings != null && settings.settings != null ? settings.settings.lookSensitivity : 10;
        Vector2 look = Read("Look") * (sensitivity * LookScale);
        if (look == Vector2.zero)
        {
            return;
        }
        transform.rotation = Quaternion.AngleAxis(look.x, Vector3.up) * transform.rotation;
        if (gameplayCamera != null)
        {
            float pitch = gameplayCamera.transform.localEulerAngles.x;
            pitch = Mathf.Clamp((pitch > 180f ? pitch - 360f : pitch) - look.y, -85f, 85f);
            gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Jump_performed(InputAction.CallbackContext context)
    {
        if (Acting() && thisController != null && thisController.isGrounded && !disableMoveInput)
        {
            fallValue = fallValueUncapped = JumpSpeed;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Crouch_performed(InputAction.CallbackContext context)
    {
        if (Acting())
        {
            isCrouching = !isCrouching;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact_performed(InputAction.CallbackContext context)
    {
        if (Acting())
        {
            interactCount++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ActivateItem_performed(InputAction.CallbackContext context)
    {
        if (Acting())
        {
            activateItemCount++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Emote1_performed(InputAction.CallbackContext context)
    {
        if (Acting())
        {
            emote1Count++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Emote2_performed(InputAction.CallbackContext context)
    {
        if (Acting())
        {
            emote2Count++;
        }
    }

    private bool Acting()
    {
        return IsOwner && isPlayerControlled && !isPlayerDead && !inTerminalMenu && !isTypingChat;
    }

    private Vector2 Read(string action)
    {
        InputAction found = listening != null ? listening.FindAction(action) : null;
        return found != null && found.enabled ? found.ReadValue<Vector2>() : Vector2.zero;
    }

    // Called when this becomes the local player: its handlers go on the settings' actions.
    internal void ListenToInput()
    {
        IngamePlayerSettings settings = IngamePlayerSettings.Instance;
        if (listening != null || settings == null || settings.playerInput == null || settings.playerInput.actions == null)
        {
            return;
        }
        listening = settings.playerInput.actions;
        Bind(true);
    }

    private void Bind(bool on)
    {
        string[] names = { "Jump", "Crouch", "Interact", "ActivateItem", "Emote1", "Emote2" };
        Action<InputAction.CallbackContext>[] handlers =
            { Jump_performed, Crouch_performed, Interact_performed, ActivateItem_performed, Emote1_performed, Emote2_performed };
        for (int i = 0; i < names.Length; i++)
        {
            InputAction action = listening.FindAction(names[i]);
            if (action == null)
            {
                continue;
            }
            if (on)
            {
                action.performed += handlers[i];
            }
            else
            {
                action.performed -= handlers[i];
            }
        }
    }

    private void OnDestroy()
    {
        if (listening != null)
        {
            Bind(false);
            listening = null;
        }
    }

    public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
        CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
    {
        if (!isPlayerControlled || isPlayerDead)
        {
            return;
        }
        health = Mathf.Clamp(health - damageNumber, 0, 100);
        isPlayerDead = health <= 0;
    }

    // Here the hit lands on this copy of the player directly; no other machine is asked.
    public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
    {
        DamagePlayer(damageAmount, true, true, CauseOfDeath.Unknown, 0, false, hitDirection);
    }

    public void ResetFallGravity()
    {
        fallValue = fallValueUncapped = 0f;
        takingFallDamage = false;
    }

    public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false,
        bool enableController = true)
    {
        transform.position = pos;
        if (withRotation)
        {
            transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }
        if (thisController != null && enableController)
        {
            thisController.enabled = true;
        }
    }

    // Brought back to full health, as everyone is when the ship is back in orbit.
    internal void Revive()
    {
        health = 100;
        isPlayerDead = false;
        ResetFallGravity();
    }
}

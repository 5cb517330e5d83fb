/*
 * Keeps two FistVR magazines joined as one pair, in which only one is the active, holdable object
 * at a time while the other is deactivated and its visuals ride along on the active one. Start
 * picks the first parent from lock state or the existing hierarchy. Update then swaps the parent
 * automatically when the non-parent magazine reports Locked, re-applies the stored relative pose
 * to the child every frame, and lets the hand holding the active magazine swap roles by button.
 * The four relative pose fields must be computed beforehand through the context menu, because
 * Update writes them straight into the child's local transform.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// This script lets you bind two magazines together, and have it show a tape visual on the front of the magazine. 
/// The script works with either magazine being the parent (e.g. the one on the front with the tape is just visual and either can be ejected). 
/// Press the acitvation buton to switch which magazine is the "parent" which is controlling the front tape magazine's pose. 
/// </summary>
public class MagTapeFix : MonoBehaviour
{
    /// <summary>
    /// Start, Update and the swap methods use both magazines without null checks; only Update's
    /// catch handles one being destroyed later.
    /// </summary>
    [Tooltip("Main Magazine")]
    public FVRFireArmMagazine PrimaryMagazine;

    [Tooltip("Attached Magazine")]
    public FVRFireArmMagazine SecondaryMagazine;

    /// <summary>
    /// Reparented under whichever magazine is active, keeping its world pose, so these meshes stay
    /// visible while their own magazine's GameObject is deactivated.
    /// </summary>
    [Tooltip("The GameObject containing ONLY the Primary Magazine's 3D meshes/renderers.")]
    public GameObject PrimaryVisuals;

    [Tooltip("The GameObject containing ONLY the Secondary Magazine's 3D meshes/renderers.")]
    public GameObject SecondaryVisuals;

    /// <summary>
    /// Local offset in the secondary magazine's space. CalculateReltativeMagPositions writes it,
    /// and UpdatePrimaryMagTransform applies it every frame while secondary is the parent. If it
    /// was never calculated it stays zero and puts primary at secondary's origin.
    /// </summary>
    [Header("Relative Mag Positions (Use Context Menu to calculate)")]
    [Tooltip("Primary mag position when parented to secondary mag.")]
    [ReadOnly]
    public Vector3 Primary2SecondaryPos;

    [Tooltip("Primary mag rotation when parented to secondary mag.")]
    [ReadOnly]
    public Quaternion Primary2SecondaryRot;

    [Tooltip("Secondary mag position when parented to primary mag.")]
    [ReadOnly]
    public Vector3 Secondary2PrimaryPos;

    [Tooltip("Primary mag rotation when parented to primary mag.")]
    [ReadOnly]
    public Quaternion Secondary2PrimaryRot;

    [Tooltip("Enable status logging in the Unity console.")]
    public bool EnableDebug = false;

    [Tooltip("Tape visuals (optional)")]
    public GameObject Tape = null;

    /// <summary>
    /// Records which magazine is the parent, the active GameObject and the one that can be held.
    /// </summary>
    private enum ActiveMagazine
    {
        primary,
        secondary
    }
    private ActiveMagazine _activeMagazine = ActiveMagazine.primary;

    /// <summary>
    /// Records which magazine was locked when an automatic swap happened, and is none while both
    /// are Free. Update uses none as a guard so a lock triggers only one swap.
    /// </summary>
    private enum AttachedMagazine
    {
        none,
        primary,
        secondary
    }
    private AttachedMagazine _attachedMagazine = AttachedMagazine.none;

    /// <summary>
    /// string.Format is used only when arguments are passed, so a message containing braces but no
    /// arguments is logged as written.
    /// </summary>
    private void Log(string message, params object[] args)
    {
        if (EnableDebug)
        {
            if (args != null && args.Length > 0)
            {
                Debug.Log(string.Format(message, args));
            }
            else
            {
                Debug.Log(message);
            }
        }
    }

    /// <summary>
    /// Run this in the editor with both magazines placed in the intended pair pose. Each value is
    /// one magazine's pose expressed in the other's local space, so applying it as localPosition
    /// and localRotation rebuilds the same layout whichever magazine is parent. For example, with
    /// an unscaled primary and secondary 0.03 units along primary's local x, Secondary2PrimaryPos
    /// becomes (0.03, 0, 0).
    /// </summary>
    [ContextMenu("Calculate Relative Mag Positions")]
    public void CalculateReltativeMagPositions()
    {
        // Calculate, store, and apply the relative transforms between the mags 
        Secondary2PrimaryPos = PrimaryMagazine.transform.InverseTransformPoint(SecondaryMagazine.transform.position);
        // Inverse of the parent's world rotation times the child's world rotation gives the
        // child's rotation relative to the parent. A secondary turned 180° about primary's up axis
        // yields that 180° turn however the pair sits in the world.
        Secondary2PrimaryRot = Quaternion.Inverse(PrimaryMagazine.transform.rotation) * SecondaryMagazine.transform.rotation;

        Primary2SecondaryPos = SecondaryMagazine.transform.InverseTransformPoint(PrimaryMagazine.transform.position);
        Primary2SecondaryRot = Quaternion.Inverse(SecondaryMagazine.transform.rotation) * PrimaryMagazine.transform.rotation;

        Log("[MagTapeFix] Relative positions calculated and updated in Inspector.");
    }

    public void Start()
    {
        Log("[MagTapeFix] Initializing...");

        // if one of the mags is already locked when this object spawns, then it should be the parent
        if (PrimaryMagazine.State == FVRFireArmMagazine.MagazineState.Locked)
        {
            Log("[MagTapeFix] Primary Magazine spawned in LOCKED state.");
            _attachedMagazine = AttachedMagazine.primary;
            // Passing primary's current parent keeps it where it is locked and pulls secondary
            // under it.
            UsePrimaryAsParent(PrimaryMagazine.transform.parent);
            SecondaryMagazine.StoreAndDestroyRigidbody();
            SecondaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);
            SecondaryMagazine.gameObject.SetActive(false);
            PrimaryMagazine.gameObject.SetActive(true);
            PrimaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);
        }
        else if (SecondaryMagazine.State == FVRFireArmMagazine.MagazineState.Locked)
        {
            Log("[MagTapeFix] Secondary Magazine spawned in LOCKED state.");
            _attachedMagazine = AttachedMagazine.secondary;
            _activeMagazine = ActiveMagazine.secondary;
            UseSecondaryAsParent(SecondaryMagazine.transform.parent);
            PrimaryMagazine.StoreAndDestroyRigidbody();
            PrimaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);
            PrimaryMagazine.gameObject.SetActive(false);
            SecondaryMagazine.gameObject.SetActive(true);
            SecondaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);
        }
        // otherwise fall back to the existing hierarchy
        else if (PrimaryMagazine.transform.parent == SecondaryMagazine.transform)
        {
            Log("[MagTapeFix] Spawning with Secondary as parent.");
            _activeMagazine = ActiveMagazine.secondary;
            PrimaryMagazine.StoreAndDestroyRigidbody();
            PrimaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);
            PrimaryMagazine.gameObject.SetActive(false);
            SecondaryMagazine.gameObject.SetActive(true);
            SecondaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);
        }
        else
        {
            Log("[MagTapeFix] Spawning default (Primary Active).");
            _activeMagazine = ActiveMagazine.primary;
            SecondaryMagazine.StoreAndDestroyRigidbody();
            SecondaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);
            SecondaryMagazine.gameObject.SetActive(false);
            PrimaryMagazine.gameObject.SetActive(true);
            PrimaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);
        }
    }

    /// <summary>
    /// The try block handles lock-state swaps and the child pose. Input handling follows outside it
    /// and also runs after a logged error.
    /// </summary>
    public void Update()
    {
        try
        {
            // Auto-Reload Detection logic:
            // check if Primary is standalone, locked into a gun, and initial cycle. Auto swap for reloading
            if (PrimaryMagazine.State == FVRFireArmMagazine.MagazineState.Locked && _attachedMagazine == AttachedMagazine.none && _activeMagazine == ActiveMagazine.secondary)
            {
                // Runs only when primary is Locked, no attachment is tracked and secondary is the
                // parent. Setting _attachedMagazine first keeps this branch from firing again
                // until both magazines are Free.
                Log("[MagTapeFix] Auto-Reload: Primary Magazine locked into magwell. Swapping parents automatically.");
                _attachedMagazine = AttachedMagazine.primary;

                // Safely break the player's grip so they don't accidentally drop the loaded mag
                SecondaryMagazine.ForceBreakInteraction();
                // IsHeld is cleared along with the broken interaction because this magazine is
                // deactivated a few lines later.
                SecondaryMagazine.IsHeld = false;

                UsePrimaryAsParent(PrimaryMagazine.transform.parent);
                SecondaryMagazine.StoreAndDestroyRigidbody();
                SecondaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);
                SecondaryMagazine.gameObject.SetActive(false);
                PrimaryMagazine.gameObject.SetActive(true);
                PrimaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);
            }
            // Vice-versa with Secondary
            else if (SecondaryMagazine.State == FVRFireArmMagazine.MagazineState.Locked && _attachedMagazine == AttachedMagazine.none && _activeMagazine == ActiveMagazine.primary)
            {
                // Mirror of the primary case, with the roles of the two magazines exchanged.
                Log("[MagTapeFix] Auto-Reload: Secondary Magazine locked into magwell. Swapping parents automatically.");
                _attachedMagazine = AttachedMagazine.secondary;

                // Safely break the player's grip so they don't accidentally drop the loaded mag
                PrimaryMagazine.ForceBreakInteraction();
                PrimaryMagazine.IsHeld = false;

                UseSecondaryAsParent(SecondaryMagazine.transform.parent);
                PrimaryMagazine.StoreAndDestroyRigidbody();
                PrimaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);
                PrimaryMagazine.gameObject.SetActive(false);
                SecondaryMagazine.gameObject.SetActive(true);
                SecondaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);
            }
            // Reset attached magazine state after both switches are unlocked
            else if (PrimaryMagazine.State == FVRFireArmMagazine.MagazineState.Free && SecondaryMagazine.State == FVRFireArmMagazine.MagazineState.Free)
            {
                // The guard means the reset and its log happen once per release, not every frame
                // while both are Free.
                if (_attachedMagazine != AttachedMagazine.none)
                {
                    Log("[MagTapeFix] Both magazines are now free (unlocked). Resetting attachment tracking.");
                    _attachedMagazine = AttachedMagazine.none;
                }
            }

            // update relative transforms
            if (_activeMagazine == ActiveMagazine.primary) UpdateSecondaryMagTransform();
            else if (_activeMagazine == ActiveMagazine.secondary) UpdatePrimaryMagTransform();
        }
        catch (System.Exception ex)
        {
            // A magazine was probably deleted by another script.
            if (PrimaryMagazine == null || SecondaryMagazine == null)
            {
                // Unity's == treats a destroyed object as null, so this detects a magazine removed
                // elsewhere. It then destroys the tape object and this component, and the return
                // skips input handling for this frame.
                Debug.LogWarning("[MagTapeFix] A magazine was destroyed! Cleaning up component.");
                // Destroy the component
                Destroy(Tape);
                Destroy(GetComponent<MagTapeFix>());
                return;
            }
            else
            {
                // Any other exception is only logged, and execution continues to input handling.
                Debug.LogError("[MagTapeFix] Error in Update Loop: " + ex.Message);
            }
        }

        // Input Handling — are we currently interacting with a magazine?
        if (_activeMagazine == ActiveMagazine.primary)
        {
            // m_hand is set only while the active magazine is held, so only that hand can trigger
            // a manual swap.
            if (PrimaryMagazine.m_hand != null)
            {
                FVRViveHand currentHand = PrimaryMagazine.m_hand;

                // Check input mode
                bool isStreamlined = currentHand.IsInStreamlinedMode;

                // Detect Input for switching — Define hotkeys here 
                // Streamlined = AX Button or Touchpad Press
                // Classic     = Touchpad Press + Directional
                if (isStreamlined)
                {
                    // In streamlined mode, either the AX button or any touchpad press swaps the
                    // active magazine.
                    if (currentHand.Input.AXButtonDown || currentHand.Input.TouchpadDown)
                    {
                        Log("[MagTapeFix] Input detected (Streamlined). Initiating manual pose swap to Secondary.");
                        ChangeActiveToSecondary(currentHand);
                    }
                }
                else if (!isStreamlined)
                {
                    // Touchpad Press + Right
                    if (currentHand.Input.TouchpadDown && (Vector2.Angle(currentHand.Input.TouchpadAxes, Vector2.right) < 45))
                    {
                        // Classic mode needs the press within 45° of touchpad right. Axes (0.8,
                        // 0.3) give about 20.6° and swap; axes (0, 1) give 90° and do not.
                        Log("[MagTapeFix] Input detected (Classic). Initiating manual pose swap to Secondary.");
                        ChangeActiveToSecondary(currentHand);
                    }
                }
            }
        }
        else if (_activeMagazine == ActiveMagazine.secondary)
        {
            // Same input rules as the primary case, but they swap back to primary.
            if (SecondaryMagazine.m_hand != null)
            {
                FVRViveHand currentHand = SecondaryMagazine.m_hand;

                // Check input mode
                bool isStreamlined = currentHand.IsInStreamlinedMode;

                // Detect Input for switching — Define hotkeys here 
                // Streamlined = AX Button or Touchpad Press
                // Classic     = Touchpad Press + Directional
                if (isStreamlined)
                {
                    if (currentHand.Input.AXButtonDown || currentHand.Input.TouchpadDown)
                    {
                        Log("[MagTapeFix] Input detected (Streamlined). Initiating manual pose swap to Primary.");
                        ChangeActiveToPrimary(currentHand);
                    }
                }
                else if (!isStreamlined)
                {
                    // Touchpad Press + Right
                    if (currentHand.Input.TouchpadDown && (Vector2.Angle(currentHand.Input.TouchpadAxes, Vector2.right) < 45))
                    {
                        Log("[MagTapeFix] Input detected (Classic). Initiating manual pose swap to Primary.");
                        ChangeActiveToPrimary(currentHand);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Primary is moved to the given parent first, so it is no longer under secondary when
    /// secondary is placed under it. The default null puts primary at the scene root. SetParent
    /// keeps world poses here; Update then snaps the child to the stored offset.
    /// </summary>
    private void UsePrimaryAsParent(Transform parent = null)
    {
        Log("[MagTapeFix] Parenting Secondary under Primary.");
        _activeMagazine = ActiveMagazine.primary;

        PrimaryMagazine.transform.SetParent(parent);
        SecondaryMagazine.transform.SetParent(PrimaryMagazine.transform);
    }

    private void UseSecondaryAsParent(Transform parent = null)
    {
        Log("[MagTapeFix] Parenting Primary under Secondary.");
        _activeMagazine = ActiveMagazine.secondary;

        SecondaryMagazine.transform.SetParent(parent);
        PrimaryMagazine.transform.SetParent(SecondaryMagazine.transform);
    }

    /// <summary>
    /// Rewriting the child's local pose every frame undoes any drift left by reparenting, which
    /// keeps world position.
    /// </summary>
    private void UpdateSecondaryMagTransform()
    {
        SecondaryMagazine.transform.localPosition = Secondary2PrimaryPos;
        SecondaryMagazine.transform.localRotation = Secondary2PrimaryRot;
    }

    private void UpdatePrimaryMagTransform()
    {
        PrimaryMagazine.transform.localPosition = Primary2SecondaryPos;
        PrimaryMagazine.transform.localRotation = Primary2SecondaryRot;
    }

    // Change active magazine and force interaction swap on input and respect the player's hand grip state
    private void ChangeActiveToPrimary(FVRViveHand hand)
    {
        // Order: release the old magazine and move it to NoCol, move both visuals under primary,
        // swap active GameObjects, restore primary's rigidbody before it becomes parent, store
        // secondary's rigidbody once it is a child, then give primary to the same hand.
        Log("[MagTapeFix] Manually activating Primary Magazine...");

        // Drop current magazine
        SecondaryMagazine.ForceBreakInteraction();
        SecondaryMagazine.IsHeld = false;
        // The layer is looked up by the name NoCol before the magazine is deactivated.
        SecondaryMagazine.gameObject.layer = LayerMask.NameToLayer("NoCol");

        SecondaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);
        SecondaryMagazine.gameObject.SetActive(false);
        PrimaryMagazine.gameObject.SetActive(true);
        PrimaryVisuals.transform.SetParent(PrimaryMagazine.transform, true);

        // Primary's rigidbody was stored when it became a child, so it is restored before primary
        // goes back to being the free parent.
        PrimaryMagazine.RecoverRigidbody();
        UsePrimaryAsParent();
        SecondaryMagazine.StoreAndDestroyRigidbody();

        // Force magazine into player's hand
        hand.ForceSetInteractable(PrimaryMagazine);
        // ForceSetInteractable followed by BeginInteraction keeps the same hand holding the newly
        // active magazine without the player grabbing again.
        PrimaryMagazine.BeginInteraction(hand);
        // The newly active magazine gets the Interactable layer back. The deactivated one stays on
        // NoCol until a manual swap activates it again.
        PrimaryMagazine.gameObject.layer = LayerMask.NameToLayer("Interactable");
        Log("[MagTapeFix] Manual pose swap complete. Primary is now active.");
    }

    // for vice-versa
    private void ChangeActiveToSecondary(FVRViveHand hand)
    {
        // Mirror of ChangeActiveToPrimary, with the roles of the two magazines exchanged.
        Log("[MagTapeFix] Manually activating Secondary Magazine...");

        // Drop current magazine
        PrimaryMagazine.ForceBreakInteraction();
        PrimaryMagazine.IsHeld = false;
        PrimaryMagazine.gameObject.layer = LayerMask.NameToLayer("NoCol");

        PrimaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);
        PrimaryMagazine.gameObject.SetActive(false);
        SecondaryMagazine.gameObject.SetActive(true);
        SecondaryVisuals.transform.SetParent(SecondaryMagazine.transform, true);

        SecondaryMagazine.RecoverRigidbody();
        UseSecondaryAsParent();
        PrimaryMagazine.StoreAndDestroyRigidbody();

        // Force magazine into player's hand
        hand.ForceSetInteractable(SecondaryMagazine);
        SecondaryMagazine.BeginInteraction(hand);
        SecondaryMagazine.gameObject.layer = LayerMask.NameToLayer("Interactable");
        Log("[MagTapeFix] Manual pose swap complete. Secondary is now active.");
    }
}

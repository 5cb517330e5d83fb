/*
 * Offhand grip on a single-action revolver's cylinder. While the revolver is in its toggled state,
 * a face button (streamlined mode) or the touchpad steps the cylinder forward one chamber. It also
 * refreshes the cylinder's rotation every frame it is held.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// ManualCylinderIndex
/// 
/// An alternate grip that lets you grab the revolver's cylinder with your offhand and index it
/// forward one chamber with a button press while the revolver is toggled into its loading state.
/// </summary>
internal class ManualCylinderIndex : FVRAlternateGrip
{
    [Header("Revolver Reference")]
    public SingleActionRevolver Revolver;

    [Header("Debugging")]
    public bool debug = false;

    private float m_cooldownTimer = 0f;
    public float indexCooldown = 0.2f;

    public override void Awake()
    {
        // The pose is set to this transform before base.Awake runs, so the base grip starts with
        // it already assigned.
        if (PoseOverride == null)
        {
            PoseOverride = this.transform;
        }
        
        base.Awake();

        if (PrimaryObject == null && Revolver != null)
        {
            PrimaryObject = Revolver;
        }

        // Bracing is switched off so this grip acts only as a cylinder handle.
        DoesBracing = false;
    }

    private void Update()
    {
        if (Revolver == null) return;

        if (m_cooldownTimer > 0f)
        {
            m_cooldownTimer -= Time.deltaTime;
        }

        FVRViveHand holdingHand = GetHoldingHand();
        if (holdingHand != null)
        {
            bool indexPressed = false;

            if (holdingHand.IsInStreamlinedMode)
            {
                if (holdingHand.Input.AXButtonDown || holdingHand.Input.BYButtonDown)
                {
                    indexPressed = true;
                }
            }
            else
            {
                if (holdingHand.Input.TouchpadDown)
                {
                    indexPressed = true;
                }
            }

            // A press counts only when the cooldown has run out (0.2 s by default) and the
            // revolver is in its toggled state. Presses at other times are ignored.
            if (indexPressed && m_cooldownTimer <= 0f && Revolver.m_isStateToggled)
            {
                if (debug) Debug.Log("ManualCylinderIndex: Indexing cylinder forward one chamber.");
                
                Revolver.AdvanceCylinder();
                m_cooldownTimer = indexCooldown;
                holdingHand.Buzz(holdingHand.Buzzer.Buzz_BeginInteraction);
            }
        }

        // Continuous visual update loop for cylinder rotation while held
        if (holdingHand != null)
        {
            Revolver.UpdateCylinderRot();
        }
    }

    public override bool IsInteractable()
    {
        return Revolver != null && base.IsInteractable();
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (debug) Debug.Log("ManualCylinderIndex: Cylinder grabbed safely via AltGrip.");
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
        if (debug) Debug.Log("ManualCylinderIndex: Cylinder released.");
    }

    private FVRViveHand GetHoldingHand()
    {
        if (m_hand != null)
        {
            return m_hand;
        }
        // Falls back to the revolver's hand when the revolver reports it is alt-held, so indexing
        // still works when this grip's own hand is unset.
        if (Revolver != null && Revolver.IsAltHeld)
        {
            return Revolver.m_hand;
        }
        return null;
    }
}

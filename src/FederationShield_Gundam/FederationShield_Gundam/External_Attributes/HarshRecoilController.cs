using System.Collections.Generic;
using FistVR;
using UnityEngine;

/// <summary>
/// HarshRecoilController
/// 
/// A recoil controller that watches the weapon's FVRFireArmChamber list for newly spent rounds.
/// When a round is fired without stabilization (e.g., holding one-handed without a second hand, alt grip 
/// or shouldered stock), the script may knock the weapon out of the hand: it breaks the interaction and applies 
/// an upward and backward launch force plus a flipping torque to the root rigidbody.
/// During the disarm sequence, it briefly disables all weapon colliders to prevent collision lockup 
/// (restored after 0.08 seconds) and raises angular drag (restored after 1.5 seconds).
/// 
/// ==========================================
/// HOW TO USE (UNITY MENU SETUP)
/// ==========================================
/// 1. Attachment: Attach this script to the root GameObject of your weapon prefab (alongside the FVRFireArm component).
///    If no weapon is assigned, it acquires the FVRFireArm reference on Start.
/// 
/// 2. Overriding Hand Recovery (Interpolation):
///    - Check "Override Interp Speeds" and set "Target Position Interp Speed" and "Target Rotation Interp Speed" 
///      to the speeds the weapon uses to return to the hand (e.g. 20.0 and 20.0).
/// 
/// 3. Parameters to Adjust:
///    - "Disarm Chance": Adjust how often the gun is physically dropped when fired one-handed (default: 1.0 = 100% chance).
///    - "Recoil Force Up": Vertical launch force (default: 4.0).
///    - "Recoil Force Back": Backwards launch force (default: 6.0).
///    - "Recoil Torque": Rotational flip force (default: 12.0).
///    - "Post Disarm Angular Drag": Temporarily stabilizes rotation immediately after flying (default: 3.0).
/// 
/// 4. Stabilization:
///    - If "Check Shoulder Stabilization" is checked, shouldering the stock prevents the disarm.
/// </summary>

public class HarshRecoilController : MonoBehaviour
{
    [Header("Weapon Reference")]
    public FVRFireArm weapon;

    [Header("Debugging")]
    public bool debug = false;

    // Disarm Configuration
    [Header("Disarm Configuration")]
    [Tooltip("Probability (0.0 to 1.0) that the gun is knocked out of your hand when fired one-handed.")]
    public float disarmChance = 1.0f;
    public float recoilForceUp = 4.0f;
    public float recoilForceBack = 6.0f;
    public float recoilTorque = 12.0f;
    public float recoilRandomness = 1.5f;

    [Tooltip("Extra angular drag applied immediately after disarm to prevent endless tumbling in the air.")]
    public float postDisarmAngularDrag = 3.0f;

    // Stabilization & Stock Integration
    [Header("Stabilization & Stock")]
    [Tooltip("If true, shouldering the stock (IsShoulderStabilized) prevents the weapon from being disarmed.")]
    public bool checkShoulderStabilization = true;

    // Hand Recovery & Recoil Return Speed Overrides
    [Header("Recoil Return / Recovery Speed")]
    [Tooltip("If true, automatically adjusts the weapon's interpolation speeds so it snaps back to hand alignment quickly.")]
    public bool overrideInterpSpeeds = true;

    [Tooltip("Speed at which the gun returns to hand position (standard snappy value: 15.0 - 25.0).")]
    public float targetPositionInterpSpeed = 20.0f;

    [Tooltip("Speed at which the gun returns to hand rotation/level (standard snappy value: 15.0 - 25.0).")]
    public float targetRotationInterpSpeed = 20.0f;
    private List<bool> lastFrameSpent = new List<bool>();

    // Disabled Colliders Tracking State
    private List<Collider> disabledColliders = new List<Collider>();
    private float colliderRestoreTimer = 0.0f;

    private float origAngularDrag = 0.05f;
    private float dragRestoreTimer = 0.0f;

    private bool initialized = false;

    private void Start()
    {
        TryInitialize();
    }

    private void Update()
    {
        if (!initialized)
        {
            TryInitialize();
            return;
        }

        if (weapon == null || weapon.FChambers == null) return;

        // 1. Handle Timed Resets
        if (colliderRestoreTimer > 0.0f)
        {
            colliderRestoreTimer -= Time.deltaTime;
            if (colliderRestoreTimer <= 0.0f)
            {
                RestoreColliders();
            }
        }

        if (dragRestoreTimer > 0.0f)
        {
            dragRestoreTimer -= Time.deltaTime;
            if (dragRestoreTimer <= 0.0f && weapon.RootRigidbody != null)
            {
                weapon.RootRigidbody.angularDrag = origAngularDrag;
            }
        }

        // 2. Track Chamber Fired
        for (int i = 0; i < weapon.FChambers.Count; i++)
        {
            FVRFireArmChamber c = weapon.FChambers[i];
            if (c == null) continue;

            if (i >= lastFrameSpent.Count)
            {
                lastFrameSpent.Add(c.IsSpent);
            }

            bool isSpent = c.IsSpent;
            bool firedThisFrame = isSpent && !lastFrameSpent[i];
            lastFrameSpent[i] = isSpent;

            if (firedThisFrame)
            {
                bool hasAltGrip = (weapon.AltGrip != null && weapon.AltGrip.IsHeld);
                bool isGripStabilized = weapon.IsTwoHandStabilized();
                bool isShoulderStabilized = checkShoulderStabilization && weapon.IsShoulderStabilized();
                bool isSupported = isGripStabilized || hasAltGrip || isShoulderStabilized;

                if (weapon.IsHeld && !isSupported)
                {
                    if (UnityEngine.Random.value <= disarmChance)
                    {
                        if (debug)
                        {
                            Debug.Log("HarshRecoilController: Weapon fired unsupported. Applying launch physics and disarming.");
                        }

                        FVRViveHand hand = weapon.m_hand;
                        if (hand != null)
                        {
                            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                        }

                        weapon.ForceBreakInteraction();

                        DisableColliders();

                        Rigidbody rb = weapon.RootRigidbody;
                        if (rb != null)
                        {
                            if (dragRestoreTimer <= 0.0f) origAngularDrag = rb.angularDrag;
                            rb.angularDrag = postDisarmAngularDrag;
                            dragRestoreTimer = 1.5f;
                            Vector3 backForce = -weapon.transform.forward * recoilForceBack;
                            Vector3 upForce = weapon.transform.up * recoilForceUp;
                            Vector3 randomForce = UnityEngine.Random.insideUnitSphere * recoilRandomness;
                            rb.AddForce(backForce + upForce + randomForce, ForceMode.VelocityChange);

                            Vector3 spinTorque = weapon.transform.right * recoilTorque;
                            Vector3 randomTorque = UnityEngine.Random.insideUnitSphere * (recoilRandomness * 3.0f);
                            rb.AddTorque(spinTorque + randomTorque, ForceMode.VelocityChange);
                        }
                    }
                }
            }
        }
    }
    private void DisableColliders()
    {
        disabledColliders.Clear();
        Collider[] cols = weapon.GetComponentsInChildren<Collider>();
        foreach (Collider c in cols)
        {
            if (c != null && c.enabled)
            {
                c.enabled = false;
                disabledColliders.Add(c);
            }
        }
        colliderRestoreTimer = 0.08f;
    }

    private void RestoreColliders()
    {
        for (int i = 0; i < disabledColliders.Count; i++)
        {
            if (disabledColliders[i] != null)
            {
                disabledColliders[i].enabled = true;
            }
        }
        disabledColliders.Clear();
    }

    private void TryInitialize()
    {
        if (weapon == null)
        {
            weapon = GetComponent<FVRFireArm>();
        }

        if (weapon != null && weapon.FChambers != null)
        {
            if (overrideInterpSpeeds)
            {
                weapon.PositionInterpSpeed = targetPositionInterpSpeed;
                weapon.RotationInterpSpeed = targetRotationInterpSpeed;
            }

            lastFrameSpent.Clear();
            for (int i = 0; i < weapon.FChambers.Count; i++)
            {
                if (weapon.FChambers[i] != null)
                {
                    lastFrameSpent.Add(weapon.FChambers[i].IsSpent);
                }
                else
                {
                    lastFrameSpent.Add(false);
                }
            }

            if (weapon.RootRigidbody != null)
            {
                origAngularDrag = weapon.RootRigidbody.angularDrag;
            }

            initialized = true;
        }
    }
}

/*
 * Replaces drop-in loading of a bolt-action rifle's internal magazine with a push-to-seat gesture,
 * scales casing ejection force by how fast the bolt was drawn back, and clamps the bolt handle
 * partway up on a fired chamber until the hand flicks upward. Awake resolves references and caches
 * the rifle's ejection values, and Start retags the reload trigger and marks the magazine as
 * integrated. Each frame, Update measures bolt stroke speed and then runs the ejection and
 * sticky-bolt steps. OnTriggerStay measures how deep the held round's hand presses and calls
 * SeatRoundIntoMagazine. A seating cooldown timer and a stroke-reset flag are shared by these
 * methods so that one push seats one round.
 */
using FistVR;
using UnityEngine;

public class AdvanceInternalMagazineLoading : MonoBehaviour
{
    [Header("Debug")]
    [Tooltip("Enables on-screen console logging for push-to-seat loading, sticky bolt velocity, and ejection forces.")]
    public bool Debug = false;

    [Header("Target Components")]
    [Tooltip("Reference to the root BoltActionRifle component.")]
    public BoltActionRifle Rifle;

    [Tooltip("Reference to the internal FVRFireArmMagazine component.")]
    public FVRFireArmMagazine InternalMagazine;

    [Tooltip("Reference to the child FVRFireArmMagazineReloadTrigger component.")]
    public FVRFireArmMagazineReloadTrigger ReloadTrigger;

    [Tooltip("Optional audio played when a round is successfully pushed down past the internal magazine feed lips.")]
    public AudioEvent CustomSeatAudio;

    [Tooltip("Audio played when the player tries to push a round into an already full internal magazine.")]
    public AudioEvent FullMagAttemptAudio;

    /// <summary>
    /// Set from Rifle or the sibling component in Awake; Update does nothing while it is null.
    /// </summary>
    private BoltActionRifle m_rifle;
    private BoltActionRifle_Handle m_handle;
    private FVRFireArmChamber m_chamber;

    /// <summary>
    /// Cached once in Awake, and every change scales from these values rather than the current
    /// ones, so multipliers never compound: a cached force of 1.0 times 0.05 stays 0.05 every frame
    /// instead of dropping to 0.0025 on the next.
    /// </summary>
    private float m_origRightForce;
    private float m_origUpForce;
    private float m_origSpinTorque;

    /// <summary>
    /// Previous frame's BoltLerp, which Update subtracts from the current value to get the
    /// per-frame bolt travel.
    /// </summary>
    private float m_prevBoltLerp = 0f;
    /// <summary>
    /// Last rearward bolt speed in BoltLerp units per second, not meters; it keeps its value while
    /// the bolt pauses or moves forward.
    /// </summary>
    private float m_strokeSpeed = 0f;
    private bool m_isStickyBroken = false;
    /// <summary>
    /// Set by each seat and cleared when the pressing hand drops back above the reset depth or a
    /// round leaves the trigger.
    /// </summary>
    private bool m_requiresStrokeReset = false;
    private float m_timeSinceLastSeat = 0f;
    private float m_timeSinceFullWarning = 0f;

    [Header("Dynamic Push-To-Seat Ingestion")]
    [Tooltip("Baseline downward distance in meters the controller must press into the receiver well to seat the first round into an empty magazine.")]
    public float RequiredInsertionDepth = 0.007f;

    [Tooltip("Multiplier applied to the required insertion depth when the magazine is nearly full, simulating increasing spring stiffness.")]
    public float FullMagDepthMultiplier = 1.6f;

    [Tooltip("Minimum time delay between successive round seatings.")]
    public float SeatingCooldown = 0.15f;

    [Header("Velocity-Sensitive Ejection")]
    [Tooltip("Enables dynamic scaling of casing ejection forces based on how fast the player pulls the bolt rearward.")]
    public bool EnableVelocitySensitiveEjection = true;

    [Tooltip("Bolt retraction speed threshold below which the extracted casing drops weakly or sits loose inside the receiver.")]
    public float SlowBoltSpeedThreshold = 0.8f;

    [Tooltip("Multiplier applied to native ejection forces when the bolt is pulled back slower than the SlowBoltSpeedThreshold.")]
    public float SlowEjectionMultiplier = 0.05f;

    [Header("Sticky Bolt Resistance")]
    [Tooltip("Simulates mechanical binding and expanded fired casings by requiring an upward velocity spike (palm slap) to unlock the bolt handle on spent rounds.")]
    public bool EnableStickyBolt = true;

    [Tooltip("Upward linear velocity threshold of the controller required to break the initial extraction camming resistance on a fired cartridge.")]
    public float StickyBreakawayVelocity = 0.75f;

    [Tooltip("Maximum rotation angle the bolt handle can travel upward before static friction halts it if breakaway velocity is not met.")]
    public float StickyMaxStuckAngle = 18f;

    private void Awake()
    {
        // Falls back to the BoltActionRifle on this GameObject and writes it back to Rifle,
        // because the closed-bolt branch of ProcessVelocityEjection writes through Rifle.
        m_rifle = Rifle;
        if (m_rifle == null) 
        {
            m_rifle = GetComponent<BoltActionRifle>();
            Rifle = m_rifle;
        }

        if (m_rifle != null)
        {
            m_handle = m_rifle.BoltHandle;
            m_chamber = m_rifle.Chamber;

            // Fills only references that were left unset in the inspector; the trigger search
            // includes inactive children.
            if (InternalMagazine == null) InternalMagazine = m_rifle.Magazine;
            if (ReloadTrigger == null) ReloadTrigger = m_rifle.GetComponentInChildren<FVRFireArmMagazineReloadTrigger>(true);

            // Read before any change is made, so they hold the rifle's own values for later
            // restoring.
            m_origRightForce = m_rifle.RightwardEjectionForce;
            m_origUpForce = m_rifle.UpwardEjectionForce;
            m_origSpinTorque = m_rifle.YSpinEjectionTorque;
        }

        m_prevBoltLerp = 0f;
        m_strokeSpeed = 0f;
        m_isStickyBroken = false;
        m_requiresStrokeReset = false;
        m_timeSinceLastSeat = 0f;
        m_timeSinceFullWarning = 0f;
    }

    private void Start()
    {
        // Runs after every Awake, so the references resolved there are already filled in.
        if (ReloadTrigger != null)
        {
            ReloadTrigger.gameObject.tag = "Untagged";
        }

        if (InternalMagazine != null)
        {
            InternalMagazine.IsDropInLoadable = false;
            InternalMagazine.IsIntegrated = true;
        }
    }

    private void Update()
    {
        if (m_rifle == null) return;

        // Both timers stop counting at their caps, so they never grow without bound; the
        // full-warning timer stops at 0.5 while OnTriggerStay tests for 0.4.
        if (m_timeSinceLastSeat < SeatingCooldown)
        {
            m_timeSinceLastSeat += Time.deltaTime;
        }

        if (m_timeSinceFullWarning < 0.5f)
        {
            m_timeSinceFullWarning += Time.deltaTime;
        }

        // 1. Calculate bolt retraction speed
        float lerpDelta = m_rifle.BoltLerp - m_prevBoltLerp;
        // For example, BoltLerp going from 0.30 to 0.33 in 0.011 s gives 0.03 / 0.011 ≈ 2.7, well
        // above the default threshold of 0.8. The Max keeps a zero deltaTime from dividing by
        // zero.
        float rearSpeed = Mathf.Abs(lerpDelta) / Mathf.Max(Time.deltaTime, 0.0001f);

        // Update stroke speed only when pulling rearward (lerpDelta > 0)
        if (lerpDelta > 0.001f)
        {
            // Deltas of 0.001 or less, and forward motion, leave the last pull speed in place, so
            // the speed that counts at the rear comes from the stroke itself.
            m_strokeSpeed = rearSpeed;
        }

        // 2. Velocity-Sensitive Ejection modification
        if (EnableVelocitySensitiveEjection)
        {
            ProcessVelocityEjection();
        }

        // 3. Sticky Bolt Resistance modification
        if (EnableStickyBolt)
        {
            ProcessStickyBolt();
        }

        // Stored last, after both steps, so the next frame's delta covers exactly one frame.
        m_prevBoltLerp = m_rifle.BoltLerp;
    }

    private void ProcessVelocityEjection()
    {
        // We activate the low-force state as long as the handle is off the locking seat (BoltLerp > 0.4f)
        if (m_rifle.BoltLerp > 0.4f)
        {
            // For example, a stroke speed of 0.5 is below 0.8, so a cached rightward force of 2.0
            // becomes 2.0 × 0.05 = 0.1.
            if (m_strokeSpeed < SlowBoltSpeedThreshold)
            {
                m_rifle.RightwardEjectionForce = m_origRightForce * SlowEjectionMultiplier;
                m_rifle.UpwardEjectionForce = m_origUpForce * SlowEjectionMultiplier;
                m_rifle.YSpinEjectionTorque = m_origSpinTorque * SlowEjectionMultiplier;
            }
            else
            {
                m_rifle.RightwardEjectionForce = m_origRightForce;
                m_rifle.UpwardEjectionForce = m_origUpForce;
                m_rifle.YSpinEjectionTorque = m_origSpinTorque;
            }
        }
        else
        {
            // Near the closed position the cached forces are restored, so the reduced values last
            // only during a slow stroke.
            Rifle.RightwardEjectionForce = m_origRightForce;
            Rifle.UpwardEjectionForce = m_origUpForce;
            Rifle.YSpinEjectionTorque = m_origSpinTorque;
        }

        if (Debug && m_rifle.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Rear)
        {
            // The logged multiplier is the current rightward force divided by the cached one; the
            // Max keeps a cached force of zero from dividing by zero.
            UnityEngine.Debug.Log($"[AdvanceInternalMag] Rear Ejection Speed: {m_strokeSpeed:F2} | Force Mult: {(m_rifle.RightwardEjectionForce / Mathf.Max(m_origRightForce, 0.001f)):F2}");
        }
    }

    private void ProcessStickyBolt()
    {
        // Without the handle or chamber there is nothing to clamp, so the step is skipped.
        if (m_handle == null || m_chamber == null) return;

        // Reset sticky bolt breakaway flag when the handle is rotated fully down
        if (m_handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Down)
        {
            m_isStickyBroken = false;
        }

        // Apply sticky tension only while the bolt is in the forward position
        if (m_handle.HandleState != BoltActionRifle_Handle.BoltActionHandleState.Forward) return;

        // Only a chamber holding a fired case binds; a live round or an empty chamber lets the
        // handle lift freely.
        bool isSticky = (m_chamber.IsFull && m_chamber.IsSpent);

        if (isSticky && !m_isStickyBroken)
        {
            // Velocity comes from the hand holding the handle, so an unheld handle is never
            // clamped here.
            if (m_handle.IsHeld && m_handle.m_hand != null)
            {
                Vector3 handVel = m_handle.m_hand.Input.VelLinearWorld;
                // Measure wrist velocity along local receiver 'up' vector (ejection axis)
                float upVelocity = Vector3.Dot(handVel, m_rifle.transform.up);

                if (upVelocity >= StickyBreakawayVelocity) 
                {
                    // Stays set until the handle is next rotated fully down, so a single slap
                    // frees the whole cycle.
                    m_isStickyBroken = true;
                    m_handle.m_hand.Buzz(m_handle.m_hand.Buzzer.Buzz_BeginInteraction);
                    if (Debug) UnityEngine.Debug.Log($"[AdvanceInternalMag] Sticky Breakaway Overcome! Speed: {upVelocity:F2}");
                }
                else
                {
                    // Force rotAngle to clamp at static StickyMaxStuckAngle if speed is insufficient
                    if (m_handle.rotAngle > StickyMaxStuckAngle)
                    {
                        // Sets both the stored angle and the visible transforms, including the
                        // extra piece, so the handle is shown at the clamped angle.
                        m_handle.rotAngle = StickyMaxStuckAngle;
                        m_handle.BoltActionHandle.localEulerAngles = new Vector3(0f, 0f, StickyMaxStuckAngle);
                        
                        if (m_handle.UsesExtraRotationPiece && m_handle.ExtraRotationPiece != null)
                        {
                            m_handle.ExtraRotationPiece.localEulerAngles = new Vector3(0f, 0f, StickyMaxStuckAngle);
                        }

                        // Hold the handle rotation state at mid position
                        m_handle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Mid;
                        
                        // Reset hammer cocking flag if present
                        if (m_rifle.CockType == BoltActionRifle.HammerCockType.OnUp && m_rifle.m_isHammerCocked)
                        {
                            // Only the OnUp cock type is touched; other cock types keep their
                            // hammer state.
                            m_rifle.m_isHammerCocked = false;
                        }

                        // Buzzes on every frame that the clamp applies, giving steady resistance
                        // feedback.
                        m_handle.m_hand.Buzz(m_handle.m_hand.Buzzer.Buzz_OnHoverInteractive);
                    }
                }
            }
        }
    }

    private void OnTriggerStay(Collider other)
    {
        // After a seat, further rounds are ignored for SeatingCooldown seconds, 0.15 s by default.
        if (m_rifle == null || InternalMagazine == null || m_timeSinceLastSeat < SeatingCooldown) return;
        
        // Require bolt to be pulled back from the forward position
        if (m_rifle.CurBoltHandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward) return;

        FVRFireArmRound round = null;
        // The round component is looked for on the rigidbody's object first, in case the collider
        // sits on a child, and then on the collider's own object.
        if (other.attachedRigidbody != null)
        {
            round = other.attachedRigidbody.GetComponent<FVRFireArmRound>();
        }
        if (round == null)
        {
            round = other.GetComponent<FVRFireArmRound>();
        }

        // Ignore null, spent casings, or rounds of incompatible calibers
        if (round == null || round.IsSpent || round.RoundType != InternalMagazine.RoundType) return;

        // Must be held in the player hand to overcome internal spring
        if (round.IsHeld && round.m_hand != null)
        {
            // Depth is measured from the hand's position rather than the round's, starting at the
            // reload trigger or, if there is none, at the rifle.
            Transform triggerTransform = (ReloadTrigger != null) ? ReloadTrigger.transform : m_rifle.transform;
            Vector3 toHand = round.m_hand.Input.Pos - triggerTransform.position;
            
            // Positive depth = Down towards receiver well
            float insertionDepth = Vector3.Dot(toHand, -m_rifle.transform.up);

            if (InternalMagazine.IsFull())
            {
                // Tactile rejection when pushing against a full magazine
                if (insertionDepth > 0.004f && m_timeSinceFullWarning >= 0.4f)
                {
                    m_timeSinceFullWarning = 0f;
                    round.m_hand.Buzz(round.m_hand.Buzzer.Buzz_OnHoverInventorySlot);
                    
                    if (FullMagAttemptAudio != null)
                    {
                        SM.PlayGenericSound(FullMagAttemptAudio, transform.position);
                    }
                    else if (InternalMagazine.Profile != null)
                    {
                        SM.PlayGenericSound(InternalMagazine.Profile.MagazineInsertRound, transform.position);
                    }
                    
                    if (Debug) UnityEngine.Debug.Log("[AdvanceInternalMag] Magazine is full! Rejection feedback played.");
                }
            }
            else
            {
                // Enforce stroke reset: round must be withdrawn back below reset threshold before pushing again
                if (m_requiresStrokeReset)
                {
                    // The 0.003 m reset depth sits below every seat depth, so the hand must
                    // clearly withdraw before the next round can seat.
                    if (insertionDepth < 0.003f)
                    {
                        m_requiresStrokeReset = false;
                        if (Debug) UnityEngine.Debug.Log("[AdvanceInternalMag] Stroke reset. Ready for next palmed round.");
                    }
                }
                else
                {
                    // Haptic feedback when intercepting seat boundary
                    if (insertionDepth > 0.002f)
                    {
                        // Buzzes on every stay call past 0.002 m, before the seat depth is
                        // reached.
                        round.m_hand.Buzz(round.m_hand.Buzzer.Buzz_OnHoverInteractive);
                    }

                    // Dynamically calculate required insertion depth based on current capacity
                    float fullnessRatio = (float)InternalMagazine.m_numRounds / Mathf.Max(InternalMagazine.m_capacity, 1);
                    float dynamicDepth = Mathf.Lerp(RequiredInsertionDepth, RequiredInsertionDepth * FullMagDepthMultiplier, fullnessRatio);

                    if (insertionDepth >= dynamicDepth)
                    {
                        SeatRoundIntoMagazine(round);
                    }
                }
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Reset seating lock when the round is withdrawn from the trigger zone
        if (other.GetComponentInParent<FVRFireArmRound>() != null)
        {
            m_requiresStrokeReset = false;
        }
    }

    private void SeatRoundIntoMagazine(FVRFireArmRound round)
    {
        // Both are set first, so the stay calls that follow are blocked by the cooldown and the
        // reset flag.
        m_timeSinceLastSeat = 0f;
        m_requiresStrokeReset = true;

        FVRViveHand hand = round.m_hand;

        // Cycle away proxy rounds if present
        bool hasProxy = round.ProxyRounds.Count > 0;
        if (hasProxy)
        {
            round.CycleToProxy(true, false);
        }

        // Load round into internal magazine
        InternalMagazine.AddRound(round.RoundClass, true, true);

        // Play magazine loading sound effect
        if (CustomSeatAudio != null)
        {
            SM.PlayGenericSound(CustomSeatAudio, transform.position);
        }
        else if (InternalMagazine.Profile != null)
        {
            SM.PlayGenericSound(InternalMagazine.Profile.MagazineInsertRound, transform.position);
        }

        // Dispatch buzz successful ingestion feedback
        if (hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }

        // Release interactions and destroy original round, unless it is now the next palmed round, still in the hand
        if (!hasProxy)
        {
            // Interaction is broken before the destroy so the hand lets go of the object.
            round.ForceBreakInteraction();
            Destroy(round.gameObject);
        }

        // Shows the count after the add, against the magazine's capacity.
        if (Debug) UnityEngine.Debug.Log($"[AdvanceInternalMag] Round seated successfully. Magazine count: {InternalMagazine.m_numRounds}/{InternalMagazine.m_capacity}");
    }
}

/*
 * Turns a hand-driven turn-bolt handle into a switch between semi-automatic cycling and manual
 * bolt-action cycling on a ClosedBoltWeapon. UpdateInteraction uses the hand's position to rotate
 * the handle while it sits at the forward point. Past UnlockThreshold it cocks the hammer and lets
 * the hand slide the handle rearward. At the rear it extracts, on the way forward it starts
 * chambering, and back at the front it chambers. FVRUpdate sets ReciprocatesOnShot only while the
 * handle is down and not held; otherwise it keeps the ClosedBolt pinned under handle control. A
 * bolt catch caps forward travel at the lock point once nothing is left to feed, and
 * ReleaseBoltCatch clears it.
 */
using UnityEngine;
using FistVR;

public class G41MauserHandle : FVRInteractiveObject
{
    [Header("Component Connections")]
    [Tooltip("Reference to the ClosedBoltWeapon component.")]
    public ClosedBoltWeapon Weapon;
    [Tooltip("Reference to the ClosedBolt component.")]
    public ClosedBolt Bolt;
    [Tooltip("Root transform of the bolt handle assembly that translates forward and rearward.")]
    public Transform BoltActionHandleRoot;
    [Tooltip("Rotating part of the turn-bolt handle.")]
    public Transform BoltActionHandle;

    [Header("Handle Travel Positions")]
    [Tooltip("Transform marking the handle's forward battery position.")]
    public Transform Point_Forward;
    [Tooltip("Transform marking the handle's locked/catch position.")]
    public Transform Point_Lock;
    [Tooltip("Transform marking the handle's full rearward position.")]
    public Transform Point_Rear;
    [Tooltip("Optional moving visual transform for the handle detent latch.")]
    public Transform HandleLatchVisual;
    [Tooltip("Local position or rotation of the handle latch when engaged.")]
    public Vector3 LatchEngaged;
    [Tooltip("Local position or rotation of the handle latch when disengaged.")]
    public Vector3 LatchDisengaged;

    [Header("Rotation Settings")]
    [Tooltip("Rotation angle when handle is locked down into battery.")]
    public float MinRot = 0f;
    [Tooltip("Rotation angle when handle is fully rotated up.")]
    public float MaxRot = 70f;
    [Tooltip("Threshold angle at which the bolt unlocks from battery and can slide rearward.")]
    public float UnlockThreshold = 55f;
    [Tooltip("Base offset added to handle rotation.")]
    public float BaseRotOffset = 0f;

    [Header("Handle Detent Latch")]
    [Tooltip("If true, simulates the spring-loaded detent collar latch on the base of the handle.")]
    public bool UsesHandleLockLatch = true;
    [Tooltip("Interpolation style for the handle latch animation.")]
    public FVRPhysicalObject.InterpStyle HandleLatchInterp = FVRPhysicalObject.InterpStyle.Translate;

    [Header("Bolt Release Button Integration")]
    [Tooltip("Drag the collider for your receiver bolt release button/catch here.")]
    public Collider ReleaseButtonCollider;
    [Tooltip("Optional visual mesh for the bolt release device on the receiver.")]
    public Transform ReleaseButtonVisual;
    [Tooltip("Resting local position of the release device.")]
    public Vector3 ReleaseButtonUnpressed;
    [Tooltip("Pressed local position of the release device.")]
    public Vector3 ReleaseButtonPressed;
    [Tooltip("Optional handling sound event for pressing the release button.")]
    public AudioEvent AudEvent_ReleaseButton;

    [Header("Stripper Clip Integration")]
    [Tooltip("Forward velocity threshold required to knock the stripper clip out of the guide.")]
    public float ClipEjectionForceThreshold = 0.2f;
    [Tooltip("Minimum time in seconds between repeated pokes to prevent spam.")]
    public float ReleaseButtonCooldown = 0.35f;
    [Tooltip("Linear interpolation speed for the release button animation.")]
    public float ButtonAnimSpeed = 3f;

    [Header("Special Options")]
    [Tooltip("Outputs comprehensive diagnostic logs to the Unity console.")]
    public bool EnableDebugLogging = true;

    /// <summary>
    /// Handle angle in degrees, always clamped to MinRot..MaxRot before use.
    /// </summary>
    private float m_rotAngle = 0f;
    /// <summary>
    /// Handle travel along z, written to BoltActionHandleRoot.localPosition and compared with the
    /// Point_ z values; rotation is only processed while it equals the forward z within 0.005.
    /// </summary>
    private float m_currentZ = 0f;
    /// <summary>
    /// Hand z captured at grab and subtracted from later hand z, so the handle does not jump to the
    /// hand.
    /// </summary>
    private float m_handZOffset = 0f;

    /// <summary>
    /// When true, forward travel is capped at the lock point instead of the forward point.
    /// </summary>
    private bool m_isBoltCatchLocked = false;
    /// <summary>
    /// One-shot flags: each lets its action fire once per pass and is re-armed only after the
    /// handle moves a set distance away, which gives hysteresis against jitter at the thresholds.
    /// </summary>
    private bool m_wasCockedOnOpen = false;
    private bool m_hasExtractedAtRear = false;
    private bool m_hasStartedChambering = false;
    private bool m_hasChamberedAtForward = false;
    /// <summary>
    /// Current and previous poll of the weapon's release button, used to act only on the press
    /// edge.
    /// </summary>
    private bool m_isReleaseButtonPressed = false;
    private bool m_wasReleaseButtonPressed = false;

    // States:
    // 0 = MinRot / In Battery (Semi-Auto)
    // 1 = Rotated Up (Bolt Action)
    // 2 = Unlocked / Cocked (Bolt Action)
    private int m_handleRotState = 0;
    /// <summary>
    /// Lets HandleDown play once when the state returns to 0 rather than every frame.
    /// </summary>
    private int m_lastHandleRotState = 0;

    /// <summary>
    /// Latch flips disengaged above 5 degrees and re-engages at or below 2, so small wobble between
    /// them changes nothing.
    /// </summary>
    private bool m_isLatchDisengaged = false;
    private bool m_wasShotJustFired = false;
    /// <summary>
    /// Starts at -1 so the first FVRUpdate always logs the mode.
    /// </summary>
    private int m_lastLoggedModeState = -1;

    /// <summary>
    /// Release device animation: current position eases toward the target each FVRUpdate.
    /// </summary>
    private Vector3 m_buttonCurPos;
    private Vector3 m_buttonTarPos;

    public override void Awake()
    {
        // Base setup runs first, before the links below are resolved.
        base.Awake();

        // Safety setup for links
        if (Weapon == null)
        {
            Weapon = GetComponentInParent<ClosedBoltWeapon>();
        }

        if (Bolt == null && Weapon != null)
        {
            Bolt = Weapon.Bolt;
        }

        // Safety setup for Weapon
        if (Weapon != null)
        {
            // The weapon starts in semi-auto, matching handle state 0 set below.
            Weapon.HasHandle = false;
            Weapon.ReciprocatesOnShot = true; 
        }

        // Safety setup for Bolt
        if (Bolt != null)
        {
            Bolt.HasLastRoundBoltHoldOpen = false; 
            Bolt.m_isBoltLocked = false;
            Bolt.m_isHandleHeld = false; 
            Bolt.m_curBoltSpeed = 0f;
        }

        m_rotAngle = MinRot;
        m_handleRotState = 0;
        m_lastHandleRotState = 0;
        m_lastLoggedModeState = -1;
        m_isLatchDisengaged = false;
        m_hasExtractedAtRear = false;
        m_hasStartedChambering = true; // the next round is stripped on the forward stroke, once the bolt was at the rear
        m_hasChamberedAtForward = false;
        m_isBoltCatchLocked = false;

        m_buttonCurPos = ReleaseButtonUnpressed;
        m_buttonTarPos = ReleaseButtonUnpressed;

        if (Point_Forward != null)
        {
            // Rotation only works while m_currentZ equals the forward z; if Point_Forward is null,
            // both stay at 0, so the check still passes.
            m_currentZ = Point_Forward.localPosition.z;
        }

        // Set initial latch state if configured
        if (UsesHandleLockLatch && HandleLatchVisual != null && Weapon != null)
        {
            Weapon.SetAnimatedComponent(HandleLatchVisual, LatchEngaged, HandleLatchInterp);
        }

        // Configure release button collider automatically if dragged in
        if (ReleaseButtonCollider != null)
        {
            // NameToLayer returns -1 for a missing layer, in which case the collider keeps its
            // layer.
            int interactableLayer = LayerMask.NameToLayer("Interactable");
            if (interactableLayer != -1)
            {
                ReleaseButtonCollider.gameObject.layer = interactableLayer;
            }

            // Reuses an existing G41MauserReleaseButton or adds one, then points its Handle back
            // at this object.
            G41MauserReleaseButton releaseButton = ReleaseButtonCollider.gameObject.GetComponent<G41MauserReleaseButton>();
            if (releaseButton == null)
            {
                releaseButton = ReleaseButtonCollider.gameObject.AddComponent<G41MauserReleaseButton>();
            }
            releaseButton.Handle = this;
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[G41MauserHandle] Initialized on " + gameObject.name + ". Weapon assigned: " + (Weapon != null) + ", Bolt assigned: " + (Bolt != null), this);
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        // Measured in this object's local space at the moment of grabbing.
        m_handZOffset = transform.InverseTransformPoint(hand.Input.Pos).z;
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        // Without these links the grab still runs base behaviour but moves nothing.
        if (Weapon == null || BoltActionHandleRoot == null || BoltActionHandle == null)
        {
            return;
        }

        float forwardZ = GetForwardZ();
        float lockZ = GetLockZ();
        float rearZ = GetRearZ();

        // ==========================================
        // TOP HALF: ROTATING STATE (AT FORWARD BATTERY)
        // ==========================================
        if (Mathf.Abs(m_currentZ - forwardZ) < 0.005f)
        {
            // The hand direction from the pivot is flattened onto the plane perpendicular to the
            // root's forward axis, and atan2 gives its signed angle from root.right around that
            // axis. With the hand straight along root.up, the angle is atan2(1, 0) = 90, which is
            // clamped to 70 with the defaults. A hand exactly at the pivot normalizes to zero and
            // reads as 0 degrees.
            Vector3 dir = hand.Input.Pos - BoltActionHandle.position;
            dir = Vector3.ProjectOnPlane(dir, BoltActionHandleRoot.forward).normalized;

            Vector3 referenceRight = BoltActionHandleRoot.right;
            float angleOffset = Mathf.Atan2(Vector3.Dot(BoltActionHandleRoot.forward, Vector3.Cross(referenceRight, dir)),
                                            Vector3.Dot(referenceRight, dir)) * Mathf.Rad2Deg;

            angleOffset += BaseRotOffset;
            m_rotAngle = Mathf.Clamp(angleOffset, MinRot, MaxRot);

            // Writes only z rotation; any x or y set on the handle in the editor is overwritten.
            BoltActionHandle.localEulerAngles = new Vector3(0f, 0f, m_rotAngle);

            // Trigger Detent Latch visual state
            if (UsesHandleLockLatch && HandleLatchVisual != null)
            {
                if (m_rotAngle > 5.0f && !m_isLatchDisengaged)
                {
                    m_isLatchDisengaged = true;
                    Weapon.SetAnimatedComponent(HandleLatchVisual, LatchDisengaged, HandleLatchInterp);
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
                else if (m_rotAngle <= 2.0f && m_isLatchDisengaged)
                {
                    m_isLatchDisengaged = false;
                    Weapon.SetAnimatedComponent(HandleLatchVisual, LatchEngaged, HandleLatchInterp);
                }
            }

            // Update Rotating State (0 = MinRot battery, 1 = Rising, 2 = Unlocked/Cocked)
            if (m_rotAngle >= UnlockThreshold)
            {
                // Cocks the hammer and plays HandleUp once per lift; the flag is cleared only when
                // the handle is back within 2 degrees of MinRot or snapped down on release.
                m_handleRotState = 2;
                if (!m_wasCockedOnOpen)
                {
                    Weapon.CockHammer(true);
                    Weapon.PlayAudioEvent(FirearmAudioEventType.HandleUp, 1.0f);
                    m_wasCockedOnOpen = true;
                }
            }
            else if (Mathf.Abs(m_rotAngle - MinRot) < 2.0f)
            {
                // Within 2 degrees of MinRot counts as down in battery.
                m_handleRotState = 0;
                m_wasCockedOnOpen = false;
                
                if (m_lastHandleRotState != 0)
                {
                    Weapon.PlayAudioEvent(FirearmAudioEventType.HandleDown, 1.0f);
                }
            }
            else
            {
                m_handleRotState = 1;
            }

            // Tracked here so the HandleDown sound fires only on the frame the state changes to 0.
            m_lastHandleRotState = m_handleRotState;
        }

        // If handle is not rotated up far enough to unlock (State 2), do not allow pulling back
        if (m_handleRotState != 2)
        {
            // The state is recomputed only at the forward point, so once the handle slides back it
            // keeps state 2 and translation continues off the forward point.
            return;
        }

        // ==========================================
        // BOTTOM HALF: PULLING REARWARD / CHAMBERING
        // ==========================================
        Vector3 localHandPos = Weapon.transform.InverseTransformPoint(hand.Input.Pos);
        float targetZ = localHandPos.z - m_handZOffset;
        
        // With default points (rear -0.10, lock -0.05, forward 0), a hand target of +0.03 clamps
        // to 0 normally, or to -0.05 while the catch is locked.
        float upperBound = m_isBoltCatchLocked ? lockZ : forwardZ;
        float clampedZ = Mathf.Clamp(targetZ, rearZ, upperBound);

        // Moving forward of the lock position with a clip inserted knocks the clip out
        if (Weapon.Clip != null && clampedZ > lockZ)
        {
            Weapon.EjectClip();
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }

        m_currentZ = clampedZ;
        BoltActionHandleRoot.localPosition = new Vector3(
            BoltActionHandleRoot.localPosition.x,
            BoltActionHandleRoot.localPosition.y,
            m_currentZ
        );

        // Interlock with the vanilla ClosedBolt component!
        if (Bolt != null)
        {
            // Maps the forward point to 0 and the rear point to 1; with the defaults, z = -0.05
            // gives 0.5.
            float sliderPosFactor = Mathf.InverseLerp(forwardZ, rearZ, m_currentZ);
            Bolt.UpdateHandleHeldState(true, sliderPosFactor);
            
            // Zero speed and no lock stop the ClosedBolt from moving on its own against the
            // handle.
            Bolt.m_curBoltSpeed = 0f;
            Bolt.m_isBoltLocked = false;
        }

        // --- Extraction at REAR Position ---
        if (Mathf.Abs(m_currentZ - rearZ) < 0.005f)
        {
            // Extracts once on reaching the rear; it is re-armed only after the handle moves more
            // than 0.02 forward of the rear point.
            if (!m_hasExtractedAtRear)
            {
                // Read before ejecting so the sound reflects whether a round was there.
                bool chamberWasFull = (Weapon.Chamber != null && Weapon.Chamber.IsFull);
                Weapon.EjectExtractedRound();
                Weapon.PlayAudioEvent(chamberWasFull ? FirearmAudioEventType.HandleBack : FirearmAudioEventType.HandleBackEmpty, 1.0f);
                m_hasExtractedAtRear = true;
            }
        }
        else if (m_currentZ > rearZ + 0.02f)
        {
            m_hasExtractedAtRear = false;
        }

        // --- Start Chambering in middle ---
        if (m_currentZ > rearZ + 0.02f && m_currentZ < forwardZ - 0.01f)
        {
            // Starts chambering once in the mid-stroke band; it is re-armed only after returning
            // within 0.01 of the rear. Awake leaves it set, so a stroke that never reached the
            // rear starts nothing.
            if (!m_hasStartedChambering)
            {
                Weapon.BeginChamberingRound();
                m_hasStartedChambering = true;
            }
        }
        else if (m_currentZ < rearZ + 0.01f)
        {
            m_hasStartedChambering = false;
        }

        // --- Chambering at FORWARD Position ---
        if (Mathf.Abs(m_currentZ - forwardZ) < 0.005f)
        {
            if (!m_hasChamberedAtForward)
            {
                // Sampled before ChamberRound consumes the extracted round, to pick the matching
                // sound.
                bool hadExtractedRound = Weapon.HasExtractedRound();
                Weapon.ChamberRound();
                Weapon.PlayAudioEvent(hadExtractedRound ? FirearmAudioEventType.HandleForward : FirearmAudioEventType.HandleForwardEmpty, 1.0f);
                m_hasChamberedAtForward = true;
            }
        }
        else if (m_currentZ < forwardZ - 0.02f)
        {
            // Chambering is re-armed once the handle is more than 0.02 behind the forward point.
            m_hasChamberedAtForward = false;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // Releasing at the forward point below 25 degrees snaps the handle down into battery.
        // Released higher, or anywhere behind the forward point, the handle keeps its state, and
        // FVRUpdate keeps manual mode.
        float forwardZ = GetForwardZ();
        
        // Elegant mechanical reset: if reciprocating handle is released while at the forward battery position (semi-auto mode),
        // it rotates downward and snaps back to the MinRot battery position.
        if (Mathf.Abs(m_currentZ - forwardZ) < 0.005f && m_rotAngle < 25.0f)
        {
            // Captured before the reset so HandleDown plays only if the handle was actually up.
            bool wasTurnedUp = m_handleRotState != 0;
            m_rotAngle = MinRot;
            BoltActionHandle.localEulerAngles = new Vector3(0f, 0f, m_rotAngle);
            m_handleRotState = 0;
            m_lastHandleRotState = 0;
            m_wasCockedOnOpen = false;

            if (UsesHandleLockLatch && HandleLatchVisual != null && Weapon != null)
            {
                m_isLatchDisengaged = false;
                Weapon.SetAnimatedComponent(HandleLatchVisual, LatchEngaged, HandleLatchInterp);
            }

            if (Bolt != null)
            {
                // Hands the bolt back as not held at position 0, ready for semi-auto
                // reciprocation.
                Bolt.UpdateHandleHeldState(false, 0f);
                Bolt.m_curBoltSpeed = 0f;
                Bolt.m_isBoltLocked = false;
            }

            if (wasTurnedUp)
                Weapon.PlayAudioEvent(FirearmAudioEventType.HandleDown, 1.0f);
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();
        // Without a weapon link, nothing below runs.
        if (Weapon == null) return;

        // --- Bolt catch: hold open at the rear when empty ---
        if ((Weapon.Magazine != null && Weapon.Magazine.HasARound()) || 
            (Weapon.Chamber != null && Weapon.Chamber.IsFull) ||
            Weapon.HasExtractedRound())
        {
            // Any round in the magazine or chamber, or an extracted round, clears the catch. With
            // none, the catch engages only when the handle comes within 0.01 of the rear.
            m_isBoltCatchLocked = false;
        }
        else
        {
            float rearZ = GetRearZ();
            if (Mathf.Abs(m_currentZ - rearZ) < 0.01f)
            {
                m_isBoltCatchLocked = true;
            }
        }

        // Dynamic Mode Toggle: Semi-Auto only when handle is in battery AND NOT held by hand!
        bool canBeReciprocating = (m_handleRotState == 0) && !IsHeld;
        // Written only on change, so it is not set every frame.
        if (Weapon.ReciprocatesOnShot != canBeReciprocating)
        {
            Weapon.ReciprocatesOnShot = canBeReciprocating;
        }

        // Debug logging of component states on mode toggle
        if (EnableDebugLogging && m_handleRotState != m_lastLoggedModeState)
        {
            // Logs once per handle state change.
            m_lastLoggedModeState = m_handleRotState;
            Debug.Log("[G41MauserHandle DEBUG] Mode changed -> " + (!canBeReciprocating ? "MANUAL BOLT-ACTION (ReciprocatesOnShot = False)" : "SEMI-AUTO (ReciprocatesOnShot = True)") + " | HandleRotState: " + m_handleRotState, this);
        }

        // Reciprocation Sync
        if (canBeReciprocating)
        {
            if (Bolt != null)
            {
                // Semi-auto: the ClosedBolt runs free on firing.
                Bolt.m_isHandleHeld = false;
            }
        }
        else
        {
            // Manual bolt-action mode: keep the bolt under handle control
            if (Bolt != null)
            {
                // Manual mode: every frame the bolt is marked held, stopped and unlocked, so only
                // the handle moves it.
                Bolt.m_isHandleHeld = true;
                Bolt.m_curBoltSpeed = 0f;
                Bolt.m_isBoltLocked = false;
            }
        }

        // Debug log gun shot state
        if (EnableDebugLogging && Weapon.m_timeSinceFiredShot < 0.05f)
        {
            if (!m_wasShotJustFired)
            {
                // Logs once per shot, treating the first 0.05 seconds after firing as the shot
                // window.
                m_wasShotJustFired = true;
                if (Bolt != null)
                {
                    Debug.Log("[G41MauserHandle DEBUG] SHOT FIRED! ReciprocatesOnShot: " + Weapon.ReciprocatesOnShot + ", Bolt.m_curBoltSpeed: " + Bolt.m_curBoltSpeed + ", Bolt.CurPos: " + Bolt.CurPos + ", Bolt.m_isHandleHeld: " + Bolt.m_isHandleHeld + ", Bolt.m_isBoltLocked: " + Bolt.m_isBoltLocked + ", Bolt.m_boltZ_current: " + Bolt.m_boltZ_current, this);
                }
            }
        }
        else if (m_wasShotJustFired && Weapon.m_timeSinceFiredShot >= 0.05f)
        {
            m_wasShotJustFired = false;
        }

        // Poll vanilla bolt release button integration
        m_isReleaseButtonPressed = Weapon.IsBoltReleaseButtonHeld;
        // Acts only on the press edge; holding the button does not repeat the release.
        if (m_isReleaseButtonPressed && !m_wasReleaseButtonPressed)
        {
            ReleaseBoltCatch();
        }
        m_wasReleaseButtonPressed = m_isReleaseButtonPressed;

        // Animate release device button
        if (ReleaseButtonVisual != null)
        {
            if (Vector3.Distance(m_buttonCurPos, m_buttonTarPos) > 0.0001f)
            {
                // At the default speed of 3 and 90 frames per second, the visual moves about 0.033
                // units per frame.
                m_buttonCurPos = Vector3.MoveTowards(m_buttonCurPos, m_buttonTarPos, Time.deltaTime * ButtonAnimSpeed);
                ReleaseButtonVisual.localPosition = m_buttonCurPos;
            }
            else if (m_buttonTarPos == ReleaseButtonPressed && !m_isReleaseButtonPressed)
            {
                // Once the pressed pose is reached and the button is no longer held, the visual
                // heads back to rest.
                m_buttonTarPos = ReleaseButtonUnpressed;
            }
        }

        // --- Clip use and ejection tracking ---
        if (Weapon.UsesClips && Weapon.ClipTrigger != null)
        {
            float lockZ = GetLockZ();
            // The clip trigger is active only at or behind the lock point; with the defaults that
            // means z ≤ -0.05.
            bool canInsertClip = (m_currentZ <= lockZ);
            if (canInsertClip != Weapon.ClipTrigger.activeSelf)
            {
                Weapon.ClipTrigger.SetActive(canInsertClip);
            }
        }
    }

    public void ReleaseBoltCatch()
    {
        // Does nothing when the catch is not engaged, so no sound or animation plays.
        if (!m_isBoltCatchLocked) return;

        m_isBoltCatchLocked = false;
        // Starts the press animation, which FVRUpdate later returns to rest.
        m_buttonTarPos = ReleaseButtonPressed;

        if (AudEvent_ReleaseButton != null && Weapon != null)
        {
            // A configured handling sound takes priority over the weapon's BoltRelease event.
            Weapon.PlayAudioAsHandling(AudEvent_ReleaseButton, transform.position);
        }
        else if (Weapon != null)
        {
            Weapon.PlayAudioEvent(FirearmAudioEventType.BoltRelease, 1.0f);
        }

        if (EnableDebugLogging && Weapon != null)
        {
            Debug.Log("[G41MauserHandle] Bolt catch released on " + Weapon.gameObject.name, this);
        }
    }

    public bool IsBoltCatchLocked()
    {
        return m_isBoltCatchLocked;
    }

    private float GetForwardZ()
    {
        // Fallbacks of 0, -0.05 and -0.10 keep rear < lock < forward when the points are
        // unassigned.
        return Point_Forward != null ? Point_Forward.localPosition.z : 0f;
    }

    private float GetLockZ()
    {
        return Point_Lock != null ? Point_Lock.localPosition.z : -0.05f;
    }

    private float GetRearZ()
    {
        return Point_Rear != null ? Point_Rear.localPosition.z : -0.10f;
    }

    public bool IsHandleInBattery()
    {
        // State 0 is only set at the forward point, so true means the handle is both down and
        // forward.
        return (m_handleRotState == 0);
    }
}

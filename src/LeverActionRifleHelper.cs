/*
 * Adds lever-action handling on top of a LeverActionFirearm by writing straight into that
 * firearm's lever, racking and hammer fields every frame. Awake finds the firearm, takes over its
 * hammer transform and records rest rotations. Update then runs the stages in a fixed order: a
 * movement gate and a throw remap rewrite the lever values, input handlers change the helper's
 * safety flag and its three-state hammer, UpdateMechanicalState matches that state to the
 * firearm's own cocked flag, and AnimateComponents turns the result into hammer and latch
 * rotations. Every stage reads the safety flag and the half-cock state, and each one holds the
 * lever closed while either is set.
 */
using System;
using FistVR;
using UnityEngine;

/// <summary>
/// LeverActionRifleHelper.cs
/// A lightweight, standalone additive script for Lever Action firearms.
/// Specializes mechanical properties for realistic lever action behavior:
/// dual-notch hammer mechanics, off-hand mechanical safety toggle, custom lever throw curves,
/// and deliberate-movement gates without duplicating ammo or ejection mechanics.
/// </summary>
public class LeverActionRifleHelper : MonoBehaviour
{
    /// <summary>
    /// The helper's own hammer model. Only FullCock is copied into the firearm's m_isHammerCocked;
    /// HalfCock and Uncocked both leave it false.
    /// </summary>
    public enum HammerState
    {
        Uncocked,
        HalfCock,
        FullCock
    }

    /// <summary>
    /// Picks which component of a local Euler rotation ApplyAxisRotation overwrites; the other two
    /// components keep their rest values.
    /// </summary>
    public enum HelperAxis
    {
        X,
        Y,
        Z
    }

    [Header("Component References")]
    [Tooltip("Reference to the LeverActionFirearm. Automatically detected if null.")]
    public LeverActionFirearm Firearm;
    /// <summary>
    /// If this is left empty, Awake copies the firearm's Hammer into it. In both cases the
    /// firearm's own field is null after Awake, so only AnimateComponents rotates this transform.
    /// </summary>
    [Tooltip("Moving hammer transform. Can be assigned here; base firearm's Hammer field is cleared at runtime to prevent conflicts.")]
    public Transform Hammer;
    [Tooltip("Optional rotating safety clasp/latch transform.")]
    public Transform SafetyLatch;

    [Header("Axis Configuration")]
    [Tooltip("Local rotation axis for the hammer.")]
    public HelperAxis HammerAxis = HelperAxis.X;
    [Tooltip("Local rotation axis for the safety latch.")]
    public HelperAxis SafetyAxis = HelperAxis.Z;

    [Header("Hammer Angles")]
    [Tooltip("Rotation angle of the hammer when resting against firing pin.")]
    public float HammerUncockedAngle = 0f;
    [Tooltip("Rotation angle of the hammer in half-cock safety notch.")]
    public float HammerHalfCockAngle = -18f;
    [Tooltip("Rotation angle of the hammer at full cock.")]
    public float HammerFullCockAngle = -36f;
    [Tooltip("Speed of hammer movement in degrees per second.")]
    public float HammerSpeed = 1200f;

    [Header("Safety Configuration")]
    [Tooltip("Enables manual safety toggle.")]
    public bool HasSafetyLatch = true;
    [Tooltip("If true, the weapon spawns with the safety latch engaged.")]
    public bool StartsSafe = false;
    [Tooltip("Rotation angle of the latch when safety is ON.")]
    public float SafetyOnAngle = 30f;
    [Tooltip("Rotation angle of the latch when safety is OFF.")]
    public float SafetyOffAngle = 0f;
    [Tooltip("Speed of safety latch rotation in degrees per second.")]
    public float SafetySpeed = 720f;

    [Header("Lever Movement & Custom Throw")]
    [Tooltip("Physical compression distance required to rack the lever. Vanilla is 0.04. Lowering this prevents shortstroking when holding the gun close.")]
    public float FullRackDistance = 0.026f;
    [Tooltip("Distance in meters hands must move before lever leaves battery. Filters sub-centimeter controller jitter.")]
    public float BatteryDeadzone = 0.012f;
    [Tooltip("Minimum physical off-hand velocity in m/s required to start racking.")]
    public float MinRackingSpeed = 0.2f;
    [Tooltip("Custom lever rotation speed. Vanilla defaults to 700.")]
    public float CustomLeverRotSpeed = 400f;

    [Header("Audio Events")]
    [Tooltip("Sound played when hammer reaches full cock.")]
    public AudioEvent AudEvent_HammerCock;
    [Tooltip("Sound played when hammer reaches half cock.")]
    public AudioEvent AudEvent_HammerHalfCock;
    [Tooltip("Sound played when hammer is manually decocked.")]
    public AudioEvent AudEvent_HammerDecock;
    [Tooltip("Sound played when safety latch is toggled.")]
    public AudioEvent AudEvent_Safety;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    private LeverActionFirearm m_firearm;
    private HammerState m_hammerState = HammerState.Uncocked;
    private bool m_isSafetyEngaged = false;
    
    /// <summary>
    /// Each current angle moves toward its target at a fixed rate per frame. Targets come from
    /// input, or from the lever position while the hammer is uncocked.
    /// </summary>
    private float m_curHammerAngle;
    private float m_tarHammerAngle;
    private float m_curSafetyAngle;
    private float m_tarSafetyAngle;
    /// <summary>
    /// Rest rotations captured in Awake. ApplyAxisRotation starts from these, so the axes it does
    /// not drive never drift.
    /// </summary>
    private Vector3 m_initialSafetyRot;
    private Vector3 m_initialHammerRot;

    /// <summary>
    /// Hold timer and a one-shot flag for the hammer control. A hold longer than 0.35 s decocks
    /// once; a shorter press advances the hammer on release.
    /// </summary>
    private float m_stickHoldTime = 0f;
    private bool m_hasHandledHold = false;
    /// <summary>
    /// The firearm's cocked flag from the previous frame, used to detect when it changes.
    /// </summary>
    private bool m_lastWasHammerCocked = false;
    /// <summary>
    /// Used only to report lever transitions in the debug log.
    /// </summary>
    private LeverActionFirearm.ZPos m_lastLeverPos = LeverActionFirearm.ZPos.Rear;

    private void Awake()
    {
        if (Firearm != null)
        {
            m_firearm = Firearm;
        }
        else
        {
            m_firearm = GetComponent<LeverActionFirearm>();
        }

        if (m_firearm == null)
        {
            Debug.LogError("[LeverActionRifleHelper] Missing LeverActionFirearm on object!");
            return;
        }

        // Clear conflicting hammer reference on firearm and grab it for custom animation
        if (m_firearm.Hammer != null)
        {
            if (Hammer == null)
                Hammer = m_firearm.Hammer;
            // Clearing the firearm's reference hands the hammer transform over to this component's
            // animation.
            m_firearm.Hammer = null;
        }

        // Apply custom rotation speed
        m_firearm.m_leverRotSpeed = CustomLeverRotSpeed;
        // Seeded from the current lever position so the first debug log reports a real transition.
        m_lastLeverPos = m_firearm.m_curLeverPos;

        // The safety can only start engaged when the latch feature is enabled.
        m_isSafetyEngaged = HasSafetyLatch && StartsSafe;

        // Initialize starting positions/rotations
        if (SafetyLatch != null)
        {
            m_initialSafetyRot = SafetyLatch.localEulerAngles;
            // The latch snaps straight to its start angle, so it does not animate in on the first
            // frame.
            m_curSafetyAngle = m_isSafetyEngaged ? SafetyOnAngle : SafetyOffAngle;
            m_tarSafetyAngle = m_curSafetyAngle;
            ApplyAxisRotation(SafetyLatch, SafetyAxis, m_curSafetyAngle, m_initialSafetyRot);
        }

        if (Hammer != null)
        {
            m_initialHammerRot = Hammer.localEulerAngles;
            m_curHammerAngle = HammerUncockedAngle;
            m_tarHammerAngle = HammerUncockedAngle;
            ApplyAxisRotation(Hammer, HammerAxis, m_curHammerAngle, m_initialHammerRot);
        }
    }

    private void Update()
    {
        if (m_firearm == null) return;

        // Order matters. Lever values are gated and remapped before input runs, and the mechanical
        // lock runs after input, so a safety engaged this frame has already pinned m_curLeverRot
        // closed by the time AnimateComponents reads it.
        ApplyDeliberateMovementGate();
        ApplyCustomThrowCurve();
        MonitorLeverStateDebug();

        UpdateSafetyInput();
        UpdateHammerInput();
        UpdateMechanicalState();
        AnimateComponents();
    }

    private void ApplyDeliberateMovementGate()
    {
        // Runs only while a hand holds the foregrip. In the locked states it pins every lever
        // value closed and re-bases the grip distance each frame, so no displacement can build up.
        if (m_firearm.IsHeld && m_firearm.ForeGrip != null && m_firearm.ForeGrip.m_hand != null)
        {
            // Apply movement gate to catch shortstrokes instantly or ignore minor wand vibrations
            if (m_isSafetyEngaged || m_hammerState == HammerState.HalfCock)
            {
                // Block lever rotation
                m_firearm.lastDistanceBetweenGrips = m_firearm.curDistanceBetweenGrips;
                m_firearm.m_rackingDisplacement = 0f;
                m_firearm.m_tarLeverRot = m_firearm.LeverAngleRange.y;
                m_firearm.m_curLeverRot = m_firearm.LeverAngleRange.y;
                m_firearm.m_curLeverPos = LeverActionFirearm.ZPos.Rear;
            }
            else
            {
                FVRViveHand offHand = m_firearm.ForeGrip.m_hand;
                float handVelocity = offHand.Input.VelLinearWorld.magnitude;

                // If lever is at zero battery and handle displacement is tiny, block it until vigorous movement is detected
                if (m_firearm.m_rackingDisplacement < BatteryDeadzone && m_firearm.m_curLeverRot >= m_firearm.LeverAngleRange.y - 5f)
                {
                    // Example with the defaults: a displacement of 0.008 at 0.3 m/s passes, since
                    // it is above 0.005 and the speed is above 0.2, so the lever may move. The
                    // same 0.008 at 0.1 m/s, or 0.003 at any speed, is reset to closed.
                    if (handVelocity < MinRackingSpeed || m_firearm.m_rackingDisplacement < 0.005f)
                    {
                        // Slow drift moves the rest point; a deliberate pull keeps accumulating from it
                        if (handVelocity < MinRackingSpeed || m_firearm.m_rackingDisplacement <= 0f)
                            m_firearm.lastDistanceBetweenGrips = m_firearm.curDistanceBetweenGrips;
                        // A fast pull with a displacement between 0 and 0.005 keeps the old rest
                        // distance, while its lever values are still reset to closed this frame.
                        m_firearm.m_rackingDisplacement = 0f;
                        m_firearm.m_tarLeverRot = m_firearm.LeverAngleRange.y;
                        m_firearm.m_curLeverRot = m_firearm.LeverAngleRange.y;
                        m_firearm.m_curLeverPos = LeverActionFirearm.ZPos.Rear;
                    }
                }
            }
        }
    }

    private void ApplyCustomThrowCurve()
    {
        // Skipped in the locked states, where other stages already hold the lever closed, and when
        // the gun is not held.
        if (m_isSafetyEngaged || m_hammerState == HammerState.HalfCock || !m_firearm.IsHeld)
        {
            return;
        }

        // Cap displacement at FullRackDistance to prevent straining
        if (m_firearm.m_rackingDisplacement > FullRackDistance)
        {
            m_firearm.m_rackingDisplacement = FullRackDistance;
        }

        // Remap vanilla's lerp(open, closed, disp / 0.04) to lerp(open, closed, disp / FullRackDistance)
        float ratio = m_firearm.m_rackingDisplacement / FullRackDistance;
        ratio = Mathf.Clamp01(ratio);

        m_firearm.m_tarLeverRot = Mathf.Lerp(m_firearm.LeverAngleRange.y, m_firearm.LeverAngleRange.x, ratio);

        // These snaps make the lever reach its ends. With the default distance, 0.02548 or more
        // opens it fully, and 0.00052 or less closes it fully.
        if (ratio >= 0.98f)
        {
            m_firearm.m_tarLeverRot = m_firearm.LeverAngleRange.x; // fully open
        }
        else if (ratio <= 0.02f)
        {
            m_firearm.m_tarLeverRot = m_firearm.LeverAngleRange.y; // fully closed/battery
        }
    }

    private void MonitorLeverStateDebug()
    {
        if (!EnableDebugLogging) return;

        // Logs only on a change of lever position, not on every frame.
        if (m_firearm.m_curLeverPos != m_lastLeverPos)
        {
            Debug.Log($"[LeverActionRifleHelper] Lever State: {m_lastLeverPos} -> {m_firearm.m_curLeverPos} | Rot: {m_firearm.m_curLeverRot:F1} | Disp: {m_firearm.m_rackingDisplacement:F3}");
            m_lastLeverPos = m_firearm.m_curLeverPos;
        }
    }

    private void UpdateSafetyInput()
    {
        if (!HasSafetyLatch || !m_firearm.IsHeld || m_firearm.m_hand == null)
        {
            return;
        }

        FVRViveHand hand = m_firearm.m_hand;
        bool safetyTogglePressed = false;

        // Streamlined controls toggle with the A/X button. Classic controls need a touchpad press
        // within 45 degrees of straight up.
        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.AXButtonDown)
            {
                safetyTogglePressed = true;
            }
        }
        else
        {
            if (hand.Input.TouchpadDown && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.up) < 45f)
            {
                safetyTogglePressed = true;
            }
        }

        if (safetyTogglePressed)
        {
            // The toggle is accepted only with the lever at Rear and within 1 degree of its closed
            // angle. For example, a closed angle of 0 with the current rotation at 1.5 rejects it.
            if (m_firearm.m_curLeverPos != LeverActionFirearm.ZPos.Rear || Mathf.Abs(m_firearm.m_curLeverRot - m_firearm.LeverAngleRange.y) > 1f)
            {
                if (EnableDebugLogging)
                {
                    Debug.Log("[LeverActionRifleHelper] Safety toggle rejected: Lever is open.");
                }
            }
            else
            {
                m_isSafetyEngaged = !m_isSafetyEngaged;
                m_tarSafetyAngle = m_isSafetyEngaged ? SafetyOnAngle : SafetyOffAngle;

                // A custom sound is used when one is assigned; otherwise the firearm's stock
                // Safety event plays.
                if (AudEvent_Safety != null)
                    m_firearm.PlayAudioAsHandling(AudEvent_Safety, transform.position);
                else
                    m_firearm.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);

                if (EnableDebugLogging)
                {
                    Debug.Log($"[LeverActionRifleHelper] Safety Engaged: {m_isSafetyEngaged}");
                }
            }
        }
    }

    private void UpdateHammerInput()
    {
        // The timer resets when the gun is not held, so a hold cannot carry over into the next
        // grab.
        if (!m_firearm.IsHeld || m_firearm.m_hand == null)
        {
            m_stickHoldTime = 0f;
            m_hasHandledHold = false;
            return;
        }

        FVRViveHand hand = m_firearm.m_hand;

        if (hand.IsInStreamlinedMode)
        {
            // In streamlined mode any touchpad press counts; no direction is checked.
            if (hand.Input.TouchpadPressed)
            {
                // Time accumulates while the press lasts. At 90 fps, the 0.35 s threshold is
                // crossed after about 32 frames, and the flag then stops a second decock in the
                // same hold.
                m_stickHoldTime += Time.deltaTime;
                if (m_stickHoldTime > 0.35f && !m_hasHandledHold)
                {
                    m_hasHandledHold = true;
                    DecockHammer();
                }
            }
            if (hand.Input.TouchpadUp)
            {
                // A short tap advances the hammer one notch on release. Releasing a long hold only
                // clears the timer.
                if (m_stickHoldTime <= 0.35f && !m_hasHandledHold)
                {
                    AdvanceHammer();
                }
                m_stickHoldTime = 0f;
                m_hasHandledHold = false;
            }
        }
        else
        {
            // Classic mode needs the touchpad pressed within 45 degrees of straight down. Spinning
            // is cleared on every frame of that press.
            if (hand.Input.TouchpadPressed && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.down) < 45f)
            {
                m_stickHoldTime += Time.deltaTime;
                m_firearm.m_isSpinning = false;
                if (m_stickHoldTime > 0.35f && !m_hasHandledHold)
                {
                    m_hasHandledHold = true;
                    DecockHammer();
                }
            }
            if (hand.Input.TouchpadUp)
            {
                // On release the pad must still point down, so a press that slides off its
                // direction advances nothing.
                if (m_stickHoldTime <= 0.35f && !m_hasHandledHold && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.down) < 45f)
                {
                    AdvanceHammer();
                }
                m_stickHoldTime = 0f;
                m_hasHandledHold = false;
            }
        }
    }

    private void AdvanceHammer()
    {
        // Stepping one notch per call stops at FullCock. The safety blocks advancing but not
        // decocking.
        if (m_isSafetyEngaged) return;

        if (m_hammerState == HammerState.Uncocked)
        {
            m_hammerState = HammerState.HalfCock;
            // Half-cock keeps the firearm's flag false, so that flag is true only at full cock.
            m_firearm.m_isHammerCocked = false;

            if (AudEvent_HammerHalfCock != null)
                m_firearm.PlayAudioAsHandling(AudEvent_HammerHalfCock, transform.position);
            else
                m_firearm.PlayAudioEvent(FirearmAudioEventType.TriggerReset, 1f);

            if (EnableDebugLogging) Debug.Log("[LeverActionRifleHelper] Hammer advanced to Half-Cock.");
        }
        else if (m_hammerState == HammerState.HalfCock)
        {
            m_hammerState = HammerState.FullCock;
            m_firearm.m_isHammerCocked = true;

            if (AudEvent_HammerCock != null)
                m_firearm.PlayAudioAsHandling(AudEvent_HammerCock, transform.position);
            else
                m_firearm.PlayAudioEvent(FirearmAudioEventType.CatchOnSlide, 1f);

            if (EnableDebugLogging) Debug.Log("[LeverActionRifleHelper] Hammer advanced to Full-Cock.");
        }
    }

    private void DecockHammer()
    {
        // Decocking from either cocked notch returns the hammer to Uncocked; an already uncocked
        // hammer gets no sound.
        if (m_hammerState == HammerState.FullCock || m_hammerState == HammerState.HalfCock)
        {
            m_hammerState = HammerState.Uncocked;
            m_firearm.m_isHammerCocked = false;

            if (AudEvent_HammerDecock != null)
                m_firearm.PlayAudioAsHandling(AudEvent_HammerDecock, transform.position);
            else
                m_firearm.PlayAudioEvent(FirearmAudioEventType.TriggerReset, 1f);

            if (EnableDebugLogging) Debug.Log("[LeverActionRifleHelper] Hammer decocked to Uncocked.");
        }
    }

    private void UpdateMechanicalState()
    {
        // When the firearm's flag turns true, whether set by AdvanceHammer or by the firearm
        // itself, the state becomes FullCock, even from HalfCock.
        if (m_firearm.m_isHammerCocked && !m_lastWasHammerCocked)
        {
            m_hammerState = HammerState.FullCock;
        }
        else if (!m_firearm.m_isHammerCocked && m_lastWasHammerCocked)
        {
            if (m_hammerState == HammerState.FullCock)
            {
                m_hammerState = HammerState.Uncocked;
            }
        }
        // Stored after the comparison, so each change of the flag is handled once.
        m_lastWasHammerCocked = m_firearm.m_isHammerCocked;

        // Block input when safety is engaged or hammer is at half-cock
        if (m_isSafetyEngaged)
        {
            m_firearm.m_hasTriggeredUpSinceBegin = false;
            m_firearm.m_tarLeverRot = m_firearm.LeverAngleRange.y;
            m_firearm.m_curLeverRot = m_firearm.LeverAngleRange.y;
            m_firearm.m_rackingDisplacement = 0f;
        }

        // Half-cock leaves m_curLeverRot alone here; the movement gate pins it while a hand is on
        // the foregrip.
        if (m_hammerState == HammerState.HalfCock)
        {
            m_firearm.m_hasTriggeredUpSinceBegin = false;
            m_firearm.m_tarLeverRot = m_firearm.LeverAngleRange.y;
            m_firearm.m_rackingDisplacement = 0f;
        }
    }

    private void AnimateComponents()
    {
        // Animate standalone hammer
        if (Hammer != null)
        {
            if (m_hammerState == HammerState.FullCock)
            {
                m_tarHammerAngle = HammerFullCockAngle;
            }
            else if (m_hammerState == HammerState.HalfCock)
            {
                m_tarHammerAngle = HammerHalfCockAngle;
            }
            else
            {
                // While uncocked, the hammer follows the lever. Example: a lever halfway open
                // gives a ratio of 0.5, so the target is -18 with the default angles.
                float ratio = Mathf.InverseLerp(m_firearm.LeverAngleRange.y, m_firearm.LeverAngleRange.x, m_firearm.m_curLeverRot);
                m_tarHammerAngle = Mathf.Lerp(HammerUncockedAngle, HammerFullCockAngle, ratio);
            }

            // The angle moves at a capped rate. At 1200 degrees per second and 90 fps, the hammer
            // moves about 13.3 degrees per frame.
            m_curHammerAngle = Mathf.MoveTowards(m_curHammerAngle, m_tarHammerAngle, Time.deltaTime * HammerSpeed);
            ApplyAxisRotation(Hammer, HammerAxis, m_curHammerAngle, m_initialHammerRot);
        }

        // Animate safety latch
        if (SafetyLatch != null)
        {
            // The latch is rewritten only while it is more than 0.01 degrees from its target.
            if (Mathf.Abs(m_tarSafetyAngle - m_curSafetyAngle) > 0.01f)
            {
                m_curSafetyAngle = Mathf.MoveTowards(m_curSafetyAngle, m_tarSafetyAngle, Time.deltaTime * SafetySpeed);
                ApplyAxisRotation(SafetyLatch, SafetyAxis, m_curSafetyAngle, m_initialSafetyRot);
            }
        }
    }

    private void ApplyAxisRotation(Transform t, HelperAxis axis, float angle, Vector3 initialEuler)
    {
        // Example: a rest rotation of (10, 20, 30) with axis Y and angle 5 becomes (10, 5, 30).
        Vector3 rot = initialEuler;
        if (axis == HelperAxis.X) rot.x = angle;
        else if (axis == HelperAxis.Y) rot.y = angle;
        else rot.z = angle;
        t.localEulerAngles = rot;
    }
}

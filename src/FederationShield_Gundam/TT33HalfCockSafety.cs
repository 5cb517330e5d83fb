/*
 * Adds a half-cock notch to a Handgun by keeping its own three-state hammer value and pushing it
 * into the gun's private hammer-cocked and slide-lock flags through reflection. Each frame, Update
 * first syncs that value from the gun's hammer flag, except while half-cocked. It then reads
 * touchpad input and routes every step through SetState and ApplyState. Streamlined mode uses
 * press-and-hold; classic mode uses a vertical swipe on the right of the pad. While half-cocked,
 * LateUpdate re-poses the hammer, trigger and slide every frame. Awake saves the gun's safety
 * settings and disables the cocked-hammer requirement; OnDisable restores them and releases the
 * slide lock, and OnEnable reapplies both.
 */
using System;
using System.Reflection;
using UnityEngine;
using FistVR;

// ==============================================================================
// Half-cock hammer notch for handguns, using reflection to drive private hammer
// and slide lock state.
// ==============================================================================
public class TT33HalfCockSafety : MonoBehaviour
{
    /// <summary>
    /// Values run from hammer forward to hammer back. The classic swipe only moves between
    /// neighbouring values, while the streamlined long press jumps straight from FullCock to
    /// Uncocked.
    /// </summary>
    public enum HammerState
    {
        Uncocked = 0,
        HalfCock = 1,
        FullCock = 2
    }

    [Header("Handgun References")]
    [Tooltip("Parent Handgun component.")]
    public Handgun Gun;
    [Tooltip("If true, entering half-cock will also move the gun physical safety lever into safe.")]
    public bool SyncManualSafetyWithHalfCock = false;

    /// <summary>
    /// The half-cock angle is written only on the gun's HammerAxis, with the other two Euler
    /// components set to zero, in LateUpdate.
    /// </summary>
    [Header("Half-Cock Configuration")]
    [Tooltip("Rotation angle of the hammer in the half-cock notch.")]
    public float Hammer_Rot_Halfcocked = 25f;

    /// <summary>
    /// Compared against time accumulated with Time.deltaTime while the touchpad stays pressed. At
    /// the default 0.4, holding for about 24 frames at 60 fps triggers the de-cock, and releasing
    /// earlier counts as a short click.
    /// </summary>
    [Tooltip("Duration in seconds to hold the thumbstick down in Streamlined mode for a long press.")]
    public float StreamlinedHoldThreshold = 0.4f;

    /// <summary>
    /// Read only in Awake as the starting state. Afterwards m_currentState is authoritative and
    /// this field is just overwritten as a mirror, so editing it at runtime has no effect.
    /// </summary>
    [Tooltip("Current operational hammer state.")]
    public HammerState CurrentState = HammerState.Uncocked;

    /// <summary>
    /// Copy of Gun taken in Awake; every other method uses this reference, so assigning Gun after
    /// Awake is not picked up.
    /// </summary>
    private Handgun m_gun;

    // Reflection fields to read/set private states safely
    private FieldInfo m_slideLockMechField;
    private FieldInfo m_hammerCockedField;
    /// <summary>
    /// A name that does not exist on the type yields null, and each helper checks for null before
    /// reading or writing.
    /// </summary>
    private FieldInfo m_slideZCurrentField;

    // Input tracking fields
    private HammerState m_currentState = HammerState.Uncocked;
    /// <summary>
    /// Streamlined press state: the timer counts the current hold, and m_longPressExecuted stops
    /// the long press from firing twice and suppresses the short-click action on release.
    /// </summary>
    private float m_stickHoldTimer = 0f;
    private bool m_isHoldingStick = false;
    private bool m_longPressExecuted = false;

    // Safety requirements disabling
    private bool m_origDoesSafetyLockSlide;
    /// <summary>
    /// Captured once in Awake, guarded by m_hasStoredGunSettings, so OnDisable can put the
    /// originals back however many times the component is toggled.
    /// </summary>
    private bool m_origDoesSafetyRequireCockedHammer;
    private bool m_hasStoredGunSettings = false;

    // Trigger window swipe tracking variables
    private float m_lastTouchpadY = 0f;
    /// <summary>
    /// Classic swipe state: m_lastTouchpadY is the baseline for the next step and is reset each
    /// time a step fires. m_isDecockingWithTrigger records whether the trigger was past 0.2 when
    /// the swipe began.
    /// </summary>
    private bool m_isSwipingHammer = false;
    private bool m_isDecockingWithTrigger = false;

    private void Awake()
    {
        if (Gun == null)
        {
            // Falls back only to a Handgun on this same GameObject, not to parents.
            Gun = GetComponent<Handgun>();
        }
        m_gun = Gun;

        if (m_gun != null && !m_hasStoredGunSettings)
        {
            m_origDoesSafetyLockSlide = m_gun.DoesSafetyLockSlide;
            m_origDoesSafetyRequireCockedHammer = m_gun.DoesSafetyRequireCockedHammer;
            m_hasStoredGunSettings = true;

            // Disable standard safety requirements to decouple safety from hammer state
            m_gun.DoesSafetyRequireCockedHammer = false;
        }

        // GetField returns null for an absent name rather than throwing; the catch resets all
        // three fields together so no partial set remains.
        try
        {
            m_slideLockMechField = typeof(Handgun).GetField("m_isSlideLockMechanismEngaged", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            m_hammerCockedField = typeof(Handgun).GetField("m_isHammerCocked", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            m_slideZCurrentField = typeof(HandgunSlide).GetField("m_slideZ_current", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        }
        catch (Exception)
        {
            m_slideLockMechField = null;
            m_hammerCockedField = null;
            m_slideZCurrentField = null;
        }

        // With isInit true, ApplyState sets flags and poses without calling CockHammer or
        // DeCockHammer and without playing the half-cock sound.
        m_currentState = CurrentState;
        ApplyState(m_currentState, isInit: true);
    }

    private void OnEnable()
    {
        // Reapply what OnDisable restored or released
        if (m_gun != null && m_hasStoredGunSettings)
        {
            m_gun.DoesSafetyRequireCockedHammer = false;
        }

        // Awake runs before the first OnEnable, so m_currentState is already set here. Re-engaging
        // the lock keeps a half-cocked slide held after a disable/enable cycle, since OnDisable
        // cleared it.
        if (m_currentState == HammerState.HalfCock)
        {
            SetInternalSlideLockState(true);
        }
    }

    private void OnDisable()
    {
        // Input tracking is cleared so a press or swipe in progress at disable cannot complete
        // after re-enabling; m_currentState is kept.
        m_stickHoldTimer = 0f;
        m_isHoldingStick = false;
        m_longPressExecuted = false;
        m_isSwipingHammer = false;
        m_isDecockingWithTrigger = false;

        // Restore standard properties to the gun
        if (m_gun != null && m_hasStoredGunSettings)
        {
            m_gun.DoesSafetyLockSlide = m_origDoesSafetyLockSlide;
            m_gun.DoesSafetyRequireCockedHammer = m_origDoesSafetyRequireCockedHammer;
        }

        // Release slide lock by setting boolean to false
        SetInternalSlideLockState(false);
    }

    private void Update()
    {
        // While the gun is not held, press and swipe tracking is cleared so input starts fresh on
        // the next grab.
        if (m_gun == null || !m_gun.IsHeld || m_gun.m_hand == null)
        {
            m_stickHoldTimer = 0f;
            m_isHoldingStick = false;
            m_longPressExecuted = false;
            m_isSwipingHammer = false;
            return;
        }

        FVRViveHand hand = m_gun.m_hand;
        bool isBaseHammerCocked = GetIsHammerCocked();

        // Polling sync: when the user transitions the gun manually (e.g. double-actioning
        // the trigger), check and sync state boolean.
        if (m_currentState != HammerState.HalfCock)
        {
            // Half-cock is left out of this sync because ApplyState clears the gun's cocked flag
            // in that state, and the notch must not be read back as Uncocked. Example: in
            // FullCock, if the gun's flag turns false, the next frame moves the state to Uncocked
            // and reapplies that pose.
            if (isBaseHammerCocked && m_currentState != HammerState.FullCock)
            {
                m_currentState = HammerState.FullCock;
                CurrentState = m_currentState;
                ApplyState(m_currentState, isInit: false);
            }
            else if (!isBaseHammerCocked && m_currentState == HammerState.FullCock)
            {
                m_currentState = HammerState.Uncocked;
                CurrentState = m_currentState;
                ApplyState(m_currentState, isInit: false);
            }
        }

        // Only one control scheme runs per frame, chosen from the hand's current mode.
        if (hand.IsInStreamlinedMode)
        {
            HandleStreamlinedInput(hand);
        }
        else
        {
            HandleClassicInput(hand);
        }
    }

    /// <summary>
    /// Runs after every Update, so the half-cock pose written here is what gets rendered,
    /// overriding any hammer, trigger or slide transform set earlier in the frame.
    /// </summary>
    private void LateUpdate()
    {
        if (m_gun == null)
        {
            return;
        }

        // Ensure visual representation stays clamped inside half-cock notch angles
        if (m_currentState == HammerState.HalfCock)
        {
            // Force hammer visual angle
            if (m_gun.Hammer != null)
            {
                // Only the component for HammerAxis is non-zero; any axis other than X or Y takes
                // the last branch.
                Vector3 targetRot = Vector3.zero;
                if (m_gun.HammerAxis == FVRPhysicalObject.Axis.X)
                {
                    targetRot.x = Hammer_Rot_Halfcocked;
                }
                else if (m_gun.HammerAxis == FVRPhysicalObject.Axis.Y)
                {
                    targetRot.y = Hammer_Rot_Halfcocked;
                }
                else
                {
                    targetRot.z = Hammer_Rot_Halfcocked;
                }
                m_gun.Hammer.localEulerAngles = targetRot;
            }

            // Force trigger visual angle to unheld resting state
            if (m_gun.Trigger != null)
            {
                // Uses the gun's TriggerUnheld angle so the trigger sits at rest while the notch
                // holds.
                Vector3 targetRot = Vector3.zero;
                if (m_gun.TriggerAxis == FVRPhysicalObject.Axis.X)
                {
                    targetRot.x = m_gun.TriggerUnheld;
                }
                else if (m_gun.TriggerAxis == FVRPhysicalObject.Axis.Y)
                {
                    targetRot.y = m_gun.TriggerUnheld;
                }
                else
                {
                    targetRot.z = m_gun.TriggerUnheld;
                }
                m_gun.Trigger.localEulerAngles = targetRot;
            }

            // Clamp Z translation (linear slide travel movement) to prevent travel
            if (m_gun.Slide != null && m_gun.Slide.Point_Slide_Forward != null)
            {
                // Only Z is replaced, pinning the slide to the forward point's depth while X and Y
                // stay as they are.
                Vector3 localPos = m_gun.Slide.transform.localPosition;
                m_gun.Slide.transform.localPosition = new Vector3(localPos.x, localPos.y, m_gun.Slide.Point_Slide_Forward.localPosition.z);
            }
        }
    }

    private void HandleStreamlinedInput(FVRViveHand hand)
    {
        // A fresh press restarts the hold timer and clears the long-press flag.
        if (hand.Input.TouchpadDown)
        {
            m_isHoldingStick = true;
            m_stickHoldTimer = 0f;
            m_longPressExecuted = false;
        }

        if (m_isHoldingStick && hand.Input.TouchpadPressed)
        {
            m_stickHoldTimer += Time.deltaTime;
            // The long press acts from HalfCock or FullCock. In Uncocked it does nothing, but the
            // flag is still set, so the later release is not treated as a click.
            if (!m_longPressExecuted && m_stickHoldTimer >= StreamlinedHoldThreshold)
            {
                m_longPressExecuted = true;

                // Long Press to de-cock from half or full to uncocked
                if (m_currentState == HammerState.HalfCock)
                {
                    SetState(HammerState.Uncocked, hand);
                }
                else if (m_currentState == HammerState.FullCock)
                {
                    SetState(HammerState.Uncocked, hand);
                }
            }
        }

        if (m_isHoldingStick && hand.Input.TouchpadUp)
        {
            // Short click cycle: Uncocked goes to HalfCock, HalfCock to FullCock, and FullCock
            // back to HalfCock, so a click never de-cocks fully.
            if (!m_longPressExecuted)
            {
                // Short click actions
                if (m_currentState == HammerState.Uncocked)
                {
                    SetState(HammerState.HalfCock, hand);
                }
                else if (m_currentState == HammerState.HalfCock)
                {
                    SetState(HammerState.FullCock, hand);
                }
                else if (m_currentState == HammerState.FullCock)
                {
                    SetState(HammerState.HalfCock, hand);
                }
            }

            m_isHoldingStick = false;
            m_longPressExecuted = false;
            m_stickHoldTimer = 0f;
        }
    }

    private void HandleClassicInput(FVRViveHand hand)
    {
        Vector2 touchAxes = hand.Input.TouchpadAxes;

        if (hand.Input.TouchpadDown)
        {
            // A swipe begins only when the pad is touched down away from the centre (magnitude
            // over 0.2) and within 45 degrees of straight right, i.e. on the right side of the
            // pad.
            if (touchAxes.magnitude > 0.2f && Vector2.Angle(touchAxes, Vector2.right) <= 45f)
            {
                m_isSwipingHammer = true;
                m_lastTouchpadY = touchAxes.y;
                m_isDecockingWithTrigger = hand.Input.TriggerFloat > 0.2f;
            }
        }

        if (m_isSwipingHammer && hand.Input.TouchpadPressed)
        {
            // Example: starting at y 0.3 and sliding to 0.1 gives deltaY -0.2, so Uncocked becomes
            // HalfCock and the baseline moves to 0.1. Sliding on to -0.1 gives another -0.2, and
            // HalfCock becomes FullCock. FullCock has no further downward step.
            float deltaY = touchAxes.y - m_lastTouchpadY;

            // Swipe down steps the hammer toward full cock
            if (deltaY <= -0.15f)
            {
                if (m_currentState == HammerState.Uncocked)
                {
                    SetState(HammerState.HalfCock, hand);
                }
                else if (m_currentState == HammerState.HalfCock)
                {
                    SetState(HammerState.FullCock, hand);
                }

                m_lastTouchpadY = touchAxes.y;
            }
            // Swipe up de-cocks step by step while the trigger is held
            else if (deltaY >= 0.15f)
            {
                // Must be actively holding trigger to execute the decock swipe
                if (m_isDecockingWithTrigger || hand.Input.TriggerFloat > 0.2f)
                {
                    // The trigger may have been held at swipe start or only now. Without either,
                    // an upward move leaves the baseline unchanged, so the distance keeps adding
                    // up until the trigger is pressed.
                    if (m_currentState == HammerState.FullCock)
                    {
                        SetState(HammerState.HalfCock, hand);
                    }
                    else if (m_currentState == HammerState.HalfCock)
                    {
                        SetState(HammerState.Uncocked, hand);
                    }

                    m_lastTouchpadY = touchAxes.y;
                }
            }
        }

        // Release ends the swipe; a new one needs another touch-down on the right side.
        if (hand.Input.TouchpadUp)
        {
            m_isSwipingHammer = false;
            m_isDecockingWithTrigger = false;
        }
    }

    // Public API to apply state directly.
    public void SetState(HammerState newState, FVRViveHand hand = null)
    {
        // Requesting the current state returns here, so no flags change, no sound plays and no
        // haptic pulse is sent.
        if (m_currentState == newState)
        {
            return;
        }

        // Both the private and public copies are updated before ApplyState, so next frame's Update
        // polling compares against the new state.
        m_currentState = newState;
        CurrentState = newState;
        ApplyState(newState, isInit: false);

        // Play haptic feedback on hand controller
        if (hand != null && hand.Buzzer != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    private void ApplyState(HammerState state, bool isInit)
    {
        if (m_gun == null)
        {
            return;
        }

        switch (state)
        {
            // Uncocked releases the slide lock and clears the cocked flag before DeCockHammer, and
            // turns the manual safety off when syncing is enabled.
            case HammerState.Uncocked:
                SetInternalSlideLockState(false);
                SetInternalHammerCocked(false);

                // Handle synchronized physical manual safety if enabled
                if (SyncManualSafetyWithHalfCock && m_gun.HasSafety)
                {
                    m_gun.SetSafetyState(false);
                }

                // Visually rotate hammer physically
                if (m_gun.Hammer != null)
                {
                    Vector3 targetRot = Vector3.zero;
                    if (m_gun.HammerAxis == FVRPhysicalObject.Axis.X)
                    {
                        targetRot.x = m_gun.HammerForward;
                    }
                    else if (m_gun.HammerAxis == FVRPhysicalObject.Axis.Y)
                    {
                        targetRot.y = m_gun.HammerForward;
                    }
                    else
                    {
                        targetRot.z = m_gun.HammerForward;
                    }
                    m_gun.Hammer.localEulerAngles = targetRot;
                }

                // DeCockHammer is skipped during Awake, so initialisation does not run the gun's
                // decock routine.
                if (!isInit)
                {
                    // Routine standard decock sequence
                    m_gun.DeCockHammer(false, false);
                }
                break;

            // HalfCock engages the slide lock but keeps the hammer flag false; the hammer angle is
            // left to LateUpdate rather than set here.
            case HammerState.HalfCock:
                SetInternalSlideLockState(true);
                SetInternalHammerCocked(false);

                if (SyncManualSafetyWithHalfCock && m_gun.HasSafety)
                {
                    m_gun.SetSafetyState(true);
                }

                // Break hand interactions and lock positions on slides
                if (m_gun.Slide != null)
                {
                    // A slide in the hand is released first. Its position enums and private Z
                    // value are then forced to the forward point, matching where LateUpdate pins
                    // the transform.
                    if (m_gun.Slide.IsHeld)
                    {
                        m_gun.Slide.ForceBreakInteraction();
                    }

                    m_gun.Slide.CurPos = HandgunSlide.SlidePos.Forward;
                    m_gun.Slide.LastPos = HandgunSlide.SlidePos.Forward;

                    // Access and assign private m_slideZ_current
                    if (m_slideZCurrentField != null && m_gun.Slide.Point_Slide_Forward != null)
                    {
                        try
                        {
                            m_slideZCurrentField.SetValue(m_gun.Slide, m_gun.Slide.Point_Slide_Forward.localPosition.z);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // The Safety audio event doubles as the notch click and is skipped during
                // initialisation.
                if (!isInit)
                {
                    // Click sound feedback for half-cocking
                    m_gun.PlayAudioEvent(FirearmAudioEventType.Safety, 1f);
                }
                break;

            // FullCock sets the cocked flag directly and then, outside Awake, also calls
            // CockHammer(true).
            case HammerState.FullCock:
                SetInternalSlideLockState(false);
                SetInternalHammerCocked(true);

                if (SyncManualSafetyWithHalfCock && m_gun.HasSafety)
                {
                    m_gun.SetSafetyState(false);
                }

                // Visually rotate hammer to rearward position
                if (m_gun.Hammer != null)
                {
                    Vector3 targetRot = Vector3.zero;
                    if (m_gun.HammerAxis == FVRPhysicalObject.Axis.X)
                    {
                        targetRot.x = m_gun.HammerRearward;
                    }
                    else if (m_gun.HammerAxis == FVRPhysicalObject.Axis.Y)
                    {
                        targetRot.y = m_gun.HammerRearward;
                    }
                    else
                    {
                        targetRot.z = m_gun.HammerRearward;
                    }
                    m_gun.Hammer.localEulerAngles = targetRot;
                }

                if (!isInit)
                {
                    // Full cock triggers standard cocking mechanics
                    m_gun.CockHammer(true);
                }
                break;
        }
    }

    private bool GetIsHammerCocked()
    {
        if (m_hammerCockedField != null && m_gun != null)
        {
            try
            {
                // A failed or absent lookup reads as false, which the Update polling treats as an
                // uncocked hammer.
                return (bool)m_hammerCockedField.GetValue(m_gun);
            }
            catch (Exception)
            {
                return false;
            }
        }
        return false;
    }

    private void SetInternalHammerCocked(bool isCocked)
    {
        if (m_hammerCockedField != null && m_gun != null)
        {
            try
            {
                m_hammerCockedField.SetValue(m_gun, isCocked);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Like SetInternalHammerCocked, this does nothing when the field was not found or the write
    /// throws, so state changes still proceed on the component's own value.
    /// </summary>
    private void SetInternalSlideLockState(bool isLocked)
    {
        if (m_slideLockMechField != null && m_gun != null)
        {
            try
            {
                m_slideLockMechField.SetValue(m_gun, isLocked);
            }
            catch (Exception)
            {
            }
        }
    }
}

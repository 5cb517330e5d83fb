/*
 * Lets a second hand grip the blade of a sword that is already held, and steer the sword with it.
 * While the grip is active, each physics tick aims the sword from the hilt hand toward the blade
 * hand. The result goes into the sword's PivotLockPos and PivotLockRot. BeginInteraction starts
 * the grip only while the sword is held, caches the sword's pose-override local position once and
 * sets IsPivotLocked. EndHalfSwording clears the lock and is reached from ending the grip, a
 * forced break, destruction, or losing either hand. If the hilt hand lets go while the blade is
 * still gripped, the sword passes to the blade hand.
 */
using UnityEngine;
using FistVR;

public class HalfSwordGrip : FVRInteractiveObject
{
    [Tooltip("Reference to the parent sword FVRPhysicalObject. If unassigned, automatically resolves in parent hierarchy.")]
    public FVRPhysicalObject PrimaryObject;

    [Tooltip("Local direction vector of the blade on the sword prefab (e.g., 0,0,1 for +Z, or 0,0,-1 for -Z).")]
    public Vector3 BladeLocalAxis = new Vector3(0f, 0f, 1f);

    [Tooltip("Inverts the calculated blade forward vector. Enable this if grabbing the blade makes the sword point backwards.")]
    public bool InvertBladeDirection = false;

    [Tooltip("Rotational smoothing speed applied between controller poses (0 for raw instant tracking, higher for smoothed).")]
    public float TrackingDamping = 30f;

    [Tooltip("Audio played when gripping the blade to half-sword.")]
    public AudioEvent AudioGrabBlade;
    [Tooltip("Audio played when releasing the blade from half-sword.")]
    public AudioEvent AudioReleaseBlade;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// True from BeginInteraction until EndHalfSwording. It gates the per-tick pose work and makes
    /// the cleanup in EndHalfSwording run only once.
    /// </summary>
    private bool m_isHalfSwordingActive = false;
    /// <summary>
    /// Pose-override local position taken on the first grab. FVRFixedUpdate rotates it to offset
    /// the pivot, so the hilt hand stays on the grip point as the sword turns.
    /// </summary>
    private Vector3 m_cachedLocalPoseOverride = Vector3.zero;
    /// <summary>
    /// Set once and never cleared, so later changes to PoseOverride are not picked up.
    /// </summary>
    private bool m_hasCachedPoseOverride = false;

    public bool IsHalfSwording
    {
        get { return m_isHalfSwordingActive; }
    }

    public override void Awake()
    {
        base.Awake();

        if (PrimaryObject == null)
        {
            PrimaryObject = GetComponentInParent<FVRPhysicalObject>();
        }

        if (PrimaryObject == null)
        {
            Debug.LogError("[HalfSwordGrip] Missing mandatory PrimaryObject reference on parent hierarchy.");
            enabled = false;
            return;
        }

        // A near-zero axis would give LookRotation in FVRFixedUpdate no direction, so it falls
        // back to +Z.
        if (BladeLocalAxis.sqrMagnitude < 0.001f)
        {
            BladeLocalAxis = Vector3.forward;
        }
        else
        {
            BladeLocalAxis = BladeLocalAxis.normalized;
        }
    }

    public override bool IsInteractable()
    {
        if (PrimaryObject == null)
            return false;

        // The blade can only be grabbed as a second hand while some hand holds the sword itself.
        return PrimaryObject.IsHeld && PrimaryObject.m_hand != null && base.IsInteractable();
    }

    public override bool IsDistantGrabbable()
    {
        return false;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);

        // The base grab has already happened, so calling EndInteraction here releases it straight
        // away.
        if (PrimaryObject == null || !PrimaryObject.IsHeld || PrimaryObject.m_hand == null)
        {
            this.EndInteraction(hand);
            return;
        }

        if (!m_hasCachedPoseOverride)
        {
            if (PrimaryObject.PoseOverride != null)
            {
                m_cachedLocalPoseOverride = PrimaryObject.PoseOverride.localPosition;
            }
            else
            {
                m_cachedLocalPoseOverride = Vector3.zero;
            }
            m_hasCachedPoseOverride = true;
        }

        m_isHalfSwordingActive = true;
        // Set before the first fixed tick writes PivotLockPos and PivotLockRot.
        PrimaryObject.IsPivotLocked = true;

        if (AudioGrabBlade != null)
        {
            SM.PlayGenericSound(AudioGrabBlade, hand.Input.Pos);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[HalfSwordGrip] Half-swording engaged. IsPivotLocked set to true.");
        }
    }

    public override void FVRFixedUpdate()
    {
        base.FVRFixedUpdate();

        if (!m_isHalfSwordingActive)
            return;

        // The hilt hand is gone. If the blade is still held, the sword is handed over to the blade
        // hand instead of dropping.
        if (PrimaryObject == null || !PrimaryObject.IsHeld || PrimaryObject.m_hand == null)
        {
            if (this.IsHeld && m_hand != null && PrimaryObject != null)
            {
                // The hand is captured first because the two calls below end this grip.
                FVRViveHand bladeHand = m_hand;
                this.EndHalfSwording();
                this.ForceBreakInteraction();
                PrimaryObject.BeginInteraction(bladeHand);
                bladeHand.ForceSetInteractable(PrimaryObject);

                if (EnableDebugLogging)
                {
                    Debug.Log("[HalfSwordGrip] Main hilt released. Transferred sword ownership to blade hand.");
                }
            }
            else
            {
                this.EndHalfSwording();
            }
            return;
        }

        if (!this.IsHeld || m_hand == null)
        {
            this.EndHalfSwording();
            return;
        }

        Vector3 mainHandPos = PrimaryObject.m_hand.Input.Pos;
        Vector3 bladeHandPos = m_hand.Input.Pos;

        Vector3 bladeVector = bladeHandPos - mainHandPos;

        // 0.0025 is 0.05 squared. With the hands under 5 cm apart, the last pivot pose is kept
        // rather than aiming along an unstable direction.
        if (bladeVector.sqrMagnitude < 0.0025f)
        {
            return;
        }

        Vector3 targetForward = bladeVector.normalized;

        if (InvertBladeDirection)
        {
            targetForward = -targetForward;
        }

        Vector3 mainHandUp = PrimaryObject.m_hand.Input.Up;
        // The roll comes from the hilt hand's up vector, flattened perpendicular to the blade.
        Vector3 projectedUp = Vector3.ProjectOnPlane(mainHandUp, targetForward);
        Vector3 targetUp;

        // 0.01 is 0.1 squared. This test fails when the hand's up vector lies nearly along the
        // blade, and then the hand's right vector is tried.
        if (projectedUp.sqrMagnitude > 0.01f)
        {
            targetUp = projectedUp.normalized;
        }
        else
        {
            Vector3 mainHandRight = PrimaryObject.m_hand.Input.Right;
            Vector3 projectedRight = Vector3.ProjectOnPlane(mainHandRight, targetForward);
            if (projectedRight.sqrMagnitude > 0.01f)
            {
                // Cross(forward, right) gives an up vector perpendicular to both.
                targetUp = Vector3.Cross(targetForward, projectedRight.normalized);
            }
            else
            {
                targetUp = Vector3.up;
            }
        }

        Quaternion twistRot = Quaternion.LookRotation(targetForward, targetUp);
        // Maps BladeLocalAxis onto targetForward. For example, with (0,0,-1) LookRotation is 180°
        // about Y, its inverse is also 180°, and local -Z ends up along targetForward.
        Quaternion bladeCorrection = Quaternion.Inverse(Quaternion.LookRotation(BladeLocalAxis, Vector3.up));
        Quaternion finalTargetWorldRot = twistRot * bladeCorrection;

        Quaternion currentWorldRot = PrimaryObject.transform.rotation;
        Quaternion applyRot;

        if (TrackingDamping > 0f)
        {
            // Slerp clamps its fraction, so at 0.02 s ticks a damping of 30 gives 0.6 per tick,
            // and any damping of 50 or more snaps straight to the target.
            applyRot = Quaternion.Slerp(currentWorldRot, finalTargetWorldRot, Time.fixedDeltaTime * TrackingDamping);
        }
        else
        {
            applyRot = finalTargetWorldRot;
        }

        Vector3 rotatedOffset = applyRot * m_cachedLocalPoseOverride;

        // Places the pivot so the rotated pose-override point lands on the hilt hand's position.
        PrimaryObject.PivotLockPos = mainHandPos - rotatedOffset;
        PrimaryObject.PivotLockRot = applyRot;
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
        this.EndHalfSwording();
    }

    public override void ForceBreakInteraction()
    {
        base.ForceBreakInteraction();
        this.EndHalfSwording();
    }

    public override void OnDestroy()
    {
        this.EndHalfSwording();
        base.OnDestroy();
    }

    /// <summary>
    /// Safe to call repeatedly. Only the first call after activation unlocks the pivot and plays
    /// the release audio.
    /// </summary>
    private void EndHalfSwording()
    {
        if (m_isHalfSwordingActive)
        {
            m_isHalfSwordingActive = false;

            if (PrimaryObject != null)
            {
                PrimaryObject.IsPivotLocked = false;
            }

            if (AudioReleaseBlade != null)
            {
                SM.PlayGenericSound(AudioReleaseBlade, this.transform.position);
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[HalfSwordGrip] Half-swording released. IsPivotLocked restored to false.");
            }
        }
    }
}

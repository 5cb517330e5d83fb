/*
 * Slides or swings a dust cover transform along one local axis between a closed and an open value.
 * Awake records the transform's starting pose and snaps it to the start state. Open and Close only
 * flip the open flag, set the target value and speed, and play a sound. FVRUpdate then eases the
 * current value toward the target each frame and writes it through ApplyTransformValue. FVRUpdate
 * also opens the cover once the parent firearm's lever passes the trigger angle or reaches
 * Forward. Within this class, Close is reached only from a hand interaction.
 */
using System;
using FistVR;
using UnityEngine;

/// <summary>
/// LeverActionDustCover.cs
/// A lightweight, standalone dust cover mechanism for Lever Action firearms.
/// Manages open/close interpolation, interaction, automatic opening via lever action, and axis movement.
/// </summary>
public class LeverActionDustCover : FVRInteractiveObject
{
    public enum CoverAxis
    {
        X,
        Y,
        Z
    }

    public enum CoverInterpMode
    {
        Translate,
        Rotate
    }

    [Tooltip("Reference to the parent lever action firearm. Automatically found if null.")]
    public LeverActionFirearm Firearm;
    [Tooltip("The moving transform of the dust cover.")]
    public Transform DustCoverGeo;

    [Tooltip("Determines whether the dust cover translates linearly or rotates open.")]
    public CoverInterpMode Mode = CoverInterpMode.Translate;
    [Tooltip("The local axis along which the dust cover moves or rotates.")]
    public CoverAxis MotionAxis = CoverAxis.Z;

    [Tooltip("Position (or angle) when fully closed.")]
    public float ClosedVal = 0f;
    [Tooltip("Position (or angle) when fully open.")]
    public float OpenVal = -0.05f;

    [Tooltip("Speed when opening automatically from lever action.")]
    public float OpenSpeed = 1900f;
    [Tooltip("Speed when closing manually.")]
    public float CloseSpeed = 800f;

    [Tooltip("Degrees the lever must open past battery before popping the dust cover.")]
    public float OpenThresholdAngle = 15f;
    [Tooltip("If true, the dust cover initializes in the open position upon spawn.")]
    public bool StartsOpen = false;

    [Tooltip("Sound played when the dust cover snaps open.")]
    public AudioEvent AudEvent_CoverOpen;
    [Tooltip("Sound played when the dust cover slides closed.")]
    public AudioEvent AudEvent_CoverClose;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Current and target values are in local units for Translate mode and in degrees for Rotate
    /// mode, and speed is in those units per second.
    /// </summary>
    private float m_curVal;
    private float m_tarVal;
    private float m_curSpeed;
    private Vector3 m_initialLocalPos;
    private Vector3 m_initialLocalRot;
    private bool m_isOpen = false;

    public override void Awake()
    {
        base.Awake();
        if (Firearm == null)
        {
            Firearm = GetComponentInParent<LeverActionFirearm>();
        }

        if (DustCoverGeo == null)
        {
            DustCoverGeo = transform;
        }

        // The starting pose is kept so that the two axes not being driven stay where the scene
        // placed them.
        m_initialLocalPos = DustCoverGeo.localPosition;
        m_initialLocalRot = DustCoverGeo.localEulerAngles;

        if (StartsOpen)
        {
            m_isOpen = true;
            m_curVal = OpenVal;
            m_tarVal = OpenVal;
            m_curSpeed = OpenSpeed;
        }
        else
        {
            m_isOpen = false;
            m_curVal = ClosedVal;
            m_tarVal = ClosedVal;
            m_curSpeed = CloseSpeed;
        }

        // Applying the value here puts the cover in its start state at once instead of animating
        // there from the scene pose.
        ApplyTransformValue(m_curVal);
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        // Manual dust cover toggle - only allowed when action is closed
        if (m_isOpen)
        {
            // The cover may close only when no firearm was found or the lever sits at Rear; in any
            // other lever position the tap does nothing.
            if (Firearm == null || Firearm.m_curLeverPos == LeverActionFirearm.ZPos.Rear)
                Close();
            else if (EnableDebugLogging)
                Debug.Log("[LeverActionDustCover] Cannot close dust cover while lever action is open.");
        }
        else
        {
            Open();
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Automatic linkage via lever angle tracking
        if (Firearm != null)
        {
            // For example, with a LeverAngleRange.y of 10 and the default threshold of 15, the
            // trigger is -5, so a lever rotation below -5 opens the cover. Because of Abs, a
            // negative threshold acts the same as a positive one.
            float targetRotTrigger = Firearm.LeverAngleRange.y - Mathf.Abs(OpenThresholdAngle);
            if (!m_isOpen && (Firearm.m_curLeverRot < targetRotTrigger || Firearm.m_curLeverPos == LeverActionFirearm.ZPos.Forward))
            {
                Open();
            }
        }

        // Interpolate values
        if (Mathf.Abs(m_tarVal - m_curVal) > 0.0005f)
        {
            m_curVal = Mathf.MoveTowards(m_curVal, m_tarVal, Time.deltaTime * m_curSpeed);
            ApplyTransformValue(m_curVal);
        }
    }

    /// <summary>
    /// Uncovers the dust cover port on the lever action.
    /// </summary>
    public void Open()
    {
        // This guard makes the per-frame Open calls from FVRUpdate harmless, because the sound
        // plays only on the closed-to-open change.
        if (!m_isOpen)
        {
            m_isOpen = true;
            m_tarVal = OpenVal;
            m_curSpeed = OpenSpeed;

            // When there is a firearm, the sound goes through its handling audio; without one, it
            // falls back to a generic sound at this object's position.
            if (Firearm != null && AudEvent_CoverOpen != null)
                Firearm.PlayAudioAsHandling(AudEvent_CoverOpen, transform.position);
            else if (AudEvent_CoverOpen != null)
                SM.PlayGenericSound(AudEvent_CoverOpen, transform.position);

            if (EnableDebugLogging)
                Debug.Log("[LeverActionDustCover] Cover Opened.");
        }
    }

    /// <summary>
    /// Covers the action port.
    /// </summary>
    public void Close()
    {
        // This guard keeps a repeated Close from replaying the sound or resetting the speed.
        if (m_isOpen)
        {
            m_isOpen = false;
            m_tarVal = ClosedVal;
            m_curSpeed = CloseSpeed;

            if (Firearm != null && AudEvent_CoverClose != null)
                Firearm.PlayAudioAsHandling(AudEvent_CoverClose, transform.position);
            else if (AudEvent_CoverClose != null)
                SM.PlayGenericSound(AudEvent_CoverClose, transform.position);

            if (EnableDebugLogging)
                Debug.Log("[LeverActionDustCover] Cover Closed.");
        }
    }

    private void ApplyTransformValue(float val)
    {
        if (DustCoverGeo == null) return;

        if (Mode == CoverInterpMode.Translate)
        {
            Vector3 newPos = m_initialLocalPos;
            // The value replaces the chosen coordinate outright, so ClosedVal and OpenVal are
            // absolute local positions, not offsets from the start.
            if (MotionAxis == CoverAxis.X) newPos.x = val;
            else if (MotionAxis == CoverAxis.Y) newPos.y = val;
            else newPos.z = val;
            DustCoverGeo.localPosition = newPos;
        }
        else
        {
            // Rotate mode likewise writes an absolute Euler angle on the chosen axis, keeping the
            // other two starting angles.
            Vector3 newRot = m_initialLocalRot;
            if (MotionAxis == CoverAxis.X) newRot.x = val;
            else if (MotionAxis == CoverAxis.Y) newRot.y = val;
            else newRot.z = val;
            DustCoverGeo.localEulerAngles = newRot;
        }
    }
}

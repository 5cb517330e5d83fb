/*
 * Lets the player swing a Derringer's barrel open and shut by hand, taking over from the gun's own
 * closing animation. Whenever the gun reports Closing, the grip forces it back to Open at the
 * closed angle and resets its own tracking. While this grip is held, UpdateInteraction projects
 * the hand onto a straight closed-to-open line cached in Awake and sets the hinge angle from that
 * fraction. While released, SimulateKinematicPhysics integrates an angular velocity from gravity,
 * hand acceleration and wrist rotation. Both paths share the angle, velocity and arming state, and
 * both finish in SnapShutFromPhysics, which latches the gun and clears that state.
 */
using System;
using UnityEngine;
using FistVR;

/// <summary>
/// Custom altGrip for a latching barrel.
/// Allows the Derringer's barrel to be swung open and closed by hand.
/// 
/// KINEMATIC PHYSICS:
/// Simulates gravity, flicking, and friction purely within script code 
/// and kinematic transform animations. No rigidbodies or physics joints.
/// </summary>
public class DerringerBarrelLatch : FVRAlternateGrip
{
    /// <summary>
    /// Filled from the parents in Awake if empty. Most methods do nothing when this, its Hinge or
    /// the Hinge's parent is missing.
    /// </summary>
    [Header("Derringer Reference")]
    [Tooltip("Reference to the parent Derringer. Automatically resolved from parent if unassigned.")]
    public Derringer TargetDerringer;

    [Header("Manual Snap Thresholds")]
    [Tooltip("Fraction of the closing stroke required to snap the breach shut via hand position (0 to 1).")]
    public float SnapThreshold = 0.75f;
    [Tooltip("Hand speed along the closing direction in meters per second required to snap shut via hand motion.")]
    public float SnapVelocityThreshold = 1.2f;
    [Tooltip("Fraction of the stroke the barrel must open past to arm latching again (0 = fully open, 1 = fully closed).")]
    public float ArmLatchThreshold = 0.4f;

    [Header("Auto Ejection Configuration")]
    [Tooltip("If true, auto-ejection only ejects spent casings. If false, it ejects both live and spent rounds like native Derringer.")]
    public bool AutoEjectOnlySpent = true;

    [Header("Kinematic Gravity and Inertia")]
    [Tooltip("Enables simulated gravity and wrist-flick swinging without using rigidbodies or hinge joints.")]
    public bool UseKinematicPhysics = true;
    [Tooltip("Strength of gravity pulling on the barrel.")]
    public float GravityStrength = 2800f;
    [Tooltip("Sensitivity to wrist flicks and arm jerks for snapping the barrel shut.")]
    public float FlickSensitivity = 30f;
    [Tooltip("Rotational drag/damping on the barrel swing.")]
    public float AngularDamping = 5.5f;
    [Tooltip("Bounciness when the barrel swings open and hits HingeValues.y.")]
    public float StopBounciness = 0.02f;

    // Cached geometry parameters
    private Vector3 m_closedLocalPos;
    /// <summary>
    /// Grip position with the barrel fully open, in the hinge parent's space. It is fixed in Awake
    /// and only used by the hand-driven path.
    /// </summary>
    private Vector3 m_openLocalPos;
    /// <summary>
    /// Unit vector from the open point to the closed point.
    /// </summary>
    private Vector3 m_closingDir;
    /// <summary>
    /// Chord length between the two points; it turns the hand's projected distance into a 0..1
    /// fraction.
    /// </summary>
    private float m_travelDist;

    // Runtime tracking
    private bool m_hasOpened;
    /// <summary>
    /// Degrees in the same space as HingeValues, passed straight to SetAnimatedComponent. Neither
    /// path may latch until m_hasOpened is true.
    /// </summary>
    private float m_currentAngle;
    private float m_angularVelocity;
    /// <summary>
    /// Previous frame's hand velocity, differenced into an acceleration. FVRUpdate refreshes it
    /// while not simulating, so the first simulated frame compares against a recent value.
    /// </summary>
    private Vector3 m_lastHandVel;
    /// <summary>
    /// Limits ejection to once per opening. Cleared whenever the barrel is taken over or snapped
    /// shut.
    /// </summary>
    private bool m_hasAutoEjected;

    public override void Awake()
    {
        base.Awake();

        if (TargetDerringer == null)
        {
            TargetDerringer = GetComponentInParent<Derringer>();
        }

        if (TargetDerringer != null && TargetDerringer.Hinge != null && TargetDerringer.Hinge.parent != null)
        {
            Transform hingeLocalParent = TargetDerringer.Hinge.parent;

            // Taken from the grip's current position, so the barrel must be closed when this
            // object wakes.
            m_closedLocalPos = hingeLocalParent.InverseTransformPoint(transform.position);

            float deltaAngle = TargetDerringer.HingeValues.y - TargetDerringer.HingeValues.x;
            Vector3 axis = GetAxisVector(TargetDerringer.Hinge_Axis);
            Quaternion rot = Quaternion.AngleAxis(deltaAngle, axis);
            Vector3 pivot = TargetDerringer.Hinge.localPosition;
            // Rotates the closed point about the hinge's local position by the full swing. The
            // axis and the pivot are both in the hinge parent's space.
            m_openLocalPos = pivot + (rot * (m_closedLocalPos - pivot));

            // The hand is projected onto this straight chord, not the arc. A 60 degree swing at 5
            // cm radius gives a 5 cm chord (2r sin 30).
            Vector3 closingVector = m_closedLocalPos - m_openLocalPos;
            m_travelDist = closingVector.magnitude;
            // Skips normalizing a near-zero vector when there is no swing or the grip sits on the
            // pivot.
            if (m_travelDist > 0.0001f)
            {
                m_closingDir = closingVector.normalized;
            }
            else
            {
                m_closingDir = Vector3.up;
            }
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (TargetDerringer == null || TargetDerringer.Hinge == null || TargetDerringer.Hinge.parent == null)
        {
            return;
        }

        // Dynamic AltGrip synchronization with parent Derringer
        if (IsHeld && m_hand != null)
        {
            if (TargetDerringer.m_hand != null && TargetDerringer.m_hand != m_hand)
            {
                if (TargetDerringer.AltGrip != this)
                {
                    TargetDerringer.AltGrip = this;
                }
            }
            else if (TargetDerringer.AltGrip == this)
            {
                TargetDerringer.AltGrip = null;
            }
        }

        // Take over the hinge from the parent Derringer's native movement
        if (TargetDerringer.m_hingeState == Derringer.HingeState.Closing)
        {
            TargetDerringer.m_hingeState = Derringer.HingeState.Open;
            TargetDerringer.m_hingeLerp = 0f;
            m_currentAngle = TargetDerringer.HingeValues.x;
            m_angularVelocity = 0f;
            m_hasOpened = false;
            m_hasAutoEjected = false;
            SetChambersAccessible(true);
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1.0f);
        }

        // Run kinematic physics swinging when open and not held
        if (TargetDerringer.m_hingeState == Derringer.HingeState.Open && !IsHeld && UseKinematicPhysics)
        {
            SimulateKinematicPhysics();
        }
        else if (TargetDerringer.m_hand != null)
        {
            m_lastHandVel = TargetDerringer.m_hand.Input.VelLinearWorld;
        }
    }

    private void SimulateKinematicPhysics()
    {
        float dt = Time.deltaTime;
        // Acceleration below divides by dt, so tiny frames are skipped.
        if (dt <= 0.0001f) return;

        Transform parent = TargetDerringer.Hinge.parent;
        Vector3 hingeAxis = GetAxisVector(TargetDerringer.Hinge_Axis);
        Vector3 worldAxis = parent.TransformDirection(hingeAxis);

        float deltaAngle = TargetDerringer.HingeValues.y - TargetDerringer.HingeValues.x;
        float swingAngle = m_currentAngle - TargetDerringer.HingeValues.x;

        // swingAngle is measured from the closed angle using last frame's value. Rotating the
        // gun's forward by it approximates where the barrel points now.
        Quaternion rot = Quaternion.AngleAxis(swingAngle, worldAxis);
        Vector3 barrelForward = rot * TargetDerringer.transform.forward;

        Vector3 gravityDir = Vector3.Cross(barrelForward, Vector3.down);
        // After multiplying by the sign of deltaAngle, a positive raw value always moves the angle
        // toward HingeValues.y, whichever way the hinge runs.
        float gravityTorque = Vector3.Dot(worldAxis, gravityDir) * Mathf.Sign(deltaAngle);

        float manualTorque = 0f;
        float handFlickTorque = 0f;

        if (TargetDerringer.m_hand != null)
        {
            Vector3 handVel = TargetDerringer.m_hand.Input.VelLinearWorld;
            Vector3 handAngVel = TargetDerringer.m_hand.Input.VelAngularWorld;
            Vector3 accel = (handVel - m_lastHandVel) / dt;
            m_lastHandVel = handVel;

            // The barrel resists the hand's acceleration, so the torque uses the negated
            // acceleration.
            Vector3 torqueDir = Vector3.Cross(barrelForward, -accel);
            manualTorque = Vector3.Dot(worldAxis, torqueDir) * Mathf.Sign(deltaAngle);

            // Wrist rotation about the hinge axis pushes the barrel the opposite way.
            handFlickTorque = -Vector3.Dot(worldAxis, handAngVel) * Mathf.Sign(deltaAngle);
        }

        // Gravity alone at full strength adds 2800 deg/s², about 31 deg/s per frame at dt 0.011.
        float totalTorque = (gravityTorque * GravityStrength) + (manualTorque + (handFlickTorque * 50f)) * FlickSensitivity;
        m_angularVelocity += totalTorque * dt;
        m_angularVelocity -= m_angularVelocity * AngularDamping * dt;
        m_currentAngle += m_angularVelocity * dt;

        float minAngle = Mathf.Min(TargetDerringer.HingeValues.x, TargetDerringer.HingeValues.y);
        float maxAngle = Mathf.Max(TargetDerringer.HingeValues.x, TargetDerringer.HingeValues.y);

        // The open stop is the max angle when deltaAngle is positive and the min angle otherwise;
        // the other branch mirrors this one.
        if (deltaAngle > 0f)
        {
            // At the open stop the angle is clamped, the velocity bounces and the latch arms.
            if (m_currentAngle >= maxAngle)
            {
                m_currentAngle = maxAngle;
                if (m_angularVelocity > 0f)
                {
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle <= minAngle)
            {
                // Reaching the closed stop latches only when armed. Otherwise the barrel rests
                // there with zero velocity, and gravity can pull it open on the next frame.
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                else
                {
                    m_currentAngle = minAngle;
                    m_angularVelocity = 0f;
                }
            }
        }
        else
        {
            if (m_currentAngle <= minAngle)
            {
                m_currentAngle = minAngle;
                if (m_angularVelocity < 0f)
                {
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle >= maxAngle)
            {
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                else
                {
                    m_currentAngle = maxAngle;
                    m_angularVelocity = 0f;
                }
            }
        }

        // Uses the angle from before this frame's step.
        if (Mathf.Abs(swingAngle) > Mathf.Abs(deltaAngle) * (1f - ArmLatchThreshold))
        {
            m_hasOpened = true;
        }

        // 0 is closed and 1 is open. The swing and the full angle share a sign, so the ratio stays
        // positive.
        float hingeLerp = Mathf.Clamp01(swingAngle / deltaAngle);
        TargetDerringer.m_hingeLerp = hingeLerp;

        SetChambersAccessible(true);
        TargetDerringer.SetAnimatedComponent(TargetDerringer.Hinge, m_currentAngle, TargetDerringer.Hinge_InterpStyle, TargetDerringer.Hinge_Axis);
        UpdateSecondaryComponents(hingeLerp);
        CheckAutoEjection();
    }

    /// <summary>
    /// Both paths end here. It latches the gun, forces the Closed state and the closed pose, and
    /// clears arming and ejection so the next opening starts fresh. The buzz goes to the hand
    /// holding the gun.
    /// </summary>
    private void SnapShutFromPhysics()
    {
        TargetDerringer.Latch();
        TargetDerringer.m_hingeLerp = 0f;
        TargetDerringer.m_hingeState = Derringer.HingeState.Closed;
        TargetDerringer.SetAnimatedComponent(TargetDerringer.Hinge, TargetDerringer.HingeValues.x, TargetDerringer.Hinge_InterpStyle, TargetDerringer.Hinge_Axis);
        m_currentAngle = TargetDerringer.HingeValues.x;
        m_angularVelocity = 0f;
        m_hasOpened = false;
        m_hasAutoEjected = false;
        SetChambersAccessible(false);
        UpdateSecondaryComponents(0f);
        TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachClose, 1.0f);
        if (TargetDerringer.m_hand != null)
        {
            TargetDerringer.m_hand.Buzz(TargetDerringer.m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (TargetDerringer != null)
        {
            if (TargetDerringer.m_hand != null && TargetDerringer.m_hand != hand)
            {
                TargetDerringer.AltGrip = this;
            }

            // Grabbing a barrel that is already open arms it at once, so pushing it shut can snap
            // right away.
            if (TargetDerringer.m_hingeState == Derringer.HingeState.Open)
            {
                m_hasOpened = true;
                SetChambersAccessible(true);
            }
            else if (TargetDerringer.m_hingeState == Derringer.HingeState.Closing)
            {
                TargetDerringer.m_hingeState = Derringer.HingeState.Open;
                TargetDerringer.m_hingeLerp = 0f;
                m_currentAngle = TargetDerringer.HingeValues.x;
                m_angularVelocity = 0f;
                m_hasOpened = false;
                m_hasAutoEjected = false;
                SetChambersAccessible(true);
                TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1.0f);
            }
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (TargetDerringer == null || TargetDerringer.Hinge == null || TargetDerringer.Hinge.parent == null)
        {
            return;
        }

        // While closed, this acts as an ordinary grip and the chambers stay sealed. Its grip
        // functionality is switched off whenever the barrel is not closed.
        if (TargetDerringer.m_hingeState == Derringer.HingeState.Closed)
        {
            TargetDerringer.AltGrip = this;
            base.FunctionalityEnabled = true;
            SetChambersAccessible(false);
            return;
        }
        else
        {
            base.FunctionalityEnabled = false;
        }

        if (TargetDerringer.m_hingeState == Derringer.HingeState.Closing)
        {
            TargetDerringer.m_hingeState = Derringer.HingeState.Open;
            TargetDerringer.m_hingeLerp = 0f;
            m_currentAngle = TargetDerringer.HingeValues.x;
            m_angularVelocity = 0f;
            m_hasOpened = false;
            m_hasAutoEjected = false;
            SetChambersAccessible(true);
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1.0f);
        }

        if (TargetDerringer.m_hingeState != Derringer.HingeState.Open)
        {
            return;
        }

        SetChambersAccessible(true);

        Transform parent = TargetDerringer.Hinge.parent;
        // Example: travel 0.05 and the hand 0.04 along the closing direction from the open point
        // gives closingLerp 0.8. That is at least 0.75, so an armed barrel snaps.
        Vector3 handPosLocal = parent.InverseTransformPoint(hand.Input.Pos);

        Vector3 deltaFromOpen = handPosLocal - m_openLocalPos;
        float projectedDist = Vector3.Dot(deltaFromOpen, m_closingDir);
        float closingLerp = Mathf.Clamp01(projectedDist / m_travelDist);

        if (closingLerp <= ArmLatchThreshold)
        {
            m_hasOpened = true;
        }

        Vector3 velocityLocal = parent.InverseTransformDirection(hand.Input.VelLinearWorld);
        float closingVelocity = Vector3.Dot(velocityLocal, m_closingDir);

        // Linear in angle even though the projection is onto the chord.
        m_currentAngle = Mathf.Lerp(TargetDerringer.HingeValues.y, TargetDerringer.HingeValues.x, closingLerp);
        m_angularVelocity = 0f;

        // Inverts the fraction into the gun's convention, where 0 is closed.
        float lerp = 1.0f - closingLerp;
        TargetDerringer.m_hingeLerp = lerp;

        TargetDerringer.SetAnimatedComponent(TargetDerringer.Hinge, m_currentAngle, TargetDerringer.Hinge_InterpStyle, TargetDerringer.Hinge_Axis);
        UpdateSecondaryComponents(lerp);
        CheckAutoEjection();

        // The barrel snaps on hand position alone, or on a fast push once past 15% of the stroke.
        if (m_hasOpened && (closingLerp >= SnapThreshold || (closingVelocity >= SnapVelocityThreshold && closingLerp > 0.15f)))
        {
            SnapShutFromPhysics();
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        if (TargetDerringer != null)
        {
            // Only clears the registration if it is still this grip's.
            if (TargetDerringer.AltGrip == this)
            {
                TargetDerringer.AltGrip = null;
            }
        }
    }

    /// <summary>
    /// Latch piece and extractor follow the hinge: lerp 0 gives their .x values, lerp 1 their .y
    /// values.
    /// </summary>
    private void UpdateSecondaryComponents(float lerp)
    {
        if (TargetDerringer == null) return;

        if (TargetDerringer.HasLatchPiece && TargetDerringer.LatchPiece != null)
        {
            float latchInterp = Mathf.Lerp(TargetDerringer.LatchValues.x, TargetDerringer.LatchValues.y, lerp);
            TargetDerringer.SetAnimatedComponent(TargetDerringer.LatchPiece, latchInterp, TargetDerringer.Latch_InterpStyle, TargetDerringer.Latch_Axis);
        }

        if (TargetDerringer.HasExtractor && TargetDerringer.Extractor != null)
        {
            float extInterp = Mathf.Lerp(TargetDerringer.Extractor_Values.x, TargetDerringer.Extractor_Values.y, lerp);
            TargetDerringer.SetAnimatedComponent(TargetDerringer.Extractor, extInterp, TargetDerringer.Extractor_InterpStyle, TargetDerringer.Extractor_Axis);
        }
    }

    private void CheckAutoEjection()
    {
        // Runs every frame from both paths, but the flag allows one pass per opening, and only
        // after arming.
        if (m_hasAutoEjected || !m_hasOpened || TargetDerringer == null || !TargetDerringer.DoesAutoEjectRounds || TargetDerringer.Barrels == null)
        {
            return;
        }

        // Set even when nothing is ejected, so rounds loaded later in the same opening stay put.
        m_hasAutoEjected = true;
        bool hasEjected = false;

        for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
        {
            if (TargetDerringer.Barrels[i] != null && TargetDerringer.Barrels[i].Chamber != null)
            {
                FVRFireArmChamber ch = TargetDerringer.Barrels[i].Chamber;
                if (!ch.IsFull)
                {
                    continue;
                }

                if (AutoEjectOnlySpent && !ch.IsSpent)
                {
                    continue;
                }

                hasEjected = true;
                Vector3 randomEjectSpin = UnityEngine.Random.onUnitSphere * 10f;
                // Drops the round 3 cm behind the chamber, moving backward at 0.3 m/s with a
                // random spin of magnitude 10.
                ch.EjectRound(ch.transform.position + ch.transform.forward * -0.03f, ch.transform.forward * -0.3f, randomEjectSpin, false);
            }
        }

        // The sound plays only if at least one round left.
        if (hasEjected)
        {
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BipodClosed, 1.0f);
        }
    }

    private void SetChambersAccessible(bool accessible)
    {
        if (TargetDerringer != null && TargetDerringer.Barrels != null)
        {
            for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
            {
                if (TargetDerringer.Barrels[i] != null && TargetDerringer.Barrels[i].Chamber != null)
                {
                    TargetDerringer.Barrels[i].Chamber.IsAccessible = accessible;
                    // Manual chambering stays enabled whether the chamber is opened or sealed.
                    TargetDerringer.Barrels[i].Chamber.IsManuallyChamberable = true;
                }
            }
        }
    }

    /// <summary>
    /// Maps the enum to a local unit vector; any value other than X or Y gives forward.
    /// </summary>
    private Vector3 GetAxisVector(FVRPhysicalObject.Axis axis)
    {
        if (axis == FVRPhysicalObject.Axis.X) return Vector3.right;
        if (axis == FVRPhysicalObject.Axis.Y) return Vector3.up;
        return Vector3.forward;
    }
}

/*
 * Drives a top-break hinge for a Revolver on the same object by reading and writing private
 * Revolver fields through reflection. Each frame, Update does one of three things: while latched,
 * it watches for a release press or a downward yank of the gripping hand; while open and held, it
 * turns hand position into a break angle; while open and unheld, it reads the arm's angle back and
 * relocks when the barrel swings shut. FixedUpdate pushes an open, unheld barrel with a
 * gravity-based velocity. The extractor star follows the break angle until a trip angle ejects
 * chambers once per break. The OnGrip methods supply the hand that Update reads, and
 * m_currentAngle is the angle all these paths share.
 */
using UnityEngine;
using FistVR;
using System;
using System.Reflection;

public class TopBreakRevolverHelper : MonoBehaviour
{
    public enum HingeAxis
    {
        X,
        Y,
        Z
    }

    [Header("Hinge Configuration")]
    [Tooltip("Local rotation axis used by the barrel hinge. Native H3 top-breaks typically use X.")]
    public HingeAxis HingeRotationAxis = HingeAxis.X;
    [Tooltip("Maximum angle in degrees the barrel can break open.")]
    public float MaxBreakAngle = 50f;
    [Tooltip("Angle threshold in degrees below which pushing the barrel shut snaps it locked.")]
    public float LockSnapThreshold = 2.5f;
    
    [Header("Yank to Break Configuration")]
    [Tooltip("Downward hand velocity in meters per second required to force the latch open without pressing the button.")]
    public float YankVelocityThreshold = 1.8f;
    [Tooltip("Downward angular wrist velocity in radians per second that can also force the latch open.")]
    public float YankAngularThreshold = 12.0f;
    
    [Header("Gravity Simulation")]
    [Tooltip("Torque multiplier applied to the hinge based on barrel alignment with real-world gravity when not gripped.")]
    public float GravityTorqueMultiplier = 220.0f;
    
    [Header("Extractor Star Animation")]
    [Tooltip("Optional Transform for the star extractor. Moves along local Z during break.")]
    public Transform ExtractorStar;
    [Tooltip("Start and peak extended local Z positions for the extractor star.")]
    public Vector2 ExtractorTravelRange = new Vector2(0f, 0.022f);
    [Tooltip("Break angle at which the extractor trips, ejects casings, and snaps back.")]
    public float CamTripAngle = 38.0f;
    [Tooltip("Break angle below which the extractor cam re-engages for the next break.")]
    public float CamResetAngle = 10.0f;
    [Tooltip("Speed at which the extractor star returns flush after tripping.")]
    public float ExtractorSnapSpeed = 14.0f;
    
    [Header("Selective Ejection")]
    [Tooltip("Linear velocity applied to ejected spent casings.")]
    public float EjectionSpeed = 1.8f;
    [Tooltip("If true, live unfired cartridges will also eject if the revolver is tilted upward during ejection.")]
    public bool EjectUnfiredWhenTiltedUp = true;
    
    [Header("Audio Feedback")]
    [Tooltip("Audio clip played when the latch is smoothly disengaged.")]
    public AudioClip LatchOpenClip;
    [Tooltip("Audio clip played when the latch is forcefully yanked open.")]
    public AudioClip YankBreakClip;
    [Tooltip("Audio clip played when the barrel snaps shut and locks.")]
    public AudioClip LockupClip;
    [Tooltip("Audio clip played when the extractor star trips and snaps back.")]
    public AudioClip ExtractorSnapClip;

    /// <summary>
    /// These are cached once for all instances on the first Awake. Each stays null if Revolver has
    /// no matching non-public instance field, and the helpers that use them then do nothing.
    /// </summary>
    private static FieldInfo s_armLockedField;
    private static FieldInfo s_armRotField;
    private static FieldInfo s_releasePressedField;
    
    private Revolver m_revolver;
    private bool m_isGripHeld = false;
    private FVRViveHand m_grippingHand;
    /// <summary>
    /// Break angle in degrees, written by SetArmAngle or ReadNativeAngle and read by the extractor
    /// animation and the relock check.
    /// </summary>
    private float m_currentAngle = 0f;
    /// <summary>
    /// True from the trip angle until the barrel comes back under CamResetAngle, so ejection fires
    /// at most once per break.
    /// </summary>
    private bool m_isCamTripped = false;
    /// <summary>
    /// Set only after the hand pulls the barrel past 1.5 times LockSnapThreshold, so an unlatched
    /// barrel still near zero does not relock on the next frame.
    /// </summary>
    private bool m_hasOpened = false;
    /// <summary>
    /// Counts from 1 down to 0 while the tripped star slides back; it is a lerp factor, not
    /// seconds.
    /// </summary>
    private float m_starReturnTimer = 0f;
    private AudioSource m_audioSource;

    private void Awake()
    {
        // Update returns at once when no Revolver is found here.
        m_revolver = GetComponent<Revolver>();
        if (s_armLockedField == null)
        {
            s_armLockedField = typeof(Revolver).GetField("m_isCylinderArmLocked", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        if (s_armRotField == null)
        {
            s_armRotField = typeof(Revolver).GetField("CylinderArmRot", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        if (s_releasePressedField == null)
        {
            s_releasePressedField = typeof(Revolver).GetField("m_isCylinderReleasePressed", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        
        if (m_revolver != null)
        {
            m_revolver.RequiresManualEject = true;
        }
        
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null)
        {
            m_audioSource = gameObject.AddComponent<AudioSource>();
        }
        // Fully 3D, so one-shot clips sound from the gun's position.
        m_audioSource.spatialBlend = 1f;
        m_audioSource.playOnAwake = false;
    }

    private void Start()
    {
        m_currentAngle = 0f;
        m_isCamTripped = false;
        m_starReturnTimer = 0f;
        // Starts closed and latched at angle zero, written into both the Revolver fields and the
        // arm Transform.
        SetArmAngle(0f);
        SetCylinderArmLocked(true);
    }

    private void Update()
    {
        if (m_revolver == null)
        {
            return;
        }

        if (m_revolver.isCylinderArmLocked)
        {
            m_currentAngle = 0f;
            
            if (GetIsReleasePressed())
            {
                UnlockHinge();
                PlayAudio(LatchOpenClip, 0.8f);
                BuzzHand(m_revolver.m_hand, 0.2f);
            }
            else if (m_isGripHeld && m_grippingHand != null)
            {
                // Hand velocities are turned into the revolver's local frame, so "down" and the
                // wrist axis follow the gun, not the world.
                Vector3 localVel = m_revolver.transform.InverseTransformDirection(m_grippingHand.Input.VelLinearWorld);
                Vector3 localAngVel = m_revolver.transform.InverseTransformDirection(m_grippingHand.Input.VelAngularWorld);
                
                // Either test alone unlocks. With the default 1.8, a local velocity of (0, -2, 0)
                // gives -(-2) = 2, which passes. The angular test looks only at the local X
                // component.
                if (-localVel.y >= YankVelocityThreshold || localAngVel.x >= YankAngularThreshold)
                {
                    UnlockHinge();
                    PlayAudio(YankBreakClip, 1.0f);
                    BuzzHand(m_grippingHand, 0.6f);
                    BuzzHand(m_revolver.m_hand, 0.5f);
                }
            }
        }
        else
        {
            if (m_isGripHeld && m_grippingHand != null && m_revolver.CylinderArm != null)
            {
                // The hand offset from the arm pivot is flattened onto the plane normal to the
                // revolver's right axis, so only motion around that axis sets the angle.
                Vector3 worldVec = m_grippingHand.Input.Pos - m_revolver.CylinderArm.position;
                Vector3 projectedVec = Vector3.ProjectOnPlane(worldVec, m_revolver.transform.right);
                float calculatedAngle = CalculateSignedAngle(m_revolver.transform.forward, projectedVec, m_revolver.transform.right);
                // Backward angles clamp to 0 and anything past MaxBreakAngle clamps to it (50 by
                // default).
                calculatedAngle = Mathf.Clamp(calculatedAngle, 0f, MaxBreakAngle);
                if (calculatedAngle > (LockSnapThreshold * 1.5f))
                {
                    m_hasOpened = true;
                }
                
                // With the default 2.5, the barrel must first pass 3.75 degrees. Coming back to
                // 2.5 or below then latches it and skips the rest of the frame.
                if (calculatedAngle <= LockSnapThreshold && m_hasOpened)
                {
                    LockHinge();
                    return;
                }
                
                SetArmAngle(calculatedAngle);
            }
            else
            {
                // With no hand driving it, the arm's angle is read back. A relock happens only on
                // the frame the angle crosses down through 1 degree, not while it just rests low.
                float lastAngle = m_currentAngle;
                ReadNativeAngle();
                if (m_currentAngle <= 1.0f && lastAngle > 1.0f)
                {
                    LockHinge();
                    return;
                }
            }
            
            UpdateExtractorStar();
        }
    }

    private void FixedUpdate()
    {
        if (m_revolver != null && !m_revolver.isCylinderArmLocked && !m_isGripHeld && m_revolver.CylinderArm != null)
        {
            // The push scales with how far the arm's forward axis points down. With the defaults,
            // a dot of 0.5 gives 0.5 * 220 = 110, and an arm pointing upward gives a negative
            // value.
            float dotGravity = Vector3.Dot(m_revolver.CylinderArm.forward, Vector3.down);
            float appliedTorque = dotGravity * GravityTorqueMultiplier;
            m_revolver.AddCylinderCloseVel(appliedTorque);
        }
    }

    /// <summary>
    /// Sets the hand that Update reads for yanks and dragging. While m_isGripHeld is false, the
    /// barrel is left to the gravity push and the angle read-back.
    /// </summary>
    public void OnGripBegin(FVRViveHand hand)
    {
        m_isGripHeld = true;
        m_grippingHand = hand;
    }

    public void OnGripUpdate(FVRViveHand hand)
    {
        m_grippingHand = hand;
    }

    public void OnGripEnd(FVRViveHand hand)
    {
        m_isGripHeld = false;
        m_grippingHand = null;
    }

    private void UnlockHinge()
    {
        SetCylinderArmLocked(false);
        // Clearing m_hasOpened makes the drag path wait for a real opening before it may lock
        // again.
        m_hasOpened = false;
    }

    private void LockHinge()
    {
        SetCylinderArmLocked(true);
        SetArmAngle(0f);
        
        PlayAudio(LockupClip, 1.0f);
        BuzzHand(m_revolver.m_hand, 0.4f);
        BuzzHand(m_grippingHand, 0.4f);
        
        if (m_revolver.Cylinder != null)
        {
            // Turns the cylinder to its nearest chamber so the chamber index and the visible
            // cylinder agree after closing.
            m_revolver.CurChamber = m_revolver.Cylinder.GetClosestChamberIndex();
            m_revolver.Cylinder.transform.localRotation = m_revolver.Cylinder.GetLocalRotationFromCylinder(m_revolver.CurChamber);
        }
        
        m_revolver.PlayAudioEvent(FirearmAudioEventType.BreachClose, 1f);
    }

    private void UpdateExtractorStar()
    {
        // Hysteresis between CamResetAngle (10) and CamTripAngle (38): once tripped, the star
        // stays tripped until the barrel closes under 10 degrees.
        if (m_currentAngle <= CamResetAngle)
        {
            m_isCamTripped = false;
        }
        
        // Ejection, sound and haptics run even when ExtractorStar is unassigned; only the star
        // movement below needs it.
        if (m_currentAngle >= CamTripAngle && !m_isCamTripped)
        {
            m_isCamTripped = true;
            m_starReturnTimer = 1.0f;
            TriggerSelectiveEjection();
            
            PlayAudio(ExtractorSnapClip, 0.9f);
            BuzzHand(m_revolver.m_hand, 0.35f);
            BuzzHand(m_grippingHand, 0.35f);
        }

        if (ExtractorStar == null)
        {
            return;
        }

        Vector3 starPos = ExtractorStar.localPosition;
        if (m_isCamTripped)
        {
            if (m_starReturnTimer > 0f)
            {
                // The timer falls by deltaTime times ExtractorSnapSpeed, so at 14 the star returns
                // from peak to rest in about 1/14 s.
                m_starReturnTimer -= Time.deltaTime * ExtractorSnapSpeed;
                starPos.z = Mathf.Lerp(ExtractorTravelRange.x, ExtractorTravelRange.y, Mathf.Clamp01(m_starReturnTimer));
            }
            else
            {
                starPos.z = ExtractorTravelRange.x;
            }
        }
        else
        {
            // Before the trip, the star extends in proportion to the angle. At 19 degrees with the
            // defaults, percent is 0.5, giving z = 0.011.
            float percent = Mathf.Clamp01(m_currentAngle / CamTripAngle);
            starPos.z = Mathf.Lerp(ExtractorTravelRange.x, ExtractorTravelRange.y, percent);
        }
        
        ExtractorStar.localPosition = starPos;
    }

    private void TriggerSelectiveEjection()
    {
        if (m_revolver.Chambers == null)
        {
            return;
        }
        
        // A dot above 0.25 means the muzzle points more than about 14.5 degrees above horizontal.
        bool tiltedUp = Vector3.Dot(m_revolver.transform.forward, Vector3.up) > 0.25f;
        
        for (int i = 0; i < m_revolver.Chambers.Length; i++)
        {
            FVRFireArmChamber chamber = m_revolver.Chambers[i];
            if (chamber != null && chamber.IsFull)
            {
                // Spent casings always eject. Live rounds eject only when the option is on and the
                // gun is tilted up.
                if (chamber.IsSpent || (EjectUnfiredWhenTiltedUp && tiltedUp))
                {
                    // The round spawns 3 cm behind the chamber along its forward axis and is
                    // pushed backward at EjectionSpeed with a small random spread and a random
                    // spin. The last argument passes whether the round was spent.
                    Vector3 spawnPos = chamber.transform.position - chamber.transform.forward * 0.03f;
                    Vector3 ejectVel = -chamber.transform.forward * EjectionSpeed + UnityEngine.Random.onUnitSphere * 0.2f;
                    
                    chamber.EjectRound(spawnPos, ejectVel, UnityEngine.Random.onUnitSphere * 100.0f, chamber.IsSpent);
                }
            }
        }
    }

    /// <summary>
    /// Writes the angle to three places: m_currentAngle, the Revolver's private CylinderArmRot
    /// field, and the arm's local Euler angles on the chosen axis, with the other two axes zeroed.
    /// </summary>
    private void SetArmAngle(float angle)
    {
        m_currentAngle = angle;
        if (s_armRotField != null && m_revolver != null)
        {
            s_armRotField.SetValue(m_revolver, angle);
        }
        
        if (m_revolver != null && m_revolver.CylinderArm != null)
        {
            Vector3 euler = Vector3.zero;
            switch (HingeRotationAxis)
            {
                case HingeAxis.X:
                    euler.x = angle;
                    break;
                case HingeAxis.Y:
                    euler.y = angle;
                    break;
                case HingeAxis.Z:
                    euler.z = angle;
                    break;
            }
            m_revolver.CylinderArm.localEulerAngles = euler;
        }
    }

    /// <summary>
    /// Unity reports Euler angles from 0 to 360, so values above 180 are folded to negative and
    /// then made positive. For example, 350 becomes -10 and then 10, so a swing either way reads as
    /// the same magnitude.
    /// </summary>
    private void ReadNativeAngle()
    {
        if (m_revolver != null && m_revolver.CylinderArm != null)
        {
            Vector3 euler = m_revolver.CylinderArm.localEulerAngles;
            switch (HingeRotationAxis)
            {
                case HingeAxis.X:
                    m_currentAngle = euler.x > 180f ? euler.x - 360f : euler.x;
                    break;
                case HingeAxis.Y:
                    m_currentAngle = euler.y > 180f ? euler.y - 360f : euler.y;
                    break;
                case HingeAxis.Z:
                    m_currentAngle = euler.z > 180f ? euler.z - 360f : euler.z;
                    break;
            }
            m_currentAngle = Mathf.Abs(m_currentAngle);
        }
    }

    private void SetCylinderArmLocked(bool locked)
    {
        if (s_armLockedField != null && m_revolver != null)
        {
            s_armLockedField.SetValue(m_revolver, locked);
        }
    }

    private bool GetIsReleasePressed()
    {
        if (s_releasePressedField != null && m_revolver != null)
        {
            return (bool)s_releasePressedField.GetValue(m_revolver);
        }
        return false;
    }

    /// <summary>
    /// Vector3.Angle is unsigned, from 0 to 180. The sign comes from whether the cross product
    /// points along the axis, so a swing the other way turns negative and clamps to 0 in Update.
    /// </summary>
    private float CalculateSignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float angle = Vector3.Angle(from, to);
        Vector3 cross = Vector3.Cross(from, to);
        float sign = Vector3.Dot(axis, cross) < 0f ? -1f : 1f;
        return angle * sign;
    }

    private void PlayAudio(AudioClip clip, float volume)
    {
        if (clip != null && m_audioSource != null)
        {
            // A random pitch shift of up to 4 percent either way.
            m_audioSource.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            m_audioSource.PlayOneShot(clip, volume);
        }
    }

    /// <summary>
    /// Plays the given hand's begin-interaction buzz pattern. Null hands are skipped, such as
    /// m_grippingHand when no hand grips the barrel.
    /// </summary>
    private void BuzzHand(FVRViveHand hand, float intensity)
    {
        if (hand != null && hand.Buzzer != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
    }
}

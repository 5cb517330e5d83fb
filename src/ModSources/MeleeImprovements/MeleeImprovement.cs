/*
 * Extends a held FVRPhysicalObject's melee behaviour. Awake caches the object's original handling
 * intensities and pose transforms. FixedUpdate then runs a pose swap when the holding hand changes
 * and hit-stop recovery, and, only while the object is held, wrist-flick damping, drag handling
 * while stabbed, and a stab-assist probe. OnCollisionEnter sorts each contact into a wall
 * deflection, a shield bash or parry, a cleave, a blunt hit or an edge cut, and applies damage,
 * Sosig status effects, sound and haptics. Several paths share m_hitStopTimer through
 * TriggerHitStop, which briefly lowers MoveIntensity and RotIntensity until UpdateHitStop eases
 * them back to the Awake baseline.
 */
using System;
using System.Reflection;
using UnityEngine;
using FistVR;

/// <summary>
/// Needs an FVRPhysicalObject on the same GameObject; Awake disables the component without one,
/// which stops FixedUpdate. Most tuning fields are read live on each physics step or collision. The
/// exceptions are BladeEdgeLocalAxis (normalized once in Awake), the two stab forgiveness values
/// (copied into m_physObj.MP only in Awake) and the pose snapshots taken in Awake.
/// </summary>
public class MeleeImprovement : MonoBehaviour, IFVRDamageable
{
    [Header("Hand-Specific Poses (Manual)")]
    [Tooltip("Manual right-hand pose points array for weapons with DoesCyclePosePoints enabled. Must match the length and order of MeleeParams.PosePoints. Drag in your custom right-hand pose transforms.")]
    public Transform[] RightHandPosePoints;
    [Tooltip("Optional transform for a dedicated Right Hand Touch pose (Oculus/Index) for both single-pose and multi-pose weapons.")]
    public Transform PoseOverride_Touch_RightHand;
    [Tooltip("Manual right-hand pose override for single-pose weapons. If assigned, snaps to this pose when held in the right hand.")]
    public Transform RightHandPoseOverride;
    [Tooltip("Array of transforms defining the outward-facing blocking planes of the shield (e.g., center, left wing, right wing). If empty, defaults to this transform's forward vector.")]
    public Transform[] ShieldFaces;
    [Tooltip("Optional transform defining the cutting edge normal. If unassigned, checks MP.HighDamageVectors, then BladeEdgeLocalAxis.")]
    public Transform BladeEdgeTransform;

    [Header("Audio Events")]
    [Tooltip("Audio played when cleanly cleaving or bisecting an enemy.")]
    public AudioEvent AudioCleave;
    [Tooltip("Audio played when dragging and slicing through meat.")]
    public AudioEvent AudioCutFlesh;
    [Tooltip("Audio played when tearing a link apart after dragging through.")]
    public AudioEvent AudioTearOut;
    [Tooltip("Audio played on blunt impacts.")]
    public AudioEvent AudioBluntImpact;
    [Tooltip("Audio played when delivering a concussive blow to a Sosig head.")]
    public AudioEvent AudioConcussion;
    [Tooltip("Audio played when knocking a Sosig unconscious.")]
    public AudioEvent AudioKnockout;
    [Tooltip("Audio played when deflecting off walls or static geometry.")]
    public AudioEvent AudioWallDeflection;
    [Tooltip("Audio played when smoothly withdrawing a blade backward from a stab.")]
    public AudioEvent AudioWithdrawal;
    [Tooltip("Audio played when a bullet or projectile is blocked by the shield.")]
    public AudioEvent AudioBulletBlocked;
    [Tooltip("Audio played when delivering a heavy forward shield bash.")]
    public AudioEvent AudioShieldBash;
    [Tooltip("Audio played when executing an active parry against an incoming strike.")]
    public AudioEvent AudioShieldParry;
    /// <summary>
    /// Required component, resolved in Awake; only FixedUpdate re-checks it for null before use.
    /// </summary>
    private FVRPhysicalObject m_physObj;
    /// <summary>
    /// Optional Rigidbody. Every velocity write below checks it first, so a weapon without one
    /// still gets damage, haptics and sound, but no damping, deflection bounce, stab nudge or
    /// follow-through.
    /// </summary>
    private Rigidbody m_cachedRB;
    /// <summary>
    /// The link whose lateral drag distance is being summed. UpdateEmbeddedDrag restarts the sum
    /// when the stab link changes, so distance dragged through one link never counts toward tearing
    /// another.
    /// </summary>
    private SosigLink m_lastEmbeddedLink;
    /// <summary>
    /// Reused as the out target of the stab-assist SphereCast; it is read only in the same step,
    /// right after a successful cast.
    /// </summary>
    private RaycastHit m_tipProbeHit;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Shield Settings")]
    [Tooltip("Configures this object as a shield, enabling ballistic absorption haptics, shield bashing, and active parrying.")]
    public bool IsShield = false;
    [Tooltip("Minimum forward hand punch velocity required to trigger a shield bash, in meters per second.")]
    public float ShieldBashMinSpeed = 1.2f;
    [Tooltip("Shudder magnitude applied to Sosigs on a successful shield bash.")]
    public float ShieldBashShudderAmount = 2.0f;
    [Tooltip("Stagger recovery duration applied to Sosigs on a successful shield bash, in seconds.")]
    public float ShieldBashStaggerDuration = 1.5f;
    [Tooltip("Minimum forward speed required during a collision to trigger an active parry against an enemy strike.")]
    public float ShieldParryMinSpeed = 0.8f;

    [Header("Cleave Settings")]
    [Tooltip("Enables Berserk-style cleaving, allowing heavy diagonal, horizontal, and vertical cuts to sever enemies directly.")]
    public bool EnableCleave = true;
    [Tooltip("When enabled, heavy high-velocity swings cleave through enemies even if edge alignment is imperfect (true Berserk slab-of-iron cleave).")]
    public bool ForceCleaveOnHighImpact = true;
    [Tooltip("Minimum impact velocity in meters per second required to cleave through an enemy segment.")]
    public float CleaveVelocityThreshold = 2.2f;
    [Tooltip("Minimum edge alignment dot product required to slice through instead of crushing (ignored if ForceCleaveOnHighImpact is true).")]
    public float CleaveEdgeAlignmentThreshold = 0.5f;
    [Tooltip("Ratio of swing velocity maintained after a cleave to simulate physical follow-through through the body.")]
    public float CleaveFollowThroughRatio = 0.85f;
    [Tooltip("Local direction of the cutting edge on the sword prefab (typically 1,0,0 for +X or 0,1,0 for +Y, NOT 0,0,1 which is the tip).")]
    public Vector3 BladeEdgeLocalAxis = new Vector3(1f, 0f, 0f);
    [Tooltip("Bonus cutting damage added to clean edge alignment strikes to overcome the 500-integrity damage threshold. In H3VR BCP: X=Blunt, Y=Cutting, Z=Piercing.")]
    public float EdgeAlignmentDamageBonus = 150f;

    [Header("Blunt & Impact Settings")]
    [Tooltip("Forces this weapon to be evaluated strictly as a blunt weapon. In H3VR BCP: X=Blunt, Y=Cutting, Z=Piercing.")]
    public bool IsBlunt = false;
    [Tooltip("Additional bonus blunt damage applied on top of native damage. Set to 0 to rely purely on native damage and avoid popping heads. BCP: X=Blunt, Y=Cutting, Z=Piercing.")]
    public float BonusBluntDamage = 0f;
    [Tooltip("Impact velocity threshold required to concuss and stun a Sosig on a headshot.")]
    public float ConcussionVelocityThreshold = 1.2f;
    [Tooltip("Duration of concussion applied on a medium headshot, in seconds.")]
    public float ConcussionDuration = 6.0f;
    [Tooltip("Duration of stun applied on a medium headshot, in seconds.")]
    public float StunDuration = 3.0f;
    [Tooltip("Impact velocity threshold required to knock a Sosig unconscious on a headshot.")]
    public float KnockoutVelocityThreshold = 2.2f;
    [Tooltip("Duration of unconsciousness applied on a heavy headshot, in seconds.")]
    public float KnockoutDuration = 15.0f;
    [Tooltip("Damage and stagger multiplier applied when the weapon is held with two hands.")]
    public float TwoHandedDamageMultiplier = 1.85f;

    [Header("Physical Weight & Inertia")]
    [Tooltip("Duration of the physical micro-pause when striking flesh or hard surfaces, in seconds.")]
    public float HitStopDuration = 0.05f;
    [Tooltip("Target movement and rotation intensity multiplier applied to FVRPhysicalObject during hit-stop.")]
    public float HitStopIntensity = 0.15f;
    [Tooltip("Linear velocity dampening factor applied to Rigidbody on impact.")]
    public float HitStopDamping = 0.35f;
    [Tooltip("Speed at which MoveIntensity and RotIntensity recover back to normal after hit-stop.")]
    public float HitStopRecoverySpeed = 12.0f;
    [Tooltip("Enables rotational inertia simulation that penalizes rapid wrist-flicking on heavy weapons.")]
    public bool EnableRotationalInertia = true;
    [Tooltip("Angular velocity threshold in radians per second above which rotational inertia dampens tracking.")]
    public float WristFlickAngularThreshold = 6.0f;
    [Tooltip("Minimum RotIntensity allowed when wrist-flicking.")]
    public float MinRotationalIntensity = 0.25f;
    [Tooltip("Rate at which RotIntensity drops per unit of excess angular velocity.")]
    public float WristFlickDampeningRate = 0.08f;

    [Header("Drag & Withdrawal")]
    [Tooltip("Minimum lateral hand speed required to register a sideways slicing drag while stabbed, in meters per second.")]
    public float LateralDragThreshold = 0.45f;
    [Tooltip("Total lateral distance in meters a stabbed blade must travel through a link before tearing it completely apart.")]
    public float LateralDragDistanceToTear = 0.18f;
    [Tooltip("Continuous cutting damage applied per second while actively dragging the blade through a Sosig.")]
    public float ContinuousDragDamagePerSecond = 80.0f;
    [Tooltip("Minimum backward pull speed in meters per second to trigger fluid blade extraction.")]
    public float WithdrawalVelocityThreshold = 0.35f;

    [Header("Stab Assistance")]
    [Tooltip("Forgiving angular threshold in degrees for stabbing, automatically applied to MeleeParams.")]
    public float StabAngleForgiveness = 45f;
    [Tooltip("Forgiving linear velocity requirement in meters per second for stabbing, automatically applied to MeleeParams.")]
    public float StabVelocityForgiveness = 0.6f;
    [Tooltip("Forward distance in meters probed ahead of the blade tip to assist penetration and prevent cylinder deflection.")]
    public float StabAssistProbeDistance = 0.06f;
    [Tooltip("Radius in meters of the forward stab assistance sphere cast.")]
    public float StabAssistProbeRadius = 0.035f;
    [Tooltip("Forward velocity threshold required to activate stab assistance.")]
    public float StabAssistMinSpeed = 0.8f;

    [Header("Deflection")]
    [Tooltip("Minimum impact velocity required to trigger a wall deflection bounce and haptic sting.")]
    public float WallDeflectionMinSpeed = 1.5f;
    [Tooltip("Force multiplier applied to the weapon Rigidbody bouncing off static geometry.")]
    public float WallDeflectionImpulseMultiplier = 0.4f;

    /// <summary>
    /// Baseline handling intensities read in Awake. Hit-stop recovery and wrist-flick damping both
    /// ease back toward these values. Changes made to MoveIntensity or RotIntensity on the physical
    /// object after Awake are pulled back to them whenever those paths run.
    /// </summary>
    private float m_origMoveIntensity = 1.0f;
    private float m_origRotIntensity = 1.0f;
    /// <summary>
    /// Remaining hit-stop time in seconds, decremented by the fixed step. m_isHitStopActive stays
    /// true after the timer reaches zero, through the easing phase, until UpdateHitStop snaps the
    /// intensities back.
    /// </summary>
    private float m_hitStopTimer = 0f;
    /// <summary>
    /// Metres of sideways hand travel while embedded in m_lastEmbeddedLink. It is compared against
    /// LateralDragDistanceToTear and zeroed on withdrawal, tear, link change, unjointing or
    /// release.
    /// </summary>
    private float m_accumulatedLateralDrag = 0f;
    private bool m_isHitStopActive = false;
    /// <summary>
    /// Authored local pose of PoseOverride, restored for base grips because a right-hand grip
    /// overwrites PoseOverride in place.
    /// </summary>
    private Vector3 m_singlePosePos = Vector3.zero;
    private Quaternion m_singlePoseRot = Quaternion.identity;
    private bool m_hasSinglePose = false;

    /// <summary>
    /// Authored local pose of the object's own Touch pose override, used in place of the base pose
    /// for the Index and Oculus control modes.
    /// </summary>
    private Vector3 m_baseTouchPos = Vector3.zero;
    private Quaternion m_baseTouchRot = Quaternion.identity;
    private bool m_hasBaseTouch = false;

    /// <summary>
    /// Same array object as m_physObj.MP.PosePoints at Awake, not a copy. It lets
    /// ApplyHandSpecificPose put the original array back after a right-hand grip replaced it. The
    /// element 0 pose is cached because Touch poses are written into that transform.
    /// </summary>
    private Transform[] m_basePosePoints;
    private Vector3 m_basePose0_Pos = Vector3.zero;
    private Quaternion m_basePose0_Rot = Quaternion.identity;
    private bool m_hasBasePose0 = false;

    /// <summary>
    /// Authored local pose of RightHandPosePoints[0], restored before each hand-specific pose
    /// because the right-hand Touch override overwrites that transform.
    /// </summary>
    private Vector3 m_rightPose0_Pos = Vector3.zero;
    private Quaternion m_rightPose0_Rot = Quaternion.identity;
    private bool m_hasRightPose0 = false;
    /// <summary>
    /// Hand holding the object at the end of the previous FixedUpdate, or null when it is not held.
    /// Clearing it on release means re-grabbing with the same hand still counts as a hand change
    /// and reapplies the pose.
    /// </summary>
    private FVRViveHand m_handLastFrame = null;

    private void Awake()
    {
        m_physObj = GetComponent<FVRPhysicalObject>();
        if (m_physObj == null)
        {
            Debug.LogError("[MeleeImprovement] Missing mandatory FVRPhysicalObject on this GameObject.");
            this.enabled = false;
            return;
        }

        m_cachedRB = GetComponent<Rigidbody>();
        // Captured before any hit-stop or damping can change them; every later easing returns to
        // these values.
        m_origMoveIntensity = m_physObj.MoveIntensity;
        m_origRotIntensity = m_physObj.RotIntensity;

        // Local poses are snapshotted here, before ApplyHandSpecificPose first rewrites these
        // transforms. Later hand swaps can then restore the authored values instead of compounding
        // earlier overrides.
        if (m_physObj.PoseOverride != null)
        {
            m_singlePosePos = m_physObj.PoseOverride.localPosition;
            m_singlePoseRot = m_physObj.PoseOverride.localRotation;
            m_hasSinglePose = true;
        }

        if (m_physObj.PoseOverride_Touch != null)
        {
            m_baseTouchPos = m_physObj.PoseOverride_Touch.localPosition;
            m_baseTouchRot = m_physObj.PoseOverride_Touch.localRotation;
            m_hasBaseTouch = true;
        }

        if (m_physObj.MP != null && m_physObj.MP.PosePoints != null && m_physObj.MP.PosePoints.Length > 0)
        {
            // Only the array reference is stored. The element transforms are shared with MP, so
            // writes to them in ApplyHandSpecificPose are seen through MP as well.
            m_basePosePoints = m_physObj.MP.PosePoints;
            if (m_basePosePoints[0] != null)
            {
                m_basePose0_Pos = m_basePosePoints[0].localPosition;
                m_basePose0_Rot = m_basePosePoints[0].localRotation;
                m_hasBasePose0 = true;
            }
        }

        if (RightHandPosePoints != null && RightHandPosePoints.Length > 0)
        {
            if (RightHandPosePoints[0] != null)
            {
                m_rightPose0_Pos = RightHandPosePoints[0].localPosition;
                m_rightPose0_Rot = RightHandPosePoints[0].localRotation;
                m_hasRightPose0 = true;
            }
        }

        // A near-zero axis (length below about 0.032) cannot describe an edge, so +X is used.
        // Otherwise normalizing makes the later dot product with the unit strike direction a pure
        // cosine. For example, an authored (2,0,0) becomes (1,0,0), and a dead-on edge hit scores
        // 1.
        if (BladeEdgeLocalAxis.sqrMagnitude < 0.001f)
        {
            BladeEdgeLocalAxis = Vector3.right;
        }
        else
        {
            BladeEdgeLocalAxis = BladeEdgeLocalAxis.normalized;
        }
        // Resolved once and stored in a static field shared by all instances. GetField returns
        // null when the private field is absent, and the knockout code skips the write in that
        // case.
        if (s_maxUnconsciousTimeField == null)
        {
            s_maxUnconsciousTimeField = typeof(Sosig).GetField("m_maxUnconsciousTime", BindingFlags.NonPublic | BindingFlags.Instance);
        }
        if (m_physObj.MP != null && m_physObj.MP.IsMeleeWeapon)
        {
            // Stab forgiveness is pushed into MP only for weapons that can stab, and only here.
            // Later edits to StabAngleForgiveness or StabVelocityForgiveness have no effect until
            // the next Awake.
            if (m_physObj.MP.CanNewStab)
            {
                m_physObj.MP.StabAngularThreshold = StabAngleForgiveness;
                m_physObj.MP.StabVelocityRequirement = StabVelocityForgiveness;
            }
            if (EnableDebugLogging)
            {
                Debug.Log("[MeleeImprovement] MeleeParams parameters auto-tuned successfully.");
            }
        }
    }

    void IFVRDamageable.Damage(Damage dam)
    {
        // Damage dealt while the weapon is not held, or to a weapon that is not a shield, produces
        // no reaction here.
        if (dam == null || !m_physObj.IsHeld) return;
        if (!IsShield) return;

        // Only projectile and explosive damage give block feedback; melee and other damage classes
        // fall through silently.
        if (dam.Class == Damage.DamageClass.Projectile || dam.Class == Damage.DamageClass.Explosive)
        {
            // A zero-length strike direction gives no facing information, so the facing test is
            // skipped and the hit is treated as blocked. This method only plays haptics and sound
            // and leaves dam unchanged.
            if (dam.strikeDir.sqrMagnitude > 0.001f && !IsProjectileBlockedFromFront(dam.strikeDir))
            {
                return;
            }

            DispatchDualHaptics(140f, 0.85f);
            if (AudioBulletBlocked != null)
            {
                SM.PlayGenericSound(AudioBulletBlocked, dam.point);
            }
            if (EnableDebugLogging)
            {
                Debug.Log($"[MeleeImprovement] Projectile blocked on shield. Class: {dam.Class}, Kinetic: {dam.Dam_TotalKinetic:F1}");
            }
        }
    }

    /// <summary>
    /// Reversing strikeDir gives the direction pointing back the way the hit came. The hit counts
    /// as blocked when that direction lies within about 81 degrees of a face normal, since
    /// acos(0.15) is roughly 81.4 degrees, and any one facing face is enough. A shot travelling
    /// straight into a face gives a dot of 1 and is blocked; one grazing at 85 degrees gives about
    /// 0.087 and is not.
    /// </summary>
    private bool IsProjectileBlockedFromFront(Vector3 strikeDir)
    {
        Vector3 incomingDir = (-strikeDir).normalized;
        if (ShieldFaces != null && ShieldFaces.Length > 0)
        {
            for (int i = 0; i < ShieldFaces.Length; i++)
            {
                if (ShieldFaces[i] != null)
                {
                    if (Vector3.Dot(incomingDir, ShieldFaces[i].forward) > 0.15f)
                    {
                        return true;
                    }
                }
            }
            // Faces were configured but none faced the hit, so the transform's own forward is not
            // consulted.
            return false;
        }
        return Vector3.Dot(incomingDir, transform.forward) > 0.15f;
    }

    /// <summary>
    /// Returns how fast the hand is pushing out through the best-aligned face, in metres per
    /// second. With faces present, the starting value floors the result at 0: hand velocity (0,0,2)
    /// against faces pointing (0,0,1) and (1,0,0) gives 2. With no faces, the raw dot with
    /// transform.forward is returned and can be negative when the hand pulls back.
    /// </summary>
    private float GetBestShieldForwardVelocity(Vector3 handVel)
    {
        float maxForwardVel = 0f;
        if (ShieldFaces != null && ShieldFaces.Length > 0)
        {
            for (int i = 0; i < ShieldFaces.Length; i++)
            {
                if (ShieldFaces[i] != null)
                {
                    float f = Vector3.Dot(handVel, ShieldFaces[i].forward);
                    if (f > maxForwardVel)
                    {
                        maxForwardVel = f;
                    }
                }
            }
            return maxForwardVel;
        }
        return Vector3.Dot(handVel, transform.forward);
    }

    private void FixedUpdate()
    {
        if (m_physObj == null) return;

        // The object counts as held only when the hand reference is also set, so
        // ApplyHandSpecificPose and the held-only updates can use m_hand without further checks.
        bool isCurrentlyHeld = m_physObj.IsHeld && m_physObj.m_hand != null;

        // Runs on the first held step and whenever the object passes directly from one hand to the
        // other, not every step, so pose transforms are rewritten only on a change.
        if (isCurrentlyHeld && m_physObj.m_hand != m_handLastFrame)
        {
            ApplyHandSpecificPose();
        }
        m_handLastFrame = isCurrentlyHeld ? m_physObj.m_hand : null;

        // Runs before the held check so that hit-stop intensities still recover after the weapon
        // is dropped mid-stop.
        UpdateHitStop();

        // Releasing the weapon discards drag progress, so a new grab starts its tear count from
        // zero.
        if (!isCurrentlyHeld)
        {
            m_accumulatedLateralDrag = 0f;
            m_lastEmbeddedLink = null;
            return;
        }

        // Drag runs before the stab probe, so the probe reads IsJointedToObject after a withdrawal
        // or tear in this step has had its chance to unjoint the blade.
        UpdateRotationalInertia();
        UpdateEmbeddedDrag();
        UpdateStabAssistProbe();
    }

    /// <summary>
    /// Picks the pose set for the current hand and control mode and copies it into PoseOverride and
    /// the grab point. The caller guarantees m_hand is non-null. Both index 0 transforms are first
    /// restored to their Awake snapshots because the Touch overrides below write into them. Without
    /// that reset, a later grip in a non-Touch mode would inherit a Touch pose.
    /// </summary>
    private void ApplyHandSpecificPose()
    {
        bool isRightHand = m_physObj.m_hand.IsThisTheRightHand;
        // The Index and Oculus control modes count as Touch-style controllers; every other mode
        // uses the standard poses.
        bool isTouch = (m_physObj.m_hand.CMode == ControlMode.Index || m_physObj.m_hand.CMode == ControlMode.Oculus);

        // Always reset base pose points [0] to defaults initially to avoid accumulation
        if (m_hasBasePose0 && m_basePosePoints[0] != null)
        {
            m_basePosePoints[0].localPosition = m_basePose0_Pos;
            m_basePosePoints[0].localRotation = m_basePose0_Rot;
        }
        if (m_hasRightPose0 && RightHandPosePoints[0] != null)
        {
            RightHandPosePoints[0].localPosition = m_rightPose0_Pos;
            RightHandPosePoints[0].localRotation = m_rightPose0_Rot;
        }

        // The multi-pose path applies when MP cycles pose points and an original array was cached
        // in Awake. Otherwise the single PoseOverride path below is used, if the object has one.
        if (m_physObj.MP != null && m_physObj.MP.DoesCyclePosePoints && m_basePosePoints != null)
        {
            Transform[] activeArray = m_basePosePoints;
            // The right-hand array is used only when it has elements. A right hand with no
            // RightHandPosePoints falls back to the base array and its Touch handling.
            if (isRightHand && RightHandPosePoints != null && RightHandPosePoints.Length > 0)
            {
                activeArray = RightHandPosePoints;

                // Apply Touch override to index 0 if this is a touch controller and in right hand
                if (isTouch && PoseOverride_Touch_RightHand != null && activeArray[0] != null)
                {
                    activeArray[0].localPosition = PoseOverride_Touch_RightHand.localPosition;
                    activeArray[0].localRotation = PoseOverride_Touch_RightHand.localRotation;
                }
            }
            else
            {
                // Base pose points: ensure index 0 uses dynamic original touch pose if available
                if (isTouch && m_hasBaseTouch && activeArray[0] != null)
                {
                    activeArray[0].localPosition = m_baseTouchPos;
                    activeArray[0].localRotation = m_baseTouchRot;
                }
            }

            // Replacing the array changes what MP cycles through; the current PoseIndex is reused
            // as it stands against the new array.
            m_physObj.MP.PosePoints = activeArray;
            int currentIndex = m_physObj.MP.PoseIndex;
            // An out-of-range or null entry leaves PoseOverride and the grab point untouched, so
            // only the array swap takes effect. For example, PoseIndex 2 with a two-element
            // right-hand array skips the copy.
            if (currentIndex >= 0 && currentIndex < activeArray.Length && activeArray[currentIndex] != null)
            {
                if (m_physObj.PoseOverride != null)
                {
                    m_physObj.PoseOverride.localPosition = activeArray[currentIndex].localPosition;
                    m_physObj.PoseOverride.localRotation = activeArray[currentIndex].localRotation;
                }
                // The grab point receives the same local pose, keeping it in step with
                // PoseOverride.
                if (m_physObj.m_grabPointTransform != null)
                {
                    m_physObj.m_grabPointTransform.localPosition = activeArray[currentIndex].localPosition;
                    m_physObj.m_grabPointTransform.localRotation = activeArray[currentIndex].localRotation;
                }
            }

            if (EnableDebugLogging)
            {
                Debug.Log($"[MeleeImprovement] Hand specific multi-pose applied & repaired. IsRightHand: {isRightHand}");
            }
        }
        else if (m_physObj.PoseOverride != null)
        {
            // The single-pose right-hand path needs RightHandPoseOverride. The Touch right-hand
            // transform is used only when RightHandPoseOverride is also assigned, so a Touch
            // override alone does not change the single pose.
            if (isRightHand && RightHandPoseOverride != null)
            {
                if (isTouch && PoseOverride_Touch_RightHand != null)
                {
                    m_physObj.PoseOverride.localPosition = PoseOverride_Touch_RightHand.localPosition;
                    m_physObj.PoseOverride.localRotation = PoseOverride_Touch_RightHand.localRotation;
                }
                else
                {
                    m_physObj.PoseOverride.localPosition = RightHandPoseOverride.localPosition;
                    m_physObj.PoseOverride.localRotation = RightHandPoseOverride.localRotation;
                }
                if (EnableDebugLogging)
                {
                    Debug.Log($"[MeleeImprovement] Hand specific single-pose applied: Right Hand.");
                }
            }
            else if (m_hasSinglePose)
            {
                // Also reached by a right hand when RightHandPoseOverride is unassigned. It
                // restores the authored pose, or the authored Touch pose on Touch controllers, so
                // an earlier right-hand grip does not linger. Without a cached single pose,
                // nothing is restored here.
                if (isTouch && m_hasBaseTouch)
                {
                    m_physObj.PoseOverride.localPosition = m_baseTouchPos;
                    m_physObj.PoseOverride.localRotation = m_baseTouchRot;
                }
                else
                {
                    m_physObj.PoseOverride.localPosition = m_singlePosePos;
                    m_physObj.PoseOverride.localRotation = m_singlePoseRot;
                }
                if (EnableDebugLogging)
                {
                    Debug.Log($"[MeleeImprovement] Hand specific single-pose applied: Left Hand (Base).");
                }
            }
            // Runs after either single-pose branch and copies the final PoseOverride into the grab
            // point.
            if (m_physObj.m_grabPointTransform != null)
            {
                m_physObj.m_grabPointTransform.localPosition = m_physObj.PoseOverride.localPosition;
                m_physObj.m_grabPointTransform.localRotation = m_physObj.PoseOverride.localRotation;
            }
        }
    }


    /// <summary>
    /// Works in two phases. While the timer is positive, both intensities are pinned to
    /// HitStopIntensity; once it runs out, they ease back. With the defaults and a 0.02 s step, the
    /// factor is 12 × 0.02 = 0.24 per step. MoveIntensity then goes 0.15, 0.354, 0.509 and comes
    /// within 0.02 of 1.0 after 14 steps, roughly 0.28 s.
    /// </summary>
    private void UpdateHitStop()
    {
        if (m_hitStopTimer > 0f)
        {
            m_hitStopTimer -= Time.fixedDeltaTime;
            m_physObj.MoveIntensity = HitStopIntensity;
            m_physObj.RotIntensity = HitStopIntensity;
            m_isHitStopActive = true;
        }
        else if (m_isHitStopActive)
        {
            m_physObj.MoveIntensity = Mathf.Lerp(m_physObj.MoveIntensity, m_origMoveIntensity, Time.fixedDeltaTime * HitStopRecoverySpeed);
            m_physObj.RotIntensity = Mathf.Lerp(m_physObj.RotIntensity, m_origRotIntensity, Time.fixedDeltaTime * HitStopRecoverySpeed);

            // Only MoveIntensity is tested. RotIntensity is snapped along with it, ending the
            // hit-stop state so rotational inertia can resume.
            if (Mathf.Abs(m_physObj.MoveIntensity - m_origMoveIntensity) < 0.02f)
            {
                m_physObj.MoveIntensity = m_origMoveIntensity;
                m_physObj.RotIntensity = m_origRotIntensity;
                m_isHitStopActive = false;
            }
        }
    }

    /// <summary>
    /// Lowers RotIntensity while the hand's local angular speed exceeds the threshold, so fast
    /// wrist flicks track less tightly, and eases it back otherwise. Skipped during hit-stop so it
    /// does not fight the pinned values.
    /// </summary>
    private void UpdateRotationalInertia()
    {
        if (!EnableRotationalInertia || m_isHitStopActive || m_physObj.m_hand == null) return;

        float angVelMag = m_physObj.m_hand.Input.VelAngularLocal.magnitude;
        if (angVelMag > WristFlickAngularThreshold)
        {
            float excess = angVelMag - WristFlickAngularThreshold;
            // With the defaults, 11 rad/s gives an excess of 5 and a target of 1.0 − 5 × 0.08 =
            // 0.6 for a baseline of 1.0. At 20 rad/s the target would be −0.12 and is clamped up
            // to 0.25. The clamp's upper bound keeps the target at or below the baseline.
            float targetRotIntensity = Mathf.Clamp(m_origRotIntensity - excess * WristFlickDampeningRate, MinRotationalIntensity, m_origRotIntensity);
            m_physObj.RotIntensity = Mathf.Lerp(m_physObj.RotIntensity, targetRotIntensity, Time.fixedDeltaTime * 10f);
        }
        else
        {
            // Recovery eases at half the rate of the drop (factor 5 against 10 per second of fixed
            // time). With a 0.02 s step, RotIntensity closes 10% of the gap per step. This runs on
            // every held step outside hit-stop.
            m_physObj.RotIntensity = Mathf.Lerp(m_physObj.RotIntensity, m_origRotIntensity, Time.fixedDeltaTime * 5f);
        }
    }

    /// <summary>
    /// While the blade is jointed into a Sosig link, each step decides between a backward
    /// withdrawal, which unjoints the blade, and a sideways drag, which deals small cutting damage
    /// and tears the link after enough travel. Motion with little sideways component and no strong
    /// backward pull does nothing.
    /// </summary>
    private void UpdateEmbeddedDrag()
    {
        if (m_physObj.MP == null || !m_physObj.MP.IsJointedToObject)
        {
            m_accumulatedLateralDrag = 0f;
            m_lastEmbeddedLink = null;
            return;
        }

        // A joint for which no stab link is returned also clears the drag state.
        SosigLink link = m_physObj.MP.GetStabLink();
        if (link == null)
        {
            m_accumulatedLateralDrag = 0f;
            m_lastEmbeddedLink = null;
            return;
        }

        // Switching links restarts the distance count, so progress on one link never tears
        // another.
        if (m_lastEmbeddedLink != link)
        {
            m_lastEmbeddedLink = link;
            m_accumulatedLateralDrag = 0f;
        }

        // Hand velocity, not the rigidbody's velocity, drives both the withdrawal and the drag
        // tests.
        Vector3 handVel = m_physObj.GetHandVelWorld();
        Vector3 stabFwd = transform.forward;
        if (m_physObj.MP.StabDirection != null)
        {
            stabFwd = m_physObj.MP.StabDirection.forward;
        }

        // Withdrawal is checked first and returns, so a pull that is both backward and sideways
        // unjoints the blade rather than cutting. For example, pulling straight back at 0.5 m/s
        // gives 0.5 ≥ 0.35 and extracts the blade.
        float backwardPullDot = Vector3.Dot(handVel, -stabFwd);
        if (backwardPullDot >= WithdrawalVelocityThreshold)
        {
            m_physObj.MP.DeJoint();
            m_accumulatedLateralDrag = 0f;
            m_lastEmbeddedLink = null;
            DispatchDualHaptics(110f, 0.6f);
            if (AudioWithdrawal != null)
            {
                SM.PlayGenericSound(AudioWithdrawal, transform.position);
            }
            if (EnableDebugLogging)
            {
                Debug.Log("[MeleeImprovement] Backward withdrawal triggered DeJoint.");
            }
            return;
        }

        // Removes the component along the stab axis and leaves only sideways motion; pushing
        // forward adds nothing to the drag.
        Vector3 lateralVel = Vector3.ProjectOnPlane(handVel, stabFwd);
        float lateralSpeed = lateralVel.magnitude;
        if (lateralSpeed >= LateralDragThreshold)
        {
            // Distance is integrated per fixed step. At 0.6 m/s sideways with a 0.02 s step, each
            // step adds 0.012 m and 80 × 0.02 = 1.6 cutting damage. The default 0.18 m tear
            // therefore needs 15 steps, about 0.3 s, and about 24 drag damage in all.
            float dragDist = lateralSpeed * Time.fixedDeltaTime;
            m_accumulatedLateralDrag += dragDist;

            DispatchDualHaptics(60f, 0.45f);

            Damage dragDam = new Damage();
            dragDam.Class = Damage.DamageClass.Melee;
            dragDam.point = link.transform.position;
            dragDam.hitNormal = -lateralVel.normalized;
            dragDam.strikeDir = lateralVel.normalized;
            dragDam.damageSize = 0.03f;
            dragDam.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
            dragDam.Dam_Cutting = ContinuousDragDamagePerSecond * Time.fixedDeltaTime;
            dragDam.Dam_TotalKinetic = dragDam.Dam_Cutting;

            // Exceptions from the link's Damage call are logged when logging is enabled and are
            // swallowed. Drag progress and the tear check still proceed in that step.
            try
            {
                link.Damage(dragDam);
            }
            catch (Exception ex)
            {
                if (EnableDebugLogging)
                {
                    Debug.Log($"[MeleeImprovement] Handled drag damage exception: {ex.Message}");
                }
            }

            // The cut sound plays on every step that the drag continues.
            if (AudioCutFlesh != null)
            {
                SM.PlayGenericSound(AudioCutFlesh, transform.position);
            }

            if (EnableDebugLogging)
            {
                Debug.Log($"[MeleeImprovement] Lateral drag progressing: {m_accumulatedLateralDrag:F3} / {LateralDragDistanceToTear:F3}m");
            }

            if (m_accumulatedLateralDrag >= LateralDragDistanceToTear)
            {
                ExecuteTearApart(link, lateralVel);
            }
        }
    }

    /// <summary>
    /// Finishes a drag-through. It deals heavy cutting damage at the blade tip, then removes the
    /// link: heads explode, severable jointed links are cut off, and any other link explodes. It
    /// then frees the blade and clears the drag state, so the next step starts with no link.
    /// </summary>
    private void ExecuteTearApart(SosigLink link, Vector3 tearDirection)
    {
        if (EnableDebugLogging)
        {
            Debug.Log("[MeleeImprovement] Drag reached terminal distance. Tearing SosigLink apart.");
        }

        // The tip falls back to the object's origin when MP has no EndPoint.
        Vector3 tipPos = transform.position;
        if (m_physObj.MP.EndPoint != null)
        {
            tipPos = m_physObj.MP.EndPoint.position;
        }

        if (link.S != null)
        {
            link.S.SpawnLargeMustardBurst(tipPos, tearDirection);
        }

        Damage killDam = new Damage();
        killDam.Class = Damage.DamageClass.Melee;
        killDam.point = tipPos;
        killDam.hitNormal = -tearDirection.normalized;
        killDam.strikeDir = tearDirection.normalized;
        killDam.damageSize = 0.05f;
        killDam.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
        // A fixed 600, regardless of speed or a two-handed grip.
        killDam.Dam_Cutting = 600f;
        killDam.Dam_TotalKinetic = 600f;

        try
        {
            link.Damage(killDam);
        }
        catch (Exception ex)
        {
            if (EnableDebugLogging)
            {
                Debug.Log($"[MeleeImprovement] Handled tear kill damage exception: {ex.Message}");
            }
        }

        if (link.BodyPart == SosigLink.SosigBodyPart.Head)
        {
            link.LinkExplodes(Damage.DamageClass.Melee);
        }
        else if (link.J != null && link.S != null && link.S.CanBeSevered)
        {
            // If severing throws, the link is exploded instead, so a failed sever still ends with
            // the link exploding.
            try
            {
                link.SeverJoint(Damage.DamageClass.Melee, false);
            }
            catch (Exception ex)
            {
                if (EnableDebugLogging)
                {
                    Debug.Log($"[MeleeImprovement] Handled tear sever exception: {ex.Message}");
                }
                link.LinkExplodes(Damage.DamageClass.Melee);
            }
        }
        else
        {
            link.LinkExplodes(Damage.DamageClass.Melee);
        }

        // Unjointing comes after the link is removed, and the drag state is then reset to match.
        m_physObj.MP.DeJoint();
        m_accumulatedLateralDrag = 0f;
        m_lastEmbeddedLink = null;

        if (AudioTearOut != null)
        {
            SM.PlayGenericSound(AudioTearOut, tipPos);
        }
        DispatchDualHaptics(130f, 0.95f);
        // Hit-stop here is 1.5× the base, 0.075 s with the defaults.
        TriggerHitStop(HitStopDuration * 1.5f);
    }

    /// <summary>
    /// Helps a fast forward thrust bite. When the hand moves at least StabAssistMinSpeed along the
    /// stab axis and a sphere cast just ahead of the tip meets a Sosig link, the rigidbody velocity
    /// is pulled toward the stab axis. Does nothing when the weapon cannot start a new stab or is
    /// already jointed.
    /// </summary>
    private void UpdateStabAssistProbe()
    {
        if (m_physObj.MP == null || !m_physObj.MP.CanNewStab || m_physObj.MP.IsJointedToObject) return;

        Transform tipTransform = transform;
        if (m_physObj.MP.EndPoint != null)
        {
            tipTransform = m_physObj.MP.EndPoint;
        }

        Vector3 stabFwd = tipTransform.forward;
        if (m_physObj.MP.StabDirection != null)
        {
            stabFwd = m_physObj.MP.StabDirection.forward;
        }

        Vector3 handVel = m_physObj.GetHandVelWorld();
        float forwardSpeed = Vector3.Dot(handVel, stabFwd);
        // Forward speed is the hand velocity projected on the stab axis; pulling back or moving
        // sideways gives a small or negative value and exits.
        if (forwardSpeed < StabAssistMinSpeed) return;

        // Casts against every layer (~0) and ignores trigger colliders. With the defaults, a 0.035
        // m sphere is swept 0.06 m ahead of the tip.
        if (Physics.SphereCast(tipTransform.position, StabAssistProbeRadius, stabFwd, out m_tipProbeHit, StabAssistProbeDistance, ~0, QueryTriggerInteraction.Ignore))
        {
            if (m_tipProbeHit.collider != null)
            {
                SosigLink embeddedLink = m_tipProbeHit.collider.GetComponentInParent<SosigLink>();
                if (embeddedLink != null)
                {
                    if (m_cachedRB != null && m_cachedRB.velocity.magnitude > 0.1f)
                    {
                        // Blends 15 × 0.02 = 0.3 of the way per 0.02 s step toward a velocity
                        // along the stab axis at the hand's forward speed, which gradually removes
                        // sideways travel. Skipped when the rigidbody is nearly still.
                        m_cachedRB.velocity = Vector3.Lerp(m_cachedRB.velocity, stabFwd * forwardSpeed, Time.fixedDeltaTime * 15f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sorts each contact into a static-geometry deflection, a shield response, a cleave, a blunt
    /// hit or an edge cut. Contacts while the weapon is unheld, or with a relative speed below 0.35
    /// m/s, are ignored.
    /// </summary>
    public void OnCollisionEnter(Collision col)
    {
        if (col == null || col.contacts.Length == 0 || !m_physObj.IsHeld) return;

        float impactMag = col.relativeVelocity.magnitude;
        if (impactMag < 0.35f) return;

        SosigLink directSosigLink = null;
        IFVRDamageable fvrDamageable = null;
        if (col.collider != null)
        {
            // directSosigLink is searched up the parent chain. The damage target is tried in
            // order: the hit collider's GameObject, then its attached rigidbody's GameObject, then
            // that SosigLink itself.
            directSosigLink = col.collider.GetComponentInParent<SosigLink>();
            fvrDamageable = col.collider.gameObject.GetComponent<IFVRDamageable>();
            if (fvrDamageable == null && col.collider.attachedRigidbody != null)
            {
                fvrDamageable = col.collider.attachedRigidbody.gameObject.GetComponent<IFVRDamageable>();
            }
            if (fvrDamageable == null && directSosigLink != null)
            {
                fvrDamageable = directSosigLink;
            }
        }

        // A contact with no Sosig and no attached rigidbody is treated as static geometry. This
        // branch returns even when the hit is too slow to deflect, so static hits never get
        // hit-stop or damage here.
        if (directSosigLink == null && col.collider != null && col.collider.attachedRigidbody == null)
        {
            if (impactMag >= WallDeflectionMinSpeed)
            {
                if (m_cachedRB != null)
                {
                    // Bounce example: hitting a wall at 4 m/s adds an impulse of 4 × 0.4 = 1.6
                    // along the incoming direction mirrored about the contact normal.
                    Vector3 wallNormal = col.contacts[0].normal;
                    Vector3 incomingDir = -col.relativeVelocity.normalized;
                    Vector3 reflectDir = Vector3.Reflect(incomingDir, wallNormal);
                    m_cachedRB.AddForce(reflectDir * (impactMag * WallDeflectionImpulseMultiplier), ForceMode.Impulse);
                }

                DispatchDualHaptics(220f, 0.95f);
                if (AudioWallDeflection != null)
                {
                    SM.PlayGenericSound(AudioWallDeflection, col.contacts[0].point);
                }

                // Deflection hit-stop is 0.8× the base, 0.04 s with the defaults.
                TriggerHitStop(HitStopDuration * 0.8f);

                if (EnableDebugLogging)
                {
                    Debug.Log("[MeleeImprovement] Wall deflection triggered.");
                }
            }
            return;
        }

        // A held AltGrip counts as two-handed. With the defaults, this multiplies damage and
        // stagger by 1.85 and lengthens hit-stop to 0.05 × 1.35 = 0.0675 s.
        bool isTwoHanded = (m_physObj.AltGrip != null && m_physObj.AltGrip.IsHeld);
        float currentMultiplier = isTwoHanded ? TwoHandedDamageMultiplier : 1.0f;
        float currentStop = isTwoHanded ? HitStopDuration * 1.35f : HitStopDuration;

        // Every non-static contact above the speed floor gets hit-stop here, including props and
        // other rigidbodies that are not Sosigs. Later branches may restart it with a different
        // duration.
        TriggerHitStop(currentStop);

        // Shields skip all the edge and blunt logic below. Contacts with anything other than a
        // Sosig only get hit-stop and a log line.
        if (IsShield)
        {
            Vector3 handVel = m_physObj.GetHandVelWorld();
            float bashForwardSpeed = GetBestShieldForwardVelocity(handVel);

            if (EnableDebugLogging)
            {
                Debug.Log($"[MeleeImprovement] Shield collision. Mag: {impactMag:F2}, BashSpeed: {bashForwardSpeed:F2}, Link: {(directSosigLink != null ? directSosigLink.BodyPart.ToString() : "none")}");
            }

            if (directSosigLink != null && directSosigLink.S != null)
            {
                // Three tiers, chosen by hand push speed through the best shield face rather than
                // by impact speed. With the defaults, 1.5 m/s bashes (shudder 2, stagger 1.5 s)
                // and 1.0 m/s parries (a fixed 3 s concuss, 2 s stun and 1 s stagger). At 0.5 m/s
                // the hit only staggers, and the two-handed multiplier scales only this lowest
                // tier's 0.4 s stagger.
                if (bashForwardSpeed >= ShieldBashMinSpeed)
                {
                    directSosigLink.S.Shudder(ShieldBashShudderAmount);
                    directSosigLink.S.Stagger(ShieldBashStaggerDuration);
                    DispatchDualHaptics(45f, 1.0f);
                    if (AudioShieldBash != null)
                    {
                        SM.PlayGenericSound(AudioShieldBash, col.contacts[0].point);
                    }
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MeleeImprovement] Shield bash executed.");
                    }
                }
                else if (bashForwardSpeed >= ShieldParryMinSpeed)
                {
                    directSosigLink.S.Concuss(3.0f);
                    directSosigLink.S.Stun(2.0f);
                    directSosigLink.S.Stagger(1.0f);
                    DispatchDualHaptics(180f, 0.95f);
                    if (AudioShieldParry != null)
                    {
                        SM.PlayGenericSound(AudioShieldParry, col.contacts[0].point);
                    }
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MeleeImprovement] Active shield parry executed.");
                    }
                }
                else
                {
                    DispatchDualHaptics(80f, 0.7f);
                    directSosigLink.S.Stagger(0.4f * currentMultiplier);
                }

                // Bonus blunt damage applies after any tier if it is configured and a damage
                // target was found. The speed factor is impactMag × 0.45 clamped to [0.6, 2.0].
                // For example, a bonus of 50 at 3 m/s two-handed gives 50 × 1.35 × 1.85 ≈ 124.9.
                if (BonusBluntDamage > 0f && fvrDamageable != null)
                {
                    try
                    {
                        Damage dam = new Damage();
                        dam.Class = Damage.DamageClass.Melee;
                        dam.point = col.contacts[0].point;
                        dam.hitNormal = col.contacts[0].normal;
                        dam.strikeDir = -col.relativeVelocity.normalized;
                        dam.damageSize = 0.06f;
                        dam.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
                        dam.Dam_Blunt = BonusBluntDamage * Mathf.Clamp(impactMag * 0.45f, 0.6f, 2.0f) * currentMultiplier;
                        dam.Dam_TotalKinetic = dam.Dam_Blunt;
                        fvrDamageable.Damage(dam);
                    }
                    catch (Exception ex)
                    {
                        if (EnableDebugLogging)
                        {
                            Debug.Log($"[MeleeImprovement] Handled shield damage exception: {ex.Message}");
                        }
                    }
                }
            }
            return;
        }

        // Negated relative velocity, compared with the blade edge below to judge how squarely the
        // edge met the target.
        Vector3 strikeDir = -col.relativeVelocity.normalized;

        // Edge direction precedence: BladeEdgeTransform's forward, then the first entry of
        // MP.HighDamageVectors, then the normalized BladeEdgeLocalAxis in world space.
        Vector3 activeBladeEdge = transform.TransformDirection(BladeEdgeLocalAxis);
        if (BladeEdgeTransform != null)
        {
            activeBladeEdge = BladeEdgeTransform.forward;
        }
        else if (m_physObj.MP != null && m_physObj.MP.HighDamageVectors != null && m_physObj.MP.HighDamageVectors.Count > 0 && m_physObj.MP.HighDamageVectors[0] != null)
        {
            activeBladeEdge = m_physObj.MP.HighDamageVectors[0].forward;
        }

        // Cosine between edge and strike direction, floored at 0 so a flat or back-edge strike
        // scores 0 rather than a negative value. An edge 60 degrees off the strike gives 0.5.
        float edgeAlignment = Mathf.Max(0f, Vector3.Dot(activeBladeEdge, strikeDir));

        // With ForceCleaveOnHighImpact on, alignment is ignored and any Sosig hit at or above
        // CleaveVelocityThreshold cleaves. With it off, the default needs an alignment of at least
        // 0.5, so the edge must be within 60 degrees. A hit that qualifies for a cleave but
        // strikes something other than a Sosig still falls to the blunt or cut branch.
        bool shouldCleave = EnableCleave && impactMag >= CleaveVelocityThreshold && (ForceCleaveOnHighImpact || edgeAlignment >= CleaveEdgeAlignmentThreshold);

        if (shouldCleave && directSosigLink != null && directSosigLink.S != null)
        {
            DispatchDualHaptics(160f, 1.0f);
            if (AudioCleave != null)
            {
                SM.PlayGenericSound(AudioCleave, col.contacts[0].point);
            }
            else if (AudioCutFlesh != null)
            {
                SM.PlayGenericSound(AudioCutFlesh, col.contacts[0].point);
            }

            // The burst is spawned before damage is applied, at the first contact point.
            directSosigLink.S.SpawnLargeMustardBurst(col.contacts[0].point, strikeDir);

            if (fvrDamageable != null)
            {
                try
                {
                    Damage dam = new Damage();
                    dam.Class = Damage.DamageClass.Melee;
                    dam.point = col.contacts[0].point;
                    dam.hitNormal = col.contacts[0].normal;
                    dam.strikeDir = strikeDir;
                    dam.edgeNormal = activeBladeEdge;
                    dam.damageSize = 0.05f;
                    dam.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
                    // A fixed 800 cutting damage (1480 two-handed with the defaults), independent
                    // of impact speed once the threshold is met.
                    dam.Dam_Cutting = 800.0f * currentMultiplier;
                    dam.Dam_TotalKinetic = dam.Dam_Cutting;
                    fvrDamageable.Damage(dam);
                }
                catch (Exception ex)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[MeleeImprovement] Handled cleave damage exception: {ex.Message}");
                    }
                }
            }

            // Same removal order as a drag tear: heads explode, severable jointed links are cut
            // off, and a sever that throws falls back to exploding.
            if (directSosigLink.BodyPart == SosigLink.SosigBodyPart.Head)
            {
                directSosigLink.LinkExplodes(Damage.DamageClass.Melee);
            }
            else if (directSosigLink.J != null && directSosigLink.S != null && directSosigLink.S.CanBeSevered)
            {
                try
                {
                    directSosigLink.SeverJoint(Damage.DamageClass.Melee, false);
                }
                catch (Exception ex)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[MeleeImprovement] Handled cleave sever exception: {ex.Message}");
                    }
                    directSosigLink.LinkExplodes(Damage.DamageClass.Melee);
                }
            }
            else
            {
                directSosigLink.LinkExplodes(Damage.DamageClass.Melee);
            }

            // Replaces the earlier hit-stop with a shorter 0.7× timer (0.035 s by default) and
            // damps velocity a second time. The follow-through below then overwrites the linear
            // velocity.
            TriggerHitStop(HitStopDuration * 0.7f);
            if (m_cachedRB != null)
            {
                // Sets the rigidbody moving along the negated relative velocity at 85% of its
                // magnitude by default, so the blade keeps travelling through the cut instead of
                // stopping.
                m_cachedRB.velocity = -col.relativeVelocity * CleaveFollowThroughRatio;
            }
            if (EnableDebugLogging)
            {
                Debug.Log($"[MeleeImprovement] Berserk cleave executed on: {directSosigLink.BodyPart}");
            }
        }
        else
        {
            // Blunt is either forced or inferred. The weapon counts as blunt when its summed blunt
            // component is strictly greater than both the summed cutting and piercing components.
            // For example, base (40,10,0) plus high (20,30,0) gives blunt 60 against cutting 40,
            // so the hit is blunt; a tie goes to the edge branch.
            bool computedBlunt = IsBlunt;
            if (!computedBlunt && m_physObj.MP != null)
            {
                float totalBlunt = m_physObj.MP.BaseDamageBCP.x + m_physObj.MP.HighDamageBCP.x;
                float totalCut = m_physObj.MP.BaseDamageBCP.y + m_physObj.MP.HighDamageBCP.y;
                float totalPierce = m_physObj.MP.BaseDamageBCP.z + m_physObj.MP.HighDamageBCP.z;
                if (totalBlunt > totalCut && totalBlunt > totalPierce)
                {
                    computedBlunt = true;
                }
            }

            if (EnableDebugLogging)
            {
                Debug.Log($"[MeleeImprovement] Hit registered. Mag: {impactMag:F2}, Blunt: {computedBlunt}, Link: {(directSosigLink != null ? directSosigLink.BodyPart.ToString() : "none")}");
            }

            if (computedBlunt)
            {
                DispatchDualHaptics(55f, 0.95f);
                if (AudioBluntImpact != null)
                {
                    SM.PlayGenericSound(AudioBluntImpact, col.contacts[0].point);
                }

                // Blunt feedback plays on any contact, but damage and status effects need both a
                // damage target and a Sosig link.
                if (fvrDamageable != null && directSosigLink != null)
                {
                    if (BonusBluntDamage > 0f)
                    {
                        try
                        {
                            Damage dam = new Damage();
                            dam.Class = Damage.DamageClass.Melee;
                            dam.point = col.contacts[0].point;
                            dam.hitNormal = col.contacts[0].normal;
                            dam.strikeDir = -col.relativeVelocity.normalized;
                            dam.damageSize = 0.05f;
                            dam.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
                            dam.Dam_Blunt = BonusBluntDamage * Mathf.Clamp(impactMag * 0.45f, 0.6f, 2.0f) * currentMultiplier;
                            dam.Dam_TotalKinetic = dam.Dam_Blunt;
                            fvrDamageable.Damage(dam);
                        }
                        catch (Exception ex)
                        {
                            if (EnableDebugLogging)
                            {
                                Debug.Log($"[MeleeImprovement] Handled blunt damage exception: {ex.Message}");
                            }
                        }
                    }

                    if (directSosigLink.S != null)
                    {
                        if (directSosigLink.BodyPart == SosigLink.SosigBodyPart.Head)
                        {
                            // CanBeKnockedOut is set on every blunt head hit, before a tier is
                            // chosen.
                            directSosigLink.S.CanBeKnockedOut = true;
                            // Reads the Sosig's private maximum unconscious time by reflection and
                            // sets it to 90 only when it is zero or less; a positive value is
                            // kept.
                            if (s_maxUnconsciousTimeField != null)
                            {
                                float currentMax = (float)s_maxUnconsciousTimeField.GetValue(directSosigLink.S);
                                if (currentMax <= 0f)
                                {
                                    s_maxUnconsciousTimeField.SetValue(directSosigLink.S, 90f);
                                }
                            }

                            // Tiers are chosen by raw impact speed, unaffected by the two-handed
                            // multiplier. With the defaults, 2.5 m/s knocks out for 15 s, and 1.5
                            // m/s concusses for 6 s and stuns for 3 s. At 1.0 m/s the hit only
                            // staggers for 0.5 s, or 0.925 s two-handed.
                            if (impactMag >= KnockoutVelocityThreshold)
                            {
                                directSosigLink.S.KnockUnconscious(KnockoutDuration);
                                directSosigLink.S.Shudder(1.5f);
                                if (AudioKnockout != null)
                                {
                                    SM.PlayGenericSound(AudioKnockout, col.contacts[0].point);
                                }
                                if (EnableDebugLogging)
                                {
                                    Debug.Log("[MeleeImprovement] Headshot knockout triggered.");
                                }
                            }
                            else if (impactMag >= ConcussionVelocityThreshold)
                            {
                                directSosigLink.S.Concuss(ConcussionDuration);
                                directSosigLink.S.Stun(StunDuration);
                                directSosigLink.S.Stagger(1.0f);
                                if (AudioConcussion != null)
                                {
                                    SM.PlayGenericSound(AudioConcussion, col.contacts[0].point);
                                }
                                if (EnableDebugLogging)
                                {
                                    Debug.Log("[MeleeImprovement] Headshot concussion triggered.");
                                }
                            }
                            else
                            {
                                directSosigLink.S.Stagger(0.5f * currentMultiplier);
                            }
                        }
                        else
                        {
                            // Body hits stagger only above a fixed 2.0 m/s; slower body blows add
                            // nothing beyond the bonus damage.
                            if (impactMag > 2.0f)
                            {
                                directSosigLink.S.Stagger(0.7f * currentMultiplier);
                            }
                        }
                    }
                }
            }
            else
            {
                // Cutting needs an alignment of at least a fixed 0.65 (the edge within about 49
                // degrees of the strike), plus MP, a damage target and a Sosig link. Anything
                // else, including a non-Sosig target, yields no extra cut.
                if (m_physObj.MP != null && fvrDamageable != null && directSosigLink != null && edgeAlignment >= 0.65f)
                {
                    DispatchDualHaptics(150f, 0.9f);
                    try
                    {
                        Damage dam = new Damage();
                        dam.Class = Damage.DamageClass.Melee;
                        dam.point = col.contacts[0].point;
                        dam.hitNormal = col.contacts[0].normal;
                        dam.strikeDir = strikeDir;
                        dam.edgeNormal = activeBladeEdge;
                        dam.damageSize = 0.03f;
                        dam.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
                        // Example: a bonus of 150 plus high cutting of 50 gives 200. Multiplied by
                        // alignment 0.8 and a speed factor of 3 × 0.4 = 1.2, one-handed, that is
                        // 192 cutting. The speed factor stays within [0.5, 2.0], reached at 1.25
                        // and 5 m/s.
                        dam.Dam_Cutting = (EdgeAlignmentDamageBonus + m_physObj.MP.HighDamageBCP.y) * edgeAlignment * Mathf.Clamp(impactMag * 0.4f, 0.5f, 2.0f) * currentMultiplier;
                        dam.Dam_TotalKinetic = dam.Dam_Cutting;
                        fvrDamageable.Damage(dam);
                    }
                    catch (Exception ex)
                    {
                        if (EnableDebugLogging)
                        {
                            Debug.Log($"[MeleeImprovement] Handled cut damage exception: {ex.Message}");
                        }
                    }

                    if (AudioCutFlesh != null)
                    {
                        SM.PlayGenericSound(AudioCutFlesh, col.contacts[0].point);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Public, so other components can request a stop. Each call restarts the timer rather than
    /// adding to it. Each call also scales the current linear and angular velocity by
    /// HitStopDamping (0.35 by default), so two calls in one collision damp twice.
    /// </summary>
    public void TriggerHitStop(float duration)
    {
        m_hitStopTimer = duration;
        m_isHitStopActive = true;
        if (m_cachedRB != null)
        {
            m_cachedRB.velocity = m_cachedRB.velocity * HitStopDamping;
            m_cachedRB.angularVelocity = m_cachedRB.angularVelocity * HitStopDamping;
        }
        if (EnableDebugLogging)
        {
            Debug.Log("[MeleeImprovement] Hit-stop triggered.");
        }
    }

    /// <summary>
    /// Pulses the main hand and, when the AltGrip is held, the second hand, with the same frequency
    /// and amplitude. Each pulse is given a length of one fixed step.
    /// </summary>
    private void DispatchDualHaptics(float frequency, float amplitude)
    {
        if (m_physObj.m_hand != null)
        {
            if (m_physObj.m_hand.Vibration != null)
            {
                m_physObj.m_hand.Vibration.Execute(0f, Time.fixedDeltaTime, frequency, amplitude, m_physObj.m_hand.HandSource);
            }
        }
        if (m_physObj.AltGrip != null && m_physObj.AltGrip.IsHeld)
        {
            FVRViveHand altHand = m_physObj.AltGrip.m_hand;
            if (altHand != null)
            {
                if (altHand.Vibration != null)
                {
                    altHand.Vibration.Execute(0f, Time.fixedDeltaTime, frequency, amplitude, altHand.HandSource);
                }
            }
        }
    }

    /// <summary>
    /// Shared by all instances. It stays null until the first Awake runs, and remains null if the
    /// field is not found.
    /// </summary>
    private static FieldInfo s_maxUnconsciousTimeField;
}

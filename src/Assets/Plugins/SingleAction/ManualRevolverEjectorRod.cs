/*
 * Drives an ejector rod along a line between two reference transforms, choosing one source of
 * motion per frame. A trigger press while the revolver's gate state is toggled starts an automatic
 * stroke rearward and back. Otherwise a gripping hand pulls the rod, or it springs forward. After
 * clamping, the rod's normalized travel fires one-shot sounds, ejects the previous chamber on a
 * manual stroke, and slides that chamber's proxy round rearward.
 */
using UnityEngine;
using FistVR;

// A physical ejector rod for single actions that allows manual rod pulling.
// Pressing the trigger of the hand holding the revolver while the gate is open pushes the rod automatically.
internal class ManualRevolverEjectorRod : FVRInteractiveObject
{
    public SingleActionRevolver Revolver;
    public Transform EjectorRod;
    public Transform Point_Rod_Forward;
    public Transform Point_Rod_Rearward;
    
    public AudioEvent AudEvent_RodBack;
    public AudioEvent AudEvent_RodForward;

    public float Speed_Forward = 10f;
    public float Speed_Held = 20f;
    public float SpringStiffness = 40f;
    public bool debug = false;

    // Threshold at which the rod triggers ejection logic.
    public float EjectThreshold = 0.9f;
    public float maxCasingPushDistance = 0.025f;
    
    private float m_rodZ;
    private float m_rodZ_forward;
    private float m_rodZ_rear;
    /// <summary>
    /// Spring speed only; zeroed while held or auto-pushing, so each release restarts the spring
    /// from rest.
    /// </summary>
    private float m_curSpeed;
    private bool m_isRearPlayed;
    private bool m_isForwardPlayed;
    private bool m_isAutoPushing;
    /// <summary>
    /// 1 means heading rearward and -1 means returning forward during an auto-push stroke.
    /// </summary>
    private int m_autoPushDir = 1;

    public override void Awake()
    {
        base.Awake();
        if (EjectorRod != null && Point_Rod_Forward != null && Point_Rod_Rearward != null)
        {
            m_rodZ_forward = Point_Rod_Forward.localPosition.z;
            m_rodZ_rear = Point_Rod_Rearward.localPosition.z;
            m_rodZ = m_rodZ_forward;
            // Marking the forward sound as already played keeps it from firing on the first frame.
            m_isForwardPlayed = true;
            m_isRearPlayed = false;
        }
    }

    private void Update()
    {
        if (Revolver == null || EjectorRod == null || EjectorRod.parent == null) return;

        // Auto-push using the trigger of the hand holding the revolver
        if (Revolver.m_hand != null && Revolver.m_hand.Input.TriggerDown && Revolver.m_isStateToggled && !IsHeld)
        {
            m_isAutoPushing = true;
            m_autoPushDir = 1;
        }

        // Auto-push outranks holding, and holding outranks the spring, so exactly one branch sets
        // m_rodZ each frame.
        if (m_isAutoPushing)
        {
            m_curSpeed = 0f;
            if (m_autoPushDir == 1)
            {
                // Auto travel runs at twice the held speed; the 0.001 tolerance below detects
                // arrival before reversing.
                m_rodZ = Mathf.MoveTowards(m_rodZ, m_rodZ_rear, Speed_Held * 2.0f * Time.deltaTime);
                if (Mathf.Abs(m_rodZ - m_rodZ_rear) < 0.001f)
                {
                    m_autoPushDir = -1;
                }
            }
            else
            {
                m_rodZ = Mathf.MoveTowards(m_rodZ, m_rodZ_forward, Speed_Forward * 2.0f * Time.deltaTime);
                if (Mathf.Abs(m_rodZ - m_rodZ_forward) < 0.001f)
                {
                    m_isAutoPushing = false;
                    m_autoPushDir = 1;
                }
            }
        }
        else if (IsHeld && m_hand != null)
        {
            // Physical tracking: map hand position onto the rod movement line
            Vector3 targetPos = GetClosestValidPoint(Point_Rod_Forward.position, Point_Rod_Rearward.position, m_hand.Input.Pos);
            // The world-space point becomes a local z in the rod's parent space, the space m_rodZ
            // is kept in.
            float targetZ = EjectorRod.parent.InverseTransformPoint(targetPos).z;

            m_curSpeed = 0f;
            m_rodZ = Mathf.MoveTowards(m_rodZ, targetZ, Speed_Held * Time.deltaTime);
        }
        else
        {
            // Spring relaxation back to forward
            m_curSpeed = Mathf.MoveTowards(m_curSpeed, Speed_Forward, Time.deltaTime * SpringStiffness);
            // The spring speed ramps up at SpringStiffness per second: at 40, it reaches
            // Speed_Forward 10 after 0.25 s.
            m_rodZ = Mathf.MoveTowards(m_rodZ, m_rodZ_forward, m_curSpeed * Time.deltaTime);
        }

        // Clamp rod movement between the two reference points
        float minZ = Mathf.Min(m_rodZ_forward, m_rodZ_rear);
        // Min/Max lets the forward point lie on either side of the rear point along z.
        float maxZ = Mathf.Max(m_rodZ_forward, m_rodZ_rear);
        m_rodZ = Mathf.Clamp(m_rodZ, minZ, maxZ);

        // Apply to rod
        EjectorRod.localPosition = new Vector3(EjectorRod.localPosition.x, EjectorRod.localPosition.y, m_rodZ);

        // Calculate interpolation factor (0 = forward, 1 = rear)
        float t = Mathf.InverseLerp(m_rodZ_forward, m_rodZ_rear, m_rodZ);

        // Play sounds and eject logic
        if (t > EjectThreshold)
        {
            // Hysteresis: the rear flag clears only once t drops below 0.1. One stroke therefore
            // ejects and sounds once, however long the rod lingers past the threshold. With
            // forward z 0 and rear z -0.05, a rod at -0.046 gives t 0.92, which passes the 0.9
            // threshold.
            if (!m_isRearPlayed)
            {
                PlaySound(AudEvent_RodBack);
                m_isRearPlayed = true;
                m_isForwardPlayed = false;
                
                // Eject the previous chamber unless auto-pushing
                if (!m_isAutoPushing)
                {
                    // An automatic stroke moves the rod and plays sounds but calls no ejection.
                    Revolver.EjectPrevCylinder();
                }
                if (debug) Debug.Log("ManualRevolverEjectorRod: Rod reached threshold. Ejecting.");
            }
        }
        else if (t < 0.1f)
        {
            if (!m_isForwardPlayed)
            {
                PlaySound(AudEvent_RodForward);
                m_isForwardPlayed = true;
                m_isRearPlayed = false;
            }
        }

                // Visual rendering of chambered cartridge pushing rearward
                int prevChamberIdx = Revolver.PrevChamber;
                if (Revolver.IsAccessTwoChambersBack)
                {
                    prevChamberIdx = Revolver.PrevChamber2;
                }

                if (Revolver.Cylinder != null && Revolver.Cylinder.Chambers != null && prevChamberIdx < Revolver.Cylinder.Chambers.Length)
                {
                    FVRFireArmChamber targetChamber = Revolver.Cylinder.Chambers[prevChamberIdx];
                    if (targetChamber != null)
                    {
                        if (targetChamber.IsFull && targetChamber.ProxyRound != null)
                        {
                            // The round's offset follows t directly: at t 1 and the default
                            // distance it sits 0.025 rearward, and at t 0 it returns to the
                            // origin.
                            targetChamber.ProxyRound.localPosition = new Vector3(0f, 0f, -t * maxCasingPushDistance);
                        }
                    }
                }
            }

            public override bool IsInteractable()
    {
        // Interactable only when the loading gate is open
        return Revolver != null && Revolver.m_isStateToggled;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        // Reparent the rod under the reference points' parent
        if (EjectorRod != null && Point_Rod_Forward != null && EjectorRod.parent != Point_Rod_Forward.parent)
        {
            // Awake reads the reference points' local z, and Update writes the rod's local z.
            // Those values agree only if the rod shares the reference points' parent.
            EjectorRod.SetParent(Point_Rod_Forward.parent);
        }
    }

    private void PlaySound(AudioEvent aud)
    {
        if (aud != null && Revolver != null)
        {
            // Sounds play at the rod's own position, routed through the revolver's handling audio.
            Revolver.PlayAudioAsHandling(aud, transform.position);
        }
    }
}

/*
 * Lets a held round be slid into the chamber by hand and a chambered round be drawn back out, with
 * every position measured as local Z along ChamberSeatedPoint's forward axis. OnTriggerStay picks
 * up a held round of the chamber's type near the mouth and records how far it sits from the hand.
 * Update then moves it with the hand until it is seated or the load is dropped. Grabbing this
 * object starts an extraction that slides the chamber's proxy round back until it ejects into the
 * hand. While nothing is held, gravity or a backward jerk of the firearm can slide the round out
 * on its own.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// ManualChamberLoad
/// 
/// An interactive chamber loading and unloading controller.
/// 
/// A held round of the chamber's type that stays in this object's trigger volume behind the chamber is guided 
/// along the ChamberSeatedPoint axis by the hand and seated once it passes the load threshold.
/// Grabbing this object while the chamber is full pulls the round back out; past the extract threshold it is 
/// ejected into the hand. An unheld round can also slide out by gravity or by shucking the weapon.
/// </summary>
public class ManualChamberLoad : FVRInteractiveObject
{
    public FVRFireArmChamber chamber;
    public Transform ChamberSeatedPoint;

    // Optional reference to the chamber's built-in collider; disabled on awake to prevent overlapping interactions.
    public Collider vanillaChamberCollider;

    public AudioEvent AudEvent_ShellInStart;
    public AudioEvent AudEvent_ShellIn;
    public AudioEvent AudEvent_ShellOutStart;
    public AudioEvent AudEvent_ShellOut;

    public bool debug = false;

    // Local Z along ChamberSeatedPoint's forward direction at which a round being loaded is seated.
    public float loadThreshold = -0.005f;

    // Local Z along ChamberSeatedPoint's forward direction at which a round being pulled is ejected.
    public float extractThreshold = -0.05f;

    public float maxCasingPushDistance = 0.025f;

    // Minimum backward velocity along the chamber axis required to shuck a round out.
    public float shuckForceThreshold = 1.5f;

    // Divisor applied to the shuck force for spent rounds.
    public float spentShuckResistance = 6.0f;

    // Multiplier on the shuck force accumulation.
    public float shuckSensitivity = 1.2f;

    private FVRFireArmRound m_loadingRound;
    /// <summary>
    /// Distance along the chamber axis from the hand to the round, captured when a load or
    /// extraction starts, so the round keeps that gap instead of jumping to the hand.
    /// </summary>
    private float m_roundHandOffsetZ;

    private bool m_isExtracting;
    /// <summary>
    /// How far the unheld round has slid back under gravity or shucking; it is 0 when seated and
    /// goes negative as the round moves out.
    /// </summary>
    private float m_gravitySlideZ = 0.0f;
    public override void Awake()
    {
        base.Awake();

        if (chamber == null)
        {
            chamber = GetComponent<FVRFireArmChamber>();
        }

        if (chamber != null)
        {
            // Includes inactive children, and keeps only this object's own collider, so the
            // trigger volume and grab collider stay active while the chamber's own colliders
            // cannot take the round or the grab.
            Collider[] hostCols = chamber.GetComponentsInChildren<Collider>(true);
            foreach (Collider col in hostCols)
            {
                if (col != GetComponent<Collider>())
                {
                    col.enabled = false;
                }
            }
        }

        if (vanillaChamberCollider != null)
        {
            vanillaChamberCollider.enabled = false;
            if (debug) Debug.Log("ManualChamberLoad: Disabled specified vanilla chamber collider.");
        }
    }

    private void Update()
    {
        if (chamber == null || ChamberSeatedPoint == null) return;

        if (m_loadingRound != null)
        {
            FVRViveHand leadingHand = m_loadingRound.m_hand;
            if (leadingHand == null || !m_loadingRound.IsHeld)
            {
                m_loadingRound = null;
                return;
            }

            Vector3 localHandPos = ChamberSeatedPoint.InverseTransformPoint(leadingHand.transform.position);
            // Example with the default thresholds: a round picked up at z = -0.06 with the hand at
            // -0.16 gets an offset of 0.10, so moving the hand to -0.105 brings the round to
            // -0.005 and seats it.
            float targetRoundZ = localHandPos.z + m_roundHandOffsetZ;

            if (targetRoundZ >= loadThreshold)
            {
                PlaySound(AudEvent_ShellIn);

                bool hasProxy = m_loadingRound.ProxyRounds != null && m_loadingRound.ProxyRounds.Count > 0;
                if (hasProxy)
                {
                    // A round with proxy rounds is cycled to its next proxy, so the rest of the
                    // palmed rounds stay in the hand. A single round is released and then
                    // destroyed once the chamber has taken it.
                    m_loadingRound.CycleToProxy(true, false);
                }
                else
                {
                    m_loadingRound.ForceBreakInteraction();
                }

                chamber.SetRound(m_loadingRound, false);

                if (!hasProxy)
                {
                    Destroy(m_loadingRound.gameObject);
                }
                m_loadingRound = null;

                if (debug) Debug.Log("ManualChamberLoad: Round successfully seated with palming preserved.");
            }
            else if (targetRoundZ < (extractThreshold * 1.5f))
            {
                m_loadingRound = null;
                if (debug) Debug.Log("ManualChamberLoad: Loading aborted.");
            }
            else
            {
                // Between the two limits the round is pinned to the chamber axis and turned to
                // match it, so only its depth follows the hand.
                m_loadingRound.transform.position = ChamberSeatedPoint.TransformPoint(new Vector3(0f, 0f, targetRoundZ));
                m_loadingRound.transform.rotation = ChamberSeatedPoint.rotation;
            }
        }

        if (m_isExtracting)
        {
            // Releasing the grab before the threshold puts the proxy round back at the seated
            // position.
            if (!IsHeld || m_hand == null)
            {
                m_isExtracting = false;
                if (chamber.ProxyRound != null)
                {
                    chamber.ProxyRound.localPosition = Vector3.zero;
                }
                return;
            }

            Vector3 localHandPos = ChamberSeatedPoint.InverseTransformPoint(m_hand.transform.position);
            float targetRoundZ = localHandPos.z + m_roundHandOffsetZ;

            if (targetRoundZ <= extractThreshold)
            {
                PlaySound(AudEvent_ShellOut);

                // Ejected with zero velocity and handed straight to the grabbing hand. Breaking
                // this object's own interaction afterwards moves the hand's hold onto the round.
                FVRFireArmRound ejectedRound = chamber.EjectRound(ChamberSeatedPoint.position, Vector3.zero, Vector3.zero, false);

                if (ejectedRound != null)
                {
                    ejectedRound.BeginInteraction(m_hand);
                    m_hand.ForceSetInteractable(ejectedRound);
                }

                ForceBreakInteraction();
                m_isExtracting = false;
                m_gravitySlideZ = 0.0f;

                if (debug) Debug.Log("ManualChamberLoad: Round successfully extracted.");
            }
            else
            {
                // The clamp keeps the proxy round between the extract threshold and the seated
                // position, so pushing the hand forward cannot drive it deeper than seated.
                float shownRoundZ = Mathf.Clamp(targetRoundZ, extractThreshold, 0f);

                if (chamber.ProxyRound != null)
                {
                    chamber.ProxyRound.localPosition = new Vector3(0f, 0f, shownRoundZ);
                }
            }
        }

        // The passive slide runs only while nobody holds this object and no load is in progress,
        // so it never competes with the hand-driven paths above.
        if (chamber.IsFull && chamber.IsAccessible && !IsHeld && m_loadingRound == null)
        {
            float angleFromUp = Vector3.Angle(chamber.transform.forward, Vector3.up);
            float gravityAccel = 0.0f;
            // Only an unspent round slides by gravity, and only while the chamber's forward axis
            // is within 70° of world up. It moves 0.2 units per second, so it reaches the default
            // -0.05 threshold in 0.25 s.
            if (!chamber.IsSpent && angleFromUp < 70f)
            {
                gravityAccel -= (Time.deltaTime * 0.2f);
            }

            Rigidbody rb = chamber.Firearm != null ? chamber.Firearm.RootRigidbody : null;
            if (rb != null)
            {
                Vector3 localVel = ChamberSeatedPoint.InverseTransformDirection(rb.velocity);
                // The firearm's velocity along the chamber's backward axis. Only the part above
                // shuckForceThreshold counts. Example: at 3.5 the excess is 2, giving 2 × 1.2 =
                // 2.4 units per second for a live round and 2.4 / 6 = 0.4 for a spent one.
                float shuckSpeed = -localVel.z;

                float excessShuck = shuckSpeed - shuckForceThreshold;
                if (excessShuck > 0f)
                {
                    float frictionMultiplier = chamber.IsSpent ? spentShuckResistance : 1.0f;
                    gravityAccel -= (excessShuck / frictionMultiplier) * Time.deltaTime * shuckSensitivity;
                }
            }

            if (gravityAccel != 0.0f)
            {
                m_gravitySlideZ += gravityAccel;

                if (m_gravitySlideZ <= extractThreshold)
                {
                    PlaySound(AudEvent_ShellOut);
                    chamber.EjectRound(
                        ChamberSeatedPoint.position, 
                        -ChamberSeatedPoint.forward * 0.5f, 
                        UnityEngine.Random.onUnitSphere, 
                        false
                    );
                    m_gravitySlideZ = 0.0f;
                    if (chamber.ProxyRound != null) chamber.ProxyRound.localPosition = Vector3.zero;

                    if (debug) Debug.Log("ManualChamberLoad: Round ejected via gravity/shucking.");
                }
                else if (chamber.ProxyRound != null)
                {
                    chamber.ProxyRound.localPosition = new Vector3(0f, 0f, m_gravitySlideZ);
                }
            }
            else if (m_gravitySlideZ < 0f)
            {
                // With no push, a partly slid round creeps back toward seated at 0.5 units per
                // second.
                m_gravitySlideZ = Mathf.MoveTowards(m_gravitySlideZ, 0f, Time.deltaTime * 0.5f);
                if (chamber.ProxyRound != null)
                {
                    chamber.ProxyRound.localPosition = new Vector3(0f, 0f, m_gravitySlideZ);
                }
            }
        }
    }

    private void OnTriggerStay(Collider other)
    {
        if (chamber == null || ChamberSeatedPoint == null || !chamber.IsAccessible || chamber.IsFull || m_loadingRound != null || m_isExtracting) return;

        FVRFireArmRound round = other.GetComponentInParent<FVRFireArmRound>();
        if (round != null && round.IsHeld && round.RoundType == chamber.RoundType)
        {
            Vector3 localRoundPos = ChamberSeatedPoint.InverseTransformPoint(round.transform.position);
            // A load starts only in the band -0.075 ≤ z < -0.05 (by default) just behind the
            // extract point, and only when nothing is chambered or being extracted.
            if (localRoundPos.z >= extractThreshold || localRoundPos.z < (extractThreshold * 1.5f))
            {
                return;
            }

            FVRViveHand hand = round.m_hand;
            if (hand != null)
            {
                PlaySound(AudEvent_ShellInStart);
                m_loadingRound = round;

                Vector3 localHandPos = ChamberSeatedPoint.InverseTransformPoint(hand.transform.position);
                m_roundHandOffsetZ = localRoundPos.z - localHandPos.z;

                if (debug) Debug.Log("ManualChamberLoad: Round entered loading zone. Initializing sliding guide.");
            }
        }
    }

    public override bool IsInteractable()
    {
        // This object can be grabbed only while the chamber is full and accessible, so grabbing it
        // always means extracting.
        return chamber != null && chamber.IsFull && chamber.IsAccessible;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (chamber != null && chamber.IsFull && chamber.IsAccessible)
        {
            PlaySound(AudEvent_ShellOutStart);
            m_isExtracting = true;

            Vector3 localHandPos = ChamberSeatedPoint.InverseTransformPoint(hand.transform.position);

            float currentRoundZ = 0f;
            if (chamber.ProxyRound != null)
            {
                currentRoundZ = chamber.ProxyRound.localPosition.z;
            }

            // The offset starts from the proxy round's current depth, so a round that has already
            // partly slid out is picked up where it sits.
            m_roundHandOffsetZ = currentRoundZ - localHandPos.z;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
        m_isExtracting = false;

        if (chamber != null && chamber.ProxyRound != null)
        {
            chamber.ProxyRound.localPosition = Vector3.zero;
        }
    }

    private void PlaySound(AudioEvent aud)
    {
        if (aud != null)
        {
            if (chamber != null && chamber.Firearm != null)
            {
                // Sound is routed through the firearm's handling audio when there is one.
                // Otherwise it goes to the general firearm pool.
                chamber.Firearm.PlayAudioAsHandling(aud, transform.position);
            }
            else
            {
                SM.PlayCoreSound(FVRPooledAudioType.GeneralFirearmAudio, aud, transform.position);
            }
        }
    }
}

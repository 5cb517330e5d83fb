/*
 * Replaces a tube shotgun's automatic drop-in loading with a slide driven by the hand. A held
 * round of the magazine's type brought near Point1 is captured and locked onto the straight rail
 * from Point1 to Point2. It follows the hand's forward travel along that rail and is added to the
 * magazine at 90 percent. Awake finds the firearm and magazine, turns off the shotgun's animated
 * carrier and reload-well colliders, and removes any reload trigger found among this object's
 * children. Update runs the timers and the capture, slide and abort steps, then animates the
 * carrier and gate. LateUpdate forces IsDropInLoadable off every frame.
 */
using UnityEngine;
using FistVR;

public class ManualTubeLoad : FVRInteractiveObject
{
    public enum Axis { X, Y, Z }

    [Tooltip("Point 1 (BLUE in Scene): The rear gate entrance where shell sliding begins.")]
    public Transform CarrierComparePoint1;
    
    [Tooltip("Point 2 (GREEN in Scene): The forward point where the shell counts in and seats.")]
    public Transform CarrierComparePoint2;
    
    [Tooltip("The visual carrier/elevator transform on the shotgun.")]
    public Transform Carrier;
    
    [Tooltip("Optional visual loading gate flap (for lever actions).")]
    public Transform LoadingGateObject;

    [Tooltip("Enable diagnostic logs in the Unity console.")]
    public bool debug = false;

    [Tooltip("The rotational axis of the carrier.")]
    public Axis CarrierAxis = Axis.X;
    
    [Tooltip("The down/closed (x) and up/open (y) angles for the carrier.")]
    public Vector2 CarrierRots = new Vector2(0f, 30f);
    
    [Tooltip("Distance from Point 1 or the carrier where the lifter opens.")]
    public float CarrierDetectDistance = 0.12f;
    
    [Tooltip("Speed in degrees per second at which the carrier rotates.")]
    public float CarrierSpeed = 450f;

    [Tooltip("The rotational axis of the loading gate flap.")]
    public Axis LoadingGateAxis = Axis.Y;
    
    [Tooltip("The closed (x) and open (y) angles for the loading gate flap.")]
    public Vector2 LoadingGateRotRange = new Vector2(0f, -30f);

    public AudioEvent AudEvent_ShellInStart;
    public AudioEvent AudEvent_ShellIn;

    // Internal State
    private FVRFireArm m_parentGun;
    private TubeFedShotgun m_parentShotgun;
    private FVRFireArmMagazine m_magazine;

    /// <summary>
    /// The round and hand currently on the rail; both are null when nothing is sliding.
    /// </summary>
    private FVRFireArmRound m_loadingRound;
    private FVRViveHand m_loadingHand;

    /// <summary>
    /// Carrier angle in degrees, eased toward m_tarCarrierRot by MoveTowards.
    /// </summary>
    private float m_curCarrierRot;
    private float m_tarCarrierRot;
    
    private float m_carrierProgress;
    /// <summary>
    /// Position along the rail from 0 at Point1 to 1 at Point2.
    /// </summary>
    private float m_slideProgress;
    /// <summary>
    /// Slide progress at the last haptic pulse.
    /// </summary>
    private float m_lastTickProgress;
    /// <summary>
    /// The hand's distance along the rail at capture. The slide is measured from here, so the round
    /// starts at Point1 wherever the hand was inside the detect radius.
    /// </summary>
    private float m_startHandOffset;

    /// <summary>
    /// Blocks a new capture for 0.15 s after a round is seated.
    /// </summary>
    private float m_loadCooldownTimer;
    /// <summary>
    /// Keeps the carrier raised for 0.15 s after the shotgun reports an extracted round that is not
    /// on its lower path.
    /// </summary>
    private float m_cycleHoldTimer;

    public override void Awake()
    {
        base.Awake();

        if (debug)
            Debug.Log("ManualTubeLoad DIAGNOSTIC: Awake initialized on GameObject: " + gameObject.name);

        m_parentGun = GetComponentInParent<FVRFireArm>();
        if (m_parentGun != null)
        {
            m_parentShotgun = m_parentGun as TubeFedShotgun;
            m_magazine = m_parentGun.Magazine;

            if (m_parentShotgun != null)
            {
                // Update drives Carrier directly, so the shotgun's own carrier animation is turned
                // off.
                m_parentShotgun.UsesAnimatedCarrier = false;
                if (debug)
                    Debug.Log("ManualTubeLoad DIAGNOSTIC: Connected to parent TubeFedShotgun. Native animated carrier disabled.");

                if (m_parentShotgun.ReloadTriggerWell != null)
                {
                    // The true argument includes inactive children, so their colliders are
                    // switched off too.
                    Collider[] wellCols = m_parentShotgun.ReloadTriggerWell.GetComponentsInChildren<Collider>(true);
                    foreach (Collider col in wellCols)
                    {
                        col.enabled = false;
                        if (debug)
                            Debug.Log("ManualTubeLoad DIAGNOSTIC: Disabled collider on shotgun ReloadTriggerWell: " + col.gameObject.name);
                    }
                }
            }
        }
        else
        {
            if (debug)
                Debug.LogError("ManualTubeLoad DIAGNOSTIC ERROR: Could not find parent FVRFireArm component in the hierarchy above this GameObject!");
        }

        FVRFireArmMagazineReloadTrigger nativeTrigger = GetComponentInChildren<FVRFireArmMagazineReloadTrigger>();
        if (nativeTrigger != null)
        {
            // The trigger's magazine is used only when the firearm supplied none.
            if (m_magazine == null)
            {
                m_magazine = nativeTrigger.Magazine;
            }

            if (debug)
                Debug.Log("ManualTubeLoad DIAGNOSTIC: Found FVRFireArmMagazineReloadTrigger. Magazine reference is: " + (m_magazine != null ? m_magazine.name : "NULL!"));

            GameObject nativeObj = nativeTrigger.gameObject;
            // A trigger on a child object is destroyed along with that object. One on this object
            // loses only its component, so this script survives.
            if (nativeObj != gameObject)
            {
                Destroy(nativeObj);
                if (debug)
                    Debug.Log("ManualTubeLoad DIAGNOSTIC: Destroyed child native trigger GameObject to permanently silence auto-load.");
            }
            else
            {
                Destroy(nativeTrigger);
                if (debug)
                    Debug.Log("ManualTubeLoad DIAGNOSTIC: Destroyed native trigger component to permanently silence auto-load.");
            }
        }

        if (CarrierComparePoint1 == null || CarrierComparePoint2 == null)
        {
            if (debug)
                Debug.LogError("ManualTubeLoad DIAGNOSTIC ERROR: CarrierComparePoint1 or CarrierComparePoint2 is not assigned in the Unity Inspector!");
        }
    }

    private void Update()
    {
        // Awake only logs missing references, so the loading logic stays idle here until all three
        // exist.
        if (m_magazine == null || CarrierComparePoint1 == null || CarrierComparePoint2 == null)
            return;

        // The timers may dip slightly below zero; every check uses <= 0.
        if (m_loadCooldownTimer > 0f)
        {
            m_loadCooldownTimer -= Time.deltaTime;
        }

        if (m_cycleHoldTimer > 0f)
        {
            m_cycleHoldTimer -= Time.deltaTime;
        }

        Vector3 railDir = CarrierComparePoint2.position - CarrierComparePoint1.position;
        float railLength = railDir.magnitude;
        // Falls back to world forward when the two points coincide.
        Vector3 railNormal = railLength > 0.001f ? railDir / railLength : Vector3.forward;

        bool isLiftTriggered = false;
        FVRFireArmRound candidateRound = null;
        FVRViveHand candidateHand = null;

        if (GM.CurrentMovementManager != null)
        {
            for (int i = 0; i < GM.CurrentMovementManager.Hands.Length; i++)
            {
                FVRViveHand hand = GM.CurrentMovementManager.Hands[i];
                if (hand == null)
                    continue;

                // The hand holding the gun is skipped, so only the other hand loads or lifts the
                // carrier.
                if (m_parentGun != null && m_parentGun.IsHeld && hand == m_parentGun.m_hand)
                    continue;

                Vector3 handPos = hand.Input.Pos;

                // An empty hand near the carrier or Point1 is enough to raise the carrier.
                if (Carrier != null && Vector3.Distance(handPos, Carrier.position) < CarrierDetectDistance)
                {
                    isLiftTriggered = true;
                }
                else if (Vector3.Distance(handPos, CarrierComparePoint1.position) < CarrierDetectDistance)
                {
                    isLiftTriggered = true;
                }

                if (hand.CurrentInteractable is FVRFireArmRound roundHeld)
                {
                    if (roundHeld.RoundType == m_magazine.RoundType)
                    {
                        // 999 takes the carrier out of the test when none is assigned.
                        float distToCarrier = (Carrier != null) ? Vector3.Distance(roundHeld.transform.position, Carrier.position) : 999f;
                        float distToPoint1 = Vector3.Distance(roundHeld.transform.position, CarrierComparePoint1.position);

                        if (distToCarrier < CarrierDetectDistance || distToPoint1 < CarrierDetectDistance)
                        {
                            isLiftTriggered = true;
                        }

                        // Only nearness to Point1 makes a round a capture candidate; nearness to
                        // the carrier only lifts it. If two hands qualify, the later hand in the
                        // array wins.
                        if (distToPoint1 < CarrierDetectDistance)
                        {
                            candidateRound = roundHeld;
                            candidateHand = hand;
                        }
                    }
                }
            }
        }

        if (m_loadingRound == null && m_loadCooldownTimer <= 0f && candidateRound != null && !m_magazine.IsFull())
        {
            m_loadingRound = candidateRound;
            m_loadingHand = candidateHand;

            // The NoCol layer stops the round colliding with the gun while it is moved by script.
            m_loadingRound.SetAllCollidersToLayer(false, "NoCol");

            m_startHandOffset = Vector3.Dot(m_loadingHand.Input.Pos - CarrierComparePoint1.position, railNormal);
            
            m_slideProgress = 0f;
            m_lastTickProgress = 0f;

            PlaySound(AudEvent_ShellInStart);

            if (debug)
                Debug.Log("ManualTubeLoad DIAGNOSTIC: Shell engaged on sliding rail. Slide initiated!");
        }

        if (m_loadingRound != null)
        {
            // Aborts if the round was dropped or the hand now holds something else. The round is
            // pushed back out along the rail at 1.2 m/s plus the player's movement velocity.
            if (m_loadingHand == null || !m_loadingRound.IsHeld || m_loadingHand.CurrentInteractable != m_loadingRound)
            {
                m_loadingRound.SetAllCollidersToLayer(false, "Default");
                
                if (m_loadingRound.RootRigidbody != null)
                {
                    m_loadingRound.RootRigidbody.velocity = (-railNormal * 1.2f) + GM.CurrentMovementManager.GetFilteredVel();
                }

                m_loadingRound = null;
                m_loadingHand = null;
                m_slideProgress = 0f;
                m_carrierProgress = 0f;

                if (debug)
                    Debug.Log("ManualTubeLoad DIAGNOSTIC: Shell released mid-slide. Ejected via backward impulse.");
            }
            else
            {
                float currentHandOffset = Vector3.Dot(m_loadingHand.Input.Pos - CarrierComparePoint1.position, railNormal);
                float deltaOffset = currentHandOffset - m_startHandOffset;

                // Pulling back more than 4 cm behind the capture point leaves the round in the
                // hand with its colliders restored.
                if (deltaOffset < -0.04f)
                {
                    m_loadingRound.SetAllCollidersToLayer(false, "Default");
                    m_loadingRound = null;
                    m_loadingHand = null;
                    m_slideProgress = 0f;
                    m_carrierProgress = 0f;

                    if (debug)
                        Debug.Log("ManualTubeLoad DIAGNOSTIC: Hand pulled backward past entrance. Shell disengaged back to hand.");
                }
                else
                {
                    // For example, a 0.1 m rail and 0.06 m of forward hand travel give 0.6. The
                    // Max guards the division for rails shorter than 1 cm.
                    m_slideProgress = Mathf.Clamp01(deltaOffset / Mathf.Max(0.01f, railLength));

                    // The round is snapped onto the rail and pointed along it, whatever the hand's
                    // offset to the side.
                    Vector3 targetPos = CarrierComparePoint1.position + (railNormal * (m_slideProgress * railLength));
                    m_loadingRound.transform.position = targetPos;
                    m_loadingRound.transform.rotation = Quaternion.LookRotation(railNormal);

                    m_carrierProgress = Mathf.Clamp01(m_slideProgress * 1.5f);

                    // A haptic pulse fires for every 15 percent of travel, forward or back.
                    if (Mathf.Abs(m_slideProgress - m_lastTickProgress) > 0.15f)
                    {
                        m_lastTickProgress = m_slideProgress;
                        if (m_loadingHand.Buzzer != null)
                        {
                            m_loadingHand.Buzz(m_loadingHand.Buzzer.Buzz_OnHoverInteractive);
                        }
                    }

                    // On a 0.1 m rail this is reached after 9 cm of forward travel.
                    if (m_slideProgress >= 0.9f)
                    {
                        PlaySound(AudEvent_ShellIn);

                        m_magazine.AddRound(m_loadingRound, true, true, false);

                        // A round carrying proxy rounds cycles to its next proxy and gets its
                        // colliders back, so the rest can still be used. A single round is
                        // destroyed.
                        bool hasProxy = m_loadingRound.ProxyRounds != null && m_loadingRound.ProxyRounds.Count > 0;
                        if (hasProxy)
                        {
                            m_loadingRound.CycleToProxy(true, false);
                            m_loadingRound.SetAllCollidersToLayer(false, "Default");
                        }
                        else
                        {
                            Destroy(m_loadingRound.gameObject);
                        }

                        m_loadingRound = null;
                        m_loadingHand = null;
                        m_loadCooldownTimer = 0.15f;
                        m_slideProgress = 0f;
                        m_carrierProgress = 0f;

                        if (debug)
                            Debug.Log("ManualTubeLoad DIAGNOSTIC: Shell successfully seated into magazine.");
                    }
                }
            }
        }

        if (m_parentShotgun != null && m_parentShotgun.HasExtractedRound() && !m_parentShotgun.m_isExtractedRoundOnLowerPath)
        {
            m_cycleHoldTimer = 0.15f;
        }

        // The carrier goes up while a round is sliding, a hand or round is near, or the hold timer
        // runs. Otherwise it goes down.
        if (m_loadingRound != null || isLiftTriggered || m_cycleHoldTimer > 0f)
        {
            m_tarCarrierRot = CarrierRots.y;
        }
        else
        {
            m_tarCarrierRot = CarrierRots.x;
        }

        // With the defaults, 450°/s at 90 fps moves 5° per frame, so the 30° travel takes 6
        // frames.
        m_curCarrierRot = Mathf.MoveTowards(m_curCarrierRot, m_tarCarrierRot, CarrierSpeed * Time.deltaTime);

        if (Carrier != null)
        {
            Vector3 euler = Vector3.zero;
            // The other two local angles are written as zero, which replaces any other rotation
            // the carrier had.
            if (CarrierAxis == Axis.X) euler.x = m_curCarrierRot;
            else if (CarrierAxis == Axis.Y) euler.y = m_curCarrierRot;
            else euler.z = m_curCarrierRot;
            Carrier.localEulerAngles = euler;
        }

        if (LoadingGateObject != null)
        {
            // The gate follows the carrier's eased angle, not its target. With the defaults, a
            // carrier at 15° gives 0.5 and the gate sits at -15°.
            float carrierNorm = Mathf.InverseLerp(CarrierRots.x, CarrierRots.y, m_curCarrierRot);
            float targetGateRot = Mathf.Lerp(LoadingGateRotRange.x, LoadingGateRotRange.y, carrierNorm);

            Vector3 gateEuler = Vector3.zero;
            if (LoadingGateAxis == Axis.X) gateEuler.x = targetGateRot;
            else if (LoadingGateAxis == Axis.Y) gateEuler.y = targetGateRot;
            else gateEuler.z = targetGateRot;
            LoadingGateObject.localEulerAngles = gateEuler;
        }

        // A status line every 90 frames.
        if (debug && Time.frameCount % 90 == 0)
        {
            Debug.Log("ManualTubeLoad DIAGNOSTIC STATUS: CarrierAngle: " + m_curCarrierRot + 
                      " | TargetAngle: " + m_tarCarrierRot + 
                      " | IsLiftTriggered: " + isLiftTriggered + 
                      " | IsLoading: " + (m_loadingRound != null));
        }
    }

    private void LateUpdate()
    {
        if (m_magazine != null)
        {
            // Set again every frame after the Update calls, so the magazine never accepts
            // automatic drop-in loading.
            m_magazine.IsDropInLoadable = false;
        }
    }

    /// <summary>
    /// Never grabbable; the component acts only through hand proximity in Update.
    /// </summary>
    public override bool IsInteractable()
    {
        return false;
    }

    private void PlaySound(AudioEvent aud)
    {
        if (aud != null)
        {
            // Uses the firearm's handling audio when the magazine has one; otherwise it plays from
            // the environment sound pool.
            if (m_magazine != null && m_magazine.FireArm != null)
            {
                m_magazine.FireArm.PlayAudioAsHandling(aud, transform.position);
            }
            else
            {
                SM.PlayCoreSound(FVRPooledAudioType.EnvironmentInteractions, aud, transform.position);
            }
        }
    }

    /// <summary>
    /// Editor gizmos show the rail, both points, and the detect radius around Point1 and the
    /// carrier.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (CarrierComparePoint1 != null && CarrierComparePoint2 != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(CarrierComparePoint1.position, CarrierComparePoint2.position);
            
            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(CarrierComparePoint1.position, 0.008f);
            
            Gizmos.color = Color.green;
            Gizmos.DrawSphere(CarrierComparePoint2.position, 0.008f);

            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(CarrierComparePoint1.position, CarrierDetectDistance);
        }

        if (Carrier != null)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawWireSphere(Carrier.position, CarrierDetectDistance);
        }
    }
}

/*
 * Adds push-feed failures to a bolt-action rifle by comparing the bolt's lerp value and its bolt
 * proxy's round with values saved from the previous frame. If the proxy fills while the muzzle
 * points down, the round is cleared and dropped as a physics object. If the lerp falls to the
 * commit threshold with a round on the proxy and then rises by more than the deadzone, a kinematic
 * copy is parented to the rifle at that spot and the proxy renderer is hidden. That loose state
 * ends when the copy is grabbed, when the lerp drops back to the detach point (reattach), or when
 * the rifle is tipped while the lerp is above 0.45 (dump). All stages share the m_ fields, and
 * each reset puts the lowest lerp back to 1 and clears the commit flag.
 */
using System;
using UnityEngine;
using FistVR;

/// <summary>
/// Does nothing each frame unless Rifle, its Chamber, its m_proxy and both extraction transforms
/// are set.
/// </summary>
public class PushFeedBoltAction : MonoBehaviour
{
    [Header("Rifle Reference")]
    [Tooltip("The bolt-action rifle this script adds push-feed behavior to. If left empty, it will find one on this GameObject.")]
    public BoltActionRifle Rifle;

    [Header("Feed Type")]
    [Tooltip("If true, push-feed failure behavior is disabled and the rifle behaves like a controlled-feed action.")]
    public bool UsesControlledFeed = false;

    [Header("Push-Feed Timing")]
    [Tooltip("Bolt travel threshold (0 = closed, 1 = open). If the bolt reverses direction after passing below this value without closing, the round is left loose in the action.")]
    [Range(0.05f, 0.9f)]
    public float CommitThreshold = 0.4f;
    [Tooltip("Minimum rearward distance the bolt must travel after passing the threshold before a short-stroke is triggered. Prevents VR hand tracking jitter from dropping rounds.")]
    [Range(0.01f, 0.1f)]
    public float ReversalDeadzone = 0.035f;

    [Header("Muzzle Orientation")]
    [Tooltip("Angle between muzzle forward and straight up. If pointing downward past this angle during magazine pickup, the round drops free.")]
    [Range(0f, 180f)]
    public float MuzzleDownFailureAngle = 120f;

    [Header("Jam Ejection (Gravity Drops)")]
    [Tooltip("Velocity applied to a round dropped due to pointing the muzzle down, in local space.")]
    public Vector3 JamEjectionLocalVelocity = new Vector3(0f, -0.05f, 0.05f);
    [Tooltip("Angular velocity applied to a dropped round, in local space.")]
    public Vector3 JamEjectionLocalAngularVelocity = new Vector3(20f, 0f, 0f);

    [Header("Audio")]
    [Tooltip("Sound played when a round is left stuck in the action.")]
    public AudioEvent JamSound;

    [Header("Debugging")]
    public bool DebugMode = true;

    private float m_lastBoltLerp;
    /// <summary>
    /// The lowest lerp since the last reset. The reset value is 1.0, so the first lower reading
    /// replaces it.
    /// </summary>
    private float m_lowestBoltLerpThisStroke = 1.0f;
    private bool m_wasProxyFullLastFrame;
    private bool m_hasInitializedLerp;
    /// <summary>
    /// Keeps the commit log and commit step to once per stroke, and gates the short-stroke check.
    /// </summary>
    private bool m_isCommittedThisStroke;

    // Loose Cartridge visual tracking state
    private FVRFireArmRound m_looseCartridgeRound;
    /// <summary>
    /// The lowest lerp at the moment of detaching. While the lerp is falling, a reading at or below
    /// this reattaches the round.
    /// </summary>
    private float m_looseCartridgeLerp;
    private FireArmRoundType m_looseCartridgeType;
    private FireArmRoundClass m_looseCartridgeClass;
    /// <summary>
    /// Set before the copy is spawned, so it can be true while m_looseCartridgeRound is null. In
    /// that case only the reattach path clears it.
    /// </summary>
    private bool m_hasLooseCartridgeInBreech = false;

    // State Tracker for Diagnostic Pull Click
    private bool m_lastTriggerCycledState;

    /// <summary>
    /// Falls back to a rifle on the same GameObject when none was assigned.
    /// </summary>
    private void Awake()
    {
        if (Rifle == null)
        {
            Rifle = GetComponent<BoltActionRifle>();
        }
    }

    /// <summary>
    /// Destroys a loose copy that the player is not holding.
    /// </summary>
    private void OnDestroy()
    {
        CleanupLooseCartridge();
    }

    private void Update()
    {
        // Every tracking field stays untouched while this returns, including first-frame setup.
        if (Rifle == null || Rifle.Chamber == null || Rifle.m_proxy == null || Rifle.Extraction_ChamberPos == null || Rifle.Extraction_MagazinePos == null)
            return;

        float currentLerp = Rifle.BoltLerp;
        bool isProxyFull = Rifle.m_proxy.IsFull;

        // Initialize state on the very first frame
        if (!m_hasInitializedLerp)
        {
            // Seeds the previous-frame values so the first real frame sees no false proxy-fill
            // edge or bolt movement.
            m_lastBoltLerp = currentLerp;
            m_lowestBoltLerpThisStroke = currentLerp;
            m_wasProxyFullLastFrame = isProxyFull;
            m_hasInitializedLerp = true;
            return;
        }

        // With controlled feed, every failure stage is skipped, but the diagnostic and the
        // previous-frame saves still run.
        if (!UsesControlledFeed)
        {
            // Equal readings count as neither direction.
            bool isMovingRearward = currentLerp < m_lastBoltLerp;
            bool isMovingForward = currentLerp > m_lastBoltLerp;

            // ---------------------------------------------------------
            // 1. Magazine Pickup & Completely Dropped Failures
            // ---------------------------------------------------------
            if (isProxyFull && !m_wasProxyFullLastFrame && !m_hasLooseCartridgeInBreech)
            {
                // Checked only on the frame the proxy goes from empty to full, and only while no
                // round is loose.
                float muzzleAngleFromUp = Vector3.Angle(
                    Rifle.transform.forward,
                    Vector3.up
                );

                if (muzzleAngleFromUp >= MuzzleDownFailureAngle)
                {
                    if (DebugMode)
                    {
                        Debug.Log(
                            "[PushFeed] Gravity failure: muzzle angled downward (" +
                            muzzleAngleFromUp.ToString("F1") +
                            " deg) during feed."
                        );
                    }

                    TriggerGravityFailure();
                    // Re-read so the commit stage below sees the cleared proxy this same frame.
                    isProxyFull = Rifle.m_proxy.IsFull;
                }
            }

            // ---------------------------------------------------------
            // 2. Commitment Tracking and Mid-Stroke Short-Strokes
            // ---------------------------------------------------------
            bool chamberFull = Rifle.Chamber.IsFull;

            if (isProxyFull && !chamberFull && !m_hasLooseCartridgeInBreech)
            {
                // The lowest value only moves down until a reset.
                if (currentLerp < m_lowestBoltLerpThisStroke)
                {
                    m_lowestBoltLerpThisStroke = currentLerp;

                    // Commits at most once. Later lower readings still lower the stored minimum.
                    if (m_lowestBoltLerpThisStroke <= CommitThreshold && !m_isCommittedThisStroke)
                    {
                        m_isCommittedThisStroke = true;
                        if (DebugMode)
                        {
                            Debug.Log(
                                "[PushFeed] Round committed past feed lips at lerp " +
                                currentLerp.ToString("F3")
                            );
                        }
                    }
                }

                // Short-stroke detection triggers only when moving rearward and past deadzone
                if (m_isCommittedThisStroke && currentLerp > m_lowestBoltLerpThisStroke + ReversalDeadzone)
                {
                    // The lowest lerp is passed along so the loose copy appears where the bolt
                    // reversed.
                    DetachRoundInBreech(m_lowestBoltLerpThisStroke);
                }
            }

            // ---------------------------------------------------------
            // 3. Closing Tracking and State Management
            // ---------------------------------------------------------
            if (currentLerp >= 0.95f && !m_hasLooseCartridgeInBreech)
            {
                // Resetting is blocked while a round is loose, so the stored detach state survives
                // the bolt reaching the 0.95 end.
                m_lowestBoltLerpThisStroke = 1.0f;
                m_isCommittedThisStroke = false;
            }

            // ---------------------------------------------------------
            // 4. Handling Loose Round in Breech
            // ---------------------------------------------------------
            if (m_hasLooseCartridgeInBreech)
            {
                // A grabbed copy is released to the player without being destroyed. The proxy is
                // cleared so the round does not exist in both places.
                if (m_looseCartridgeRound != null && m_looseCartridgeRound.IsHeld)
                {
                    if (DebugMode) Debug.Log("[PushFeed] Loose cartridge grabbed by hand from breech.");
                    SetRifleRoundCollisionsIgnored(m_looseCartridgeRound, false);
                    m_looseCartridgeRound = null;
                    m_hasLooseCartridgeInBreech = false;
                    m_isCommittedThisStroke = false;
                    m_lowestBoltLerpThisStroke = 1.0f;
                    Rifle.m_proxy.ClearProxy();
                }
                else if (isMovingRearward && currentLerp <= m_looseCartridgeLerp)
                {
                    // Bolt has crashed forward into it, reattach to proxy
                    ReattachRoundToBoltProxy(currentLerp);
                }
                else if (currentLerp > 0.45f && m_looseCartridgeRound != null)
                {
                    // Reached only when the copy exists, is not held, and the reattach condition
                    // failed. bottomAxisAngle under 60 means the rifle's up axis points within 60
                    // degrees of world down, i.e. the rifle is mostly upside down.
                    float rifleMuzzleAngle = Vector3.Angle(Rifle.transform.forward, Vector3.up);
                    float bottomAxisAngle = Vector3.Angle(Rifle.transform.up, Vector3.down);

                    // If turned down or bottom, the cartridge slides backward out of the open ejection port
                    if (rifleMuzzleAngle >= MuzzleDownFailureAngle || bottomAxisAngle < 60f)
                    {
                        // Either check alone is enough to release the copy.
                        DumpLooseCartridgeToWorld();
                    }
                }
            }
        }

        // Firing diagnostic
        if (DebugMode)
        {
            // Runs even with controlled feed, whenever DebugMode is on.
            RunFiringDiagnostic();
        }

        // Save tracking variables for the next frame
        m_lastBoltLerp = currentLerp;
        // Reads the proxy again instead of using isProxyFull, so a clear done this frame counts as
        // empty. The next fill is then seen as a fresh edge.
        m_wasProxyFullLastFrame = Rifle.m_proxy.IsFull;
    }

    // Keeps the chamber inaccessible while a loose cartridge sits in the breech.
    private void LateUpdate()
    {
        if (Rifle != null && Rifle.Chamber != null && m_hasLooseCartridgeInBreech)
        {
            // LateUpdate runs after every Update in the frame, so an Update that made the chamber
            // accessible is overridden while a round is loose.
            Rifle.Chamber.IsAccessible = false;
        }
    }

    /// <summary>
    /// Logs a snapshot of the rifle's firing state only on the frame m_hasTriggerCycled turns true.
    /// </summary>
    private void RunFiringDiagnostic()
    {
        bool currentTrigger = Rifle.m_hasTriggerCycled;

        // Log exactly once on the exact frame the trigger transitions from false to true
        if (currentTrigger && !m_lastTriggerCycledState)
        {
            var currentMode = Rifle.GetFiringMode();
            // A null firing mode counts as not safe.
            bool isSafe = currentMode != null && currentMode.ModeType == BoltActionRifle.FireSelectorModeType.Safe;
            bool isAltHeld = Rifle.IsAltHeld;
            bool handleForward = Rifle.BoltHandle != null && Rifle.BoltHandle.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward;
            // True for every handle rotation other than Up, and false when there is no handle.
            bool handleLockedDown = Rifle.BoltHandle != null && Rifle.BoltHandle.HandleRot != BoltActionRifle_Handle.BoltActionHandleRot.Up;

            bool isHammerCocked = Rifle.IsHammerCocked;

            bool chamberFull = Rifle.Chamber.IsFull;
            bool chamberSpent = Rifle.Chamber.IsSpent;

            FVRFireArmRound chamberedRound = Rifle.Chamber.GetRound();
            string chamberRoundLabel = chamberedRound != null ? chamberedRound.RoundType.ToString() + ":" + chamberedRound.RoundClass.ToString() : "NULL";

            Debug.Log(
                "[PushFeed Diagnostic] Trigger Pulled! | Safe: " + isSafe +
                " | AltHeld: " + isAltHeld +
                " | HandleForward: " + handleForward +
                " | HandleLockedDown: " + handleLockedDown +
                " | HammerCocked: " + isHammerCocked +
                " | ChamberFull: " + chamberFull +
                " | ChamberSpent: " + chamberSpent +
                " | ChamberRound: " + chamberRoundLabel +
                " | ProxyFull: " + Rifle.m_proxy.IsFull +
                " | HasLooseInBreech: " + m_hasLooseCartridgeInBreech
            );
        }

        m_lastTriggerCycledState = currentTrigger;
    }

    /// <summary>
    /// Clears the proxy and spawns a new round of the same type and class at the chamber extraction
    /// point. It then resets stroke tracking. An empty proxy returns early and leaves the tracking
    /// as it was.
    /// </summary>
    private void TriggerGravityFailure()
    {
        var currentRound = Rifle.m_proxy.Round;
        if (currentRound == null) return;

        // Cache necessary metadata before clearing the native proxy
        FireArmRoundType type = currentRound.RoundType;
        FireArmRoundClass roundClass = currentRound.RoundClass;

        Rifle.m_proxy.ClearProxy();

        GameObject roundPrefab = AM.GetRoundSelfPrefab(type, roundClass).GetGameObject();
        if (roundPrefab != null)
        {
            Vector3 spawnPos = Rifle.Extraction_ChamberPos.position;
            Quaternion spawnRot = Rifle.Extraction_ChamberPos.rotation;

            GameObject droppedObj = UnityEngine.Object.Instantiate(roundPrefab, spawnPos, spawnRot);
            FVRFireArmRound roundComp = droppedObj.GetComponent<FVRFireArmRound>();
            if (roundComp != null && roundComp.RootRigidbody != null)
            {
                // Local-space drop velocity converted to world space, plus the player's movement
                Vector3 dropVelocity = Rifle.transform.TransformVector(JamEjectionLocalVelocity);
                // Adding the player's movement keeps the drop relative to a moving player.
                Vector3 playerMovementVel = GM.CurrentMovementManager.GetFilteredVel();

                Vector3 dropAngularVelocity = Rifle.transform.TransformVector(JamEjectionLocalAngularVelocity);

                roundComp.RootRigidbody.velocity = dropVelocity + playerMovementVel;
                // Unity's default angular velocity cap is 7 rad/s, and the default spin of
                // (20,0,0) would be clamped to it. Raising the cap to 200 lets the full spin
                // apply.
                roundComp.RootRigidbody.maxAngularVelocity = 200f;
                roundComp.RootRigidbody.angularVelocity = dropAngularVelocity;
            }
        }

        if (JamSound != null)
        {
            SM.PlayCoreSound(FVRPooledAudioType.UIChirp, JamSound, Rifle.Extraction_ChamberPos.position);
        }

        // Resets stroke tracking so the next fill starts a new stroke.
        m_isCommittedThisStroke = false;
        m_lowestBoltLerpThisStroke = 1.0f;
    }

    private void DetachRoundInBreech(float detachmentLerp)
    {
        var droppedRound = Rifle.m_proxy.Round;
        if (droppedRound == null) return;

        m_looseCartridgeType = droppedRound.RoundType;
        m_looseCartridgeClass = droppedRound.RoundClass;
        m_looseCartridgeLerp = detachmentLerp;
        m_hasLooseCartridgeInBreech = true;

        // Destroys any earlier unheld copy before spawning, so at most one copy is tracked.
        CleanupLooseCartridge();

        GameObject roundPrefab = AM.GetRoundSelfPrefab(m_looseCartridgeType, m_looseCartridgeClass).GetGameObject();
        if (roundPrefab != null)
        {
            // Places the copy between the two extraction points by the detach lerp. At 0.38 it
            // sits 38% of the way from the chamber point to the magazine point.
            Vector3 spawnPos = Vector3.Lerp(Rifle.Extraction_ChamberPos.position, Rifle.Extraction_MagazinePos.position, detachmentLerp);
            Quaternion spawnRot = Quaternion.Slerp(Rifle.Extraction_ChamberPos.rotation, Rifle.Extraction_MagazinePos.rotation, detachmentLerp);

            GameObject looseVisualObj = UnityEngine.Object.Instantiate(roundPrefab, spawnPos, spawnRot);
            m_looseCartridgeRound = looseVisualObj.GetComponent<FVRFireArmRound>();

            if (m_looseCartridgeRound != null)
            {
                // Ignore collisions with the rifle so the cartridge does not push against it
                SetRifleRoundCollisionsIgnored(m_looseCartridgeRound, true);

                // Parent to the rifle so the cartridge moves with it
                m_looseCartridgeRound.transform.SetParent(Rifle.transform, true);

                if (m_looseCartridgeRound.RootRigidbody != null)
                {
                    // Kinematic, so physics does not move it away from the rifle.
                    m_looseCartridgeRound.RootRigidbody.isKinematic = true;
                }
            }
        }

        // Hide only the proxy renderer; the proxy keeps its round
        if (Rifle.m_proxy.ProxyRenderer != null)
        {
            Rifle.m_proxy.ProxyRenderer.enabled = false;
        }

        if (JamSound != null)
        {
            SM.PlayCoreSound(FVRPooledAudioType.UIChirp, JamSound, Rifle.Extraction_ChamberPos.position);
        }

        if (DebugMode)
        {
            Debug.Log(
                "[PushFeed] Short-stroke: Cartridge detached in breech at lerp " +
                detachmentLerp.ToString("F3") + " (" + m_looseCartridgeType + " " + m_looseCartridgeClass + ")"
            );
        }

        // The lowest lerp is kept. Stage 3 cannot reset it while a round is loose.
        m_isCommittedThisStroke = false;
    }

    /// <summary>
    /// Shows the proxy again, removes the copy, and marks the stroke committed from the current
    /// lerp. A later rise beyond the deadzone can therefore detach the round again.
    /// </summary>
    private void ReattachRoundToBoltProxy(float currentBoltLerp)
    {
        // Restore native proxy visual geometry
        if (Rifle.m_proxy.ProxyRenderer != null)
        {
            Rifle.m_proxy.ProxyRenderer.enabled = true;
        }

        CleanupLooseCartridge();

        m_hasLooseCartridgeInBreech = false;

        // Mark as committed so finishing this pass feeds the round into the chamber
        m_isCommittedThisStroke = true;
        m_lowestBoltLerpThisStroke = currentBoltLerp;

        if (DebugMode)
        {
            Debug.Log("[PushFeed] Bolt face contacted loose cartridge at lerp " + currentBoltLerp.ToString("F3") + "; pushing into battery.");
        }
    }

    private void DumpLooseCartridgeToWorld()
    {
        // Covers a failed spawn: the loose flag is cleared and the proxy is left as it is.
        if (m_looseCartridgeRound == null)
        {
            m_hasLooseCartridgeInBreech = false;
            return;
        }

        SetRifleRoundCollisionsIgnored(m_looseCartridgeRound, false);
        m_looseCartridgeRound.transform.SetParent(null, true);

        if (m_looseCartridgeRound.RootRigidbody != null)
        {
            m_looseCartridgeRound.RootRigidbody.isKinematic = false;
            m_looseCartridgeRound.RootRigidbody.useGravity = true;
            // Gives the copy only the player's movement velocity, plus a 5 rad/s spin around the
            // rifle's right axis.
            m_looseCartridgeRound.RootRigidbody.velocity = GM.CurrentMovementManager.GetFilteredVel();
            m_looseCartridgeRound.RootRigidbody.maxAngularVelocity = 200f;
            m_looseCartridgeRound.RootRigidbody.angularVelocity = Rifle.transform.right * 5f;
        }

        m_looseCartridgeRound = null;
        m_hasLooseCartridgeInBreech = false;
        m_isCommittedThisStroke = false;
        m_lowestBoltLerpThisStroke = 1.0f;

        // Release the proxy safely once the round falls away into world
        Rifle.m_proxy.ClearProxy();

        if (DebugMode)
        {
            Debug.Log("[PushFeed] Loose cartridge dumped out of open action.");
        }
    }

    /// <summary>
    /// Restores collisions and destroys the copy unless it is held. A held copy is left to the
    /// player; only the reference is dropped.
    /// </summary>
    private void CleanupLooseCartridge()
    {
        if (m_looseCartridgeRound != null)
        {
            SetRifleRoundCollisionsIgnored(m_looseCartridgeRound, false);
            if (!m_looseCartridgeRound.IsHeld)
            {
                UnityEngine.Object.Destroy(m_looseCartridgeRound.gameObject);
            }
            m_looseCartridgeRound = null;
        }
    }

    /// <summary>
    /// Toggles collision for every pair of round and rifle colliders, counting inactive children
    /// too. The cost grows as the product of the two collider counts.
    /// </summary>
    private void SetRifleRoundCollisionsIgnored(FVRFireArmRound round, bool ignore)
    {
        if (round == null || Rifle == null) return;

        Collider[] roundColliders = round.GetComponentsInChildren<Collider>(true);
        Collider[] rifleColliders = Rifle.GetComponentsInChildren<Collider>(true);

        for (int i = 0; i < roundColliders.Length; i++)
        {
            for (int j = 0; j < rifleColliders.Length; j++)
            {
                UnityEngine.Physics.IgnoreCollision(roundColliders[i], rifleColliders[j], ignore);
            }
        }
    }
}

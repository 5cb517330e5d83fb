/*
 * Lets a melee attachment ride a straight track on a LinearSheath, moving between the Free,
 * Sliding and Locked states. InitiateSheathing snaps it fully home, and MountToTrackForInsertion
 * puts it on the track part-way in. While it is held, UpdateInteraction keeps the blade on the
 * line between the sheath's SheathedPoint and UnsheathedPoint, locking when it is pushed home and
 * detaching when it is pulled past the mouth. EndInteraction decides on release whether to lock,
 * drop free or stay parked on the track. Quick-belt slot type, size and sweep testing are cached
 * in Awake because the sliding and sheathing paths overwrite them and the lock and detach paths
 * restore them.
 */
using FistVR;
using UnityEngine;

public class LinearBayonet : AttachableMeleeWeapon {
    /// <summary>
    /// Sliding and Locked both expect a parent and a Sheath. FVRFixedUpdate drops either back to
    /// Free when the parent is lost while the bayonet is not held.
    /// </summary>
    public enum State { Free, Locked, Sliding }

    [Tooltip("Current operational state of the bayonet.")]
    public State CurrentState = State.Free;
    [Tooltip("Enables verbose debug logging to the Unity console.")]
    public bool DebugMode = false;

    [Tooltip("Reference to the currently linked sheath.")]
    [HideInInspector]
    public LinearSheath Sheath;

    [Tooltip("Euler rotation offset applied to align the bayonet with the sheath channel.")]
    public Vector3 RotationOffset = Vector3.zero;
    [Tooltip("Distance threshold from the mouth to snap and lock the bayonet.")]
    public float LockThreshold = 0.04f;
    [Tooltip("Minimum distance pulled out before the bayonet is allowed to re-lock.")]
    public float MinTravelToLock = 0.05f;
    [Tooltip("Distance pulled past the mouth before the bayonet detaches into the hand.")]
    public float DetachMargin = 0.03f;
    [Tooltip("Distance threshold to snap locked if released near the mouth.")]
    public float DropLockThreshold = 0.06f;

    [Tooltip("Collider component representing the grab handle.")]
    public Collider HandleCollider;
    [Tooltip("Collider components representing the blade edges.")]
    public Collider[] BladeColliders;

    /// <summary>
    /// The hand position minus the bayonet position, projected on the track direction when the grab
    /// starts. It is subtracted from the hand each frame so the same point of the blade stays under
    /// the grip.
    /// </summary>
    private float _grabOffset;
    /// <summary>
    /// Gates locking during a slide. It is set from the grab's starting state and latched true once
    /// the blade passes MinTravelToLock.
    /// </summary>
    private bool _canLock = false;
    /// <summary>
    /// The original slot type and size are restored from these on every lock and every detach.
    /// </summary>
    private FVRQuickBeltSlot.QuickbeltSlotType _origSlotType;
    private FVRPhysicalObjectSize _origSize;
    /// <summary>
    /// Restored only on detach, after InitiateSheathing has turned sweep testing off.
    /// </summary>
    private bool _origUsesSweepTesting;

    public override void Awake() {
        base.Awake();
        if (DebugMode) Debug.Log("[LinearBayonet] Awake called.");
        _origSlotType = base.QBSlotType;
        _origSize = base.Size;
        _origUsesSweepTesting = base.MP != null && base.MP.UsesSweepTesting;
    }

    /// <summary>
    /// While the bayonet is on the sheath, only IsPickUpLocked decides whether it can be grabbed,
    /// and the base checks are bypassed.
    /// </summary>
    public override bool IsInteractable() {
        if (CurrentState == State.Locked || CurrentState == State.Sliding) {
            return !IsPickUpLocked;
        }
        return base.IsInteractable();
    }

    /// <summary>
    /// Distant grabs are refused only when the bayonet is both parented and in Locked or Sliding.
    /// </summary>
    public override bool IsDistantGrabbable() {
        if (base.transform.parent != null) {
            if (CurrentState == State.Locked || CurrentState == State.Sliding) return false;
        }
        return base.IsDistantGrabbable();
    }

    public override void FVRFixedUpdate() {
        base.FVRFixedUpdate();
        // Not held and no longer parented while still marked as attached: the bayonet falls back
        // to Free and to normal rigidbody physics.
        if (base.transform.parent == null && !base.IsHeld) {
            if (CurrentState == State.Locked || CurrentState == State.Sliding) {
                CurrentState = State.Free;
                if (base.RootRigidbody != null) {
                    base.RootRigidbody.isKinematic = false;
                    base.RootRigidbody.useGravity = UsesGravity;
                }
            }
        }
    }

    public override void BeginInteraction(FVRViveHand hand) {
        if (DebugMode) Debug.Log("[LinearBayonet] BeginInteraction in State: " + CurrentState);
        // The track path needs both a parent and a Sheath. Without either, the grab falls through
        // to a plain Free grab below.
        if (CurrentState == State.Locked || CurrentState == State.Sliding) {
            if (base.transform.parent != null && Sheath != null) {
                // Captured before the state is overwritten with Sliding on the next line, because
                // _canLock depends on it.
                bool wasLocked = CurrentState == State.Locked;
                CurrentState = State.Sliding;
                base.BeginInteraction(hand);
                if (base.RootRigidbody != null) {
                    // Kinematic with zeroed velocity so that physics does not fight the per-frame
                    // position writes in UpdateInteraction.
                    base.RootRigidbody.isKinematic = true;
                    base.RootRigidbody.velocity = Vector3.zero;
                    base.RootRigidbody.angularVelocity = Vector3.zero;
                }
                // Slot type and size are set to -1 while sliding. LockToSheathInternal and
                // DetachBayonetFromSheath put back the cached originals.
                QBSlotType = (FVRQuickBeltSlot.QuickbeltSlotType)(-1);
                Size = (FVRPhysicalObjectSize)(-1);
                Vector3 dir = (Sheath.UnsheathedPoint.position - Sheath.SheathedPoint.position).normalized;
                // For example, a hand 0.02 further out along the track than the bayonet gives an
                // offset of 0.02.
                _grabOffset = Vector3.Dot(hand.Input.Pos - base.transform.position, dir);
                // A grab from Locked must first pull out past MinTravelToLock. A grab that resumes
                // a parked slide can lock at once.
                _canLock = !wasLocked;
                return;
            }
        }
        CurrentState = State.Free;
        base.BeginInteraction(hand);
    }

    public override void UpdateInteraction(FVRViveHand hand) {
        base.UpdateInteraction(hand);
        if (CurrentState == State.Sliding) {
            // If the parent or the sheath link vanished mid-slide, the bayonet is handed back to
            // this hand as a free held object.
            if (base.transform.parent == null || Sheath == null) {
                DetachBayonetFromSheath(hand);
                return;
            }
            Vector3 dir = (Sheath.UnsheathedPoint.position - Sheath.SheathedPoint.position).normalized;

            // With an offset of 0.02 and the hand 0.20 along dir from SheathedPoint, the target
            // lands 0.18 along dir. That target is then fitted onto the track segment.
            Vector3 targetWorldPos = base.m_handPos - (dir * _grabOffset);
            Vector3 constrainedWorldPos = GetClosestValidPoint(Sheath.UnsheathedPoint.position, Sheath.SheathedPoint.position, targetWorldPos);

            base.transform.position = constrainedWorldPos;
            // Rotation is forced to SheathedPoint's orientation plus RotationOffset, so twisting
            // the hand has no effect while sliding.
            base.transform.rotation = Sheath.SheathedPoint.rotation * Quaternion.Euler(RotationOffset);

            float distToSheathed = Vector3.Distance(base.transform.position, Sheath.SheathedPoint.position);
            float maxPullDistance = Vector3.Distance(Sheath.SheathedPoint.position, Sheath.UnsheathedPoint.position);

            if (DebugMode) Debug.Log("[LinearBayonet] Slide Dist: " + distToSheathed + " / " + maxPullDistance + " (Can Lock: " + _canLock + ")");

            // Once set, _canLock stays true for the rest of this slide even after the blade moves
            // back in.
            if (distToSheathed > MinTravelToLock) {
                _canLock = true;
            }

            // Returns right after locking, so the detach check below never runs in the same frame.
            if (_canLock && distToSheathed <= LockThreshold) {
                LockToSheathInternal();
                return;
            }

            // Measured on the hand-driven target rather than on the placed position, so pulling
            // the hand beyond the track end still counts toward detaching.
            float proj = Vector3.Dot(targetWorldPos - Sheath.SheathedPoint.position, dir);
            if (proj > maxPullDistance + DetachMargin) {
                DetachBayonetFromSheath(hand);
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand) {
        if (DebugMode) Debug.Log("[LinearBayonet] EndInteraction in State: " + CurrentState);
        // The state is read before base.EndInteraction, so the branches below act on the state the
        // grab ended in.
        var prevState = CurrentState;
        base.EndInteraction(hand);
        // A release while Locked re-seats the bayonet exactly at SheathedPoint under the sheath,
        // kinematic and still.
        if (prevState == State.Locked && Sheath != null) {
            base.transform.SetParent(Sheath.transform);
            base.transform.position = Sheath.SheathedPoint.position;
            base.transform.rotation = Sheath.SheathedPoint.rotation * Quaternion.Euler(RotationOffset);
            if (base.RootRigidbody != null) {
                base.RootRigidbody.isKinematic = true;
                base.RootRigidbody.velocity = Vector3.zero;
                base.RootRigidbody.angularVelocity = Vector3.zero;
            }
            CurrentState = State.Locked;
        } else if (prevState == State.Sliding && Sheath != null) {
            // Example with a 0.3 track: a release at 0.05 locks, a release at 0.26 (at least
            // 0.255) detaches and falls, and a release at 0.15 stays parented and Sliding for a
            // later grab.
            float dist = Vector3.Distance(base.transform.position, Sheath.SheathedPoint.position);
            float maxPullDistance = Vector3.Distance(Sheath.SheathedPoint.position, Sheath.UnsheathedPoint.position);
            if (dist <= DropLockThreshold) {
                LockToSheathInternal();
            } else if (dist >= maxPullDistance * 0.85f) {
                DetachBayonetFromSheath(null);
            } else {
                base.transform.SetParent(Sheath.transform);
                if (base.RootRigidbody != null) {
                    base.RootRigidbody.isKinematic = true;
                    base.RootRigidbody.velocity = Vector3.zero;
                    base.RootRigidbody.angularVelocity = Vector3.zero;
                }
                CurrentState = State.Sliding;
            }
        }
    }

    public override void SetQuickBeltSlot(FVRQuickBeltSlot slot) {
        base.SetQuickBeltSlot(slot);
        // When the bayonet goes into a quick-belt slot while its sheath reports Locked, the sheath
        // body collider is moved to the Interactable layer.
        if (slot != null && Sheath != null && Sheath.CurrentState == LinearSheath.SheathState.Locked) {
            if (Sheath.SheathBodyCollider != null) {
                Sheath.SheathBodyCollider.gameObject.layer = LayerMask.NameToLayer("Interactable");
            }
        }
    }

    public void InitiateSheathing(LinearSheath sheath) {
        if (curMount != null) return; // Skip if inside Attachment Point

        if (DebugMode) Debug.Log("[LinearBayonet] InitiateSheathing called.");
        // The holding hand is released before reparenting, so the hand no longer drives the
        // transform.
        if (IsHeld && m_hand != null) m_hand.ForceSetInteractable(null);
        Sheath = sheath;
        base.transform.SetParent(sheath.transform);
        base.transform.position = sheath.SheathedPoint.position;
        base.transform.rotation = sheath.SheathedPoint.rotation * Quaternion.Euler(RotationOffset);
        if (base.RootRigidbody != null) {
            base.RootRigidbody.isKinematic = true;
            base.RootRigidbody.velocity = Vector3.zero;
            base.RootRigidbody.angularVelocity = Vector3.zero;
        }
        CurrentState = State.Locked;
        // Restores slot type and size in case an earlier slide left them at -1, then disables
        // sweep testing while the bayonet is sheathed.
        QBSlotType = _origSlotType;
        Size = _origSize;
        if (base.MP != null) base.MP.UsesSweepTesting = false;
        if (HandleCollider != null) HandleCollider.gameObject.layer = LayerMask.NameToLayer("Interactable");
    }

    /// <summary>
    /// Places the bayonet on the track at its nearest valid point rather than at SheathedPoint, in
    /// Sliding. _canLock starts true, so coming within LockThreshold locks immediately.
    /// </summary>
    public void MountToTrackForInsertion(LinearSheath sheath, FVRViveHand hand) {
        if (curMount != null) return; // Skip if inside Attachment Point

        if (DebugMode) Debug.Log("[LinearBayonet] MountToTrackForInsertion triggered.");
        Sheath = sheath;

        base.transform.SetParent(sheath.transform);

        base.transform.position = GetClosestValidPoint(sheath.UnsheathedPoint.position, sheath.SheathedPoint.position, base.transform.position);
        base.transform.rotation = sheath.SheathedPoint.rotation * Quaternion.Euler(RotationOffset);

        if (base.RootRigidbody != null) {
            base.RootRigidbody.isKinematic = true;
            base.RootRigidbody.velocity = Vector3.zero;
            base.RootRigidbody.angularVelocity = Vector3.zero;
        }

        CurrentState = State.Sliding;
        QBSlotType = (FVRQuickBeltSlot.QuickbeltSlotType)(-1);
        Size = (FVRPhysicalObjectSize)(-1);
        _canLock = true;

        Vector3 dir = (sheath.UnsheathedPoint.position - sheath.SheathedPoint.position).normalized;
        // With a null hand, _grabOffset keeps whatever value it held from the last grab.
        if (hand != null) {
            _grabOffset = Vector3.Dot(hand.Input.Pos - base.transform.position, dir);
        }
    }

    /// <summary>
    /// Snaps the bayonet to SheathedPoint, restores slot type and size, and drops it from the hand
    /// with a haptic pulse. The parent stays the sheath that was set on entry.
    /// </summary>
    public void LockToSheathInternal() {
        if (DebugMode) Debug.Log("[LinearBayonet] LockToSheathInternal triggered.");
        base.transform.position = Sheath.SheathedPoint.position;
        base.transform.rotation = Sheath.SheathedPoint.rotation * Quaternion.Euler(RotationOffset);

        CurrentState = State.Locked;
        QBSlotType = _origSlotType;
        Size = _origSize;

        if (HandleCollider != null) {
            HandleCollider.gameObject.layer = LayerMask.NameToLayer("Interactable");
        }

        if (m_hand != null) {
            m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            m_hand.ForceSetInteractable(null);
        }

        if (Sheath != null && Sheath.AudioSheathLock != null) {
            SM.PlayCoreSound(FVRPooledAudioType.Generic, Sheath.AudioSheathLock, transform.position);
        }
    }

    /// <summary>
    /// Returns the bayonet to Free physics, unlinks it from the sheath and starts the sheath's
    /// cooldown. Given a hand, that hand is made to grab the bayonet again, and since the state is
    /// already Free, BeginInteraction takes its plain grab path.
    /// </summary>
    private void DetachBayonetFromSheath(FVRViveHand hand) {
        if (DebugMode) Debug.Log("[LinearBayonet] DetachBayonetFromSheath triggered.");
        CurrentState = State.Free;
        base.transform.SetParent(null);
        QBSlotType = _origSlotType;
        Size = _origSize;
        if (base.RootRigidbody != null) {
            base.RootRigidbody.isKinematic = false;
            base.RootRigidbody.useGravity = UsesGravity;
        }
        if (base.MP != null) base.MP.UsesSweepTesting = _origUsesSweepTesting;

        if (BladeColliders != null) {
            foreach (Collider targetCol in BladeColliders) {
                // Blade colliders are moved to the Default layer on every detach.
                if (targetCol != null) targetCol.gameObject.layer = LayerMask.NameToLayer("Default");
            }
        }

        if (Sheath != null) {
            Sheath.SetSheathingCooldown(Sheath.SheathCooldownDuration);
            // Only the sheath's back reference is cleared here; this.Sheath still points at the
            // sheath.
            Sheath.Bayonet = null;
        }

        if (hand != null) {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            if (AudClipDettach != null) SM.PlayCoreSound(FVRPooledAudioType.Generic, AudClipDettach, base.transform.position);
            hand.ForceSetInteractable(this);
            SetQuickBeltSlot(null);
            BeginInteraction(hand);
        }
    }
}

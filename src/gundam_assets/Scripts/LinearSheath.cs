/*
 * Runs the same track logic as the bayonet with the sheath as the moving part: it parents itself
 * to a LinearBayonet and slides along its own SheathedPoint–UnsheathedPoint line, switching
 * between Free, Sliding and Locked. Awake wires a SheathTrigger onto EntranceTrigger.
 * InitiateSheathing and MountToTrackForInsertion attach the sheath, UpdateInteraction and
 * EndInteraction drive locking and detaching, and FVRFixedUpdate falls back to Free when the
 * parent is lost. While locked or mounted, SetMeleeGunState unregisters the bayonet as the melee
 * weapon of its host firearm; detaching registers it again and starts the sheathing cooldown.
 */
using FistVR;
using UnityEngine;

public class LinearSheath : FVRPhysicalObject {
    public enum SheathState { Free, Locked, Sliding }

    [Tooltip("Current operational state of the sheath.")]
    public SheathState CurrentState = SheathState.Free;
    [Tooltip("Enables verbose debug logging to the Unity console.")]
    public bool DebugMode = false;

    [Tooltip("Reference to the currently linked bayonet.")]
    [HideInInspector]
    public LinearBayonet Bayonet;

    /// <summary>
    /// Applied after the bayonet's rotation rather than SheathedPoint's, because the sheath orients
    /// itself by the bayonet.
    /// </summary>
    [Tooltip("Euler rotation offset to align the bayonet with the sheath channel.")]
    public Vector3 RotationOffset = Vector3.zero;
    /// <summary>
    /// There is no minimum-travel gate here, unlike the bayonet, so any slide that comes within
    /// this distance of SheathedPoint locks.
    /// </summary>
    [Tooltip("Distance threshold from the mouth to snap and lock the bayonet.")]
    public float LockThreshold = 0.04f;
    /// <summary>
    /// With a 0.3 track and a 0.03 margin, the hand target must project beyond 0.33 from
    /// SheathedPoint before the sheath detaches.
    /// </summary>
    [Tooltip("Distance pulled past the mouth before the bayonet detaches into the hand.")]
    public float DetachMargin = 0.03f;
    /// <summary>
    /// Checked only on release. It is wider than LockThreshold by default, so a release at 0.05
    /// still locks.
    /// </summary>
    [Tooltip("Distance threshold to snap locked if released near the mouth.")]
    public float DropLockThreshold = 0.06f;
    /// <summary>
    /// The hand offset from the sheath along the track direction at grab time. It is subtracted
    /// from the hand each frame so the grip point stays fixed.
    /// </summary>
    private float _grabOffset;

    [Tooltip("The primary collider for the physical sheath body.")]
    public Collider SheathBodyCollider;
    [Tooltip("Trigger collider placed at the mouth of the sheath to detect incoming blades.")]
    public Collider EntranceTrigger;

    [Tooltip("Audio played when the bayonet fully snaps locked into the sheath.")]
    public AudioEvent AudioSheathLock;
    [Tooltip("Audio played when the bayonet is drawn free from the sheath.")]
    public AudioEvent AudioDrawDetach;

    /// <summary>
    /// Both track points must be assigned, because direction, length and snap targets are computed
    /// from them without null checks.
    /// </summary>
    [Tooltip("Point where the bayonet guard rests when fully sheathed.")]
    public Transform SheathedPoint;
    [Tooltip("Point in open space where the bayonet tip clears the sheath opening.")]
    public Transform UnsheathedPoint;

    /// <summary>
    /// Passed to SetSheathingCooldown on every detach, including the bayonet's own detach path.
    /// </summary>
    [Tooltip("Cooldown duration after draw before the sheath can accept a bayonet again.")]
    public float SheathCooldownDuration = 1.5f;
    /// <summary>
    /// Counted down in FVRUpdate by frame time and only while positive, so it may end slightly
    /// below zero.
    /// </summary>
    private float _sheathingCooldown = 0f;

    public override void Awake() {
        base.Awake();
        if (DebugMode) Debug.Log("[LinearSheath] Awake called.");
        // Forces the entrance collider to be a trigger on the Default layer, adds a SheathTrigger
        // if one is missing, and points it back at this sheath.
        if (EntranceTrigger != null) {
            EntranceTrigger.gameObject.layer = LayerMask.NameToLayer("Default");
            EntranceTrigger.isTrigger = true;
            SheathTrigger sT = EntranceTrigger.gameObject.GetComponent<SheathTrigger>();
            if (sT == null) sT = EntranceTrigger.gameObject.AddComponent<SheathTrigger>();
            sT.Sheath = this;
        }
    }

    public override void FVRUpdate() {
        base.FVRUpdate();
        if (_sheathingCooldown > 0f) _sheathingCooldown -= Time.deltaTime;
    }

    public override void FVRFixedUpdate() {
        base.FVRFixedUpdate();
        // Not held and no longer parented while still marked as attached: the sheath returns to
        // Free and to normal rigidbody physics.
        if (transform.parent == null && !IsHeld) {
            if (CurrentState == SheathState.Locked || CurrentState == SheathState.Sliding) {
                CurrentState = SheathState.Free;
                if (RootRigidbody != null) {
                    RootRigidbody.isKinematic = false;
                    RootRigidbody.useGravity = UsesGravity;
                }
            }
        }
    }

    public void SetSheathingCooldown(float duration) {
        _sheathingCooldown = duration;
    }

    public override bool IsInteractable() {
        // While attached, only IsPickUpLocked decides whether the sheath can be grabbed.
        if (CurrentState == SheathState.Locked || CurrentState == SheathState.Sliding) {
            return !IsPickUpLocked;
        }
        return base.IsInteractable();
    }

    public override bool IsDistantGrabbable() {
        if (transform.parent != null) {
            if (CurrentState == SheathState.Locked || CurrentState == SheathState.Sliding) return false;
        }
        return base.IsDistantGrabbable();
    }

    public override void BeginInteraction(FVRViveHand hand) {
        if (DebugMode) Debug.Log("[LinearSheath] BeginInteraction in State: " + CurrentState);
        // Unlike the bayonet's version, this path needs only a parent and no Bayonet reference.
        if (CurrentState == SheathState.Locked || CurrentState == SheathState.Sliding) {
            if (transform.parent != null) {
                bool wasLocked = CurrentState == SheathState.Locked;
                CurrentState = SheathState.Sliding;
                base.BeginInteraction(hand);
                if (base.RootRigidbody != null) {
                    base.RootRigidbody.isKinematic = true;
                    base.RootRigidbody.velocity = Vector3.zero;
                    base.RootRigidbody.angularVelocity = Vector3.zero;
                }
                Vector3 dir = (UnsheathedPoint.position - SheathedPoint.position).normalized;
                // For example, a hand 0.02 further out along the track than the sheath stores an
                // offset of 0.02.
                _grabOffset = Vector3.Dot(hand.Input.Pos - transform.position, dir);
                return;
            }
        }
        CurrentState = SheathState.Free;
        base.BeginInteraction(hand);
    }

    public override void UpdateInteraction(FVRViveHand hand) {
        base.UpdateInteraction(hand);
        if (CurrentState == SheathState.Sliding) {
            // Losing the parent mid-slide detaches the sheath into this hand as a free object.
            if (transform.parent == null) {
                DetachSheathFromBayonet(hand);
                return;
            }
            Vector3 dir = (UnsheathedPoint.position - SheathedPoint.position).normalized;

            // With an offset of 0.02 and the hand 0.20 along dir from SheathedPoint, the target is
            // 0.18 along dir before it is fitted onto the track.
            Vector3 targetWorldPos = base.m_handPos - (dir * _grabOffset);
            Vector3 constrainedWorldPos = GetClosestValidPoint(UnsheathedPoint.position, SheathedPoint.position, targetWorldPos);

            transform.position = constrainedWorldPos;
            // Without a Bayonet, the rotation keeps its current value.
            if (Bayonet != null) {
                transform.rotation = Bayonet.transform.rotation * Quaternion.Euler(RotationOffset);
            }

            float distToSheathed = Vector3.Distance(transform.position, SheathedPoint.position);
            float maxPullDistance = Vector3.Distance(SheathedPoint.position, UnsheathedPoint.position);

            if (DebugMode) Debug.Log("[LinearSheath] Slide Dist: " + distToSheathed + " / " + maxPullDistance);

            // Returns right after locking, so the detach check below is skipped.
            if (distToSheathed <= LockThreshold) {
                LockToBayonetInternal();
                return;
            }

            // Uses the hand-driven target, so pulling the hand past the track end counts even
            // where the placed position differs.
            float proj = Vector3.Dot(targetWorldPos - SheathedPoint.position, dir);
            if (proj > maxPullDistance + DetachMargin) {
                DetachSheathFromBayonet(hand);
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand) {
        if (DebugMode) Debug.Log("[LinearSheath] EndInteraction in State: " + CurrentState);
        var prevState = CurrentState;
        base.EndInteraction(hand);
        // A release while Locked re-seats the sheath under the bayonet, kinematic and still.
        if (prevState == SheathState.Locked && Bayonet != null) {
            transform.SetParent(Bayonet.transform);
            transform.position = SheathedPoint.position;
            transform.rotation = Bayonet.transform.rotation * Quaternion.Euler(RotationOffset);
            if (base.RootRigidbody != null) {
                base.RootRigidbody.isKinematic = true;
                base.RootRigidbody.velocity = Vector3.zero;
                base.RootRigidbody.angularVelocity = Vector3.zero;
            }
            CurrentState = SheathState.Locked;
        } else if (prevState == SheathState.Sliding && Bayonet != null) {
            // Example with a 0.3 track: a release at 0.05 locks, at 0.26 detaches, and at 0.15
            // stays parented and Sliding.
            float dist = Vector3.Distance(transform.position, SheathedPoint.position);
            float maxPullDistance = Vector3.Distance(SheathedPoint.position, UnsheathedPoint.position);
            if (dist <= DropLockThreshold) {
                LockToBayonetInternal();
            } else if (dist >= maxPullDistance * 0.85f) {
                DetachSheathFromBayonet(null);
            } else {
                transform.SetParent(Bayonet.transform);
                if (base.RootRigidbody != null) {
                    base.RootRigidbody.isKinematic = true;
                    base.RootRigidbody.velocity = Vector3.zero;
                    base.RootRigidbody.angularVelocity = Vector3.zero;
                }
                CurrentState = SheathState.Sliding;
            }
        }
    }

    public override void SetQuickBeltSlot(FVRQuickBeltSlot slot) {
        base.SetQuickBeltSlot(slot);
        // Entering a quick-belt slot while the bayonet is Locked puts the bayonet's handle
        // collider on the Interactable layer.
        if (slot != null && Bayonet != null && Bayonet.CurrentState == LinearBayonet.State.Locked) {
            if (Bayonet.HandleCollider != null) {
                Bayonet.HandleCollider.gameObject.layer = LayerMask.NameToLayer("Interactable");
            }
        }
    }

    /// <summary>
    /// Unlike the bayonet's version, there is no curMount check here. Instead,
    /// SetMeleeGunState(false) unregisters a mounted bayonet from its firearm.
    /// </summary>
    public void InitiateSheathing(LinearBayonet bayonet) {
        if (DebugMode) Debug.Log("[LinearSheath] InitiateSheathing called.");
        if (IsHeld && m_hand != null) m_hand.ForceSetInteractable(null);
        Bayonet = bayonet;
        // Parenting happens before the position write, so the snap is applied under the bayonet.
        transform.SetParent(bayonet.transform);
        transform.position = SheathedPoint.position;
        transform.rotation = bayonet.transform.rotation * Quaternion.Euler(RotationOffset);
        if (RootRigidbody != null) {
            RootRigidbody.isKinematic = true;
            RootRigidbody.velocity = Vector3.zero;
            RootRigidbody.angularVelocity = Vector3.zero;
        }
        CurrentState = SheathState.Locked;
        SetMeleeGunState(false);
        if (SheathBodyCollider != null) SheathBodyCollider.gameObject.layer = LayerMask.NameToLayer("Interactable");
    }

    /// <summary>
    /// Mounts the sheath mid-track in Sliding at its nearest valid point. With a null hand,
    /// _grabOffset keeps its previous value.
    /// </summary>
    public void MountToTrackForInsertion(LinearBayonet bayonet, FVRViveHand hand) {
        if (DebugMode) Debug.Log("[LinearSheath] MountToTrackForInsertion triggered.");
        Bayonet = bayonet;

        transform.SetParent(bayonet.transform);

        transform.position = GetClosestValidPoint(UnsheathedPoint.position, SheathedPoint.position, transform.position);
        transform.rotation = bayonet.transform.rotation * Quaternion.Euler(RotationOffset);

        if (RootRigidbody != null) {
            RootRigidbody.isKinematic = true;
            RootRigidbody.velocity = Vector3.zero;
            RootRigidbody.angularVelocity = Vector3.zero;
        }

        CurrentState = SheathState.Sliding;
        SetMeleeGunState(false);

        Vector3 dir = (UnsheathedPoint.position - SheathedPoint.position).normalized;
        if (hand != null) {
            _grabOffset = Vector3.Dot(hand.Input.Pos - transform.position, dir);
        }
    }

    /// <summary>
    /// Snaps the sheath to SheathedPoint, keeps the bayonet unregistered from its firearm, and
    /// drops the sheath from the hand with a haptic pulse and the lock sound.
    /// </summary>
    public void LockToBayonetInternal() {
        if (DebugMode) Debug.Log("[LinearSheath] LockToBayonetInternal triggered.");
        transform.position = SheathedPoint.position;
        if (Bayonet != null) {
            transform.rotation = Bayonet.transform.rotation * Quaternion.Euler(RotationOffset);
        }
        CurrentState = SheathState.Locked;
        SetMeleeGunState(false);

        if (SheathBodyCollider != null) {
            SheathBodyCollider.gameObject.layer = LayerMask.NameToLayer("Interactable");
        }

        if (m_hand != null) {
            m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
            m_hand.ForceSetInteractable(null);
        }

        if (AudioSheathLock != null) {
            SM.PlayCoreSound(FVRPooledAudioType.Generic, AudioSheathLock, transform.position);
        }
    }

    /// <summary>
    /// Frees the sheath to physics, registers the bayonet with its firearm again and starts the
    /// cooldown. Given a hand, the same hand grabs the sheath again through the plain Free path.
    /// The Bayonet reference is kept.
    /// </summary>
    private void DetachSheathFromBayonet(FVRViveHand hand) {
        if (DebugMode) Debug.Log("[LinearSheath] DetachSheathFromBayonet triggered.");
        CurrentState = SheathState.Free;
        transform.SetParent(null);
        if (RootRigidbody != null) {
            RootRigidbody.isKinematic = false;
            RootRigidbody.useGravity = UsesGravity;
        }
        SetMeleeGunState(true);
        SetSheathingCooldown(SheathCooldownDuration);

        if (hand != null) {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            if (AudioDrawDetach != null) SM.PlayCoreSound(FVRPooledAudioType.Generic, AudioDrawDetach, transform.position);
            hand.ForceSetInteractable(this);
            SetQuickBeltSlot(null);
            BeginInteraction(hand);
        }
    }

    /// <summary>
    /// Acts only when the bayonet sits on a mount: it finds the root mount's parent as an
    /// FVRFireArm and registers the bayonet when active or null when inactive.
    /// </summary>
    private void SetMeleeGunState(bool active) {
        if (Bayonet != null && Bayonet.curMount != null) {
            FVRFireArm parentGun = Bayonet.curMount.GetRootMount().Parent as FVRFireArm;
            if (parentGun != null) parentGun.RegisterAttachedMeleeWeapon(active ? Bayonet : null);
        }
    }

    /// <summary>
    /// Sets or clears IgnoreCollision for every pair of sheath and bayonet colliders, including
    /// inactive ones, except the entrance trigger. For example, 3 sheath colliders (one being the
    /// trigger) and 4 bayonet colliders give 8 calls.
    /// </summary>
    public void SetCollidersIgnore(bool ignore) {
        if (Bayonet == null) return;
        Collider[] sheathCols = GetComponentsInChildren<Collider>(true);
        Collider[] bayonetCols = Bayonet.GetComponentsInChildren<Collider>(true);

        foreach (Collider sC in sheathCols) {
            if (sC == EntranceTrigger) continue;
            foreach (Collider bC in bayonetCols) {
                if (sC != null && bC != null) Physics.IgnoreCollision(sC, bC, ignore);
            }
        }
    }
}

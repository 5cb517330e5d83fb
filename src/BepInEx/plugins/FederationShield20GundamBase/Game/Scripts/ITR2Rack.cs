using UnityEngine;
using System.Collections.Generic;
using FistVR;

/// <summary>
/// ITR2Rack.cs
/// 
/// When an item enters the rack's trigger volume and is not held, it gets frozen in place.
/// When the player grabs the item from the rack, it unfreezes so it can be held normally.
/// 
/// 
/// This script uses FistVR API functions:
/// - FVRPhysicalObject.SetIsKinematicLocked()
/// - FVRPhysicalObject.IsHeld
/// - FVRPhysicalObject.RootRigidbody
/// - FVRViveHand.Buzz()
/// - SM.PlayCoreSound()
/// </summary>
public class ITR2Rack : MonoBehaviour
{
    [Tooltip("Optional placeholder geometry shown while a held item is inside the rack.")]
    public GameObject HoverGeo;

    [Tooltip("Optional audio to play when an item locks onto the rack.")]
    public AudioEvent lockSound;

    [Tooltip("Optional audio to play when an item is pulled off the rack.")]
    public AudioEvent grabSound;

    [Tooltip("If true, objects already sitting inside the rack when the scene loads will automatically freeze in place.")]
    public bool freezeOnSceneStart = true;

    [Tooltip("If true, the hand carrying an item gets a haptic buzz when the item enters the rack volume.")]
    public bool useHapticBuzzOnApproach = true;

    [Tooltip("Enables verbose logging in the Unity console for debugging rack behavior.")]
    public bool debug = false;

    // --- Private References ---
    private FVRPhysicalObject _rackPhysObj;              // Cached physics object component of this rack
    private Rigidbody _rackRootRigidbody;                // Cached rigidbody component of this rack

    // --- Tracking Lists ---
    private List<FVRPhysicalObject> _trackedObjects = new List<FVRPhysicalObject>(); // All objects currently occupying the rack volume
    /// <summary>
    /// Always a subset of _trackedObjects: items are frozen only once tracked, and a frozen item
    /// stays tracked after all its colliders leave the volume.
    /// </summary>
    private List<FVRPhysicalObject> _frozenObjects = new List<FVRPhysicalObject>();  // Only the objects currently physically locked in the rack

    // Tracks the previous held-state of objects to detect the exact frame a player grabs or releases them
    private Dictionary<FVRPhysicalObject, bool> _wasHeldState = new Dictionary<FVRPhysicalObject, bool>();

    // Counts each tracked object's colliders currently inside the rack volume (multi-collider items enter and leave one collider at a time)
    private Dictionary<FVRPhysicalObject, int> _collidersInside = new Dictionary<FVRPhysicalObject, int>();

    // Store original relative transform offsets when objects are frozen
    private class StoredItemTransform
    {
        public Vector3 localPosition;
        public Quaternion localRotation;
    }
    private Dictionary<FVRPhysicalObject, StoredItemTransform> _storedItemOffsets = new Dictionary<FVRPhysicalObject, StoredItemTransform>();

    // --- Rack Colliders ---
    private Transform _rackRootTransform;                // Root transform of the rack for parenting calculations
    /// <summary>
    /// Filled once in Awake, so colliders added to the rack hierarchy later are not ignored against
    /// stored items.
    /// </summary>
    private List<Collider> _rackColliders = new List<Collider>(); // List of non-trigger colliders belonging to the rack structure, to be ignored against stored items

    private bool _hasHeldItemInside = false;  // Tracks if a held item is currently overlapping the rack volume

    void Awake()
    {
        // Find associated physics components
        _rackPhysObj = GetComponentInParent<FVRPhysicalObject>();
        _rackRootRigidbody = GetComponentInParent<Rigidbody>();

        // Determine root transform (where position/rotation coordinates anchor)
        if (_rackPhysObj != null)
            _rackRootTransform = _rackPhysObj.transform;
        else if (_rackRootRigidbody != null)
            _rackRootTransform = _rackRootRigidbody.transform;
        else
            _rackRootTransform = this.transform.root;


        CacheRackColliders();
    }

    void Start()
    {
        // Hide indicator at startup
        if (HoverGeo != null)
        {
            HoverGeo.SetActive(false);
        }
    }

    // Loops through the rack's structure to locate any non-trigger colliders
    private void CacheRackColliders()
    {
        _rackColliders.Clear();
        // includeInactive is true, so colliders on disabled children are also ignored against
        // stored items once they turn on.
        Collider[] allColliders = _rackRootTransform.GetComponentsInChildren<Collider>(true);
        foreach (Collider col in allColliders)
        {
            if (col == null || col.isTrigger)
                continue;

            if (!_rackColliders.Contains(col))
                _rackColliders.Add(col);
        }
    }

    /// <summary>
    /// Releases and grabs are detected by comparing held state between frames. Dropping an item
    /// that is already inside does not make it re-enter the trigger, so the release can only be
    /// seen here.
    /// </summary>
    void Update()
    {
        bool currentlyHoldingItemInside = false;
        FVRViveHand activeHand = null; // Cache the hand gripping the item for haptic feedback

        // Iterate backwards to safely prune destroyed/deactivated objects
        for (int i = _trackedObjects.Count - 1; i >= 0; i--)
        {
            FVRPhysicalObject obj = _trackedObjects[i];

            // Clean up the list and dictionaries if the object gets thrown away or destroyed
            if (obj == null || !obj.gameObject.activeInHierarchy)
            {
                // A frozen item that gets deactivated is released first, so it does not come back locked and non-colliding
                if (obj != null && _frozenObjects.Contains(obj))
                {
                    UnfreezeObject(obj);
                }

                _trackedObjects.RemoveAt(i);
                _frozenObjects.Remove(obj);
                _wasHeldState.Remove(obj);
                _storedItemOffsets.Remove(obj);
                _collidersInside.Remove(obj);
                continue;
            }

            bool currentlyHeld = obj.IsHeld;
            bool previouslyHeld = false;
            // A missing entry leaves previouslyHeld false.
            _wasHeldState.TryGetValue(obj, out previouslyHeld);

            // Check if the player just released the item inside the rack
            if (previouslyHeld && !currentlyHeld)
            {
                // Instantly freeze it the exact frame the player releases their grip
                FreezeObject(obj);
                _wasHeldState[obj] = false;
            }
            // The player just grabbed the item from the rack
            else if (!previouslyHeld && currentlyHeld)
            {
                // Lifts the kinematic lock and restores collisions with the rack and with other
                // stored items so the item behaves normally in the hand.
                UnfreezeObject(obj);
                _wasHeldState[obj] = true;
            }

            // Track if the player is actively holding an unlocked item over the rack volume
            if (currentlyHeld)
            {
                currentlyHoldingItemInside = true;
                if (activeHand == null)
                {
                    // Because the loop runs backwards, this is the hand of the most recently
                    // tracked held item.
                    activeHand = obj.m_hand;
                }
            }
        }

        // --- Indicator Visibility Management ---
        // Toggle visual indicator based on state changes
        if (currentlyHoldingItemInside && !_hasHeldItemInside)
        {
            // The indicator and buzz fire only when the count goes from no held item inside to at
            // least one, not once per item.
            if (HoverGeo != null)
            {
                HoverGeo.SetActive(true);
            }

            // Send haptic feedback pulse to the hand gripping the item on entry
            if (useHapticBuzzOnApproach && activeHand != null)
            {
                activeHand.Buzz(activeHand.Buzzer.Buzz_OnHoverInventorySlot);
            }

            if (debug)
            {
                Debug.Log("ITR2Rack: Held item entered the rack - showing indicator.");
            }
        }
        else if (!currentlyHoldingItemInside && _hasHeldItemInside)
        {
            if (HoverGeo != null)
            {
                HoverGeo.SetActive(false);
            }

            if (debug)
            {
                Debug.Log("ITR2Rack: No held item inside - hiding indicator.");
            }
        }

        // Kept for the next frame's transition check.
        _hasHeldItemInside = currentlyHoldingItemInside;
    }

    void FixedUpdate()
    {
        // Reapplied in the physics step so the kinematic item stays at its stored offset while the
        // rack moves.
        UpdateFrozenObjectTransforms();
    }

    void LateUpdate()
    {
        // Reapplied after this frame's Update and animation movement of the rack, so the item
        // renders at its offset from the rack's final pose.
        UpdateFrozenObjectTransforms();
    }

    private void UpdateFrozenObjectTransforms()
    {
        if (_rackRootTransform == null) return;

        // Update frozen item positions to track the rack root
        for (int i = 0; i < _frozenObjects.Count; i++)
        {
            FVRPhysicalObject obj = _frozenObjects[i];
            // Skips items that are grabbed but not yet unfrozen, as when FixedUpdate runs before
            // the Update that sees the grab, so a held item is not pulled back onto the rack.
            if (obj != null && !obj.IsHeld)
            {
                if (_storedItemOffsets.ContainsKey(obj))
                {
                    StoredItemTransform offset = _storedItemOffsets[obj];
                    // TransformPoint also applies the rack's scale. Example: rack at (2,0,0),
                    // unrotated, scale 1, stored (0,0.5,0) puts the item at (2,0.5,0).
                    obj.transform.position = _rackRootTransform.TransformPoint(offset.localPosition);
                    // Inverse of the offset computed in FreezeObject: rack rotation times stored
                    // local rotation.
                    obj.transform.rotation = _rackRootTransform.rotation * offset.localRotation;
                }
            }
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (other == null) return;

        // 1. Resolve the object. Some weapons use complex hierarchies, so identifying the root rigidbody is most reliable for multi-part weapons.
        // Some weapons sadly lack a rigidbody, thus needing more validation paths.
        FVRPhysicalObject physObj = (other.attachedRigidbody != null)
            ? other.attachedRigidbody.GetComponent<FVRPhysicalObject>()
            : other.GetComponentInParent<FVRPhysicalObject>();

        // Null also covers a rigidbody whose GameObject has no FVRPhysicalObject. The parent
        // search is used only for colliders without a rigidbody.
        if (physObj == null || physObj == _rackPhysObj)
            return;


        // Check if the collider belongs to the same weapon structure as this rack to prevent self-capture
        if (physObj.RootRigidbody != null && physObj.RootRigidbody == _rackRootRigidbody)
        {
            return; // Ignore internal rack weapon components passing over their own trigger volume
        }

        int inside;
        _collidersInside.TryGetValue(physObj, out inside);
        // Counted for every collider entry, before the tracked check, so a two-collider item
        // reaches 2 and counts as gone only after both exit.
        _collidersInside[physObj] = inside + 1;

        // 2. Register into tracking collections
        if (!_trackedObjects.Contains(physObj))
        {
            _trackedObjects.Add(physObj);
            // Seeding the held state stops an item carried in from being read as a release on the
            // next Update. It freezes only when actually let go.
            _wasHeldState[physObj] = physObj.IsHeld;

            // If the item isn't held when it enters the volume, lock it immediately
            if (freezeOnSceneStart && !physObj.IsHeld)
            {
                // freezeOnSceneStart gates every unheld entry, not just scene load. When false, an
                // unheld item is tracked but stays loose until it is held and released inside.
                FreezeObject(physObj);
            }

            if (debug)
            {
                Debug.Log($"ITR2Rack: Object '{physObj.name}' entered rack volume.");
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (other == null) return;

        FVRPhysicalObject physObj = (other.attachedRigidbody != null)
            ? other.attachedRigidbody.GetComponent<FVRPhysicalObject>()
            : other.GetComponentInParent<FVRPhysicalObject>();

        if (physObj == null || physObj == _rackPhysObj)
            return;

        // The counter key always exists here, because OnTriggerEnter counts before it starts
        // tracking.
        if (_trackedObjects.Contains(physObj))
        {
            // The item is still inside while another of its colliders is
            if (--_collidersInside[physObj] > 0)
            {
                return;
            }

            // We DO NOT remove the object from the tracking lists if it is currently frozen.
            if (_frozenObjects.Contains(physObj))
            {
                // Frozen items stay tracked so that the grab check in Update can still unfreeze
                // them.
                return;
            }

            // Clean up standard unfrozen items if they cleanly clear the volume
            _trackedObjects.Remove(physObj);
            _wasHeldState.Remove(physObj);
            _storedItemOffsets.Remove(physObj);

            if (debug)
            {
                Debug.Log($"ITR2Rack: Object '{physObj.name}' exited rack volume.");
            }
        }
    }

    /// <summary>
    /// Locks the item kinematic, records its pose relative to the rack root, and stops it colliding
    /// with the rack and with other stored items. Calling it again on a frozen item re-records the
    /// offset and keeps a single list entry.
    /// </summary>
    private void FreezeObject(FVRPhysicalObject physObj)
    {
        if (physObj == null || physObj == _rackPhysObj)
            return;

        // 0. Engine-level Kinematic Lock
        physObj.SetIsKinematicLocked(true);

        // 1. Physics Freeze the root rigidbody
        if (physObj.RootRigidbody != null)
        {
            // Zeroed while the body is still dynamic; Unity does not support setting velocity on a
            // kinematic body.
            physObj.RootRigidbody.velocity = Vector3.zero;
            physObj.RootRigidbody.angularVelocity = Vector3.zero;
            physObj.RootRigidbody.isKinematic = true;
            // Keeps its colliders in contact checks while kinematic, including this rack's
            // trigger.
            physObj.RootRigidbody.detectCollisions = true; // Ensure collider remains active
        }

        // Kill the velocity and kinematic state of any dependent Rigidbodies
        if (physObj.DependantRBs != null)
        {
            for (int i = 0; i < physObj.DependantRBs.Length; i++)
            {
                Rigidbody subRb = physObj.DependantRBs[i];
                if (subRb != null)
                {
                    subRb.velocity = Vector3.zero;
                    subRb.angularVelocity = Vector3.zero;
                    subRb.isKinematic = true;
                }
            }
        }

        // 2. Record the precise offset transform relative to the rack's root transform (preserves exact positioning while accounting for moving/rotating racks)
        StoredItemTransform transformOffset = new StoredItemTransform
        {
            localPosition = _rackRootTransform.InverseTransformPoint(physObj.transform.position),
            localRotation = Quaternion.Inverse(_rackRootTransform.rotation) * physObj.transform.rotation
        };
        // Recorded after the physics freeze, so this is the pose at release;
        // UpdateFrozenObjectTransforms holds the item there from now on.
        _storedItemOffsets[physObj] = transformOffset;

        // 3. Disable collisions between the stored item and the rack's physical colliders. This prevents both objects from pushing each other around while locked in the rack.
        SetCollisionIgnores(physObj, true);

        // 4. Add to active frozen list
        if (!_frozenObjects.Contains(physObj))
        {
            _frozenObjects.Add(physObj);
        }

        // Play lock sound if assigned
        if (lockSound != null)
        {
            // Plays on every freeze, including an unheld item entering the volume.
            SM.PlayCoreSound(FVRPooledAudioType.Generic, lockSound, physObj.transform.position);
        }

        if (debug)
        {
            Debug.Log($"ITR2Rack: Froze '{physObj.name}'.");
        }
    }

    /// <summary>
    /// Reverses FreezeObject but does not restore any velocity. Also runs on deactivation and in
    /// OnDestroy, so grabSound plays in those cases too.
    /// </summary>
    private void UnfreezeObject(FVRPhysicalObject physObj)
    {
        if (physObj == null)
            return;

        // 1. Re-enable collisions with the rack
        SetCollisionIgnores(physObj, false);

        // 2. Disable engine-level Kinematic Lock
        physObj.SetIsKinematicLocked(false);

        // 3. Restore physics dynamics
        if (physObj.RootRigidbody != null)
        {
            physObj.RootRigidbody.isKinematic = false;
        }

        if (physObj.DependantRBs != null)
        {
            for (int i = 0; i < physObj.DependantRBs.Length; i++)
            {
                Rigidbody subRb = physObj.DependantRBs[i];
                if (subRb != null)
                {
                    subRb.isKinematic = false;
                }
            }
        }

        // 4. Clean tracking
        _frozenObjects.Remove(physObj);
        _storedItemOffsets.Remove(physObj);

        // Play grab sound if assigned
        if (grabSound != null)
        {
            SM.PlayCoreSound(FVRPooledAudioType.Generic, grabSound, physObj.transform.position);
        }

        if (debug)
        {
            Debug.Log($"ITR2Rack: Unfroze '{physObj.name}'.");
        }
    }

    // Toggles physics collisions between a stored object and all found non-trigger colliders of this rack structure.
    private void SetCollisionIgnores(FVRPhysicalObject physObj, bool ignore)
    {
        if (physObj == null) return;
        // includeInactive gathers colliders on disabled children too. Cost is rack colliders times
        // item colliders, plus item colliders times each other frozen item's colliders.
        Collider[] storedColliders = physObj.GetComponentsInChildren<Collider>(true);

        for (int r = 0; r < _rackColliders.Count; r++)
        {
            Collider rc = _rackColliders[r];
            if (rc == null)
                continue;

            for (int s = 0; s < storedColliders.Length; s++)
            {
                Collider sc = storedColliders[s];
                if (sc == null || sc.isTrigger)
                    continue;

                Physics.IgnoreCollision(rc, sc, ignore);
            }
        }

        // Also toggle collisions against all other frozen items
        for (int i = 0; i < _frozenObjects.Count; i++)
        {
            FVRPhysicalObject otherObj = _frozenObjects[i];
            // A pair of frozen items is toggled from both sides: ignored when either one freezes,
            // and restored when either one unfreezes, even if the other stays frozen.
            if (otherObj == null || otherObj == physObj)
                continue;

            Collider[] otherCols = otherObj.GetComponentsInChildren<Collider>(true);
            for (int j = 0; j < storedColliders.Length; j++)
            {
                Collider sc = storedColliders[j];
                if (sc == null || sc.isTrigger)
                    continue;

                for (int k = 0; k < otherCols.Length; k++)
                {
                    Collider oc = otherCols[k];
                    if (oc == null || oc.isTrigger)
                        continue;

                    Physics.IgnoreCollision(sc, oc, ignore);
                }
            }
        }
    }

    void OnDestroy()
    {
        // Clean up all frozen objects when the rack is destroyed
        for (int i = _frozenObjects.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards because UnfreezeObject removes each item from
            // _frozenObjects.
            if (_frozenObjects[i] != null)
            {
                UnfreezeObject(_frozenObjects[i]);
            }
        }

        _trackedObjects.Clear();
        _frozenObjects.Clear();
        _wasHeldState.Clear();
        _storedItemOffsets.Clear();
        _rackColliders.Clear();

        if (HoverGeo != null)
        {
            HoverGeo.SetActive(false);
        }
    }

}

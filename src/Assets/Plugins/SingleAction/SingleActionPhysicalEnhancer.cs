/*
 * Lets a hand that is not holding the revolver work it directly. Dragging the loading gate down or
 * up toggles the revolver's open state, and pulling the ejector rod back ejects. Gripping the
 * cylinder while the gate is open steps it one chamber per button press. A held cartridge brought
 * near the loading chamber is released, then slid in along the chamber axis as a palm pushes it.
 * Update gathers the hands every frame and runs the gate, ejector, cylinder, cartridge-detection
 * and sliding steps in that order. Each gesture latches one hand in its own field until that hand
 * lets go, and bound cartridges wait in a shared list until they are seated, grabbed again or
 * destroyed.
 */
using UnityEngine;
using FistVR;
using System.Collections.Generic;

// Allows physical manual control over single action revolvers: opening and closing the
// loading gate by dragging it, pulling the ejector rod to eject cartridges,
// indexing the cylinder with the free hand and seating cartridges by pushing them in.

public class SingleActionPhysicalEnhancer : MonoBehaviour
{
    /// <summary>
    /// Looked up on the same object in Awake; when it is missing, Awake changes nothing and Update
    /// returns at once.
    /// </summary>
    private SingleActionRevolver _revolver;
    /// <summary>
    /// Hand latched onto the ejector rod, or null; while it is set, no other hand can take over the
    /// rod.
    /// </summary>
    private FVRViveHand _ejectorHand;
    private FVRViveHand _gateHand;
    private FVRViveHand _cylinderHand;
    
    /// <summary>
    /// Palm height in the revolver's local space when the gate drag began; the drag's deltaY is
    /// measured from it.
    /// </summary>
    private float _gateStartLocalY;
    /// <summary>
    /// Stops a single pull from ejecting more than once; it is cleared only after the ejector hand
    /// is released.
    /// </summary>
    private bool _hasEjectedThisStroke;
    /// <summary>
    /// Edge latch so that one held press indexes the cylinder only once.
    /// </summary>
    private bool _hasIndexedThisPress;

    // Cartridge Sliding Config
    public float CartridgeLength = 0.04f;
    /// <summary>
    /// MaxZ becomes minus this value and MinZ is that minus CartridgeLength. With the defaults a
    /// bound round starts 0.04 behind the chamber origin along its forward axis and seats within
    /// 0.002 of it.
    /// </summary>
    public float CartridgePivotOffset = 0f;
    /// <summary>
    /// Rounds taken from the hand and waiting to be pushed home; each one stays in the list until
    /// it is seated, grabbed again or destroyed.
    /// </summary>
    private List<ActiveSlidingRound> _slidingRounds = new List<ActiveSlidingRound>();

    public bool DebugMode = false;

    private void Awake()
    {
        _revolver = GetComponent<SingleActionRevolver>();
        if (_revolver != null)
        {
            // Disable the revolver's own gate toggling
            _revolver.StateToggles = false;
            if (DebugMode)
            {
                Debug.Log("SingleActionPhysicalEnhancer: Initialized on revolver " + gameObject.name);
            }

            // Disable original ejector rod physical collider
            SingleActionEjectorRod origRod = GetComponentInChildren<SingleActionEjectorRod>();
            if (origRod != null)
            {
                Collider c = origRod.GetComponent<Collider>();
                if (c != null)
                {
                    c.enabled = false;
                }
            }
        }
    }

    private void Update()
    {
        if (_revolver == null) return;

        // One array of every hand is shared by all five steps in this frame.
        FVRViveHand[] hands = FindObjectsOfType<FVRViveHand>();

        // The gate runs first, so the cylinder and cartridge steps see a gate that was toggled
        // this frame.
        UpdateGateInteraction(hands);
        UpdateEjectorInteraction(hands);
        UpdateCylinderInteraction(hands);
        UpdateCartridgeDetection(hands);
        UpdateSlidingRounds(hands);
    }

    /// <summary>
    /// Wraps the chamber index. C# % keeps the sign of the dividend, so a negative result is
    /// shifted up: with 6 chambers, current 0 and offset -1 gives -1, then 5; current 5 and offset
    /// 1 gives 0.
    /// </summary>
    private void OffsetChamber(int offset)
    {
        int num = _revolver.Cylinder.NumChambers;
        int newChamber = (_revolver.CurChamber + offset) % num;
        if (newChamber < 0) newChamber += num;
        _revolver.CurChamber = newChamber;
        _revolver.UpdateCylinderRot();
    }

    /// <summary>
    /// Hands on the main grip or the AltGrip are skipped by every gesture, so the gun hand never
    /// works the gate, rod or cylinder.
    /// </summary>
    private bool IsHandHoldingGun(FVRViveHand hand)
    {
        if (hand == null) return false;
        if (hand.CurrentInteractable == _revolver) return true;
        if (_revolver.AltGrip != null && hand.CurrentInteractable == _revolver.AltGrip) return true;
        return false;
    }

    private void UpdateGateInteraction(FVRViveHand[] hands)
    {
        // Engage gate dragging
        if (_gateHand == null)
        {
            foreach (FVRViveHand h in hands)
            {
                if (h == null || h.PalmTransform == null || IsHandHoldingGun(h)) continue;
                float dist = Vector3.Distance(h.PalmTransform.position, _revolver.LoadingGate.position);
                // Latches when the palm is within 4 cm of the gate with the trigger held, even if
                // the trigger was already down before the hand came near.
                if (dist < 0.04f && h.Input.TriggerPressed)
                {
                    _gateHand = h;
                    _gateStartLocalY = transform.InverseTransformPoint(h.PalmTransform.position).y;
                    break;
                }
            }
        }
        else
        {
            // Letting go of the trigger ends the drag without toggling anything.
            if (!_gateHand.Input.TriggerPressed)
            {
                _gateHand = null;
            }
            else
            {
                float currentLocalY = transform.InverseTransformPoint(_gateHand.PalmTransform.position).y;
                // There is a dead zone of ±0.02. For example, a start of 0.10 and a current height
                // of 0.075 give -0.025, which opens a closed gate.
                float deltaY = currentLocalY - _gateStartLocalY;

                // Pull down (negative Y) to open
                if (deltaY < -0.02f && !_revolver.m_isStateToggled)
                {
                    if (DebugMode)
                    {
                        Debug.Log("SingleActionPhysicalEnhancer: Manual gate opening registered.");
                    }
                    _revolver.ToggleState();
                    _revolver.PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1f);
                    // Clearing the hand ends the drag. If the trigger is still held near the gate,
                    // the next frame latches again with a fresh start height, so the next toggle
                    // needs a new 2 cm move.
                    _gateHand = null;
                }
                // Push up (positive Y) to close
                else if (deltaY > 0.02f && _revolver.m_isStateToggled)
                {
                    if (DebugMode)
                    {
                        Debug.Log("SingleActionPhysicalEnhancer: Manual gate closing registered.");
                    }
                    _revolver.ToggleState();
                    _revolver.PlayAudioEvent(FirearmAudioEventType.BreachClose, 1f);
                    _gateHand = null;
                }
            }
        }
    }

    private void UpdateEjectorInteraction(FVRViveHand[] hands)
    {
        // Rod travel is taken from the z values of these two points; the forward point is the rest
        // position.
        Vector3 minPos = _revolver.EjectorRod_Pos_Forward;
        Vector3 maxPos = _revolver.EjectorRod_Pos_Rearward;

        if (_ejectorHand == null)
        {
            foreach (FVRViveHand h in hands)
            {
                if (h == null || h.PalmTransform == null || IsHandHoldingGun(h)) continue;
                float dist = Vector3.Distance(h.PalmTransform.position, _revolver.EjectorRod.position);
                if (dist < 0.04f && h.Input.TriggerPressed)
                {
                    _ejectorHand = h;
                    break;
                }
            }
        }
        else
        {
            if (!_ejectorHand.Input.TriggerPressed)
            {
                _ejectorHand = null;
            }
            else
            {
                // Follows the hand's Input.Pos in revolver space, but only its z is used; the rod
                // keeps its own x and y.
                Vector3 localPointer = transform.InverseTransformPoint(_ejectorHand.Input.Pos);
                float clampedZ = Mathf.Clamp(localPointer.z, minPos.z, maxPos.z);
                _revolver.EjectorRod.localPosition = new Vector3(_revolver.EjectorRod.localPosition.x, _revolver.EjectorRod.localPosition.y, clampedZ);

                // t is 0 at the forward stop and 1 at the rear stop. With forward z 0 and rear z
                // 0.05, a rod at 0.046 gives 0.92, which passes the 0.9 mark and ejects.
                float t = (clampedZ - minPos.z) / (maxPos.z - minPos.z);
                if (t > 0.9f && !_hasEjectedThisStroke)
                {
                    if (DebugMode)
                    {
                        Debug.Log("SingleActionPhysicalEnhancer: Ejector stroke completed. Clearing chamber.");
                    }
                    _revolver.EjectPrevCylinder();
                    _hasEjectedThisStroke = true;
                }
            }
        }

        if (_ejectorHand == null)
        {
            // With no hand on it, the rod springs back toward rest at 2 local units per second,
            // and a new stroke can eject again.
            _revolver.EjectorRod.localPosition = Vector3.MoveTowards(_revolver.EjectorRod.localPosition, minPos, Time.deltaTime * 2.0f);
            _hasEjectedThisStroke = false;
        }
    }

    private void UpdateCylinderInteraction(FVRViveHand[] hands)
    {
        if (_cylinderHand == null)
        {
            foreach (FVRViveHand h in hands)
            {
                if (h == null || h.PalmTransform == null || IsHandHoldingGun(h)) continue;
                
                float dist = Vector3.Distance(h.PalmTransform.position, _revolver.Cylinder.transform.position);
                // The cylinder can only be grabbed while the gate is open, with the grip button
                // held and the palm within 6 cm of the cylinder.
                if (dist < 0.06f && h.Input.GripPressed && _revolver.m_isStateToggled)
                {
                    _cylinderHand = h;
                    _hasIndexedThisPress = false;
                    break;
                }
            }
        }
        else
        {
            // Closing the gate also drops the cylinder hand.
            if (!_cylinderHand.Input.GripPressed || !_revolver.m_isStateToggled)
            {
                _cylinderHand = null;
            }
            else
            {
                // Any of these four inputs steps the cylinder. The latch blocks repeats while any
                // of them keeps reporting and clears on a frame where none does.
                if (_cylinderHand.Input.TouchpadDown || _cylinderHand.Input.TriggerDown || _cylinderHand.Input.AXButtonDown || _cylinderHand.Input.BYButtonDown)
                {
                    if (!_hasIndexedThisPress)
                    {
                        if (DebugMode)
                        {
                            Debug.Log("SingleActionPhysicalEnhancer: Offhand index input registered.");
                        }
                        OffsetChamber(1);
                        _hasIndexedThisPress = true;
                    }
                }
                else
                {
                    _hasIndexedThisPress = false;
                }
            }
        }
    }

    private void UpdateCartridgeDetection(FVRViveHand[] hands)
    {
        // Cartridges are only taken while the gate is open.
        if (!_revolver.m_isStateToggled) return;

        // The loading chamber is PrevChamber, or PrevChamber2 when the revolver reports access two
        // chambers back.
        int chamberIdx = _revolver.PrevChamber;
        if (_revolver.IsAccessTwoChambersBack)
        {
            chamberIdx = _revolver.PrevChamber2;
        }

        FVRFireArmChamber targetChamber = _revolver.Cylinder.Chambers[chamberIdx];
        if (targetChamber.IsFull) return;

        foreach (FVRViveHand h in hands)
        {
            if (h == null) continue;
            // Only rounds that some hand is currently holding are considered.
            FVRFireArmRound round = h.CurrentInteractable as FVRFireArmRound;
            if (round != null)
            {
                float dist = Vector3.Distance(round.transform.position, targetChamber.transform.position);
                if (dist < 0.05f && !IsRoundAlreadySliding(round))
                {
                    if (DebugMode)
                    {
                        Debug.Log("SingleActionPhysicalEnhancer: Proximity trigger met. Dropping cartridge and binding round: " + round.name);
                    }
                    // The grip is broken before binding. Otherwise UpdateSlidingRounds would find
                    // the round still held and release it again in the same frame.
                    round.ForceBreakInteraction();
                    BindRoundToChamber(round, targetChamber, h);
                }
            }
        }
    }

    private bool IsRoundAlreadySliding(FVRFireArmRound round)
    {
        for (int i = 0; i < _slidingRounds.Count; i++)
        {
            if (_slidingRounds[i].Round == round)
            {
                return true;
            }
        }
        return false;
    }

    private void BindRoundToChamber(FVRFireArmRound round, FVRFireArmChamber chamber, FVRViveHand hand)
    {
        Rigidbody rb = round.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // Kinematic, gravity-free and with its colliders off, the round moves only where
            // UpdateSlidingRounds places it.
            rb.isKinematic = true;
            rb.useGravity = false;
        }

        Collider[] cols = round.GetComponentsInChildren<Collider>();
        foreach (Collider c in cols)
        {
            c.enabled = false;
        }

        float pivotZ = -CartridgePivotOffset;
        
        ActiveSlidingRound activeRound = new ActiveSlidingRound();
        activeRound.Round = round;
        activeRound.Chamber = chamber;
        activeRound.Hand = hand;
        activeRound.MaxZ = pivotZ;
        activeRound.MinZ = pivotZ - CartridgeLength;
        // A new round starts at MinZ, the far end of its travel.
        activeRound.LocalProgress = activeRound.MinZ;
        
        _slidingRounds.Add(activeRound);
    }

    private void UpdateSlidingRounds(FVRViveHand[] hands)
    {
        // Iterates backward so that RemoveAt does not skip the next entry.
        for (int i = _slidingRounds.Count - 1; i >= 0; i--)
        {
            ActiveSlidingRound activeRound = _slidingRounds[i];
            // Catches rounds or chambers that were destroyed elsewhere, which Unity reports as
            // null.
            if (activeRound.Round == null || activeRound.Chamber == null)
            {
                _slidingRounds.RemoveAt(i);
                continue;
            }

            // Grabbing the round again cancels the slide and gives it normal physics back.
            if (activeRound.Round.IsHeld)
            {
                if (DebugMode)
                {
                    Debug.Log("SingleActionPhysicalEnhancer: Cartridge was grabbed again. Restoring physics.");
                }
                RestoreRoundPhysics(activeRound.Round);
                _slidingRounds.RemoveAt(i);
                continue;
            }

            Vector3 chamberDir = activeRound.Chamber.transform.forward;
            Vector3 chamberPos = activeRound.Chamber.transform.position;

            foreach (FVRViveHand h in hands)
            {
                if (h == null || h.PalmTransform == null) continue;

                Vector3 dirFromChamberToPalm = h.PalmTransform.position - chamberPos;
                float dotZ = Vector3.Dot(dirFromChamberToPalm, chamberDir);
                
                // Only the palm's distance from the chamber axis counts. To push, the palm must be
                // within 3 cm of the axis and behind MaxZ.
                Vector3 projOntoPlane = dirFromChamberToPalm - chamberDir * dotZ;
                if (projOntoPlane.magnitude < 0.03f && dotZ < activeRound.MaxZ)
                {
                    // Progress only grows, so the round cannot be drawn back out. Any hand may
                    // push it, not only the one that brought it. With MinZ -0.04, a palm on the
                    // axis at -0.01 moves the round to -0.01.
                    if (dotZ > activeRound.LocalProgress)
                    {
                        activeRound.LocalProgress = dotZ;
                    }
                }
            }

            // The round is placed on the chamber axis every frame and copies the chamber's
            // rotation.
            activeRound.Round.transform.position = activeRound.Chamber.transform.position + activeRound.Chamber.transform.forward * activeRound.LocalProgress;
            activeRound.Round.transform.rotation = activeRound.Chamber.transform.rotation;

            // The round counts as seated once it is within 0.002 of MaxZ.
            if (activeRound.LocalProgress >= (activeRound.MaxZ - 0.002f))
            {
                if (DebugMode)
                {
                    Debug.Log("SingleActionPhysicalEnhancer: Cartridge reached seating threshold. Chambering round.");
                }
                // The chamber is filled with the round's class, and the loose object is then
                // removed. SetActive(false) hides it at once, because Destroy only takes effect at
                // the end of the frame.
                activeRound.Chamber.Autochamber(activeRound.Round.RoundClass);
                _revolver.PlayAudioEvent(FirearmAudioEventType.BipodOpen, 1f);
                
                activeRound.Round.gameObject.SetActive(false);
                Destroy(activeRound.Round.gameObject);
                
                _slidingRounds.RemoveAt(i);
            }
        }
    }

    private void RestoreRoundPhysics(FVRFireArmRound round)
    {
        // Reverses BindRoundToChamber: the Rigidbody becomes dynamic with gravity, and every child
        // collider is enabled.
        Rigidbody rb = round.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = false;
            rb.useGravity = true;
        }

        Collider[] cols = round.GetComponentsInChildren<Collider>();
        foreach (Collider c in cols)
        {
            c.enabled = true;
        }
    }
}

// Helper class to track sliding rounds
public class ActiveSlidingRound
{
    public FVRFireArmRound Round;
    public FVRFireArmChamber Chamber;
    public FVRViveHand Hand;
    /// <summary>
    /// MinZ, MaxZ and LocalProgress are distances along the chamber's forward axis from its origin,
    /// in world units. LocalProgress stays between MinZ and MaxZ.
    /// </summary>
    public float MinZ;
    public float MaxZ;
    public float LocalProgress;
}

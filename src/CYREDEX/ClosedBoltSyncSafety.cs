/*
 * Adds a second, separately grabbable fire selector switch that both drives and mirrors a
 * ClosedBoltWeapon's fire selector. Awake binds the weapon, records its current mode index in
 * m_lastModeIndex and poses the switch to match. Each simple interaction advances one mode with
 * wraparound and pushes it through the weapon's flag dictionary, then resets the burst, plays the
 * click and reads the index back from the weapon. Update compares the weapon's index to
 * m_lastModeIndex every frame and re-poses the switch when the mode was changed some other way.
 * Both paths do nothing until Awake has found a weapon.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

public class ClosedBoltSyncSafety : FVRInteractiveObject
{
    [Tooltip("Reference to the ClosedBoltWeapon. If unassigned, will be retrieved from parents.")]
    public ClosedBoltWeapon Weapon;

    [Tooltip("Axis of rotation or translation for the external switch.")]
    public FVRPhysicalObject.Axis Axis = FVRPhysicalObject.Axis.Z;

    [Tooltip("Interpolation style (Rotation or Translate) for the external switch.")]
    public FVRPhysicalObject.InterpStyle InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;

    [Tooltip("The visual transform of this external safety switch.")]
    public Transform SelectorSwitch;

    [Tooltip("Explicit positions for this switch per mode. If left empty, will use the weapon's SelectorPosition values.")]
    public float[] ModePositions;

    [Tooltip("Outputs mode switching and synchronization events to the Unity console.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Weapon mode index as last seen here; it is the base for cycling and the value Update
    /// compares against to detect outside changes.
    /// </summary>
    private int m_lastModeIndex;
    /// <summary>
    /// Set only when Awake finds a weapon; until then SimpleInteraction and Update return
    /// immediately.
    /// </summary>
    private bool m_isInitialized;
    /// <summary>
    /// Reused for every interaction and only ever holds the FireSelectorState key, overwritten each
    /// time.
    /// </summary>
    private Dictionary<string, string> m_flagDic;

    public override void Awake()
    {
        base.Awake();

        if (Weapon == null)
        {
            // GetComponentInParent checks this GameObject first and then its ancestors.
            Weapon = GetComponentInParent<ClosedBoltWeapon>();
        }

        if (Weapon == null)
        {
            Debug.LogWarning("[ClosedBoltSyncSafety] No ClosedBoltWeapon found for " + gameObject.name, this);
            // Returning here leaves m_isInitialized false, so the switch stays inert for its
            // lifetime.
            return;
        }

        // Create dictionary once to avoid allocation in interaction loops
        m_flagDic = new Dictionary<string, string>();

        m_lastModeIndex = Weapon.FireSelectorModeIndex;
        m_isInitialized = true;

        // Initialize visual position
        UpdateVisualPosition(m_lastModeIndex);
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);

        // With zero or one mode there is nothing to cycle to.
        if (!m_isInitialized || Weapon == null || Weapon.FireSelector_Modes == null || Weapon.FireSelector_Modes.Length <= 1)
        {
            return;
        }

        // Cycle to next mode
        int nextMode = m_lastModeIndex + 1;
        // Example: with 3 modes at index 2, nextMode becomes 3 and wraps to 0.
        if (nextMode >= Weapon.FireSelector_Modes.Length)
        {
            nextMode = 0;
        }

        // Block switching to safe while the bolt is behind the safety lock
        if (Weapon.Bolt != null)
        {
            // The whole tap is dropped, with no sound or state change, rather than skipping past
            // Safe. With modes Safe, Single, Auto at index 2 and the bolt back, the next index is
            // 0 (Safe), so nothing happens.
            if (Weapon.Bolt.UsesAKSafetyLock && !Weapon.Bolt.IsBoltForwardOfSafetyLock())
            {
                if (Weapon.FireSelector_Modes[nextMode].ModeType == ClosedBoltWeapon.FireSelectorModeType.Safe)
                {
                    return;
                }
            }
        }

        // Update flag dictionary
        m_flagDic["FireSelectorState"] = nextMode.ToString();

        // Configure weapon state
        Weapon.ConfigureFromFlagDic(m_flagDic);

        // Reset burst count
        Weapon.ResetCamBurst();

        // Play physical safety selector clicking sound
        Weapon.PlayAudioEvent(FirearmAudioEventType.FireSelector, 1.0f);

        // Update local tracker and animate switch
        m_lastModeIndex = Weapon.FireSelectorModeIndex;
        // The index is read back from the weapon rather than taken from nextMode, so the tracker
        // matches what the weapon accepted and Update sees no mismatch to report as an outside
        // change.
        UpdateVisualPosition(m_lastModeIndex);

        if (EnableDebugLogging)
        {
            Debug.Log("[ClosedBoltSyncSafety] Physical interaction cycled to mode " + m_lastModeIndex + " on " + Weapon.gameObject.name, this);
        }
    }

    private void Update()
    {
        if (!m_isInitialized || Weapon == null)
        {
            return;
        }

        // Sync external switch physical position with weapon's active state (e.g. if changed via controller binding or bolt operation)
        if (Weapon.FireSelectorModeIndex != m_lastModeIndex)
        {
            // Catches mode changes made without this switch, so the visual follows the weapon.
            m_lastModeIndex = Weapon.FireSelectorModeIndex;
            UpdateVisualPosition(m_lastModeIndex);

            if (EnableDebugLogging)
            {
                Debug.Log("[ClosedBoltSyncSafety] Controller input changed mode to " + m_lastModeIndex + " on " + Weapon.gameObject.name, this);
            }
        }
    }

    private void UpdateVisualPosition(int modeIndex)
    {
        if (SelectorSwitch == null || Weapon == null)
        {
            return;
        }

        // If neither source covers the index, the switch is still moved, to position 0.
        float pos = 0f;

        // Prefer explicitly assigned ModePositions, fallback to mode's SelectorPosition
        if (ModePositions != null && ModePositions.Length > modeIndex && modeIndex >= 0)
        {
            pos = ModePositions[modeIndex];
        }
        else if (Weapon.FireSelector_Modes != null && Weapon.FireSelector_Modes.Length > modeIndex && modeIndex >= 0)
        {
            pos = Weapon.FireSelector_Modes[modeIndex].SelectorPosition;
        }

        // The weapon's helper moves the switch by rotating or translating it along Axis, as chosen
        // by InterpStyle.
        Weapon.SetAnimatedComponent(SelectorSwitch, pos, InterpStyle, Axis);
    }
}

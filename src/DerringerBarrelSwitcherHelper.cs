/*
 * Adds barrel switching to a Derringer whose per-barrel settings are matched to its Barrels list
 * by index. Awake turns off the hammer's own barrel iteration, records each barrel's starting
 * muzzle point and applies the current barrel's settings. Each frame, Update resyncs the round
 * type, recoil profiles and audio set whenever the Derringer's current barrel index differs from
 * the last one seen. It then reroutes muzzle points and reads the holding hand's touchpad to call
 * SwitchBarrel. OnDestroy puts the recorded muzzle points back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

/// <summary>
/// Modular helper to provide multi-barreled capability and barrel-switching
/// functionality to a Derringer.
/// </summary>
public class DerringerBarrelSwitcherHelper : MonoBehaviour
{
    [Header("Derringer Reference")]
    [Tooltip("Reference to the Derringer firearm. Automatically resolved from parent if unassigned.")]
    public Derringer TargetDerringer;

    [Header("Audio Feedback")]
    [Tooltip("Optional custom audio event when switching barrels. If empty, uses firearm default FireSelector sound.")]
    public AudioEvent AudEvent_SwitchBarrel;

    /// <summary>
    /// Barrel index whose settings were last applied; Update compares it with m_curBarrel so that a
    /// barrel change made by other code is still synced.
    /// </summary>
    private int m_lastObservedBarrel;

    [Header("Per-Barrel Recoil Profiles")]
    [Tooltip("Recoil profiles matching TargetDerringer.Barrels indices (e.g. index 0 = .22, index 1 = .410).")]
    public List<FVRFireArmRecoilProfile> BarrelRecoilProfiles = new List<FVRFireArmRecoilProfile>();
    [Tooltip("Optional stocked recoil profiles matching TargetDerringer.Barrels indices when using a shoulder stock.")]
    public List<FVRFireArmRecoilProfile> BarrelStockedRecoilProfiles = new List<FVRFireArmRecoilProfile>();

    [Header("Per-Barrel Gunshot Audio Sets")]
    [Tooltip("Optional audio clip sets matching TargetDerringer.Barrels indices (e.g. index 0 = rifle crack, index 1 = shotgun blast).")]
    public List<FVRFirearmAudioSet> BarrelAudioClipSets = new List<FVRFirearmAudioSet>();

    [Header("Muzzle Device Routing")]
    [Tooltip("If true, dynamically routes each barrel's MuzzlePoint to its own mounted suppressor/brake.")]
    public bool EnableMuzzleDeviceRouting = true;
    /// <summary>
    /// A device pairs only when it is strictly closer than this; with 0.15, a device 0.12 m from a
    /// muzzle pairs and one at exactly 0.15 m does not.
    /// </summary>
    [Tooltip("Maximum distance in meters from a barrel muzzle to an attached device for it to be paired.")]
    public float MaxMountProximityDistance = 0.15f;
    [Tooltip("Per-barrel toggle matching Barrels indices. Set false on barrels that should never route through a device. If empty, all barrels route.")]
    public List<bool> BarrelSupportsMuzzleDevice = new List<bool>();

    /// <summary>
    /// Muzzle points as found in Awake, indexed like Barrels. Routing always measures from these,
    /// not from the current MuzzlePoint, so a barrel sent to a device can later be sent back.
    /// </summary>
    private Transform[] m_originalMuzzlePoints;

    public void Awake()
    {
        if (TargetDerringer == null)
        {
            // Searches only this object and its parents; if none is found, Awake, Update and
            // SwitchBarrel do nothing.
            TargetDerringer = GetComponentInParent<Derringer>();
        }

        if (TargetDerringer != null)
        {
            // Disable Derringer's native hammer-iteration functionality, repurposed for switching
            TargetDerringer.DoesHammerIterateBarrel = false;

            if (TargetDerringer.Barrels != null)
            {
                // Sized once here, so routing and OnDestroy skip any barrel beyond this length.
                m_originalMuzzlePoints = new Transform[TargetDerringer.Barrels.Count];
                for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
                {
                    if (TargetDerringer.Barrels[i] != null)
                    {
                        m_originalMuzzlePoints[i] = TargetDerringer.Barrels[i].MuzzlePoint;
                    }
                }
            }

            SyncBarrelState();
            // Recording the starting index makes the first Update treat the current barrel as
            // already synced, so it neither resyncs nor buzzes.
            m_lastObservedBarrel = TargetDerringer.m_curBarrel;
        }
    }

    public void Update()
    {
        if (TargetDerringer == null)
        {
            return;
        }

        // If the barrel is switched natively or via script, sync state
        if (TargetDerringer.m_curBarrel != m_lastObservedBarrel)
        {
            m_lastObservedBarrel = TargetDerringer.m_curBarrel;
            SyncBarrelState();

            // Buzz if held
            if (TargetDerringer.IsHeld && TargetDerringer.m_hand != null)
            {
                TargetDerringer.m_hand.Buzz(TargetDerringer.m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        // Runs every frame, not only on a switch, so attaching or removing a device takes effect
        // even when the barrel does not change.
        UpdateMuzzleRouting();

        // Barrel Switch Gesture (Touchpad Right / Streamlined Touchpad Press)
        if (!TargetDerringer.IsHeld || TargetDerringer.m_hand == null)
        {
            return;
        }

        FVRViveHand hand = TargetDerringer.m_hand;
        bool switchPressed = false;

        // In streamlined mode any touchpad press switches; otherwise only a press toward the right
        // does.
        if (hand.IsInStreamlinedMode)
        {
            // Streamlined mode: any touchpad press
            if (hand.Input.TouchpadDown)
            {
                switchPressed = true;
            }
        }
        else
        {
            // Touchpad Right when not in streamlined mode
            if (hand.Input.TouchpadDown)
            {
                Vector2 touchVec = hand.Input.TouchpadAxes;
                // The touch must be more than 0.2 from the centre and within 45° of right. For
                // example, (0.5, 0.3) lies at about 31° and switches, (0.1, 0) is too central, and
                // (0, 0.5) points up.
                if (touchVec.magnitude > 0.2f && Vector2.Angle(touchVec, Vector2.right) < 45f)
                {
                    switchPressed = true;
                }
            }
        }

        if (switchPressed)
        {
            SwitchBarrel(hand);
        }
    }

    /// <summary>
    /// Switches to the next barrel, syncs ammunition, recoil, audio sets, and muzzle devices dynamically.
    /// </summary>
    public void SwitchBarrel(FVRViveHand hand = null)
    {
        if (TargetDerringer == null)
        {
            return;
        }

        TargetDerringer.IterateBarrel();
        // Recording the new index at once keeps the next Update from seeing a change and syncing
        // and buzzing a second time.
        m_lastObservedBarrel = TargetDerringer.m_curBarrel;

        SyncBarrelState();

        if (AudEvent_SwitchBarrel != null)
        {
            // Played at this helper's position, and only when an event is assigned.
            SM.PlayGenericSound(AudEvent_SwitchBarrel, transform.position);
        }

        // Prefers the hand passed in; if no hand is passed, it falls back to the hand holding the
        // Derringer.
        if (hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
        else if (TargetDerringer.IsHeld && TargetDerringer.m_hand != null)
        {
            TargetDerringer.m_hand.Buzz(TargetDerringer.m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    private void SyncBarrelState()
    {
        // If the index is past the end of Barrels, nothing is changed, including muzzle routing.
        if (TargetDerringer.Barrels != null && TargetDerringer.Barrels.Count > TargetDerringer.m_curBarrel)
        {
            int idx = TargetDerringer.m_curBarrel;

            // 1. Sync Round Type natively based on chamber caliber
            FVRFireArmChamber ch = TargetDerringer.Barrels[idx].Chamber;
            if (ch != null)
            {
                // Makes the firearm's RoundType match the chamber of the selected barrel.
                TargetDerringer.RoundType = ch.RoundType;
            }

            // 2. Sync Recoil Profiles
            if (BarrelRecoilProfiles != null && BarrelRecoilProfiles.Count > idx && BarrelRecoilProfiles[idx] != null)
            {
                TargetDerringer.RecoilProfile = BarrelRecoilProfiles[idx];
            }

            if (BarrelStockedRecoilProfiles != null && BarrelStockedRecoilProfiles.Count > idx && BarrelStockedRecoilProfiles[idx] != null)
            {
                TargetDerringer.RecoilProfileStocked = BarrelStockedRecoilProfiles[idx];
            }

            // 3. Sync Audio Clip Sets
            if (BarrelAudioClipSets != null && BarrelAudioClipSets.Count > idx && BarrelAudioClipSets[idx] != null)
            {
                TargetDerringer.AudioClipSet = BarrelAudioClipSets[idx];
            }

            // 4. Sync Muzzle Parent device routing
            UpdateMuzzleRouting();
        }
    }

    private void UpdateMuzzleRouting()
    {
        if (!EnableMuzzleDeviceRouting || TargetDerringer == null || TargetDerringer.Barrels == null || m_originalMuzzlePoints == null)
        {
            return;
        }

        // With no devices, every barrel falls back to its original muzzle point below.
        bool canRoute = TargetDerringer.MuzzleDevices != null && TargetDerringer.MuzzleDevices.Count > 0;

        for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
        {
            if (i >= m_originalMuzzlePoints.Length || m_originalMuzzlePoints[i] == null || TargetDerringer.Barrels[i] == null)
            {
                continue;
            }

            bool supportsDevice = true;
            if (BarrelSupportsMuzzleDevice != null && BarrelSupportsMuzzleDevice.Count > i)
            {
                supportsDevice = BarrelSupportsMuzzleDevice[i];
            }

            Transform targetMuzzle = null;

            if (canRoute && supportsDevice)
            {
                // Starting at the maximum distance both caps the search and keeps the nearest
                // device. With devices at 0.10 m and 0.05 m, both qualify and the one at 0.05 m
                // wins.
                float closestDist = MaxMountProximityDistance;
                Vector3 origMuzzlePos = m_originalMuzzlePoints[i].position;

                for (int d = 0; d < TargetDerringer.MuzzleDevices.Count; d++)
                {
                    MuzzleDevice dev = TargetDerringer.MuzzleDevices[d];
                    if (dev != null && dev.Muzzle != null)
                    {
                        // Distance is taken to the device's own transform, not to its Muzzle
                        // transform.
                        float dist = Vector3.Distance(origMuzzlePos, dev.transform.position);
                        if (dist < closestDist)
                        {
                            closestDist = dist;
                            targetMuzzle = dev.Muzzle;
                        }
                    }
                }
            }

            // Assigned on every call, so a barrel whose device is removed gets its original muzzle
            // point back on the next pass.
            if (targetMuzzle != null)
            {
                TargetDerringer.Barrels[i].MuzzlePoint = targetMuzzle;
            }
            else
            {
                TargetDerringer.Barrels[i].MuzzlePoint = m_originalMuzzlePoints[i];
            }
        }
    }

    public void OnDestroy()
    {
        if (TargetDerringer != null && TargetDerringer.Barrels != null && m_originalMuzzlePoints != null)
        {
            for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
            {
                if (i < m_originalMuzzlePoints.Length && m_originalMuzzlePoints[i] != null && TargetDerringer.Barrels[i] != null)
                {
                    // Leaves each barrel pointing at its own muzzle rather than at a device muzzle
                    // once this helper is gone.
                    TargetDerringer.Barrels[i].MuzzlePoint = m_originalMuzzlePoints[i];
                }
            }
        }
    }
}

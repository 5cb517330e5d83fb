using System;
using UnityEngine;
using FistVR;
using OpenScripts2;

/// <summary>
/// Starts insertion when a blade tip enters an empty sheath while its bayonet is free, unmounted
/// and pointing the same way.
/// </summary>
public class SheathTrigger : MonoBehaviour {
    [Tooltip("Reference to the LinearSheath controller managing this trigger.")]
    public LinearSheath Sheath;

    [Tooltip("The GameObject name of the bayonet blade tip collider.")]
    public string TipColliderName = "Cube Tip";

    [Tooltip("Minimum directional alignment dot product required to allow sheathing.")]
    public float AlignmentThreshold = 0.75f;

    private void OnTriggerEnter(Collider other)
    {
        if (Sheath == null) 
            return;

        if (Sheath.DebugMode)
            Debug.Log("[SheathTrigger] OnTriggerEnter detected: " + other.gameObject.name);

        // Only react when the sheath is empty/open
        if (Sheath.CurrentState != LinearSheath.SheathState.Free)
            return;

        // Check if the colliding object is a blade tip
        // We target our custom "Cube Tip" or the standard "BayonetTip"
        if (other.gameObject.name == TipColliderName || other.gameObject.name == "BayonetTip" || other.gameObject.name.EndsWith("Tip"))
        {
            // Find LinearBayonet component on this object or any parent
            LinearBayonet bayo = other.GetComponentInParent<LinearBayonet>();
            if (bayo != null && bayo.CurrentState == LinearBayonet.State.Free)
            {
                // Only allow sheathing if the bayonet is not currently attached to a gun
                if (bayo.curMount != null)
                    return;

                // Check directional alignment - dot product between the sheath's and bayonet's forward axes must meet threshold
                float dot = Vector3.Dot(Sheath.transform.forward, bayo.transform.forward);
                if (Sheath.DebugMode)
                    Debug.Log("[SheathTrigger] Tip detected. Alignment Dot: " + dot);

                if (dot > AlignmentThreshold)
                {
                    if (Sheath.DebugMode)
                        Debug.Log("[SheathTrigger] Alignment valid. Mounting bayonet to track.");

                    // Take the bayonet and mount it to the track for insertion
                    Sheath.Bayonet = bayo;
                    Sheath.SetCollidersIgnore(true);
                    bayo.MountToTrackForInsertion(Sheath, bayo.m_hand);
                }
            }
        }
    }
}

using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using OpenScripts2;
using FistVR;
using System.Linq;

/// <summary>
/// QuickBeltAreaVaultFixer.cs
/// 
/// Keeps a QuickBeltArea's slot tracking dictionary in sync with the objects actually sitting in its slots,
/// which can get out of sync after objects are loaded from a vault.
/// 
/// 
/// This script uses FistVR and OpenScripts2 API functions:
/// - FVRQuickBeltSlot.CurObject
/// - FVRPhysicalObject.transform
/// - GameObject.name
/// - QuickBeltArea._subQBSlotsDictionary (reflection)
/// </summary>
[DefaultExecutionOrder(-50)] // Runs before scripts with the default execution order
public class QuickBeltAreaVaultFixer : MonoBehaviour
{
    /// <summary>
    /// Falls back to a QuickBeltArea on this GameObject in Awake; if neither exists, LateUpdate
    /// does nothing.
    /// </summary>
    public QuickBeltArea targetArea;

    // Cached reflection data for optimized lateUpdate execution
    private FieldInfo _dictField;
    /// <summary>
    /// Read from the field once, on the first LateUpdate that finds a dictionary, and reused after
    /// that.
    /// </summary>
    private IDictionary _subQBSlotsDict;

    // If true, corrected objects snap to their quickbelt slot transforms after being synced
    public bool snapObjectsOnLoad = true;

    public bool debug = false;

    void Awake()
    {
        // Strip the "(Clone)" suffix from the GameObject name.
        if (gameObject.name.Contains("(Clone)"))
        {
            // Replace removes every occurrence, so "Area(Clone)(Clone)" becomes "Area".
            gameObject.name = gameObject.name.Replace("(Clone)", "");
            if (debug)
            {
                Debug.Log($"QuickBeltAreaVaultFixer: Sanitized GameObject name to '{gameObject.name}'.");
            }
        }

        if (targetArea == null)
        {
            targetArea = GetComponent<QuickBeltArea>();
        }

        // Locate the protected slot tracking dictionary via reflection
        _dictField = typeof(QuickBeltArea).GetField("_subQBSlotsDictionary", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    void Start()
    {
        // Repeat the name check at Start()

        if (gameObject.name.Contains("(Clone)"))
        {
            gameObject.name = gameObject.name.Replace("(Clone)", "");
        }
    }

    /// <summary>
    /// With order -50, this runs before default-order LateUpdates, so those see the repaired
    /// dictionary in the same frame.
    /// </summary>
    void LateUpdate()
    {
        // _dictField is null when QuickBeltArea declares no non-public instance field of that
        // name, which turns the sync off entirely.
        if (targetArea == null || _dictField == null)
            return;

        // Cache the reflected dictionary instance.
        if (_subQBSlotsDict == null)
        {
            _subQBSlotsDict = _dictField.GetValue(targetArea) as IDictionary;
            if (_subQBSlotsDict == null)
                return;
        }

        // Locate slots where a physics object exists but the mapping dictionary holds no object for it.
        List<FVRQuickBeltSlot> brokenSlots = null;
        // Broken slots are collected first and written afterwards, because assigning into the
        // dictionary while enumerating it invalidates the enumerator.
        foreach (DictionaryEntry entry in _subQBSlotsDict)
        {
            FVRQuickBeltSlot slot = entry.Key as FVRQuickBeltSlot;
            FVRPhysicalObject mappedObj = entry.Value as FVRPhysicalObject;

            // Only a null mapping is repaired; a mapping to a different object is left as is.
            if (slot != null && slot.CurObject != null && mappedObj == null)
            {
                // Created only on frames that find a broken slot.
                if (brokenSlots == null)
                {
                    brokenSlots = new List<FVRQuickBeltSlot>();
                }
                brokenSlots.Add(slot);
            }
        }

        if (brokenSlots != null)
        {
            for (int i = 0; i < brokenSlots.Count; i++)
            {
                FVRQuickBeltSlot slot = brokenSlots[i];
                FVRPhysicalObject currentObj = slot.CurObject;

                // Sync the dictionary with the slot
                _subQBSlotsDict[slot] = currentObj;

                // Optionally snap the object onto its slot
                if (snapObjectsOnLoad && currentObj != null)
                {
                    // Once synced, the slot is no longer broken, so the snap happens once per
                    // desync rather than every frame.
                    currentObj.transform.position = slot.transform.position;
                    currentObj.transform.rotation = slot.transform.rotation;

                    // Clear stale velocities to prevent the object from being tossed away from its slot
                    if (currentObj.RootRigidbody != null)
                    {
                        currentObj.RootRigidbody.velocity = Vector3.zero;
                        currentObj.RootRigidbody.angularVelocity = Vector3.zero;
                    }
                }

                if (debug)
                {
                    Debug.Log($"QuickBeltAreaVaultFixer: Successfully synced and snapped unvaulted object '{currentObj.name}' into slot '{slot.name}'.");
                }
            }
        }
    }
}

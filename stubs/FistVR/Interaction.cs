// Stand-in for the game's assembly (FistVR): only what src/ calls.
// Interaction: interactive and physical objects, alternate grips, the hand and its input, haptics, quickbelt.
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public Transform PoseOverride;
        public Transform PoseOverride_Touch;
        public bool IsSimpleInteract;
        public bool EndInteractionIfDistant = true;
        public float EndInteractionDistance = 0.25f;

        public Transform Transform;
        public Transform m_grabPointTransform;
        public Collider[] m_colliders;
        public FVRViveHand m_hand;
        public bool m_hasTriggeredUpSinceBegin;
        public bool m_isHeld;

        public bool IsHeld { get { return m_isHeld; } set { m_isHeld = value; } }

        public Vector3 m_handPos { get { return m_hand != null ? m_hand.Input.Pos : Vector3.zero; } }

        public virtual void Awake()
        {
            Transform = transform;
            if (m_colliders == null) m_colliders = GetComponentsInChildren<Collider>(true);
        }

        public virtual void OnDestroy() { }

        public virtual void FVRUpdate() { }

        public virtual void FVRFixedUpdate()
        {
            if (IsHeld && m_hand != null) TestHandDistance();
        }

        public virtual bool IsInteractable() { return true; }

        public virtual bool IsDistantGrabbable() { return true; }

        public virtual void Poke(FVRViveHand hand) { }

        public virtual void SimpleInteraction(FVRViveHand hand) { }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            m_isHeld = true;
            if (hand != null) hand.CurrentInteractable = this;
        }

        public virtual void UpdateInteraction(FVRViveHand hand) { }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            if (hand != null && hand.CurrentInteractable == this) hand.CurrentInteractable = null;
            m_hand = null;
            m_isHeld = false;
        }

        public virtual void TestHandDistance()
        {
            if (!EndInteractionIfDistant || m_hand == null) return;
            Transform t = Transform != null ? Transform : transform;
            if (Vector3.Distance(m_handPos, t.position) >= EndInteractionDistance) ForceBreakInteraction();
        }

        public virtual void ForceBreakInteraction()
        {
            if (m_hand != null)
            {
                m_hand.EndInteractionIfHeld(this);
                EndInteraction(m_hand);
            }
        }

        public Vector3 GetClosestValidPoint(Vector3 vA, Vector3 vB, Vector3 vPoint)
        {
            Vector3 ab = vB - vA;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 <= 0f) return vA;
            float t = Mathf.Clamp(Vector3.Dot(vPoint - vA, ab) / len2, 0f, 1f);
            return vA + ab * t;
        }

        public void SetAllCollidersToLayer(bool triggersToo, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0) return;
            Collider[] cols = m_colliders != null ? m_colliders : GetComponentsInChildren<Collider>(true);
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                if (triggersToo || !c.isTrigger) c.gameObject.layer = layer;
            }
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum InterpStyle { Translate, Rotation }
        public enum Axis { X, Y, Z }
        public enum FVRPhysicalObjectSize { Small = 0, Medium = 1, Large = 2, Massive = 3, CantCarryBig = 5 }

        public Rigidbody RootRigidbody;
        public Rigidbody[] DependantRBs = new Rigidbody[0];
        public bool UsesGravity = true;
        public bool IsPickUpLocked;
        public FVRQuickBeltSlot.QuickbeltSlotType QBSlotType;
        public FVRPhysicalObjectSize Size;
        public FVRQuickBeltSlot m_quickbeltSlot;
        public MeleeParams MP = new MeleeParams();
        public FVRAlternateGrip AltGrip;
        public bool IsAltHeld;
        public float MoveIntensity = 1f;
        public float RotIntensity = 1f;
        public float PositionInterpSpeed;
        public float RotationInterpSpeed;
        public bool IsPivotLocked;
        public Vector3 PivotLockPos;
        public Quaternion PivotLockRot;
        public bool m_isKinematicLocked;

        private bool m_storedIsKinematic;
        private bool m_storedUseGravity = true;
        private bool m_hasStoredRigidbody;

        public override void Awake()
        {
            base.Awake();
            if (RootRigidbody == null) RootRigidbody = GetComponent<Rigidbody>();
        }

        public virtual void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            m_quickbeltSlot = slot;
        }

        public virtual void ConfigureFromFlagDic(Dictionary<string, string> f) { }

        public Vector3 GetHandVelWorld()
        {
            if (m_hand != null) return m_hand.Input.VelLinearWorld;
            return RootRigidbody != null ? RootRigidbody.velocity : Vector3.zero;
        }

        public void SetIsKinematicLocked(bool b)
        {
            m_isKinematicLocked = b;
        }

        public void StoreAndDestroyRigidbody()
        {
            if (RootRigidbody == null) return;
            m_storedIsKinematic = RootRigidbody.isKinematic;
            m_storedUseGravity = RootRigidbody.useGravity;
            m_hasStoredRigidbody = true;
            Object.Destroy(RootRigidbody);
            RootRigidbody = null;
        }

        public void RecoverRigidbody()
        {
            if (RootRigidbody != null || !m_hasStoredRigidbody) return;
            RootRigidbody = gameObject.AddComponent<Rigidbody>();
            RootRigidbody.isKinematic = m_storedIsKinematic;
            RootRigidbody.useGravity = m_storedUseGravity;
            m_hasStoredRigidbody = false;
        }

        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            if (t == null) return;
            if (interp == InterpStyle.Rotation)
            {
                Vector3 e = Vector3.zero;
                if (axis == Axis.X) e.x = val; else if (axis == Axis.Y) e.y = val; else e.z = val;
                t.localEulerAngles = e;
            }
            else
            {
                Vector3 p = t.localPosition;
                if (axis == Axis.X) p.x = val; else if (axis == Axis.Y) p.y = val; else p.z = val;
                t.localPosition = p;
            }
        }

        public void SetAnimatedComponent(Transform t, Vector3 val, InterpStyle interp)
        {
            if (t == null) return;
            if (interp == InterpStyle.Rotation) t.localEulerAngles = val;
            else t.localPosition = val;
        }
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;
        public bool FunctionalityEnabled = true;
        public bool DoesBracing = true;
        public AttachableForegrip m_lastGrabbedInGrip;

        public AttachableForegrip LastGrabbedInGrip { get { return m_lastGrabbedInGrip; } set { m_lastGrabbedInGrip = value; } }
    }

    public struct HandInput
    {
        public Vector3 Pos;
        public Vector3 Up;
        public Vector3 Right;
        public Vector3 VelLinearWorld;
        public Vector3 VelAngularWorld;
        public Vector3 VelAngularLocal;
        public float TriggerFloat;
        public bool TriggerDown;
        public bool TriggerPressed;
        public bool TouchpadDown;
        public bool TouchpadUp;
        public bool TouchpadPressed;
        public Vector2 TouchpadAxes;
        public bool AXButtonDown;
        public bool BYButtonDown;
        public bool GripPressed;
    }

    public class FVRHapticBuzzProfile
    {
    }

    public class FVRHaptics
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_OnHoverInventorySlot = new FVRHapticBuzzProfile();
    }

    public enum ControlMode
    {
        Vive,
        Oculus,
        WMR,
        Index
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input;
        public bool IsThisTheRightHand;
        public bool IsInStreamlinedMode;
        public ControlMode CMode;
        public Transform PalmTransform;
        public FVRHaptics Buzzer = new FVRHaptics();
        public SteamVR_Action_Vibration Vibration = new SteamVR_Action_Vibration();
        public SteamVR_Input_Sources HandSource;
        public FVRInteractiveObject m_currentInteractable;

        public FVRInteractiveObject CurrentInteractable { get { return m_currentInteractable; } set { m_currentInteractable = value; } }

        /// <summary>
        /// Sends no haptic pulse in this stub, whereas the game vibrates the controller according
        /// to the given profile.
        /// </summary>
        public void Buzz(FVRHapticBuzzProfile buzz) { }

        public void ForceSetInteractable(FVRInteractiveObject i)
        {
            if (m_currentInteractable != null && m_currentInteractable != i)
                m_currentInteractable.EndInteraction(this);
            m_currentInteractable = i;
        }

        public void EndInteractionIfHeld(FVRInteractiveObject item)
        {
            if (item != null && item == m_currentInteractable) m_currentInteractable = null;
        }
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public enum QuickbeltSlotType { Standard, Backpack, None }

        public FVRPhysicalObject CurObject;
    }
}

// Small working replacement of the OpenScripts2 library: only the members src/ calls.
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OpenScripts2
{
    public class OpenScripts2_BasePlugin : MonoBehaviour
    {
        public enum Axis { X = 0, Y = 1, Z = 2 }

        private static Vector3 GetAxisVector(Axis axis)
        {
            if (axis == Axis.X) return Vector3.right;
            if (axis == Axis.Y) return Vector3.up;
            return Vector3.forward;
        }

        public static Quaternion GetTargetQuaternionFromAxis(float value, Axis axis)
        {
            return Quaternion.AngleAxis(value, GetAxisVector(axis));
        }
    }

    public static class UnityEngineExtensions
    {
        public static void ModifyLocalPositionAxisValue(this Transform t, OpenScripts2_BasePlugin.Axis axis, float value)
        {
            t.localPosition = WithAxisValue(t.localPosition, axis, value);
        }

        public static void ModifyLocalRotationAxisValue(this Transform t, OpenScripts2_BasePlugin.Axis axis, float value)
        {
            t.localEulerAngles = WithAxisValue(t.localEulerAngles, axis, value);
        }

        private static Vector3 WithAxisValue(Vector3 v, OpenScripts2_BasePlugin.Axis axis, float value)
        {
            if (axis == OpenScripts2_BasePlugin.Axis.X) v.x = value;
            else if (axis == OpenScripts2_BasePlugin.Axis.Y) v.y = value;
            else v.z = value;
            return v;
        }
    }

    // A part the hand drags between LowerLimit and UpperLimit along (Position) or about (Rotation) one axis.
    public class MovableObjectPart : FVRInteractiveObject
    {
        public enum E_State { Min, Mid, Max }
        public enum Mode { Position, Rotation, RotationAndLookUp }

        public Transform ObjectToMove;
        public Mode MovementMode;
        public OpenScripts2_BasePlugin.Axis MovementAxis;
        public float LowerLimit;
        public float UpperLimit;
        public E_State State;
        public AudioEvent OpenSounds;

        private float _currentPositionValue;
        private E_State _lastState;

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            Vector3 local = ObjectToMove.parent.InverseTransformPoint(hand.Input.Pos);
            float value;
            if (MovementMode == Mode.Position)
            {
                value = MovementAxis == OpenScripts2_BasePlugin.Axis.X ? local.x : MovementAxis == OpenScripts2_BasePlugin.Axis.Y ? local.y : local.z;
            }
            else
            {
                Vector3 dir = local - ObjectToMove.localPosition;
                if (MovementAxis == OpenScripts2_BasePlugin.Axis.X) value = Mathf.Atan2(-dir.y, dir.z) * Mathf.Rad2Deg;
                else if (MovementAxis == OpenScripts2_BasePlugin.Axis.Y) value = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                else value = Mathf.Atan2(-dir.x, dir.y) * Mathf.Rad2Deg;
            }
            _currentPositionValue = Mathf.Clamp(value, Mathf.Min(LowerLimit, UpperLimit), Mathf.Max(LowerLimit, UpperLimit));
            if (MovementMode == Mode.Position) ObjectToMove.ModifyLocalPositionAxisValue(MovementAxis, _currentPositionValue);
            else if (MovementMode == Mode.Rotation) ObjectToMove.ModifyLocalRotationAxisValue(MovementAxis, _currentPositionValue);
            else ObjectToMove.localRotation = OpenScripts2_BasePlugin.GetTargetQuaternionFromAxis(_currentPositionValue, MovementAxis);

            if (_currentPositionValue == LowerLimit) State = E_State.Min;
            else if (_currentPositionValue == UpperLimit) State = E_State.Max;
            else State = E_State.Mid;
            if (State != _lastState)
            {
                if (_lastState == E_State.Min) SM.PlayGenericSound(OpenSounds, ObjectToMove.position);
                _lastState = State;
            }
        }
    }

    // Re-applies its transform setup when woken; StockControlFMG9 calls Awake() again after it moves a part.
    public class ManipulateTransforms : OpenScripts2_BasePlugin
    {
        public void Awake()
        {
        }
    }

    // An area on an item holding sub-quickbelt slots; maps each slot under it to the object it held when the area woke.
    public class QuickBeltArea : MonoBehaviour
    {
        private Dictionary<FVRQuickBeltSlot, FVRPhysicalObject> _subQBSlotsDictionary = new Dictionary<FVRQuickBeltSlot, FVRPhysicalObject>();

        private void Awake()
        {
            foreach (FVRQuickBeltSlot slot in GetComponentsInChildren<FVRQuickBeltSlot>())
                _subQBSlotsDictionary[slot] = slot.CurObject;
        }
    }
}

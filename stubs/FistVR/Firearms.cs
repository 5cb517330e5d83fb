// Stand-in for the game's assembly (FistVR): only what src/ calls.
// Firearms: FVRFireArm and its subclasses, bolts and slides, chambers, rounds, magazines, clips.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArm : FVRPhysicalObject
    {
        public FVRFireArmMagazine Magazine;
        public FVRFireArmClip Clip;
        public bool UsesClips;
        public GameObject ClipTrigger;
        public FireArmRoundType RoundType;
        public FVRFireArmRecoilProfile RecoilProfile;
        public FVRFireArmRecoilProfile RecoilProfileStocked;
        public FVRFirearmAudioSet AudioClipSet;
        public List<MuzzleDevice> MuzzleDevices = new List<MuzzleDevice>();
        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
        public Transform StockPos;
        public bool HasActiveShoulderStock;
        public AttachableMeleeWeapon CurrentAttachableMeleeWeapon;
        public bool m_isTwoHandStabilized;
        public bool m_isShoulderStabilized;

        /// <summary>
        /// Plays no sound in this stub, whereas the game plays the clip that AudioClipSet holds for
        /// the given event type.
        /// </summary>
        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod = 1f) { }

        /// <summary>
        /// Always gives null in this stub, whereas the game plays the event at pos and returns the
        /// pooled source that is playing it, so callers here must allow for null.
        /// </summary>
        public FVRPooledAudioSource PlayAudioAsHandling(AudioEvent ev, Vector3 pos) { return null; }

        public void EjectClip()
        {
            Clip = null;
        }

        public void RegisterAttachedMeleeWeapon(AttachableMeleeWeapon w)
        {
            CurrentAttachableMeleeWeapon = w;
        }

        public bool IsTwoHandStabilized() { return m_isTwoHandStabilized; }

        public bool IsShoulderStabilized() { return m_isShoulderStabilized; }
    }

    public class FVRFireArmChamber : FVRInteractiveObject
    {
        public FVRFireArm Firearm;
        public FireArmRoundType RoundType;
        public bool IsFull;
        public bool IsSpent;
        public bool IsAccessible;
        public bool IsManuallyChamberable;
        public Transform ProxyRound;
        public FVRFireArmRound m_round;
        public FireArmRoundClass m_roundClass;

        public FVRFireArmRound GetRound() { return m_round; }

        public void SetRound(FVRFireArmRound round, bool animate = false)
        {
            if (round == null)
            {
                IsFull = false;
                IsSpent = false;
                m_round = null;
                return;
            }
            IsFull = true;
            IsSpent = round.IsSpent;
            m_round = round;
            m_roundClass = round.RoundClass;
        }

        public void Autochamber(FireArmRoundClass rClass)
        {
            IsFull = true;
            IsSpent = false;
            m_round = null;
            m_roundClass = rClass;
        }

        public FVRFireArmRound EjectRound(Vector3 EjectionPosition, Vector3 EjectionVelocity, Vector3 EjectionAngularVelocity, bool ForceCaselessEject = false)
        {
            if (!IsFull) return null;
            GameObject go = new GameObject("FVRFireArmRound");
            go.transform.position = EjectionPosition;
            go.transform.rotation = transform.rotation;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.velocity = EjectionVelocity;
            rb.angularVelocity = EjectionAngularVelocity;
            FVRFireArmRound r = go.AddComponent<FVRFireArmRound>();
            r.RoundType = RoundType;
            r.RoundClass = m_roundClass;
            r.IsSpent = IsSpent;
            r.RootRigidbody = rb;
            IsFull = false;
            IsSpent = false;
            m_round = null;
            return r;
        }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public class ProxyRound
        {
        }

        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public List<ProxyRound> ProxyRounds = new List<ProxyRound>();

        // Cycling forward brings the next palmed round into the hand: one proxy round comes off the stack.
        public void CycleToProxy(bool forward, bool flag)
        {
            if (forward && ProxyRounds.Count > 0) ProxyRounds.RemoveAt(0);
        }
    }

    public class FVRFirearmMovingProxyRound : MonoBehaviour
    {
        public bool IsFull;
        public FVRFireArmRound Round;
        public Transform ProxyRound;
        public MeshRenderer ProxyRenderer;

        public void ClearProxy()
        {
            Round = null;
            IsFull = false;
        }
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public enum MagazineState { Free, Locked }

        public MagazineState State;
        public FVRFireArm FireArm;
        public FireArmRoundType RoundType;
        public bool IsDropInLoadable;
        public bool IsIntegrated;
        public FVRFirearmAudioSet Profile;
        public int m_numRounds;
        public int m_capacity;

        public bool IsFull() { return m_numRounds >= m_capacity; }

        public bool HasARound() { return m_numRounds > 0; }

        public void AddRound(FireArmRoundClass rClass, bool makeSound, bool updateDisplay)
        {
            if (m_numRounds < m_capacity) m_numRounds++;
        }

        public void AddRound(FVRFireArmRound round, bool makeSound, bool updateDisplay, bool animate = false)
        {
            if (m_numRounds < m_capacity) m_numRounds++;
        }
    }

    public class FVRFireArmMagazineReloadTrigger : MonoBehaviour
    {
        public FVRFireArmMagazine Magazine;
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
    }

    public class Derringer : FVRFireArm
    {
        public enum HingeState { Closed, Opening, Open, Closing }

        public class DBarrel
        {
            public Transform MuzzlePoint;
            public FVRFireArmChamber Chamber;
        }

        public List<DBarrel> Barrels = new List<DBarrel>();
        public Transform Hinge;
        public Vector2 HingeValues;
        public FVRPhysicalObject.InterpStyle Hinge_InterpStyle;
        public FVRPhysicalObject.Axis Hinge_Axis;
        public bool HasLatchPiece;
        public Transform LatchPiece;
        public Vector2 LatchValues;
        public FVRPhysicalObject.InterpStyle Latch_InterpStyle;
        public FVRPhysicalObject.Axis Latch_Axis;
        public bool HasExtractor;
        public Transform Extractor;
        public Vector2 Extractor_Values;
        public FVRPhysicalObject.InterpStyle Extractor_InterpStyle;
        public FVRPhysicalObject.Axis Extractor_Axis;
        public bool DoesAutoEjectRounds;
        public bool DoesHammerIterateBarrel = true;
        public HingeState m_hingeState;
        public float m_hingeLerp;
        public int m_curBarrel;

        public void Latch() { }

        public void IterateBarrel()
        {
            int n = Barrels != null ? Barrels.Count : 0;
            m_curBarrel = n > 0 ? (m_curBarrel + 1) % n : 0;
        }
    }

    public class Flaregun : FVRFireArm
    {
        public enum HingeState { Idle, Opening, Open, Closing, Firing }

        public Transform Hinge;
        public FVRPhysicalObject.Axis HingeAxis;
        public float RotOut;
        public HingeState m_hingeState;
        public float m_hingeLerp;

        public void Latch() { }
    }

    public class RevolverCylinder : MonoBehaviour
    {
        public int NumChambers;

        private int ChamberCount()
        {
            if (NumChambers > 0) return NumChambers;
            Revolver r = GetComponentInParent<Revolver>();
            return r != null && r.Chambers != null ? r.Chambers.Length : 0;
        }

        public int GetClosestChamberIndex()
        {
            int n = ChamberCount();
            if (n <= 0) return 0;
            float step = 360f / n;
            float a = Mathf.Repeat(-transform.localEulerAngles.z + step * 0.5f, 360f);
            int i = (int)System.Math.Ceiling(a / step) - 1;
            return i < 0 ? 0 : i % n;
        }

        public Quaternion GetLocalRotationFromCylinder(int cylinder)
        {
            int n = ChamberCount();
            float step = n > 0 ? 360f / n : 0f;
            return Quaternion.Euler(new Vector3(0f, 0f, -cylinder * step));
        }
    }

    public class Revolver : FVRFireArm
    {
        public bool RequiresManualEject;
        public Transform CylinderArm;
        public RevolverCylinder Cylinder;
        public FVRFireArmChamber[] Chambers = new FVRFireArmChamber[0];
        public int m_curChamber;
        public float m_cylinderCloseVel;

        private bool m_isCylinderArmLocked = true;
        private float CylinderArmRot;
        private bool m_isCylinderReleasePressed;

        public bool isCylinderArmLocked { get { return m_isCylinderArmLocked; } }

        public int CurChamber { get { return m_curChamber; } set { m_curChamber = value; } }

        // Held until the game swings the arm by it (the host plays that part).
        public void AddCylinderCloseVel(float f) { m_cylinderCloseVel += f; }
    }

    public class SingleActionRevolverCylinder : MonoBehaviour
    {
        public int NumChambers;
        public FVRFireArmChamber[] Chambers = new FVRFireArmChamber[0];
    }

    public class SingleActionEjectorRod : FVRInteractiveObject
    {
    }

    public class SingleActionRevolver : FVRFireArm
    {
        public bool StateToggles = true;
        public bool IsAccessTwoChambersBack;
        public Transform LoadingGate;
        public Transform EjectorRod;
        public Vector3 EjectorRod_Pos_Forward;
        public Vector3 EjectorRod_Pos_Rearward;
        public SingleActionRevolverCylinder Cylinder;
        public bool m_isStateToggled;
        public int m_curChamber;

        public int CurChamber { get { return m_curChamber; } set { m_curChamber = value; } }

        public int PrevChamber
        {
            get
            {
                int i = m_curChamber - 1;
                return i < 0 ? NumChambers() - 1 : i;
            }
        }

        public int PrevChamber2
        {
            get
            {
                int i = m_curChamber - 2;
                return i < 0 ? NumChambers() + i : i;
            }
        }

        private int NumChambers() { return Cylinder != null ? Cylinder.NumChambers : 0; }

        public void ToggleState()
        {
            m_isStateToggled = !m_isStateToggled;
        }

        public void UpdateCylinderRot() { }

        public void AdvanceCylinder()
        {
            int n = NumChambers();
            m_curChamber = n > 0 ? (m_curChamber + 1) % n : 0;
        }

        public void EjectPrevCylinder()
        {
            if (Cylinder == null || Cylinder.Chambers == null) return;
            int i = IsAccessTwoChambersBack ? PrevChamber2 : PrevChamber;
            if (i < 0 || i >= Cylinder.Chambers.Length) return;
            FVRFireArmChamber c = Cylinder.Chambers[i];
            if (c != null && c.IsFull) c.EjectRound(c.transform.position, Vector3.zero, Vector3.zero, false);
        }
    }

    public class HandgunSlide : FVRInteractiveObject
    {
        public enum SlidePos { Forward, ForwardToMid, Locked, LockedToRear, Rear }

        public SlidePos CurPos;
        public SlidePos LastPos;
        public Transform Point_Slide_Forward;
        public Transform Point_Slide_Rear;
        public bool HasLastRoundSlideHoldOpen = true;
        public float m_slideSpeed;

        private float m_slideZ_current;

        public float GetSlideSpeed() { return m_slideSpeed; }
    }

    public class Handgun : FVRFireArm
    {
        public HandgunSlide Slide;
        public Transform Hammer;
        public Transform Trigger;
        public FVRPhysicalObject.Axis HammerAxis;
        public FVRPhysicalObject.Axis TriggerAxis;
        public float TriggerUnheld;
        public float HammerForward;
        public float HammerRearward;
        public bool HasSafety;
        public bool DoesSafetyLockSlide;
        public bool DoesSafetyRequireCockedHammer;
        public bool HasTiltingBarrel;
        public Transform RoundPos_Magazine;
        public bool IsSlideLockUp;
        public bool m_isSafetyEngaged;
        public FVRFirearmMovingProxyRound m_proxy;

        private bool m_isSlideLockMechanismEngaged;
        private bool m_isHammerCocked;

        public bool SetSafetyState(bool s)
        {
            m_isSafetyEngaged = s;
            return m_isSafetyEngaged;
        }

        public void CockHammer(bool isManual)
        {
            m_isHammerCocked = true;
        }

        public void DeCockHammer(bool isManual, bool isLoud)
        {
            m_isHammerCocked = false;
        }

        // The slide pulls the magazine's top round into the gun's moving proxy.
        public void ExtractRound()
        {
            if (m_proxy == null || m_proxy.IsFull || Magazine == null || !Magazine.HasARound()) return;
            Magazine.m_numRounds--;
            m_proxy.IsFull = true;
        }

        public void EngageSlideRelease()
        {
            IsSlideLockUp = true;
        }

        public void DropSlideRelease()
        {
            IsSlideLockUp = false;
        }

        public bool IsSlideCatchEngaged() { return IsSlideLockUp; }
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public enum BoltPos { Forward, ForwardToMid, Locked, LockedToRear, Rear }

        public BoltPos CurPos;
        public bool HasLastRoundBoltHoldOpen = true;
        public bool UsesAKSafetyLock;
        public bool m_isBoltLocked;
        public bool m_isHandleHeld;
        public float m_handleLerp;
        public float m_curBoltSpeed;
        public float m_boltZ_current;
        public float m_boltZ_safetylock;

        public void UpdateHandleHeldState(bool state, float lerp)
        {
            m_isHandleHeld = state;
            m_handleLerp = lerp;
        }

        public bool IsBoltForwardOfSafetyLock() { return m_boltZ_current > m_boltZ_safetylock; }

        public bool IsBoltLocked() { return m_isBoltLocked; }

        public void ReleaseBolt()
        {
            m_isBoltLocked = false;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public enum FireSelectorModeType { Safe, Single, Burst, FullAuto, SuperFastBurst }

        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
        }

        public ClosedBolt Bolt;
        public FVRFireArmChamber Chamber;
        public FVRFirearmMovingProxyRound m_proxy;
        public FireSelectorMode[] FireSelector_Modes = new FireSelectorMode[0];
        public bool HasHandle = true;
        public bool ReciprocatesOnShot = true;
        public bool IsBoltReleaseButtonHeld;
        public float m_timeSinceFiredShot;
        public int m_fireSelectorMode;

        public int FireSelectorModeIndex { get { return m_fireSelectorMode; } }

        public override void ConfigureFromFlagDic(Dictionary<string, string> f)
        {
            base.ConfigureFromFlagDic(f);
            string v;
            int i;
            if (f != null && f.TryGetValue("FireSelectorState", out v) && int.TryParse(v, out i)
                && FireSelector_Modes != null && FireSelector_Modes.Length > 1 && i >= 0 && i < FireSelector_Modes.Length)
                m_fireSelectorMode = i;
        }

        public void ResetCamBurst() { }

        public void CockHammer(bool isManual = false) { }

        public bool HasExtractedRound() { return m_proxy != null && m_proxy.IsFull; }

        public void BeginChamberingRound() { }

        public bool ChamberRound()
        {
            if (Chamber == null || Chamber.IsFull || !HasExtractedRound() || m_proxy.Round == null) return false;
            Chamber.SetRound(m_proxy.Round, false);
            m_proxy.ClearProxy();
            return true;
        }

        public void EjectExtractedRound()
        {
            if (Chamber != null && Chamber.IsFull)
                Chamber.EjectRound(Chamber.transform.position, Vector3.zero, Vector3.zero, false);
        }
    }

    public class BoltActionRifle_Handle : FVRInteractiveObject
    {
        public enum BoltActionHandleState { Forward, Mid, Rear }
        public enum BoltActionHandleRot { Up, Mid, Down }

        public BoltActionHandleState HandleState;
        public BoltActionHandleRot HandleRot;
        public Transform BoltActionHandle;
        public bool UsesExtraRotationPiece;
        public Transform ExtraRotationPiece;
        public float rotAngle;
    }

    public class BoltActionRifle : FVRFireArm
    {
        public enum FireSelectorModeType { Safe, Single }
        public enum HammerCockType { OnBack, OnUp, OnClose, OnForward }

        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
        }

        public FVRFireArmChamber Chamber;
        public BoltActionRifle_Handle BoltHandle;
        public FVRFirearmMovingProxyRound m_proxy;
        public Transform Extraction_ChamberPos;
        public Transform Extraction_MagazinePos;
        public FireSelectorMode[] FireSelector_Modes = new FireSelectorMode[0];
        public int m_fireSelectorMode;
        public HammerCockType CockType;
        public BoltActionRifle_Handle.BoltActionHandleState CurBoltHandleState;
        public float BoltLerp;
        public float RightwardEjectionForce;
        public float UpwardEjectionForce;
        public float YSpinEjectionTorque;
        public bool m_hasTriggerCycled;
        public bool m_isHammerCocked;

        public bool IsHammerCocked { get { return m_isHammerCocked; } }

        public FireSelectorMode GetFiringMode()
        {
            if (FireSelector_Modes == null || m_fireSelectorMode < 0 || m_fireSelectorMode >= FireSelector_Modes.Length) return null;
            return FireSelector_Modes[m_fireSelectorMode];
        }
    }

    public class LeverActionFirearm : FVRFireArm
    {
        public enum ZPos { Forward, Middle, Rear }

        public Transform Hammer;
        public FVRAlternateGrip ForeGrip;
        public Vector2 LeverAngleRange;
        public float m_leverRotSpeed;
        public ZPos m_curLeverPos = ZPos.Rear;
        public float m_curLeverRot;
        public float m_tarLeverRot;
        public float m_rackingDisplacement;
        public float curDistanceBetweenGrips;
        public float lastDistanceBetweenGrips;
        public bool m_isHammerCocked;
        public bool m_isSpinning;
    }

    public class TubeFedShotgun : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
        public FVRFirearmMovingProxyRound m_proxy;
        public bool UsesAnimatedCarrier = true;
        public GameObject ReloadTriggerWell;
        public bool m_isExtractedRoundOnLowerPath;

        public bool HasExtractedRound() { return m_proxy != null && m_proxy.IsFull; }
    }

    public class OpenBoltReceiverBolt : FVRInteractiveObject
    {
        public bool HasLastRoundBoltHoldOpen = true;
    }

    public class OpenBoltReceiver : FVRFireArm
    {
        public OpenBoltReceiverBolt Bolt;
        public bool m_isBoltCatchEngaged;

        public bool IsBoltCatchEngaged() { return m_isBoltCatchEngaged; }

        public void ReleaseSeer()
        {
            m_isBoltCatchEngaged = false;
        }
    }
}

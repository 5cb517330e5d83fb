// StockControlFMG9 on the FMG-9 folding gun: the off hand folds and unfolds the stock; the gun hand flicks it open.
using System.IO;
using System.Reflection;
using FistVR;
using OpenScripts2;
using UnityEngine;

public class FMG9Scene
{
    public const float StockLength = 0.15f;

    public ClosedBoltWeapon Gun;
    public StockControlFMG9 Control;
    public MovableObjectPart Stock;
    public Transform Mount;
    public FVRInteractiveObject MagRelease;
    public FVRAlternateGrip Grip;
    public Collider TriggerGuard, Foregrip;
    public FVRViveHand GunHand, OffHand;

    // The prefab: the gun at the origin (modes Single, FullAuto); behind the receiver the stock's mount, facing rearward,
    // whose hinge swings the stock about Y from 0 (deployed, Min) to 170 deg (folded along the receiver, Max); the magazine
    // release to disable when folded, the trigger guard's collider to disable, the foregrip to put on NoCol; the stock deployed
    // or folded; the gun in the right hand.
    public static FMG9Scene Build(bool folded)
    {
        FMG9Scene s = new FMG9Scene();
        GameObject root = Host.Build("FMG9", null, new Vector3(0f, 1f, 0f));
        root.AddComponent<Rigidbody>();
        s.Gun = root.AddComponent<ClosedBoltWeapon>();
        s.Gun.FireSelector_Modes = new ClosedBoltWeapon.FireSelectorMode[] { new ClosedBoltWeapon.FireSelectorMode(), new ClosedBoltWeapon.FireSelectorMode() };
        s.Gun.FireSelector_Modes[0].ModeType = ClosedBoltWeapon.FireSelectorModeType.Single;
        s.Gun.FireSelector_Modes[1].ModeType = ClosedBoltWeapon.FireSelectorModeType.FullAuto;
        s.Gun.Bolt = Host.Build("Bolt", root.transform, new Vector3(0f, 0.02f, 0f)).AddComponent<ClosedBolt>();

        GameObject release = Host.Build("MagazineRelease", root.transform, new Vector3(0f, -0.03f, -0.02f));
        release.AddComponent<BoxCollider>().size = new Vector3(0.01f, 0.01f, 0.01f);
        s.MagRelease = release.AddComponent<FVRInteractiveObject>();
        s.TriggerGuard = Host.Build("TriggerGuard", root.transform, new Vector3(0f, -0.03f, 0f)).AddComponent<BoxCollider>();
        GameObject foregrip = Host.Build("Foregrip", root.transform, new Vector3(0f, -0.03f, 0.08f));
        foregrip.layer = LayerMask.NameToLayer("Interactable");
        GameObject grip = Host.Build("GripCollider", foregrip.transform, Vector3.zero);
        grip.layer = foregrip.layer;
        s.Foregrip = grip.AddComponent<BoxCollider>();
        s.Grip = foregrip.AddComponent<FVRAlternateGrip>();
        s.Grip.PrimaryObject = s.Gun;

        s.Mount = Host.Build("StockMount", root.transform, new Vector3(0f, 0f, -0.1f)).transform;
        s.Mount.localRotation = Quaternion.Euler(0f, 180f, 0f);
        Transform hinge = Host.Build("StockHinge", s.Mount, Vector3.zero).transform;
        GameObject stock = Host.Build("Stock", hinge, new Vector3(0f, 0f, StockLength));
        stock.AddComponent<BoxCollider>().size = new Vector3(0.03f, 0.05f, 0.03f);
        s.Stock = stock.AddComponent<MovableObjectPart>();
        s.Stock.ObjectToMove = hinge;
        s.Stock.MovementMode = MovableObjectPart.Mode.Rotation;
        s.Stock.MovementAxis = OpenScripts2_BasePlugin.Axis.Y;
        s.Stock.LowerLimit = 0f;
        s.Stock.UpperLimit = 170f;
        s.Stock.State = folded ? MovableObjectPart.E_State.Max : MovableObjectPart.E_State.Min;
        hinge.localRotation = Quaternion.Euler(0f, folded ? 170f : 0f, 0f);

        s.Control = root.AddComponent<StockControlFMG9>();
        s.Control.Gun = s.Gun;
        s.Control.FoldingPart = s.Stock;
        s.Control.InteractiveObjectsToDisable.Add(s.MagRelease);
        s.Control.CollidersToDisable.Add(s.TriggerGuard);
        s.Control.GameObjectsToNoCol.Add(foregrip);
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    public float StockAngle { get { return Stock.ObjectToMove.localEulerAngles.y; } }

    // The off hand takes the stock and swings it about its hinge to the angle a (beyond the stops if asked), step degrees a
    // frame, printing each frame when a log is given; it keeps hold for one more frame.
    public void SwingStock(TextWriter log, float a, float step)
    {
        Host.Grab(OffHand, Stock);
        float from = StockAngle;
        float dir = a > from ? 1f : -1f;
        for (float x = from + dir * step; dir * (a - x) > -0.001f; x += dir * step)
        {
            Host.MoveHand(OffHand, Mount.TransformPoint(Quaternion.AngleAxis(x, Vector3.up) * new Vector3(0f, 0f, StockLength)));
            Host.Frame();
            if (log != null) Print(log, "hand at " + x.ToString("0") + " deg");
        }
        Host.Frame();
        if (log != null) Print(log, "held there");
    }

    // The gun fires: the game's bolt runs back for that frame; BoltHome returns it the next.
    public void Fire()
    {
        GunHand.Input.TriggerDown = true;
        Gun.Bolt.CurPos = ClosedBolt.BoltPos.Rear;
        Host.Frame();
    }

    public void BoltHome()
    {
        Gun.Bolt.CurPos = ClosedBolt.BoltPos.Forward;
        Host.Frame();
    }

    // The off hand takes the foregrip: the game's alternate grip registers itself with the gun.
    public void HoldForegrip()
    {
        Host.Grab(OffHand, Grip);
        Gun.AltGrip = Grip;
    }

    // The gun hand whips the gun: the physics gives its rigidbody these velocities for a frame.
    public void Flick(float angular, float linear)
    {
        Gun.RootRigidbody.angularVelocity = new Vector3(angular, 0f, 0f);
        Gun.RootRigidbody.velocity = new Vector3(0f, linear, 0f);
        Host.Frame();
        Gun.RootRigidbody.angularVelocity = Vector3.zero;
        Gun.RootRigidbody.velocity = Vector3.zero;
    }

    public object StockPrivate(string field)
    {
        return typeof(MovableObjectPart).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Stock);
    }

    public bool AllSafe
    {
        get
        {
            foreach (ClosedBoltWeapon.FireSelectorMode m in Gun.FireSelector_Modes)
                if (m.ModeType != ClosedBoltWeapon.FireSelectorModeType.Safe) return false;
            return true;
        }
    }

    public void Print(TextWriter log, string what)
    {
        log.WriteLine("  {0,-18} stock {1,3:0} deg {2,-3} held {3,-5} | modes {4,-15} mag release {5,-3} trigger guard {6,-3} (layer {7}) foregrip layer {8} | stock collider {9}",
            what + ":", StockAngle, Stock.State, Stock.IsHeld, Gun.FireSelector_Modes[0].ModeType + "/" + Gun.FireSelector_Modes[1].ModeType,
            MagRelease.m_colliders[0].enabled ? "on" : "off", TriggerGuard.enabled ? "on" : "off", TriggerGuard.gameObject.layer,
            Foregrip.gameObject.layer, Stock.m_colliders[0].enabled ? "on" : "off");
    }

    [Scenario("StockControlFMG9")]
    public static void Play(TextWriter log)
    {
        FMG9Scene s = Build(false);
        Host.Frame();
        s.Print(log, "in hand");
        log.WriteLine("The off hand folds the stock: once it is off its stop (between the stops counts as folded) the gun is safe");
        s.SwingStock(log, 175f, 35f);
        Host.Release(s.OffHand);
        log.WriteLine("The off hand unfolds it: back on its stop the modes and colliders return");
        s.SwingStock(log, -5f, 35f);
        log.WriteLine("Holding the deployed stock while the gun fires: the bolt back throws the stock out of the hand");
        s.Fire();
        s.Print(log, "shot: bolt back");
        s.BoltHome();
        s.Print(log, "bolt home");
        log.WriteLine("Folded again, let go; the gun hand flicks the gun (angular 20 rad/s, linear 5 m/s)");
        s.SwingStock(null, 175f, 35f);
        Host.Release(s.OffHand);
        Host.Frame();
        s.Print(log, "folded");
        s.Flick(20f, 5f);
        s.Print(log, "flick");
        log.WriteLine("  stock part's private value {0}, last state {1}", s.StockPrivate("_currentPositionValue"), s.StockPrivate("_lastState"));
        Host.Frame();
        s.Print(log, "next frame");
    }
}

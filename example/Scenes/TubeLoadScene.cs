// ManualTubeLoad on a TubeFedShotgun's loading port: the off hand slides shells one by one along the port's rail into the
// tube magazine, and the carrier and loading gate lift as the hand comes near.
using System.IO;
using FistVR;
using UnityEngine;

public class TubeLoadScene
{
    public TubeFedShotgun Gun;
    public FVRFireArmMagazine Tube;
    public ManualTubeLoad Loader;
    public Transform Port, Carrier, Gate;
    public Collider WellCollider;
    public FVRFireArmMagazineReloadTrigger NativeTrigger;
    public FVRViveHand GunHand, OffHand;

    // The prefab: the shotgun at the origin; its tube (5 shells) under the barrel; its vanilla reload well and the tube's
    // reload trigger at the port, 10 cm ahead of the grip and 5 cm under it; the port's rail runs 10 cm forward into the tube.
    // The shotgun in the right hand, the left hand down beside it.
    public static TubeLoadScene Build()
    {
        TubeLoadScene s = new TubeLoadScene();
        GameObject root = Host.Build("Shotgun", null, Vector3.zero);
        s.Gun = root.AddComponent<TubeFedShotgun>();
        s.Gun.UsesAnimatedCarrier = true;
        // This proxy round is what PumpBack fills and PumpForward clears.
        s.Gun.m_proxy = Host.Build("ExtractedRound", root.transform, new Vector3(0f, -0.02f, 0.1f)).AddComponent<FVRFirearmMovingProxyRound>();
        s.Tube = Host.Build("TubeMagazine", root.transform, new Vector3(0f, -0.04f, 0.3f)).AddComponent<FVRFireArmMagazine>();
        s.Tube.RoundType = FireArmRoundType.a12g_Shotgun;
        // The capacity of 5 is the denominator State prints.
        s.Tube.m_capacity = 5;
        s.Tube.FireArm = s.Gun;
        s.Tube.IsIntegrated = true;
        s.Tube.IsDropInLoadable = true;
        s.Gun.Magazine = s.Tube;
        GameObject well = Host.Build("ReloadTriggerWell", root.transform, new Vector3(0f, -0.05f, 0.12f));
        BoxCollider wellBox = well.AddComponent<BoxCollider>();
        wellBox.isTrigger = true;
        wellBox.size = new Vector3(0.04f, 0.03f, 0.08f);
        s.WellCollider = wellBox;
        s.Gun.ReloadTriggerWell = well;
        s.Port = Host.Build("LoadingPort", root.transform, new Vector3(0f, -0.05f, 0.1f)).transform;
        s.Loader = s.Port.gameObject.AddComponent<ManualTubeLoad>();
        // The two compare points, 10 cm apart along the port's +z, form the rail that the path in
        // Play follows.
        s.Loader.CarrierComparePoint1 = Host.Build("ComparePoint1", s.Port, Vector3.zero).transform;
        s.Loader.CarrierComparePoint2 = Host.Build("ComparePoint2", s.Port, new Vector3(0f, 0f, 0.1f)).transform;
        s.Carrier = Host.Build("Carrier", root.transform, new Vector3(0f, -0.03f, 0.08f)).transform;
        s.Loader.Carrier = s.Carrier;
        s.Gate = Host.Build("LoadingGate", s.Port, new Vector3(0f, -0.005f, 0f)).transform;
        s.Loader.LoadingGateObject = s.Gate;
        s.NativeTrigger = Host.Build("MagazineReloadTrigger", s.Port, Vector3.zero).AddComponent<FVRFireArmMagazineReloadTrigger>();
        s.NativeTrigger.Magazine = s.Tube;
        s.NativeTrigger.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        // Both hands are registered with the movement manager before anything grabs or a frame
        // runs.
        GM.CurrentMovementManager = new GameObject("MovementManager").AddComponent<FVRMovementManager>();
        GM.CurrentMovementManager.Hands = new FVRViveHand[] { s.GunHand, s.OffHand };
        Host.Grab(s.GunHand, s.Gun);
        // The off hand waits where PickShell lays each new shell, so Grab finds the shell at the
        // hand.
        Host.MoveHand(s.OffHand, new Vector3(0.25f, -0.2f, 0.05f));
        return s;
    }

    // A shell of the given type lying at pos.
    public static FVRFireArmRound MakeShell(Vector3 pos, FireArmRoundType type)
    {
        GameObject go = Host.Build("Shell", null, pos);
        go.AddComponent<BoxCollider>().size = new Vector3(0.02f, 0.02f, 0.07f);
        go.AddComponent<Rigidbody>();
        FVRFireArmRound r = go.AddComponent<FVRFireArmRound>();
        r.RoundType = type;
        Host.Activate(go);
        return r;
    }

    // The left hand picks up a new 12 gauge shell lying beside the gun.
    public FVRFireArmRound PickShell()
    {
        FVRFireArmRound r = MakeShell(new Vector3(0.25f, -0.2f, 0.05f), FireArmRoundType.a12g_Shotgun);
        Host.Grab(OffHand, r);
        return r;
    }

    // The left hand goes to pos (relative to the port) over one frame; the game carries the held shell with it, and
    // a hand whose shell was destroyed (gone into the tube) holds nothing.
    public void MoveOffHand(Vector3 portPos)
    {
        Vector3 pos = Port.position + portPos;
        Host.MoveHand(OffHand, pos);
        // The held shell is placed at the hand before the frame, so the frame sees them together.
        if (OffHand.CurrentInteractable != null) OffHand.CurrentInteractable.transform.position = pos;
        Host.Frame();
        // A destroyed Unity object still compares equal to null while a reference to it remains;
        // assigning null drops that reference.
        if (OffHand.CurrentInteractable == null) OffHand.CurrentInteractable = null;
    }

    // The game's pump cycle: pulled back, it takes a shell from the tube onto the carrier; pushed forward, it chambers it.
    public void PumpBack()
    {
        // One shell is taken from the tube with no check, so the tube must hold at least one.
        Tube.m_numRounds--;
        Gun.m_proxy.IsFull = true;
    }

    public void PumpForward()
    {
        Gun.m_proxy.ClearProxy();
    }

    public float CarrierAngle { get { return Host.Angle(Carrier.localEulerAngles.x); } }
    public float GateAngle { get { return Host.Angle(Gate.localEulerAngles.y); } }

    public static string Layer(FVRFireArmRound r)
    {
        int layer = r.GetComponent<Collider>().gameObject.layer;
        // The two named layers print by name; any other layer prints as its number.
        return layer == LayerMask.NameToLayer("NoCol") ? "NoCol" : layer == LayerMask.NameToLayer("Default") ? "Default" : layer.ToString();
    }

    string State(FVRFireArmRound r)
    {
        return string.Format("shell {0} layer {1}, carrier {2,4:0.0} deg, gate {3,5:0.0} deg, tube {4}/{5}",
            r != null ? Host.Vec(r.transform.position - Port.position) : "gone into the tube  ", r != null ? Layer(r) : "-", CarrierAngle, GateAngle, Tube.m_numRounds, Tube.m_capacity);
    }

    [Scenario("ManualTubeLoad")]
    public static void Play(TextWriter log)
    {
        TubeLoadScene s = Build();
        // A destroyed Unity object compares equal to null, which is how the tube's reload trigger
        // reads as destroyed.
        log.WriteLine("Awake: shotgun's animated carrier {0}, reload well collider enabled {1}, tube's reload trigger {2}",
            s.Gun.UsesAnimatedCarrier, s.WellCollider.enabled, s.NativeTrigger == null ? "destroyed" : "kept");
        Host.Frame();
        log.WriteLine("After a frame: tube drop-in loadable {0}", s.Tube.IsDropInLoadable);

        log.WriteLine("The left hand brings a shell to the port (positions from the port; the rail runs +z):");
        FVRFireArmRound shell = s.PickShell();
        // The hand comes up from below and behind the port, then slides along the rail from z
        // 0.015 to 0.085, that is 1.5 to 8.5 cm in.
        Vector3[] path = { new Vector3(0.15f, -0.12f, -0.02f), new Vector3(0.05f, -0.06f, -0.01f), new Vector3(0.02f, -0.03f, -0.01f),
            new Vector3(0.01f, -0.01f, 0.015f), new Vector3(0f, 0f, 0.04f), new Vector3(0f, 0f, 0.065f), new Vector3(0f, 0f, 0.085f) };
        foreach (Vector3 p in path)
        {
            s.MoveOffHand(p);
            log.WriteLine("  hand {0}: {1}", Host.Vec(p), s.State(shell));
        }
        // Two steps out, then fifteen frames at rest, let the carrier and gate settle before the
        // state is printed.
        s.MoveOffHand(new Vector3(0.05f, -0.1f, -0.05f));
        s.MoveOffHand(new Vector3(0.15f, -0.2f, -0.05f));
        for (int i = 0; i < 15; i++) s.MoveOffHand(new Vector3(0.15f, -0.2f, -0.05f));
        log.WriteLine("  hand away: {0}", s.State(null));

        log.WriteLine("A second shell, pushed 3 cm in, then pulled back out:");
        shell = s.PickShell();
        s.MoveOffHand(new Vector3(0.02f, -0.03f, 0f));
        s.MoveOffHand(new Vector3(0f, 0f, 0.03f));
        log.WriteLine("  in 3 cm:      {0}", s.State(shell));
        s.MoveOffHand(new Vector3(0.1f, -0.1f, -0.1f));
        log.WriteLine("  pulled back:  {0}, held {1}", s.State(shell), shell.IsHeld);
        log.WriteLine("The shell pushed in again, then dropped mid-slide:");
        s.MoveOffHand(new Vector3(0.02f, -0.03f, 0f));
        s.MoveOffHand(new Vector3(0f, 0f, 0.03f));
        Host.Release(s.OffHand);
        Host.Frame();
        log.WriteLine("  dropped:      {0}, velocity {1}", s.State(shell), Host.Vec(shell.RootRigidbody.velocity));

        log.WriteLine("The pump is worked: a shell comes up out of the tube onto the carrier and is chambered");
        s.MoveOffHand(new Vector3(0.15f, -0.2f, -0.1f));
        // A frame is 1/90 s, so 13 frames are the 0.14 s printed below and 13 + 14 frames the 0.3
        // s.
        s.Frames(8);
        s.PumpBack();
        s.Frames(8);
        log.WriteLine("  pump back:    carrier {0:0.0} deg, tube {1}", s.CarrierAngle, s.Tube.m_numRounds);
        s.PumpForward();
        s.Frames(13);
        log.WriteLine("  forward, 0.14 s later: carrier {0:0.0} deg", s.CarrierAngle);
        s.Frames(14);
        log.WriteLine("  0.3 s later:  carrier {0:0.0} deg", s.CarrierAngle);

        log.WriteLine("A stack of three palmed shells slid in, a shell a stroke:");
        shell = s.PickShell();
        // Two proxies plus the held shell make the stack of three.
        shell.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        shell.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        for (int i = 1; i <= 3; i++)
        {
            // Each stroke starts at the port mouth and waits 15 frames before pushing 8 cm in.
            s.MoveOffHand(new Vector3(0.02f, -0.03f, -0.01f));
            s.Frames(15);
            s.MoveOffHand(new Vector3(0f, 0f, 0.08f));
            // When the last shell goes into the tube its object is destroyed and compares equal to
            // null, so the hand counts none left.
            log.WriteLine("  stroke {0}: tube {1}, shells left in the hand {2}", i, s.Tube.m_numRounds, shell == null ? 0 : 1 + shell.ProxyRounds.Count);
        }
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++) Host.Frame();
    }
}

// G41MauserHandle on a Gewehr 41 (ClosedBoltWeapon): the left hand turns the bolt handle up and works the bolt; the
// bolt catch holds an empty gun open; G41MauserReleaseButton on the receiver (wired up by the handle) releases it.
using System.IO;
using FistVR;
using UnityEngine;

public class G41Scene
{
    public const float KnobRadius = 0.05f;
    public ClosedBoltWeapon Gun;
    public G41MauserHandle Handle;
    public G41MauserReleaseButton Button;
    public BoxCollider ButtonCollider;
    public Transform HandleRoot, Latch;
    public FVRFireArmRound Cartridge;
    public FVRViveHand GunHand, OffHand;
    float m_knobAngle;

    // The prefab: gun at the origin; bolt, chamber, proxy, a 10-round magazine with rounds in it, clip guide; the handle
    // root on the bore axis with the handle turning about it, its latch, the travel points 0 / -5 / -10 cm; the release
    // button on the receiver. The right hand holds the gun.
    public static G41Scene Build(int rounds, bool chambered)
    {
        G41Scene s = new G41Scene();
        GameObject root = Host.Build("G41", null, Vector3.zero);
        s.Gun = root.AddComponent<ClosedBoltWeapon>();
        s.Gun.Bolt = Host.Build("Bolt", root.transform, Vector3.zero).AddComponent<ClosedBolt>();
        s.Gun.Chamber = Host.Build("Chamber", root.transform, new Vector3(0f, 0f, 0.05f)).AddComponent<FVRFireArmChamber>();
        s.Gun.Chamber.RoundType = FireArmRoundType.a792_57_Mauser;
        s.Gun.m_proxy = Host.Build("Proxy", root.transform, new Vector3(0f, 0f, 0.03f)).AddComponent<FVRFirearmMovingProxyRound>();
        s.Gun.Magazine = Host.Build("Magazine", root.transform, new Vector3(0f, -0.03f, 0f)).AddComponent<FVRFireArmMagazine>();
        s.Gun.Magazine.RoundType = FireArmRoundType.a792_57_Mauser;
        s.Gun.Magazine.IsIntegrated = true;
        s.Gun.Magazine.m_capacity = 10;
        s.Gun.Magazine.m_numRounds = rounds;
        s.Gun.UsesClips = true;
        s.Gun.ClipTrigger = Host.Build("ClipTrigger", root.transform, new Vector3(0f, 0.03f, -0.07f));
        s.HandleRoot = Host.Build("HandleRoot", root.transform, Vector3.zero).transform;
        Transform handle = Host.Build("Handle", s.HandleRoot, Vector3.zero).transform;
        s.Handle = handle.gameObject.AddComponent<G41MauserHandle>();
        s.Handle.BoltActionHandleRoot = s.HandleRoot;
        s.Handle.BoltActionHandle = handle;
        s.Handle.Point_Forward = Host.Build("Point_Forward", root.transform, Vector3.zero).transform;
        s.Handle.Point_Lock = Host.Build("Point_Lock", root.transform, new Vector3(0f, 0f, -0.05f)).transform;
        s.Handle.Point_Rear = Host.Build("Point_Rear", root.transform, new Vector3(0f, 0f, -0.1f)).transform;
        s.Latch = Host.Build("HandleLatch", s.HandleRoot, new Vector3(0.01f, 0f, 0.01f)).transform;
        s.Handle.HandleLatchVisual = s.Latch;
        s.Handle.LatchEngaged = new Vector3(0.01f, 0f, 0.01f);
        s.Handle.LatchDisengaged = new Vector3(0.01f, 0f, 0.005f);
        GameObject button = Host.Build("ReleaseButton", root.transform, new Vector3(-0.015f, 0.01f, -0.08f));
        s.ButtonCollider = button.AddComponent<BoxCollider>();
        s.ButtonCollider.size = new Vector3(0.01f, 0.01f, 0.01f);
        s.Handle.ReleaseButtonCollider = s.ButtonCollider;
        s.Handle.ReleaseButtonVisual = Host.Build("ReleaseButtonVisual", button.transform, Vector3.zero).transform;
        s.Handle.ReleaseButtonPressed = new Vector3(0.004f, 0f, 0f);
        s.Handle.EnableDebugLogging = false;
        s.Cartridge = BoltActionScene.MakeRound(Host.Prefab("Round 7.92x57 Mauser"), FireArmRoundType.a792_57_Mauser);
        if (chambered) s.Gun.Chamber.SetRound(s.Cartridge);
        Host.Activate(root);
        s.Button = button.GetComponent<G41MauserReleaseButton>();
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    public float HandleAngle { get { return Host.Angle(Handle.BoltActionHandle.localEulerAngles.z); } }
    public float HandleZ { get { return HandleRoot.localPosition.z; } }

    // The left hand takes the handle by its knob.
    public void TakeHandle()
    {
        Host.Grab(OffHand, Handle);
        m_knobAngle = HandleAngle;
        MoveKnob(m_knobAngle, HandleZ, false);
    }

    // The left hand, holding the knob, goes to angle deg (0 = down) at z along the bolt travel; then a frame.
    public void MoveKnob(float angle, float z, bool frame)
    {
        m_knobAngle = angle;
        Vector3 knob = Quaternion.AngleAxis(angle, Vector3.forward) * new Vector3(KnobRadius, 0f, 0f);
        Host.MoveHand(OffHand, Gun.transform.TransformPoint(knob + new Vector3(0f, 0f, z)));
        if (!frame) return;
        Host.Frame();
        // The game's ClosedBoltWeapon.BeginChamberingRound, which the handle calls mid-stroke: the bolt strips
        // the magazine's top round onto its face.
        if (HandleZ < -0.01f && HandleZ > -0.08f && !Gun.m_proxy.IsFull && Gun.Magazine.HasARound())
        {
            Gun.Magazine.m_numRounds--;
            Gun.m_proxy.IsFull = true;
            Gun.m_proxy.Round = Cartridge;
        }
    }

    // The knob turned to angle in 15-degree steps, a frame each.
    public void TurnHandle(float angle)
    {
        float from = m_knobAngle;
        int steps = Mathf.Max(1, (int)(Mathf.Abs(angle - from) / 15f + 0.5f));
        for (int i = 1; i <= steps; i++) MoveKnob(Mathf.Lerp(from, angle, (float)i / steps), HandleZ, true);
    }

    // The hand pulls or pushes the knob to z in 2.5 cm steps, a frame each (it may stop short of z).
    public void SlideHandle(float z)
    {
        float from = OffHand.Input.Pos.z;
        int steps = Mathf.Max(1, (int)(Mathf.Abs(z - from) / 0.025f + 0.5f));
        for (int i = 1; i <= steps; i++) MoveKnob(m_knobAngle, Mathf.Lerp(from, z, (float)i / steps), true);
    }

    // The gun's hand presses (or lets go of) the bolt release on the touchpad: the game's ClosedBoltWeapon reads it into IsBoltReleaseButtonHeld.
    public void PressBoltRelease(bool pressed)
    {
        GunHand.Input.TouchpadPressed = pressed;
        GunHand.Input.TouchpadDown = pressed;
        Gun.IsBoltReleaseButtonHeld = pressed;
        Host.Frame();
    }

    // The game's stripper clip: seated in the clip guide, the thumb presses its rounds down into the magazine.
    public void LoadClip(int rounds)
    {
        Gun.Clip = Host.Build("StripperClip", Gun.ClipTrigger.transform, Vector3.zero).AddComponent<FVRFireArmClip>();
        Gun.Magazine.m_numRounds += rounds;
        Host.Frame();
    }

    public string State()
    {
        return string.Format("handle z {0:0.000}, bolt {1:0.00}; chamber {2}, on bolt face {3}, magazine {4}; catch {5}",
            HandleZ, Mathf.Abs(Gun.Bolt.m_handleLerp), Gun.Chamber.IsFull ? "full" : "empty", Gun.m_proxy.IsFull ? "a round" : "none",
            Gun.Magazine.m_numRounds, Handle.IsBoltCatchLocked() ? "locked" : "free");
    }

    public string Mode()
    {
        return string.Format("handle {0:0} deg, in battery {1}, ReciprocatesOnShot {2}, bolt held by handle {3}",
            HandleAngle, Handle.IsHandleInBattery(), Gun.ReciprocatesOnShot, Gun.Bolt.m_isHandleHeld);
    }

    // A full stroke back and home, printing each step.
    public void Stroke(TextWriter log)
    {
        for (int i = 1; i <= 4; i++) { SlideHandle(-0.025f * i); log.WriteLine("  back  : " + State()); }
        for (int i = 3; i >= 0; i--) { SlideHandle(-0.025f * i); log.WriteLine("  home  : " + State()); }
    }

    static int RoundsOnGround()
    {
        return Object.FindObjectsOfType<FVRFireArmRound>().Length;
    }

    [Scenario("G41MauserHandle")]
    public static void Play(TextWriter log)
    {
        G41Scene s = Build(1, true);
        Host.Frame();
        log.WriteLine("G41, one round chambered and one in the magazine; handle down, not held: " + s.Mode());
        s.TakeHandle();
        log.WriteLine("The left hand turns the handle up:");
        for (int a = 15; a <= 60; a += 15)
        {
            s.TurnHandle(a);
            log.WriteLine("  {0}, latch z {1:0.000}", s.Mode(), s.Latch.localPosition.z);
        }
        log.WriteLine("It works the bolt back and home:");
        s.Stroke(log);
        log.WriteLine("  rounds thrown out: {0}", RoundsOnGround());
        s.TurnHandle(15f);
        Host.Release(s.OffHand);
        Host.Frame();
        log.WriteLine("Turned down to 15 deg and let go: " + s.Mode());

        s.TakeHandle();
        s.TurnHandle(60f);
        log.WriteLine("Again, up and back and home twice:");
        s.SlideHandle(-0.1f);
        s.SlideHandle(0f);
        s.SlideHandle(-0.1f);
        log.WriteLine("  at the rear: {0}; rounds thrown out: {1}", s.State(), RoundsOnGround());
        s.SlideHandle(0f);
        log.WriteLine("  pushed home, the empty gun is held open: " + s.State());
        s.PressBoltRelease(true);
        log.WriteLine("Right thumb presses the bolt release, the left hand still pushing: " + s.State());
        s.PressBoltRelease(false);
        s.SlideHandle(-0.1f);
        s.SlideHandle(0f);
        s.SlideHandle(-0.05f);
        log.WriteLine("Back and home again, held open: {0}; clip guide open {1}", s.State(), s.Gun.ClipTrigger.activeSelf);
        s.LoadClip(5);
        log.WriteLine("A stripper clip pressed in: {0}; clip in guide {1}", s.State(), s.Gun.Clip != null);
        s.SlideHandle(0f);
        log.WriteLine("Pushed home: {0}; clip in guide {1}, clip guide open {2}", s.State(), s.Gun.Clip != null, s.Gun.ClipTrigger.activeSelf);
        s.TurnHandle(0f);
        Host.Release(s.OffHand);
        Host.Frame();
        log.WriteLine("Turned down and let go: " + s.Mode());
    }

    [Scenario("G41MauserReleaseButton")]
    public static void PlayButton(TextWriter log)
    {
        G41Scene s = Build(0, false);
        log.WriteLine("Empty G41: the handle put a {0} on {1} (layer {2}), its Handle is {3}",
            s.Button != null ? s.Button.GetType().Name : "nothing", s.ButtonCollider.name, s.ButtonCollider.gameObject.layer == LayerMask.NameToLayer("Interactable") ? "Interactable" : s.ButtonCollider.gameObject.layer.ToString(),
            s.Button != null && s.Button.Handle == s.Handle ? "this handle" : "not set");
        s.HoldOpen();
        log.WriteLine("Bolt worked back and home, held open: catch locked {0}, handle z {1:0.000}", s.Handle.IsBoltCatchLocked(), s.HandleZ);
        Host.Release(s.OffHand);
        Host.Poke(s.GunHand, s.Button);
        Host.Frame();
        log.WriteLine("The right hand, holding the gun, pokes the button: catch locked {0}", s.Handle.IsBoltCatchLocked());
        Host.Poke(s.OffHand, s.Button);
        log.WriteLine("The left hand pokes it: catch locked {0}", s.Handle.IsBoltCatchLocked());
        for (int i = 1; i <= 3; i++)
        {
            Host.Frame();
            log.WriteLine("  button travel after {0} frame(s): {1}", i, Host.Vec(s.Handle.ReleaseButtonVisual.localPosition));
        }
        s.HoldOpen();
        Host.Release(s.OffHand);
        Host.Poke(s.OffHand, s.Button);
        log.WriteLine("Held open again at once and poked: catch locked {0} (cooling down)", s.Handle.IsBoltCatchLocked());
        Host.Frames(32);
        Host.Poke(s.OffHand, s.Button);
        log.WriteLine("Poked again {0:0.00} s later: catch locked {1}", 32 * Host.FrameTime, s.Handle.IsBoltCatchLocked());
        s.TakeHandle();
        s.SlideHandle(0f);
        log.WriteLine("The left hand pushes the handle home: handle z {0:0.000}", s.HandleZ);
    }

    // The left hand takes the handle, turns it up, pulls it to the rear and pushes it home: an empty gun stops on the catch.
    public void HoldOpen()
    {
        TakeHandle();
        TurnHandle(60f);
        SlideHandle(-0.1f);
        SlideHandle(0f);
    }
}

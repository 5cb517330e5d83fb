// DerringerBarrelLatch and DerringerBarrelSwitcherHelper on an over/under Derringer: the off hand, gravity and wrist
// flicks swing the barrels, which latch shut and eject spent cases; the touchpad switches barrels.
using System.IO;
using FistVR;
using UnityEngine;

public class DerringerScene : BreakActionScene
{
    public Derringer Gun;
    public DerringerBarrelLatch Latch;
    public DerringerBarrelSwitcherHelper Switcher;
    public Transform[] Muzzles = new Transform[2];
    /// <summary>
    /// One object per barrel, so BarrelState finds by reference which barrel's set is in effect; -1
    /// means neither.
    /// </summary>
    public FVRFireArmRecoilProfile[] Recoil = { new FVRFireArmRecoilProfile(), new FVRFireArmRecoilProfile() };
    public FVRFireArmRecoilProfile[] RecoilStocked = { new FVRFireArmRecoilProfile(), new FVRFireArmRecoilProfile() };
    public FVRFirearmAudioSet[] Audio = { new FVRFirearmAudioSet(), new FVRFirearmAudioSet() };

    // The prefab: the gun at the origin, its hinge, two barrels 1.2 cm apart (.41 Short over .22 LR) with their chambers and
    // muzzle points, the barrel latch grip 10 cm ahead of the hinge, the barrel switcher on the gun; the gun in the right hand.
    public static DerringerScene Build()
    {
        DerringerScene s = new DerringerScene();
        GameObject root = Host.Build("Derringer", null, Vector3.zero);
        s.Gun = root.AddComponent<Derringer>();
        Transform hinge = Host.Build("Hinge", root.transform, Vector3.zero).transform;
        s.Gun.Hinge = hinge;
        // The hinge opens from 0 to 45 deg, rotating about X.
        s.Gun.HingeValues = new Vector2(0f, 45f);
        s.Gun.Hinge_Axis = FVRPhysicalObject.Axis.X;
        s.Gun.Hinge_InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
        s.Gun.DoesAutoEjectRounds = true;
        FireArmRoundType[] types = { FireArmRoundType.a41_Short, FireArmRoundType.a22_LR };
        for (int i = 0; i < 2; i++)
        {
            // Barrel 0 sits 6 mm above the axis and barrel 1 6 mm below: 1.2 cm apart.
            float y = i == 0 ? 0.006f : -0.006f;
            Derringer.DBarrel b = new Derringer.DBarrel();
            b.Chamber = Host.Build("Chamber" + i, hinge, new Vector3(0f, y, 0.02f)).AddComponent<FVRFireArmChamber>();
            b.Chamber.RoundType = types[i];
            b.Chamber.Firearm = s.Gun;
            s.Muzzles[i] = Host.Build("Muzzle" + i, hinge, new Vector3(0f, y, 0.1f)).transform;
            b.MuzzlePoint = s.Muzzles[i];
            s.Gun.Barrels.Add(b);
        }
        s.Latch = Host.Build("BarrelLatch", hinge, new Vector3(0f, 0f, 0.1f)).AddComponent<DerringerBarrelLatch>();
        s.Latch.PrimaryObject = s.Gun;
        s.Switcher = root.AddComponent<DerringerBarrelSwitcherHelper>();
        // Added in barrel order, so index i in each of these lists belongs to barrel i.
        s.Switcher.BarrelRecoilProfiles.AddRange(s.Recoil);
        s.Switcher.BarrelStockedRecoilProfiles.AddRange(s.RecoilStocked);
        s.Switcher.BarrelAudioClipSets.AddRange(s.Audio);
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    public FVRFireArmChamber Chamber(int i) { return Gun.Barrels[i].Chamber; }

    // The player loads a round into barrel i (the game chambers it).
    public void LoadRound(int i) { Chamber(i).Autochamber(FireArmRoundClass.FMJ); }

    // The game's Derringer fires barrel i: its round is spent.
    public void FireBarrel(int i) { Chamber(i).IsSpent = true; }

    // The game's Derringer releases its hinge latch: the breech is open (the barrel latch swings it from there).
    public void OpenBreech() { Gun.m_hingeState = Derringer.HingeState.Open; }

    // The game's Derringer starts its own close (its close input): state Closing.
    public void NativeClose() { Gun.m_hingeState = Derringer.HingeState.Closing; }

    public float HingeAngle { get { return Host.Angle(Gun.Hinge.localEulerAngles.x); } }

    // The hand's point on the grip's arc at that hinge angle.
    public Vector3 ArcPoint(float angle) { return Quaternion.AngleAxis(angle, Vector3.right) * new Vector3(0f, 0f, 0.1f); }

    public int Ejected(bool spent)
    {
        int n = 0;
        foreach (FVRFireArmRound r in Object.FindObjectsOfType<FVRFireArmRound>())
            if (r.IsSpent == spent) n++;
        return n;
    }

    public string Chambers()
    {
        string[] c = new string[2];
        for (int i = 0; i < 2; i++) c[i] = !Chamber(i).IsFull ? "empty" : Chamber(i).IsSpent ? "spent" : "live";
        return string.Format("barrel 0 {0}, barrel 1 {1}; ejected: {2} spent, {3} live; chambers accessible {4}", c[0], c[1], Ejected(true), Ejected(false), Chamber(0).IsAccessible);
    }

    public string Foregrip { get { return (Gun.AltGrip == Latch ? "the barrel latch" : "none") + ", grip functions " + Latch.FunctionalityEnabled; } }

    public override string Hinge { get { return string.Format("hinge {0,5:0.0} deg, state {1}, hinge lerp {2:0.00}", HingeAngle, Gun.m_hingeState, Gun.m_hingeLerp); } }

    public override bool Latched { get { return Gun.m_hingeState == Derringer.HingeState.Closed; } }

    // The off hand, holding the barrel, goes to the point of its arc at that hinge angle.
    public void SwingHandTo(TextWriter log, float angle)
    {
        Host.MoveHand(OffHand, ArcPoint(angle));
        Host.Frame();
        log.WriteLine("  hand at {0,4:0.0} deg of the arc ({1:0.00} m/s): hinge {2,5:0.0} deg, state {3}", angle, OffHand.Input.VelLinearWorld.magnitude, HingeAngle, Gun.m_hingeState);
    }

    // The off hand (grabbing the barrel if it does not hold it) swings it toward closed, that many degrees a frame, until it latches; then lets go.
    public void SwingShut(TextWriter log, float degPerFrame)
    {
        if (!Latch.IsHeld) Host.Grab(OffHand, Latch);
        // Starts one step below the current angle and clamps the last step to 0: from 37 deg at 9
        // a frame the hand goes to 28, 19, 10, 1, then 0, stopping earlier once latched.
        for (float angle = HingeAngle - degPerFrame; !Latched && angle > -degPerFrame; angle -= degPerFrame)
            SwingHandTo(log, Mathf.Max(0f, angle));
        // Lets go even if the breech never latched.
        Host.Release(OffHand);
    }

    // The player presses the gun hand's touchpad at those axes for a frame.
    public void PressTouchpad(Vector2 axes)
    {
        GunHand.Input.TouchpadDown = true;
        GunHand.Input.TouchpadPressed = true;
        GunHand.Input.TouchpadAxes = axes;
        Host.Frame();
        // Cleared after the frame, so the press lasts exactly one frame.
        GunHand.Input.TouchpadPressed = false;
        GunHand.Input.TouchpadAxes = Vector2.zero;
    }

    // A muzzle device screwed onto the gun with its base at that point: the game's mount registers it in the gun's MuzzleDevices.
    public MuzzleDevice AttachMuzzleDevice(string name, Vector3 localPos)
    {
        MuzzleDevice d = Host.Build(name, Gun.transform, localPos).AddComponent<MuzzleDevice>();
        // The device's muzzle is 15 cm ahead of its base.
        d.Muzzle = Host.Build(name + "Muzzle", d.transform, new Vector3(0f, 0f, 0.15f)).transform;
        Gun.MuzzleDevices.Add(d);
        return d;
    }

    public string BarrelState
    {
        get
        {
            return string.Format("current barrel {0}: round type {1}, recoil profile of barrel {2} (stocked: of barrel {3}), audio set of barrel {4}", Gun.m_curBarrel, Gun.RoundType,
                System.Array.IndexOf(Recoil, Gun.RecoilProfile), System.Array.IndexOf(RecoilStocked, Gun.RecoilProfileStocked), System.Array.IndexOf(Audio, Gun.AudioClipSet));
        }
    }

    public string Routing { get { return string.Format("barrel 0 fires from {0}, barrel 1 from {1}", Gun.Barrels[0].MuzzlePoint.name, Gun.Barrels[1].MuzzlePoint.name); } }

    [Scenario("DerringerBarrelSwitcherHelper")]
    public static void PlaySwitcher(TextWriter log)
    {
        DerringerScene s = Build();
        log.WriteLine("Awake: the hammer iterates barrels: {0}; {1}", s.Gun.DoesHammerIterateBarrel, s.BarrelState);
        log.WriteLine("The gun hand presses its touchpad:");
        s.PressTouchpad(new Vector2(1f, 0f));
        log.WriteLine("  right: {0}", s.BarrelState);
        s.PressTouchpad(new Vector2(-1f, 0f));
        log.WriteLine("  left: {0}", s.BarrelState);
        // 0.1 on the x axis: a press just right of centre.
        s.PressTouchpad(new Vector2(0.1f, 0f));
        log.WriteLine("  barely right of centre: {0}", s.BarrelState);
        s.GunHand.IsInStreamlinedMode = true;
        s.PressTouchpad(new Vector2(0f, 1f));
        log.WriteLine("  streamlined controls, touchpad up: {0}", s.BarrelState);
        s.GunHand.IsInStreamlinedMode = false;
        // Called directly, not through the touchpad; the state is logged at once and again after a
        // frame.
        s.Gun.IterateBarrel(); // the game's own Derringer moves to the next barrel
        log.WriteLine("The game's Derringer moves to the next barrel itself: {0}", s.BarrelState);
        Host.Frame();
        log.WriteLine("  next frame: {0}", s.BarrelState);

        log.WriteLine("Muzzle points: {0}", s.Routing);
        // The base is 19.4 cm above barrel 0's muzzle and 20.6 cm above barrel 1's.
        s.AttachMuzzleDevice("SuppressorFar", new Vector3(0f, 0.2f, 0.1f));
        Host.Frame();
        log.WriteLine("A device mounted 19 cm from the muzzles: {0}", s.Routing);
        // Each base sits exactly at one muzzle point.
        s.AttachMuzzleDevice("SuppressorTop", s.Muzzles[0].localPosition);
        s.AttachMuzzleDevice("SuppressorBottom", s.Muzzles[1].localPosition);
        Host.Frame();
        log.WriteLine("A suppressor on each muzzle: {0}", s.Routing);
        // No frame runs between the destroy and the log below.
        Object.Destroy(s.Switcher);
        log.WriteLine("The helper is destroyed: {0}", s.Routing);
    }

    [Scenario("DerringerBarrelLatch")]
    public static void PlayLatch(TextWriter log)
    {
        DerringerScene s = Build();
        s.LoadRound(0);
        s.LoadRound(1);
        s.FireBarrel(0);
        log.WriteLine("Breech closed, barrel 0 fired, barrel 1 live, the gun in the right hand. The left hand takes the barrel:");
        Host.Grab(s.OffHand, s.Latch);
        Host.Frame();
        log.WriteLine("  foregrip: {0}", s.Foregrip);
        Host.Release(s.OffHand);
        log.WriteLine("  left hand lets go: foregrip: {0}", s.Foregrip);

        s.OpenBreech();
        log.WriteLine("Breech released: the barrel falls open under gravity");
        Host.Frames(log, 45, 15, () => s.Hinge, () => false);
        log.WriteLine("  {0}", s.Chambers());
        Host.Frames(60);
        log.WriteLine("  60 frames later, still open: {0}", s.Chambers());

        s.NativeClose();
        log.WriteLine("The Derringer's own close: state {0}", s.Gun.m_hingeState);
        Host.Frame();
        log.WriteLine("  next frame the latch takes it over from the closed angle: state {0}, hinge {1:0.0} deg; gravity swings it open again", s.Gun.m_hingeState, s.HingeAngle);
        Host.Frames(log, 30, 15, () => s.Hinge, () => false);

        log.WriteLine("The left hand takes the open barrel and lifts it slowly (the hinge follows the hand):");
        Host.Grab(s.OffHand, s.Latch);
        s.SwingHandTo(log, 41f);
        s.SwingHandTo(log, 37f);
        log.WriteLine("  hinge lerp {0:0.00}", s.Gun.m_hingeLerp);
        log.WriteLine("then swings it shut fast (9 deg a frame):");
        s.SwingShut(log, 9f);
        log.WriteLine("Latched: hinge {0:0.0} deg, state {1}, hinge lerp {2:0.00}; {3}", s.HingeAngle, s.Gun.m_hingeState, s.Gun.m_hingeLerp, s.Chambers());

        s.LoadRound(0);
        s.FireBarrel(0);
        // Off, the latch ejects live rounds on opening as well as spent ones.
        s.Latch.AutoEjectOnlySpent = false;
        s.OpenBreech();
        log.WriteLine("Barrel 0 reloaded and fired; a latch set to eject live rounds too (AutoEjectOnlySpent off). Breech released:");
        Host.Frames(log, 30, 15, () => s.Hinge, () => false);
        log.WriteLine("  {0}", s.Chambers());
        // Loaded after this opening's ejection has already happened.
        s.LoadRound(0);
        Host.Frames(30);
        log.WriteLine("  a round loaded into the open barrel 0 stays (one ejection per opening): {0}", s.Chambers());

        log.WriteLine("The gun hand flicks its wrist, 15 rad/s muzzle-down for 4 frames:");
        s.FlickWrist(log, 15f, 4);
        log.WriteLine("Latched by the flick: hinge {0:0.0} deg, state {1}; {2}", s.HingeAngle, s.Gun.m_hingeState, s.Chambers());
    }
}

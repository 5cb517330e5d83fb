// MarsPistolController on a Mars long-recoil pistol: the off hand racks the slide; barrel, elevator and cartridge follow.
using System.IO;
using FistVR;
using UnityEngine;

public class MarsPistolScene
{
    public Handgun Gun;
    public MarsPistolController Mars;
    public FVRFireArmMagazine Magazine;
    public FVRFirearmMovingProxyRound Proxy;
    public FVRViveHand GunHand, OffHand;
    public int Chambered;

    // The prefab: the gun at the origin, its slide running from z 0 back to z -0.08, the barrel recoiling 5 cm with it,
    // the elevator under the slide 2 cm below the bore; the cartridge's way from magazine to extraction point, up the
    // elevator and forward into the chamber; the gun's moving proxy round "m_proxyRound"; a 7-round magazine in.
    public static MarsPistolScene Build()
    {
        MarsPistolScene s = new MarsPistolScene();
        GameObject root = Host.Build("MarsPistol", null, Vector3.zero);
        s.Gun = root.AddComponent<Handgun>();
        s.Gun.HasTiltingBarrel = true;
        s.Gun.Slide = Host.Build("Slide", root.transform, Vector3.zero).AddComponent<HandgunSlide>();
        s.Gun.Slide.Point_Slide_Forward = Host.Build("Point_Slide_Forward", root.transform, Vector3.zero).transform;
        s.Gun.Slide.Point_Slide_Rear = Host.Build("Point_Slide_Rear", root.transform, new Vector3(0f, 0f, -0.08f)).transform;
        s.Gun.RoundPos_Magazine = Host.Build("RoundPos_Magazine", root.transform, Vector3.zero).transform;
        s.Proxy = Host.Build("m_proxyRound", root.transform, Vector3.zero).AddComponent<FVRFirearmMovingProxyRound>();
        s.Proxy.ProxyRound = s.Proxy.transform;
        s.Gun.m_proxy = s.Proxy;
        s.Magazine = Host.Build("Magazine", root.transform, new Vector3(0f, -0.05f, 0f)).AddComponent<FVRFireArmMagazine>();
        s.Magazine.m_capacity = s.Magazine.m_numRounds = 7;
        s.Magazine.FireArm = s.Gun;
        s.Gun.Magazine = s.Magazine;

        s.Mars = root.AddComponent<MarsPistolController>();
        s.Mars.Barrel = Host.Build("Barrel", root.transform, Vector3.zero).transform;
        s.Mars.Elevator = Host.Build("Elevator", s.Gun.Slide.transform, new Vector3(0f, -0.02f, 0f)).transform;
        s.Mars.BarrelLocalPos_Forward = Vector3.zero;
        s.Mars.BarrelLocalPos_Rear = new Vector3(0f, 0f, -0.05f);
        s.Mars.ElevatorLocalPos_Down = new Vector3(0f, -0.02f, 0f);
        s.Mars.ElevatorLocalPos_Up = Vector3.zero;
        s.Mars.RoundPos_Extraction = Host.Build("RoundPos_Extraction", root.transform, new Vector3(0f, 0f, -0.04f)).transform;
        s.Mars.RoundPos_ElevatorTop = Host.Build("RoundPos_ElevatorTop", root.transform, new Vector3(0f, 0.02f, -0.04f)).transform;
        s.Mars.RoundPos_Chamber = Host.Build("RoundPos_Chamber", root.transform, new Vector3(0f, 0.02f, 0f)).transform;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    // A frame: the game's slide moves (TT33Scene.MoveSlide), and on reaching battery it chambers the round in the proxy.
    public void Frame()
    {
        TT33Scene.MoveSlide(Gun);
        if (Gun.Slide.CurPos == HandgunSlide.SlidePos.Forward && Gun.Slide.LastPos != HandgunSlide.SlidePos.Forward && Proxy.IsFull)
        {
            Proxy.ClearProxy();
            Chambered++;
        }
        Host.Frame();
    }

    public float BarrelZ { get { return Mars.Barrel.localPosition.z; } }
    public float ElevatorY { get { return Mars.Elevator.localPosition.y; } }

    public void Print(TextWriter log, string what)
    {
        log.WriteLine("  {0,-10} slide z {1,6:0.000} {2,-12} barrel z {3,6:0.000}  elevator y {4,6:0.000}  catch {5,-5}  mag {6}  cartridge {7}",
            what, Gun.Slide.transform.localPosition.z, Gun.Slide.CurPos, BarrelZ, ElevatorY, Gun.IsSlideCatchEngaged(), Magazine.m_numRounds,
            Proxy.IsFull ? "at " + Host.Vec(Proxy.ProxyRound.position) : Chambered > 0 ? "chambered" : "in magazine");
    }

    // The off hand takes the slide and draws it back a centimetre a frame by dz, printing each frame.
    public void DrawSlide(TextWriter log, float dz)
    {
        Host.Grab(OffHand, Gun.Slide);
        Vector3 start = OffHand.Input.Pos;
        for (float d = 0.01f; d <= dz + 0.0001f; d += 0.01f)
        {
            Host.MoveHand(OffHand, start - new Vector3(0f, 0f, d));
            Frame();
            Print(log, "draw");
        }
    }

    // The off hand lets go; frames run until the action is back in battery with the elevator down (or max frames).
    public void LetGo(TextWriter log, int max)
    {
        Host.Release(OffHand);
        for (int i = 0; i < max; i++)
        {
            Frame();
            Print(log, "let go");
            if (Gun.Slide.CurPos == HandgunSlide.SlidePos.Forward && ElevatorY <= Mars.ElevatorLocalPos_Down.y + 0.0001f) return;
        }
    }

    [Scenario("MarsPistolController")]
    public static void Play(TextWriter log)
    {
        MarsPistolScene s = Build();
        log.WriteLine("Prefab HasTiltingBarrel {0}", s.Gun.HasTiltingBarrel);
        s.Frame();
        log.WriteLine("After Start the gun's own tilting barrel is off: HasTiltingBarrel {0}", s.Gun.HasTiltingBarrel);
        s.Print(log, "in hand");
        log.WriteLine("The off hand racks the slide: the barrel rides back with it, the cartridge is drawn from the magazine");
        s.DrawSlide(log, 0.08f);
        log.WriteLine("Let go at the rear: barrel home, elevator up, catch dropped, slide forward chambering the cartridge, elevator down");
        s.LetGo(log, 40);
        log.WriteLine("Rounds chambered: {0}", s.Chambered);
    }
}

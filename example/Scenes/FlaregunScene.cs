// FlaregunBarrelHandle on a Flaregun's barrel: the off hand takes the opened barrel and pushes it shut.
using System.IO;
using FistVR;
using UnityEngine;

public class FlaregunScene : BreakActionScene
{
    public Flaregun Gun;
    public FlaregunBarrelHandle Handle;

    // The prefab: the gun at the origin, its hinge, and the barrel handle 10 cm ahead of the hinge; the gun in the right hand.
    public static FlaregunScene Build()
    {
        FlaregunScene s = new FlaregunScene();
        GameObject root = Host.Build("Flaregun", null, Vector3.zero);
        s.Gun = root.AddComponent<Flaregun>();
        Transform hinge = Host.Build("Hinge", root.transform, Vector3.zero).transform;
        s.Gun.Hinge = hinge;
        s.Gun.HingeAxis = FVRPhysicalObject.Axis.X;
        s.Gun.RotOut = 35f;
        s.Gun.m_hingeState = Flaregun.HingeState.Idle;
        s.Handle = Host.Build("BarrelHandle", hinge, new Vector3(0f, 0f, 0.1f)).AddComponent<FlaregunBarrelHandle>();
        s.Handle.PrimaryObject = s.Gun;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    // The game's own Flaregun opens the breech when its release is worked.
    public void OpenBreech()
    {
        Gun.m_hingeState = Flaregun.HingeState.Open;
        Gun.SetAnimatedComponent(Gun.Hinge, Gun.RotOut, FVRPhysicalObject.InterpStyle.Rotation, Gun.HingeAxis);
    }

    // The game's own Flaregun goes into its Firing state when it fires.
    public void FireFlare()
    {
        Gun.m_hingeState = Flaregun.HingeState.Firing;
    }

    public override string Hinge { get { return string.Format("hinge {0,5:0.0} deg, state {1}, hinge lerp {2:0.00}", HingeAngle, Gun.m_hingeState, Gun.m_hingeLerp); } }

    public override bool Latched { get { return Gun.m_hingeState == Flaregun.HingeState.Idle; } }

    public string Foregrip { get { return (Gun.AltGrip == Handle ? "the barrel handle" : "none") + ", grip functions " + Handle.FunctionalityEnabled; } }

    public float HingeAngle { get { return Host.Angle(Gun.Hinge.localEulerAngles.x); } }

    // The off hand, holding the barrel handle, goes to the point of its arc at that hinge angle.
    public void SwingHandTo(float angle)
    {
        Host.MoveHand(OffHand, Quaternion.AngleAxis(angle, Vector3.right) * new Vector3(0f, 0f, 0.1f));
        Host.Frame();
    }

    // The off hand grabs the open barrel and swings it up along its arc, a step a frame, until it latches.
    public void PushShut(TextWriter log, int steps)
    {
        Host.Grab(OffHand, Handle);
        for (int i = 1; i <= steps && !Latched; i++)
        {
            SwingHandTo(Gun.RotOut * (1f - (float)i / steps));
            log.WriteLine("  hand at {0}: hinge {1,5:0.0} deg, state {2}", Host.Vec(OffHand.Input.Pos), HingeAngle, Gun.m_hingeState);
        }
    }

    [Scenario("FlaregunBarrelHandle")]
    public static void Play(TextWriter log)
    {
        FlaregunScene s = Build();
        log.WriteLine("Breech closed, the gun in the right hand. The left hand takes the barrel handle:");
        Host.Grab(s.OffHand, s.Handle);
        Host.Frame();
        log.WriteLine("  foregrip: {0}", s.Foregrip);
        Host.Release(s.OffHand);
        log.WriteLine("  left hand lets go: foregrip: {0}", s.Foregrip);

        s.FireFlare();
        log.WriteLine("The gun fires: state {0}", s.Gun.m_hingeState);
        Host.Frame();
        log.WriteLine("  next frame the handle takes it over: state {0}, hinge {1:0.0} deg; the barrel falls open under gravity", s.Gun.m_hingeState, s.HingeAngle);
        Host.Frames(log, 45, 15, () => s.Hinge, () => false);

        log.WriteLine("The off hand grabs the barrel handle and pushes it shut:");
        s.PushShut(log, 12);
        Host.Frame();
        log.WriteLine("Latched: hinge {0:0.0} deg, state {1}, foregrip: {2}", s.HingeAngle, s.Gun.m_hingeState, s.Foregrip);
        Host.Release(s.OffHand);

        s.OpenBreech();
        log.WriteLine("Breech released again: the barrel falls open");
        Host.Frames(log, 30, 15, () => s.Hinge, () => false);
        log.WriteLine("The gun hand flicks its wrist, 15 rad/s muzzle-down for 4 frames:");
        s.FlickWrist(log, 15f, 4);
        log.WriteLine("Latched by the flick: hinge {0:0.0} deg, state {1}", s.HingeAngle, s.Gun.m_hingeState);
    }
}

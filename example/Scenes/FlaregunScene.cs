// FlaregunBarrelHandle on a Flaregun's barrel: the off hand takes the opened barrel and pushes it shut.
using System.IO;
using FistVR;
using UnityEngine;

public class FlaregunScene
{
    public Flaregun Gun;
    public FlaregunBarrelHandle Handle;
    public FVRViveHand GunHand, OffHand;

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
        for (int i = 1; i <= steps && Gun.m_hingeState != Flaregun.HingeState.Idle; i++)
        {
            SwingHandTo(Gun.RotOut * (1f - (float)i / steps));
            log.WriteLine("  hand at {0}: hinge {1,5:0.0} deg, state {2}", Host.Vec(OffHand.Input.Pos), HingeAngle, Gun.m_hingeState);
        }
    }

    [Scenario("FlaregunBarrelHandle")]
    public static void Play(TextWriter log)
    {
        FlaregunScene s = Build();
        s.OpenBreech();
        log.WriteLine("Breech released: the barrel falls open under gravity");
        for (int i = 1; i <= 4; i++)
        {
            Host.Frames(15);
            log.WriteLine("  after {0,2} frames: hinge {1,5:0.0} deg, state {2}", i * 15, s.HingeAngle, s.Gun.m_hingeState);
        }
        log.WriteLine("The off hand grabs the barrel handle and pushes it shut:");
        s.PushShut(log, 12);
        log.WriteLine("Latched: hinge {0:0.0} deg, state {1}, foregrip {2}", s.HingeAngle, s.Gun.m_hingeState, s.Gun.AltGrip == s.Handle ? "the barrel handle" : "none");
    }
}

// TopBreakRevolverHelper with TopBreakHingeGrip on a Revolver: the release button or a yank unlocks the barrel, the off hand
// breaks it open (the extractor star ejects the spent cases) and pushes it shut, and released, gravity closes it.
using System.IO;
using System.Reflection;
using FistVR;
using UnityEngine;

public class TopBreakRevolverScene
{
    public Revolver Gun;
    public TopBreakRevolverHelper Helper;
    public TopBreakHingeGrip Grip;
    public Transform Star;
    public FVRViveHand GunHand, OffHand;

    /// <summary>
    /// These are looked up once, by name. A renamed field leaves them null, and the first SetValue
    /// or GetValue throws.
    /// </summary>
    static readonly FieldInfo s_releasePressed = typeof(Revolver).GetField("m_isCylinderReleasePressed", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo s_armRot = typeof(Revolver).GetField("CylinderArmRot", BindingFlags.Instance | BindingFlags.NonPublic);

    // The prefab: the revolver at the origin, the barrel hinge (its CylinderArm) with the six-chamber cylinder, the extractor
    // star and the barrel grip 10 cm ahead of the hinge; the helper on the revolver. Chambers 0-2 hold fired cases, 3-5 live
    // rounds. The gun in the right hand.
    public static TopBreakRevolverScene Build()
    {
        TopBreakRevolverScene s = new TopBreakRevolverScene();
        GameObject root = Host.Build("TopBreakRevolver", null, Vector3.zero);
        s.Gun = root.AddComponent<Revolver>();
        Transform arm = Host.Build("BarrelHinge", root.transform, Vector3.zero).transform;
        s.Gun.CylinderArm = arm;
        s.Gun.Cylinder = Host.Build("Cylinder", arm, new Vector3(0f, 0.015f, -0.04f)).AddComponent<RevolverCylinder>();
        s.Gun.Cylinder.NumChambers = 6;
        s.Gun.Chambers = new FVRFireArmChamber[6];
        for (int i = 0; i < 6; i++)
        {
            // Chambers sit 1.2 cm from the axis, 60 deg apart, with chamber 0 on top. Chamber 1
            // lands at about (0.0104, 0.006).
            Vector3 p = Quaternion.AngleAxis(-60f * i, Vector3.forward) * new Vector3(0f, 0.012f, 0f);
            FVRFireArmChamber c = Host.Build("Chamber" + i, s.Gun.Cylinder.transform, p).AddComponent<FVRFireArmChamber>();
            c.RoundType = FireArmRoundType.a45_LongColt;
            c.Firearm = s.Gun;
            // Each chamber is filled, then the first three are marked fired, which prints as
            // SSSLLL.
            c.Autochamber(FireArmRoundClass.FMJ);
            c.IsSpent = i < 3;
            s.Gun.Chambers[i] = c;
        }
        s.Star = Host.Build("ExtractorStar", s.Gun.Cylinder.transform, Vector3.zero).transform;
        // The 10 cm offset is the radius that ArcPoint and HandAngle assume; moving the grip means
        // changing both.
        s.Grip = Host.Build("BarrelGrip", arm, new Vector3(0f, 0f, 0.1f)).AddComponent<TopBreakHingeGrip>();
        s.Helper = root.AddComponent<TopBreakRevolverHelper>();
        s.Helper.ExtractorStar = s.Star;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    // The gun hand holds its touchpad left (the cylinder release) or lets go; the game's Revolver reads it into m_isCylinderReleasePressed.
    public void SetReleaseButton(bool pressed)
    {
        GunHand.Input.TouchpadPressed = pressed;
        GunHand.Input.TouchpadAxes = pressed ? new Vector2(-1f, 0f) : Vector2.zero;
        // The gun's private flag is written along with the touchpad, so the two agree from this
        // frame on.
        s_releasePressed.SetValue(Gun, pressed);
    }

    // The release pressed for one frame.
    public void PressRelease()
    {
        // The release stays pressed for exactly one frame.
        SetReleaseButton(true);
        Host.Frame();
        SetReleaseButton(false);
    }

    // The point of the barrel grip's arc at that break angle, where the gun is now.
    public Vector3 ArcPoint(float angle) { return Gun.transform.TransformPoint(Quaternion.AngleAxis(angle, Vector3.right) * new Vector3(0f, 0f, 0.1f)); }

    // The off hand's angle below the gun's forward, seen from the hinge.
    public float HandAngle
    {
        get
        {
            // ArcPoint measures from the gun's origin and this angle from the hinge; the two agree
            // because the hinge sits at the origin. A hand at (0, -0.0707, 0.0707) reads 45.
            Vector3 p = Gun.transform.InverseTransformPoint(OffHand.Input.Pos) - Gun.CylinderArm.localPosition;
            return Mathf.Atan2(-p.y, p.z) * Mathf.Rad2Deg;
        }
    }

    // The off hand, holding the barrel grip, goes along the grip's arc to that break angle, at most maxStep degrees a frame.
    public void SwingHandTo(float angle, float maxStep = 5f)
    {
        float from = HandAngle;
        // Steps are even and there is at least one frame. Going from 0 to 25 deg at 5 gives five
        // frames; going from 8 back to 0 gives two.
        int n = Mathf.Max(1, (int)System.Math.Ceiling(Mathf.Abs(angle - from) / maxStep));
        for (int k = 1; k <= n; k++)
        {
            // The angle is interpolated, not the position, so the hand keeps to the 10 cm arc.
            Host.MoveHand(OffHand, ArcPoint(from + (angle - from) * k / n));
            Host.Frame();
        }
    }

    // The off hand jerks down (the gun's down) at that speed for one frame.
    public void Yank(float speed)
    {
        // The hand moves speed × FrameTime in one frame, so for that frame its velocity is speed
        // along the gun's down.
        Host.MoveHand(OffHand, OffHand.Input.Pos - Gun.transform.up * speed * Host.FrameTime);
        Host.Frame();
    }

    // The gun hand raises the muzzle that many degrees (the game turns the gun with its hand); the off hand goes along.
    public void PointGun(float pitchUp)
    {
        // The off hand keeps its gun-local point, so raising the gun does not drag the barrel
        // grip.
        Vector3 offHandLocal = Gun.transform.InverseTransformPoint(OffHand.Input.Pos);
        // The rotation is set, not added, so PointGun(0) brings the gun back level. A negative
        // turn about X lifts +z, the muzzle.
        Gun.transform.rotation = Quaternion.AngleAxis(-pitchUp, Vector3.right);
        Host.MoveHand(OffHand, Gun.transform.TransformPoint(offHandLocal));
    }

    // The player turns the open cylinder by hand to that angle (the game's cylinder spin).
    public void SpinCylinder(float deg) { Gun.Cylinder.transform.localEulerAngles = new Vector3(0f, 0f, -deg); }

    // The game's Revolver swings its arm shut at the closing speed (deg/s) asked of it this frame.
    public void GameSwingsArm()
    {
        // Max(0) keeps the arm from swinging past shut.
        float angle = Mathf.Max(0f, Host.Angle(Gun.CylinderArm.localEulerAngles.x) - Gun.m_cylinderCloseVel * Time.deltaTime);
        // The requested speed is consumed here, so each frame's request moves the arm only once.
        Gun.m_cylinderCloseVel = 0f;
        // CylinderArmRot is kept equal to the transform's angle.
        s_armRot.SetValue(Gun, angle);
        Gun.CylinderArm.localEulerAngles = new Vector3(angle, 0f, 0f);
    }

    // Frames with the barrel left to itself (the game swinging the arm), printed every step frames, until it locks.
    public void FallShut(TextWriter log, int frames, int step)
    {
        // The loop stops on the frame the barrel locks, even before the frame count runs out.
        for (int i = 1; i <= frames && !Gun.isCylinderArmLocked; i++)
        {
            Host.Frame();
            // The speed is read before GameSwingsArm clears it.
            float vel = Gun.m_cylinderCloseVel;
            GameSwingsArm();
            // A line is printed every step frames, and always on the frame the barrel locks.
            if (i % step == 0 || Gun.isCylinderArmLocked) log.WriteLine("  after {0,2} frames: closing at {1,5:0.0} deg/s, {2}", i, vel, State);
        }
    }

    public float ArmAngle { get { return Host.Angle(Gun.CylinderArm.localEulerAngles.x); } }

    public float ArmRot { get { return (float)s_armRot.GetValue(Gun); } }

    public string Chambers
    {
        get
        {
            string c = "";
            // Empty is tested first, so an empty chamber prints - whatever its spent flag says.
            for (int i = 0; i < 6; i++) c += !Gun.Chambers[i].IsFull ? "-" : Gun.Chambers[i].IsSpent ? "S" : "L";
            return c;
        }
    }

    public string State
    {
        get
        {
            return string.Format("locked {0}, arm {1,4:0.0} deg (CylinderArmRot {2,4:0.0}), star z {3:0.000}, chambers {4}, grip held {5}", Gun.isCylinderArmLocked, ArmAngle, ArmRot, Star.localPosition.z, Chambers, Grip.IsHeld);
        }
    }

    [Scenario("TopBreakRevolverHelper")]
    [Scenario("TopBreakHingeGrip")]
    public static void Play(TextWriter log)
    {
        TopBreakRevolverScene s = Build();
        Host.Frame();
        log.WriteLine("Level, in the right hand (chambers: S fired case, L live round, - empty): {0}", s.State);
        Host.Grab(s.OffHand, s.Grip);
        s.SwingHandTo(8f);
        log.WriteLine("The left hand takes the barrel grip and pulls it gently down (8 deg): {0}", s.State);
        // The hand returns to level first, so the yank starts from the closed barrel.
        s.SwingHandTo(0f);
        s.Yank(2.7f);
        log.WriteLine("The left hand yanks it down (2.7 m/s): {0}", s.State);
        Host.Frame();
        log.WriteLine("  next frame the barrel follows the hand: {0}", s.State);
        log.WriteLine("The left hand breaks it open:");
        foreach (float a in new float[] { 25f, 35f, 39f, 45f, 55f })
        {
            s.SwingHandTo(a);
            log.WriteLine("  hand at {0,2:0} deg: {1}", a, s.State);
        }
        s.SpinCylinder(70f);
        log.WriteLine("The player turns the open cylinder to 70 deg (chamber {0} nearest) and the left hand pushes the barrel shut:", s.Gun.Cylinder.GetClosestChamberIndex());
        foreach (float a in new float[] { 30f, 15f, 5f, 0f })
        {
            s.SwingHandTo(a);
            log.WriteLine("  hand at {0,2:0} deg: {1}", a, s.State);
        }
        log.WriteLine("  current chamber {0}, cylinder turned to {1:0.0} deg", s.Gun.CurChamber, -Host.Angle(s.Gun.Cylinder.transform.localEulerAngles.z));

        s.PointGun(60f);
        s.PressRelease();
        log.WriteLine("Muzzle raised 60 deg; the gun hand presses the cylinder release: {0}", s.State);
        s.SwingHandTo(45f);
        log.WriteLine("With the gun pointing up, the left hand breaks it past the cam: {0}", s.State);

        s.PointGun(0f);
        Host.Frame();
        log.WriteLine("The gun lowered level, barrel still broken: {0}", s.State);
        Host.MoveHand(s.OffHand, s.OffHand.Input.Pos + new Vector3(-0.5f, 0f, 0f));
        Host.Frame();
        log.WriteLine("The left hand drifts 0.5 m away: grip held {0}; left to itself, gravity closes the barrel:", s.Grip.IsHeld);
        s.FallShut(log, 200, 15);

        Host.Grab(s.OffHand, s.Grip);
        s.Helper.ExtractorStar = null;
        // All six chambers are refilled, then every one is marked fired.
        foreach (FVRFireArmChamber c in s.Gun.Chambers) { c.Autochamber(FireArmRoundClass.FMJ); c.IsSpent = true; }
        s.PressRelease();
        s.SwingHandTo(45f);
        log.WriteLine("Without the (optional) extractor star, six fired cases; released, the left hand breaks it past the cam: {0}", s.State);
        // At 1 deg a frame, closing from 45 deg takes 45 frames.
        s.SwingHandTo(0f, 1f);
        log.WriteLine("The left hand closes it slowly, 1 deg a frame: {0}", s.State);
        Host.Release(s.OffHand);
        Host.Frame();
        s.PointGun(60f);
        s.PressRelease();
        log.WriteLine("The left hand lets go, the muzzle raised 60 deg; the gun hand presses the release: {0}", s.State);
        // FallShut stops early if the barrel locks within the 30 frames.
        s.FallShut(log, 30, 15);
    }
}

// LeverActionRifleHelper and LeverActionDustCover on a LeverActionFirearm: the thumb works the hammer and the safety
// latch, the fore hand throws the lever, the lever or a tap of the hand opens the dust cover.
using System.IO;
using FistVR;
using UnityEngine;

public class LeverActionScene
{
    public LeverActionFirearm Gun;
    public LeverActionRifleHelper Helper;
    public LeverActionDustCover Cover;
    public Transform Hammer, Latch;
    public FVRViveHand GunHand, OffHand;
    public int ShotsFired;

    public static readonly Vector2 Down = new Vector2(0f, -1f), Up = new Vector2(0f, 1f);
    const float ForeGripZ = 0.35f;

    // The prefab: the rifle at the origin with its hammer, safety latch, dust cover and fore grip 35 cm ahead; the vanilla
    // lever speed of 700 deg/s. The rifle in the right hand, the left hand on the fore grip.
    public static LeverActionScene Build()
    {
        LeverActionScene s = new LeverActionScene();
        GameObject root = Host.Build("LeverRifle", null, Vector3.zero);
        s.Gun = root.AddComponent<LeverActionFirearm>();
        s.Gun.LeverAngleRange = new Vector2(-68f, 0f);
        s.Gun.m_leverRotSpeed = 700f;
        s.Hammer = Host.Build("Hammer", root.transform, new Vector3(0f, 0.03f, -0.02f)).transform;
        s.Gun.Hammer = s.Hammer;
        s.Gun.ForeGrip = Host.Build("ForeGrip", root.transform, new Vector3(0f, 0f, ForeGripZ)).AddComponent<FVRAlternateGrip>();
        s.Gun.ForeGrip.PrimaryObject = s.Gun;
        s.Latch = Host.Build("SafetyLatch", root.transform, new Vector3(0.01f, 0.02f, -0.01f)).transform;
        s.Helper = root.AddComponent<LeverActionRifleHelper>();
        s.Helper.SafetyLatch = s.Latch;
        s.Cover = Host.Build("DustCover", root.transform, new Vector3(0f, 0.035f, 0.05f)).AddComponent<LeverActionDustCover>();
        s.Cover.IsSimpleInteract = true;
        s.Cover.Mode = LeverActionDustCover.CoverInterpMode.Rotate;
        s.Cover.MotionAxis = LeverActionDustCover.CoverAxis.X;
        s.Cover.ClosedVal = 0f;
        s.Cover.OpenVal = -80f;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        s.GrabForeGrip();
        return s;
    }

    // The left hand takes the fore grip; the game takes the distance between the grips as the lever's rest.
    public void GrabForeGrip()
    {
        Host.Grab(OffHand, Gun.ForeGrip);
        Gun.curDistanceBetweenGrips = Gun.lastDistanceBetweenGrips = Vector3.Distance(GunHand.Input.Pos, OffHand.Input.Pos);
    }

    // The game's own LeverActionFirearm, each frame before the scripts: the trigger fires a cocked hammer once it has come up
    // since the grab; the lever turns toward its target at m_leverRotSpeed and cocks the hammer when thrown fully open;
    // squeezing the fore grip toward the grip hand gives the racking displacement and the vanilla lever target.
    void GameLeverAction()
    {
        if (!Gun.m_hasTriggeredUpSinceBegin && GunHand.Input.TriggerFloat < 0.15f) Gun.m_hasTriggeredUpSinceBegin = true;
        if (Gun.m_hasTriggeredUpSinceBegin && GunHand.Input.TriggerDown && Gun.m_isHammerCocked)
        {
            Gun.m_isHammerCocked = false;
            ShotsFired++;
        }
        Gun.m_curLeverRot = Mathf.MoveTowards(Gun.m_curLeverRot, Gun.m_tarLeverRot, Host.FrameTime * Gun.m_leverRotSpeed);
        float open = Mathf.InverseLerp(Gun.LeverAngleRange.y, Gun.LeverAngleRange.x, Gun.m_curLeverRot);
        LeverActionFirearm.ZPos pos = open < 0.05f ? LeverActionFirearm.ZPos.Rear : open > 0.95f ? LeverActionFirearm.ZPos.Forward : LeverActionFirearm.ZPos.Middle;
        if (pos == LeverActionFirearm.ZPos.Forward && Gun.m_curLeverPos != pos) Gun.m_isHammerCocked = true;
        Gun.m_curLeverPos = pos;
        if (Gun.ForeGrip.m_hand != null)
        {
            Gun.curDistanceBetweenGrips = Vector3.Distance(GunHand.Input.Pos, OffHand.Input.Pos);
            Gun.m_rackingDisplacement = Mathf.Clamp(Gun.lastDistanceBetweenGrips - Gun.curDistanceBetweenGrips, 0f, 0.04f);
            Gun.m_tarLeverRot = Mathf.Lerp(Gun.LeverAngleRange.y, Gun.LeverAngleRange.x, Gun.m_rackingDisplacement / 0.04f);
        }
    }

    // The game's lever action, then a frame of the scripts (the game reads the buttons set for this frame, which the
    // host clears at the frame's end).
    public void Frame()
    {
        GameLeverAction();
        Host.Frame();
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++) Frame();
    }

    // The thumb presses the touchpad in a direction for n frames, then lets go.
    public void PressTouchpad(Vector2 dir, int frames)
    {
        GunHand.Input.TouchpadAxes = dir;
        GunHand.Input.TouchpadDown = GunHand.Input.TouchpadPressed = true;
        Frames(frames);
        GunHand.Input.TouchpadPressed = false;
        GunHand.Input.TouchpadUp = true;
        Frame();
    }

    public void TapTouchpad(Vector2 dir) { PressTouchpad(dir, 1); }

    // In streamlined controls the safety is the AX button.
    public void PressAX()
    {
        GunHand.Input.AXButtonDown = true;
        Frame();
    }

    // The trigger finger pulls and lets go.
    public void PullTrigger()
    {
        GunHand.Input.TriggerFloat = 1f;
        GunHand.Input.TriggerDown = GunHand.Input.TriggerPressed = true;
        Frame();
        GunHand.Input.TriggerFloat = 0f;
        GunHand.Input.TriggerPressed = false;
        Frame();
    }

    // The fore hand goes to squeeze metres nearer the grip hand than its rest, over one frame.
    public void Squeeze(float squeeze)
    {
        Host.MoveHand(OffHand, new Vector3(0f, 0f, ForeGripZ - squeeze));
        Frame();
    }

    // The left hand lets go of the fore grip, taps the dust cover, and takes the fore grip again.
    public void TapCover()
    {
        Host.Release(OffHand);
        Host.Tap(OffHand, Cover);
        Frame();
        GrabForeGrip();
    }

    public float HammerAngle { get { return Host.Angle(Hammer.localEulerAngles.x); } }
    public float LatchAngle { get { return Host.Angle(Latch.localEulerAngles.z); } }
    public float CoverAngle { get { return Host.Angle(Cover.transform.localEulerAngles.x); } }

    string State()
    {
        return string.Format("hammer {0,5:0.0} deg (cocked {1}), lever {2,5:0.0} deg ({3}), latch {4,4:0.0} deg, shots {5}",
            HammerAngle, Gun.m_isHammerCocked, Gun.m_curLeverRot, Gun.m_curLeverPos, LatchAngle, ShotsFired);
    }

    [Scenario("LeverActionRifleHelper")]
    public static void PlayHelper(TextWriter log)
    {
        LeverActionScene s = Build();
        log.WriteLine("Awake: the helper took the hammer over (firearm.Hammer {0}, helper.Hammer {1}); lever speed 700 -> {2} deg/s",
            s.Gun.Hammer == null ? "none" : s.Gun.Hammer.name, s.Helper.Hammer.name, s.Gun.m_leverRotSpeed);

        log.WriteLine("Hammer: the thumb taps the touchpad down");
        s.TapTouchpad(Down);
        s.Frame();
        log.WriteLine("  tap:                 {0}", s.State());
        s.PullTrigger();
        s.Squeeze(0.03f);
        s.Frames(5);
        log.WriteLine("  half-cock: trigger pulled (trigger-up flag {0}), fore hand squeezed 3 cm: {1}", s.Gun.m_hasTriggeredUpSinceBegin, s.State());
        s.Squeeze(0f);
        s.TapTouchpad(Down);
        s.Frame();
        log.WriteLine("  tap:                 {0}", s.State());
        s.PressTouchpad(Down, 36);
        log.WriteLine("  held down 0.4 s:     {0}", s.State());

        log.WriteLine("Lever throw: the fore hand squeezes quickly toward the grip hand");
        s.Squeeze(0.013f);
        log.WriteLine("  1.3 cm: target {0:0.0} deg (vanilla stroke of 4 cm: {1:0.0})", s.Gun.m_tarLeverRot, Mathf.Lerp(0f, -68f, 0.013f / 0.04f));
        for (int i = 1; i <= 3; i++)
        {
            s.Frame();
            log.WriteLine("  frame {0}:             {1}", i, s.State());
        }
        s.Frames(6);
        log.WriteLine("  settled:             {0}", s.State());
        s.Squeeze(0.026f);
        s.Frames(10);
        log.WriteLine("  2.6 cm, thrown open: {0}", s.State());
        s.TapTouchpad(Up);
        log.WriteLine("  safety tapped up with the lever open (refused): {0}", s.State());
        s.Squeeze(0f);
        s.Frames(20);
        log.WriteLine("  fore hand back:      {0}", s.State());

        log.WriteLine("Safety: the thumb taps the touchpad up");
        s.TapTouchpad(Up);
        log.WriteLine("  tap, latch turning:  {0}", s.State());
        s.Frames(2);
        log.WriteLine("  2 frames later:      {0}", s.State());
        s.PullTrigger();
        s.Squeeze(0.03f);
        s.Frames(5);
        log.WriteLine("  safe: trigger pulled (trigger-up flag {0}), fore hand squeezed 3 cm: {1}", s.Gun.m_hasTriggeredUpSinceBegin, s.State());
        s.Squeeze(0f);
        s.PressTouchpad(Down, 36);
        log.WriteLine("  safe, thumb held down 0.4 s (decocks): {0}", s.State());
        s.TapTouchpad(Down);
        s.Frame();
        log.WriteLine("  safe, tap down (refused): {0}", s.State());
        s.TapTouchpad(Up);
        s.Frames(3);
        log.WriteLine("  tap up again:        {0}", s.State());

        log.WriteLine("Deliberate-movement gate, from battery");
        for (int i = 1; i <= 10; i++) s.Squeeze(0.001f * i);
        log.WriteLine("  creeps 1 cm at 1 mm a frame (0.09 m/s): displacement {0:0.000}, target {1:0.0} deg", s.Gun.m_rackingDisplacement, s.Gun.m_tarLeverRot);
        s.Squeeze(0.014f);
        log.WriteLine("  then 4 mm in one frame (0.36 m/s):      displacement {0:0.000}, target {1:0.0} deg", s.Gun.m_rackingDisplacement, s.Gun.m_tarLeverRot);
        s.Squeeze(0.022f);
        log.WriteLine("  then 8 mm in one frame (0.72 m/s):      displacement {0:0.000}, target {1:0.0} deg", s.Gun.m_rackingDisplacement, s.Gun.m_tarLeverRot);

        s.Squeeze(0f);
        s.Frames(20);

        log.WriteLine("The lever thrown and closed cocks the hammer; firing drops it, and it then follows the lever");
        s.Squeeze(0.03f);
        s.Frames(15);
        s.Squeeze(0f);
        s.Frames(20);
        log.WriteLine("  cycled:              {0}", s.State());
        s.PullTrigger();
        log.WriteLine("  trigger pulled:      {0}", s.State());
        s.Frame();
        log.WriteLine("  a frame later:       {0}", s.State());
    }

    [Scenario("LeverActionDustCover")]
    public static void PlayDustCover(TextWriter log)
    {
        LeverActionScene s = Build();
        log.WriteLine("Awake: cover found its rifle {0}, closed at {1:0.0} deg", s.Cover.Firearm.name, s.CoverAngle);
        log.WriteLine("The fore hand throws the lever open:");
        s.Squeeze(0.026f);
        for (int i = 1; i <= 8; i++)
        {
            s.Frame();
            log.WriteLine("  lever {0,5:0.0} deg ({1}): cover {2,6:0.0} deg", s.Gun.m_curLeverRot, s.Gun.m_curLeverPos, s.CoverAngle);
        }
        s.Frames(10);
        log.WriteLine("The hand lets go of the fore grip and taps the cover, the lever open ({0}):", s.Gun.m_curLeverPos);
        s.TapCover();
        log.WriteLine("  cover {0:0.0} deg (stays open)", s.CoverAngle);
        s.Frames(25);
        log.WriteLine("The lever closed ({0}, {1:0.0} deg), the hand taps the cover:", s.Gun.m_curLeverPos, s.Gun.m_curLeverRot);
        s.TapCover();
        for (int i = 0; i < 5 && s.CoverAngle < 0f; i++)
        {
            log.WriteLine("  cover {0,6:0.0} deg", s.CoverAngle);
            s.Frames(3);
        }
        log.WriteLine("  cover {0,6:0.0} deg: closed", s.CoverAngle);
        log.WriteLine("A tap on the closed cover:");
        s.TapCover();
        s.Frames(5);
        log.WriteLine("  cover {0,6:0.0} deg: open", s.CoverAngle);
    }
}

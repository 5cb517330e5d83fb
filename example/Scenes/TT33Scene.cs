// TT33HalfCockSafety on a TT-33 Handgun: the gun hand's thumb works the hammer's half-cock notch; the off hand works the slide.
using System.IO;
using System.Reflection;
using FistVR;
using UnityEngine;

public class TT33Scene
{
    /// <summary>
    /// Local z units per second. From the rear stop at -0.08, the spring brings the slide home in
    /// 0.08 s.
    /// </summary>
    public const float SlideSpringSpeed = 1f;

    public Handgun Gun;
    public TT33HalfCockSafety HalfCock;
    public FVRViveHand GunHand, OffHand;

    // The prefab: the gun at the origin, its slide running from z 0 back to z -0.08, a hammer turning about X
    // (0 down, 60 back), a manual safety that needs a cocked hammer, kept in step with half-cock; the gun in the right hand.
    public static TT33Scene Build()
    {
        TT33Scene s = new TT33Scene();
        GameObject root = Host.Build("TT33", null, Vector3.zero);
        s.Gun = root.AddComponent<Handgun>();
        s.Gun.Slide = Host.Build("Slide", root.transform, Vector3.zero).AddComponent<HandgunSlide>();
        s.Gun.Slide.Point_Slide_Forward = Host.Build("Point_Slide_Forward", root.transform, Vector3.zero).transform;
        s.Gun.Slide.Point_Slide_Rear = Host.Build("Point_Slide_Rear", root.transform, new Vector3(0f, 0f, -0.08f)).transform;
        s.Gun.Hammer = Host.Build("Hammer", root.transform, new Vector3(0f, 0.02f, -0.07f)).transform;
        s.Gun.Trigger = Host.Build("Trigger", root.transform, new Vector3(0f, -0.02f, -0.03f)).transform;
        s.Gun.HammerAxis = FVRPhysicalObject.Axis.X;
        s.Gun.TriggerAxis = FVRPhysicalObject.Axis.X;
        s.Gun.HammerForward = 0f;
        s.Gun.HammerRearward = 60f;
        s.Gun.TriggerUnheld = 0f;
        s.Gun.HasSafety = true;
        s.Gun.DoesSafetyRequireCockedHammer = true;
        s.HalfCock = root.AddComponent<TT33HalfCockSafety>();
        s.HalfCock.Hammer_Rot_Halfcocked = 25f;
        s.HalfCock.SyncManualSafetyWithHalfCock = true;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    // The gun's private hammer and slide-lock flags, as the script sets them by reflection.
    public static bool Private(Handgun gun, string field)
    {
        // The flags are read by name. A renamed field makes GetField return null and this line
        // throw, and a field that is not a bool fails the cast.
        return (bool)typeof(Handgun).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gun);
    }

    public bool HammerCocked { get { return Private(Gun, "m_isHammerCocked"); } }
    public bool SlideLocked { get { return Private(Gun, "m_isSlideLockMechanismEngaged"); } }
    public float HammerAngle { get { return Host.Angle(Gun.Hammer.localEulerAngles.x); } }
    public float SlideZ { get { return Gun.Slide.transform.localPosition.z; } }

    // The game's HandgunSlide, once a frame: held still by the slide-lock mechanism, else it follows the hand holding it,
    // else its spring returns it forward unless the slide catch holds it back; reaching the rear cocks the hammer.
    public static void MoveSlide(Handgun gun)
    {
        HandgunSlide slide = gun.Slide;
        float fwd = slide.Point_Slide_Forward.localPosition.z;
        float rear = slide.Point_Slide_Rear.localPosition.z;
        float z = slide.transform.localPosition.z;
        float target;
        // The slide lock freezes the slide wherever it stands, mid-travel included, even while a
        // hand holds it.
        if (Private(gun, "m_isSlideLockMechanismEngaged")) target = z;
        else if (slide.IsHeld) target = Mathf.Clamp(gun.transform.InverseTransformPoint(slide.m_hand.Input.Pos).z, rear, fwd);
        else if (gun.IsSlideCatchEngaged() && z <= rear + 0.001f) target = z;
        else target = Mathf.MoveTowards(z, fwd, SlideSpringSpeed * Host.FrameTime);
        // Speed is the step divided by the frame time. A 1 cm pull in a 1/90 s frame gives -0.9,
        // negative while moving back.
        slide.m_slideSpeed = (target - z) / Host.FrameTime;
        slide.transform.localPosition = new Vector3(0f, 0f, target);
        // LastPos takes the old position before CurPos changes, so the check below catches the
        // frame the slide arrives at the rear.
        slide.LastPos = slide.CurPos;
        if (target >= fwd - 0.0001f) slide.CurPos = HandgunSlide.SlidePos.Forward;
        else if (target <= rear + 0.0001f) slide.CurPos = HandgunSlide.SlidePos.Rear;
        else slide.CurPos = HandgunSlide.SlidePos.ForwardToMid;
        // The hammer is cocked once, on arrival, not on every frame the slide rests at the rear.
        if (slide.CurPos == HandgunSlide.SlidePos.Rear && slide.LastPos != HandgunSlide.SlidePos.Rear) gun.CockHammer(false);
    }

    public void Frame()
    {
        // The slide moves first, so everything run by Host.Frame sees this frame's slide position.
        MoveSlide(Gun);
        Host.Frame();
    }

    // Streamlined controls: a short click of the touchpad.
    public void Click()
    {
        GunHand.IsInStreamlinedMode = true;
        GunHand.Input.TouchpadDown = GunHand.Input.TouchpadPressed = true;
        Frame();
        GunHand.Input.TouchpadPressed = false;
        GunHand.Input.TouchpadUp = true;
        Frame();
    }

    // Streamlined controls: the touchpad held down for half a second.
    public void LongPress()
    {
        GunHand.IsInStreamlinedMode = true;
        GunHand.Input.TouchpadDown = GunHand.Input.TouchpadPressed = true;
        // Forty-five frames make the half second, so a frame here is 1/90 s.
        for (int i = 0; i < 45; i++) Frame();
        GunHand.Input.TouchpadPressed = false;
        GunHand.Input.TouchpadUp = true;
        Frame();
    }

    // Classic controls: the thumb lands on the touchpad at (x, ys[0]), slides through the other heights a frame each, and
    // lifts; the trigger finger meanwhile at trigger.
    public void Swipe(float x, float trigger, params float[] ys)
    {
        GunHand.IsInStreamlinedMode = false;
        GunHand.Input.TriggerFloat = trigger;
        // The thumb lands at the first height, so ys needs at least one value or this throws.
        GunHand.Input.TouchpadAxes = new Vector2(x, ys[0]);
        GunHand.Input.TouchpadDown = GunHand.Input.TouchpadPressed = true;
        Frame();
        for (int i = 1; i < ys.Length; i++)
        {
            GunHand.Input.TouchpadAxes = new Vector2(x, ys[i]);
            Frame();
        }
        GunHand.Input.TouchpadPressed = false;
        GunHand.Input.TouchpadUp = true;
        Frame();
        // Trigger and thumb return to rest, so the next swipe or click starts from nothing held.
        GunHand.Input.TriggerFloat = 0f;
        GunHand.Input.TouchpadAxes = Vector2.zero;
    }

    // The off hand takes the slide and draws it back by dz a centimetre a frame, holding on unless let go.
    public void PullSlide(float dz, bool letGo)
    {
        Host.Grab(OffHand, Gun.Slide);
        Vector3 start = OffHand.Input.Pos;
        // The 0.1 mm slack lets the summed 0.01 steps reach dz despite float rounding. For dz 0.03
        // that gives three frames, at 1, 2 and 3 cm.
        for (float d = 0.01f; d <= dz + 0.0001f; d += 0.01f)
        {
            Host.MoveHand(OffHand, start - new Vector3(0f, 0f, d));
            Frame();
        }
        if (letGo)
        {
            Host.Release(OffHand);
            // Ten frames at 1/90 s are 0.11 s, longer than the spring's 0.08 s full return.
            for (int i = 0; i < 10; i++) Frame();
        }
    }

    // The trigger pulled on an empty chamber: the game's Handgun lets a cocked hammer fall.
    public void DryFire()
    {
        GunHand.Input.TriggerFloat = 1f;
        GunHand.Input.TriggerDown = GunHand.Input.TriggerPressed = true;
        // Only a cocked hammer falls. With the hammer already down, the pull leaves it as it is.
        if (HammerCocked) Gun.DeCockHammer(false, true);
        Frame();
        GunHand.Input.TriggerFloat = 0f;
        GunHand.Input.TriggerPressed = false;
        Frame();
    }

    public void Print(TextWriter log, string what)
    {
        log.WriteLine("  {0,-34} {1,-9} hammer {2,4:0} deg, cocked {3,-5}, slide lock {4,-5}, safety {5,-5}, slide z {6:0.000}",
            what + ":", HalfCock.CurrentState, HammerAngle, HammerCocked, SlideLocked, Gun.m_isSafetyEngaged, SlideZ);
    }

    [Scenario("TT33HalfCockSafety")]
    public static void Play(TextWriter log)
    {
        TT33Scene s = Build();
        // The prefab value is printed as a literal because Build set it before Activate; the
        // second value is whatever stands after Awake.
        log.WriteLine("Prefab safety needs a cocked hammer: True; after Awake: {0}", s.Gun.DoesSafetyRequireCockedHammer);
        s.Print(log, "in the hand");
        log.WriteLine("Streamlined: clicks of the touchpad step the hammer, a long press lets it down");
        s.Click(); s.Print(log, "click");
        s.Click(); s.Print(log, "click");
        s.Click(); s.Print(log, "click");
        s.LongPress(); s.Print(log, "long press");
        log.WriteLine("Classic: a swipe down on the touchpad's right edge cocks, a swipe up with the trigger held lets down");
        s.Swipe(0.8f, 0f, 0.3f, 0.1f); s.Print(log, "swipe down 0.3 -> 0.1");
        s.Swipe(0.8f, 0f, 0.3f, 0.1f, -0.1f); s.Print(log, "swipe down again");
        s.Swipe(0.8f, 0f, -0.2f, 0f, 0.2f); s.Print(log, "swipe up, trigger off");
        s.Swipe(0.8f, 0.5f, -0.2f, 0f); s.Print(log, "swipe up 0.2, trigger on");
        s.Swipe(0.8f, 0.5f, -0.2f, 0f, 0.2f); s.Print(log, "swipe up 0.4, trigger on");
        log.WriteLine("Half-cock locks the slide");
        // The hand keeps hold, so the slide sits 2 cm back, held, when half-cock is engaged.
        s.PullSlide(0.02f, false); s.Print(log, "off hand draws the slide 2 cm");
        s.Click(); s.Print(log, "click to half-cock");
        log.WriteLine("  slide still in the off hand: {0}, CurPos {1}", s.Gun.Slide.IsHeld, s.Gun.Slide.CurPos);
        // The hand starts from its 2 cm mark, so it ends 5 cm back whether or not the slide
        // followed.
        s.PullSlide(0.03f, true); s.Print(log, "off hand tries to draw it 3 cm");
        s.LongPress(); s.Print(log, "long press");
        log.WriteLine("Following the gun's own hammer");
        // A full 8 cm draw reaches the rear stop, where MoveSlide cocks the hammer.
        s.PullSlide(0.08f, true); s.Print(log, "slide racked: the gun cocks");
        s.DryFire(); s.Print(log, "dry fire: the hammer falls");
        s.Click(); s.Print(log, "click to half-cock");
        // Disabling and then enabling while half-cocked shows what the script undoes and what it
        // reapplies.
        s.HalfCock.enabled = false;
        log.WriteLine("Script disabled: safety needs a cocked hammer again: {0}, slide lock {1}", s.Gun.DoesSafetyRequireCockedHammer, s.SlideLocked);
        s.HalfCock.enabled = true;
        log.WriteLine("Script enabled again, still half-cocked: safety needs a cocked hammer: {0}, slide lock {1}", s.Gun.DoesSafetyRequireCockedHammer, s.SlideLocked);
    }
}

// The single-action revolver, built once for its three scripts: SingleActionPhysicalEnhancer on the revolver,
// ManualRevolverEjectorRod on its ejector rod, ManualCylinderIndex as a grip on its cylinder.
using System.IO;
using FistVR;
using UnityEngine;

public class SingleActionRevolverScene
{
    // The prefab's layout in the revolver's frame (x right, y up, z to the muzzle), the grip at the origin.
    public static readonly Vector3 CylinderPos = new Vector3(0f, 0.05f, 0.03f);
    public const float ChamberRadius = 0.013f;
    public static readonly Vector3 GatePos = new Vector3(0.013f, 0.05f, 0.005f);
    public static readonly Vector3 RodPos = new Vector3(0.013f, 0.035f, 0.08f);
    public const float RodTravel = 0.04f;
    public static readonly Vector3 OffHandRest = new Vector3(0.2f, 0.05f, 0f);

    public SingleActionRevolver Revolver;
    public Transform Gate, Rod, PointRodRearward;
    public Collider OriginalRodCollider;
    public SingleActionRevolverCylinder Cylinder;
    public SingleActionPhysicalEnhancer Enhancer;
    public FVRInteractiveObject RodHandle;   // a ManualRevolverEjectorRod
    public FVRAlternateGrip CylinderGrip;   // a ManualCylinderIndex
    public FVRViveHand GunHand, OffHand;

    // The revolver, still inactive: loading gate, the original ejector rod, and a cylinder of six loaded chambers,
    // chamber i at (i+1)*60 deg around its axis, so that chamber 5, before CurChamber 0, sits at the gate (+x); a fired case in it.
    static SingleActionRevolverScene BuildRevolver()
    {
        SingleActionRevolverScene s = new SingleActionRevolverScene();
        GameObject root = Host.Build("SingleActionRevolver", null, Vector3.zero);
        s.Revolver = root.AddComponent<SingleActionRevolver>();
        s.Gate = Host.Build("LoadingGate", root.transform, GatePos).transform;
        GameObject rod = Host.Build("EjectorRod", root.transform, RodPos);
        rod.AddComponent<SingleActionEjectorRod>();
        BoxCollider rodCollider = rod.AddComponent<BoxCollider>();
        rodCollider.size = new Vector3(0.005f, 0.005f, 0.05f);
        s.OriginalRodCollider = rodCollider;
        s.Rod = rod.transform;
        s.Cylinder = Host.Build("Cylinder", root.transform, CylinderPos).AddComponent<SingleActionRevolverCylinder>();
        s.Cylinder.NumChambers = 6;
        s.Cylinder.Chambers = new FVRFireArmChamber[6];
        for (int i = 0; i < 6; i++)
        {
            Vector3 pos = Quaternion.Euler(0f, 0f, (i + 1) * 60f) * Vector3.right * ChamberRadius;
            FVRFireArmChamber c = Host.Build("Chamber" + i, s.Cylinder.transform, pos).AddComponent<FVRFireArmChamber>();
            c.ProxyRound = Host.Build("ProxyRound", c.transform, Vector3.zero).transform;
            c.Autochamber(FireArmRoundClass.FMJ);
            s.Cylinder.Chambers[i] = c;
        }
        s.Revolver.LoadingGate = s.Gate;
        s.Revolver.EjectorRod = s.Rod;
        s.Revolver.Cylinder = s.Cylinder;
        // The enhancer clamps the rod's z between these two in this order, so its prefab has the rearward stop at the larger z.
        s.Revolver.EjectorRod_Pos_Forward = RodPos;
        s.Revolver.EjectorRod_Pos_Rearward = RodPos + new Vector3(0f, 0f, RodTravel);
        s.ChamberAtGate.IsSpent = true;
        return s;
    }

    // Wakes the revolver; the right hand holds it, the left rests beside it.
    void Finish()
    {
        Host.Activate(Revolver.gameObject);
        GunHand = Host.MakeHand("RightHand", true);
        OffHand = Host.MakeHand("LeftHand", false);
        Host.MoveHand(OffHand, OffHandRest);
        Host.Grab(GunHand, Revolver);
    }

    public static SingleActionRevolverScene BuildEnhanced()
    {
        SingleActionRevolverScene s = BuildRevolver();
        s.Enhancer = s.Revolver.gameObject.AddComponent<SingleActionPhysicalEnhancer>();
        s.Finish();
        return s;
    }

    // The separate rod: its handle rides on the rod, which travels back from Point_Rod_Forward to Point_Rod_Rearward.
    public static SingleActionRevolverScene BuildWithEjectorRod()
    {
        SingleActionRevolverScene s = BuildRevolver();
        Transform root = s.Revolver.transform;
        s.PointRodRearward = Host.Build("Point_Rod_Rearward", root, RodPos - new Vector3(0f, 0f, RodTravel)).transform;
        s.RodHandle = (FVRInteractiveObject)AddInternal(Host.Build("RodHandle", s.Rod, Vector3.zero), "ManualRevolverEjectorRod");
        SetField(s.RodHandle, "Revolver", s.Revolver);
        SetField(s.RodHandle, "EjectorRod", s.Rod);
        SetField(s.RodHandle, "Point_Rod_Forward", Host.Build("Point_Rod_Forward", root, RodPos).transform);
        SetField(s.RodHandle, "Point_Rod_Rearward", s.PointRodRearward);
        SetField(s.RodHandle, "AudEvent_RodBack", new AudioEvent());
        SetField(s.RodHandle, "AudEvent_RodForward", new AudioEvent());
        s.Finish();
        return s;
    }

    public static SingleActionRevolverScene BuildWithCylinderGrip()
    {
        SingleActionRevolverScene s = BuildRevolver();
        s.CylinderGrip = (FVRAlternateGrip)AddInternal(Host.Build("CylinderGrip", s.Revolver.transform, CylinderPos), "ManualCylinderIndex");
        SetField(s.CylinderGrip, "Revolver", s.Revolver);
        s.Finish();
        return s;
    }

    // These two scripts are internal to the scripts' assembly: added and filled by name, as the prefab loader does.
    public static Component AddInternal(GameObject go, string typeName)
    {
        return go.AddComponent(typeof(SingleActionPhysicalEnhancer).Assembly.GetType(typeName, true));
    }

    public static void SetField(object o, string field, object value)
    {
        o.GetType().GetField(field).SetValue(o, value);
    }

    public FVRFireArmChamber ChamberAtGate
    {
        get { return Cylinder.Chambers[Revolver.IsAccessTwoChambersBack ? Revolver.PrevChamber2 : Revolver.PrevChamber]; }
    }

    // A frame; then the game's revolver turns its cylinder to CurChamber (its UpdateCylinderRot), the chamber before it at the gate.
    public void Frame()
    {
        Host.Frame();
        Cylinder.transform.localRotation = Quaternion.Euler(0f, 0f, -60f * Revolver.CurChamber);
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++) Frame();
    }

    // The revolver's own gate toggle (no enhancer taking it over): the holding hand's touchpad opens or closes the gate.
    public void ToggleGateByTouchpad()
    {
        GunHand.Input.TouchpadDown = true;
        Revolver.ToggleState();
        Frame();
    }

    public bool GateOpen { get { return Revolver.m_isStateToggled; } }

    // The hand grabs the object if the game's hand may (IsInteractable).
    public static bool TryGrab(FVRViveHand hand, FVRInteractiveObject obj)
    {
        if (!obj.IsInteractable()) return false;
        Host.Grab(hand, obj);
        return true;
    }

    public void Press(FVRViveHand hand, string button)
    {
        if (button == "Touchpad") hand.Input.TouchpadDown = true;
        else if (button == "Trigger") hand.Input.TriggerDown = true;
        else if (button == "AX") hand.Input.AXButtonDown = true;
        else if (button == "BY") hand.Input.BYButtonDown = true;
        Frame();
    }

    // The hand pinches the loading gate (trigger held), drags it by dy in two steps, lets go and goes back.
    public void DragGate(TextWriter log, FVRViveHand hand, float dy)
    {
        Vector3 start = hand.Input.Pos;
        Host.MoveHand(hand, Gate.position);
        hand.Input.TriggerPressed = true;
        Frame();
        for (int i = 1; i <= 2; i++)
        {
            Host.MoveHand(hand, Gate.position + new Vector3(0f, dy * i / 2f, 0f));
            Frame();
            log.WriteLine("  palm {0,5:0.000} from the gate: gate {1}", dy * i / 2f, GateOpen ? "open" : "closed");
        }
        hand.Input.TriggerPressed = false;
        Host.MoveHand(hand, start);
        Frame();
    }

    // The left hand pinches the original rod with the trigger held (for the enhancer).
    public void PinchRod()
    {
        Host.MoveHand(OffHand, Rod.position);
        OffHand.Input.TriggerPressed = true;
        Frame();
    }

    // The left hand, holding the rod, goes from the rod's forward stop to rearStop, a quarter a frame.
    public void DragAlongRod(TextWriter log, Vector3 rearStop)
    {
        for (int i = 1; i <= 4; i++)
        {
            Host.MoveHand(OffHand, Vector3.Lerp(RodPos, rearStop, i / 4f));
            Frame();
            log.WriteLine("  hand {0}% along: {1}", i * 25, RodLine());
        }
    }

    public string RodLine()
    {
        FVRFireArmChamber c = ChamberAtGate;
        string line = string.Format("rod z {0:0.000}, chamber {1} at the gate {2}, cases ejected {3}", Rod.localPosition.z, System.Array.IndexOf(Cylinder.Chambers, c), ChamberState(c), LooseRounds());
        if (RodHandle != null) line += string.Format(", case pushed back {0:0.0000}", 0f - c.ProxyRound.localPosition.z);
        return line;
    }

    public static string ChamberState(FVRFireArmChamber c)
    {
        return !c.IsFull ? "empty" : c.IsSpent ? "holds a fired case" : "loaded";
    }

    public static int LooseRounds()
    {
        int n = 0;
        foreach (FVRFireArmRound r in Object.FindObjectsOfType<FVRFireArmRound>())
            if (r.m_hand == null) n++;
        return n;
    }

    // A fresh cartridge lying beside the revolver.
    public FVRFireArmRound SpawnRound()
    {
        GameObject go = Host.Build("Cartridge", null, new Vector3(0.1f, 0.05f, -0.05f));
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.01f, 0.01f, 0.04f);
        FVRFireArmRound round = go.AddComponent<FVRFireArmRound>();
        round.RoundClass = FireArmRoundClass.JHP;
        Host.Activate(go);
        return round;
    }

    // The left hand takes the cartridge, brings it behind the chamber at the gate and pushes along the chamber's axis;
    // while it holds the cartridge the game carries it with the hand.
    public void PushRoundIn(TextWriter log, FVRFireArmRound round)
    {
        Host.Grab(OffHand, round);
        FVRFireArmChamber c = ChamberAtGate;
        float[] depths = { -0.06f, -0.045f, -0.03f, -0.02f, -0.01f, -0.001f };
        foreach (float d in depths)
        {
            Vector3 p = c.transform.position + c.transform.forward * d;
            Host.MoveHand(OffHand, p);
            if (OffHand.CurrentInteractable == round) round.transform.position = p;
            Frame();
            if (round == null)
                log.WriteLine("  palm {0,6:0.000} along the chamber: the cartridge is gone (destroyed), chamber {1}", d, ChamberState(c));
            else
                log.WriteLine("  palm {0,6:0.000} along the chamber: cartridge {1}, at {2,6:0.000}, kinematic {3}, collider on {4}, chamber {5}", d,
                    OffHand.CurrentInteractable == round ? "in hand" : "let go", Vector3.Dot(round.transform.position - c.transform.position, c.transform.forward),
                    round.GetComponent<Rigidbody>().isKinematic, round.GetComponent<Collider>().enabled, ChamberState(c));
        }
    }

    // The left hand closes on the cylinder with the grip button (for the enhancer).
    public void GripCylinder()
    {
        Host.MoveHand(OffHand, Cylinder.transform.position);
        OffHand.Input.GripPressed = true;
        Frame();
    }

    // The game's alternate grip, taken while the revolver is not held, hands the revolver itself to that hand, alt-held.
    public void HoldByCylinderOnly()
    {
        Host.Release(OffHand);
        Host.Release(GunHand);
        Host.MoveHand(OffHand, CylinderGrip.transform.position);
        Revolver.BeginInteraction(OffHand);
        Revolver.IsAltHeld = true;
        Frame();
    }

    public string CylinderLine()
    {
        return string.Format("CurChamber {0}, chamber {1} at the gate", Revolver.CurChamber, System.Array.IndexOf(Cylinder.Chambers, ChamberAtGate));
    }

    [Scenario("SingleActionPhysicalEnhancer")]
    public static void PlayEnhancer(TextWriter log)
    {
        SingleActionRevolverScene s = BuildEnhanced();
        log.WriteLine("Awake: the revolver's touchpad gate toggle {0}, the original ejector rod's collider {1}",
            s.Revolver.StateToggles ? "on" : "off", s.OriginalRodCollider.enabled ? "on" : "off");
        log.WriteLine("The left hand pinches the loading gate (trigger held) and drags it down:");
        s.DragGate(log, s.OffHand, -0.03f);
        log.WriteLine("The left hand pinches the ejector rod and pulls it along its travel: {0}", s.RodLine());
        s.PinchRod();
        s.DragAlongRod(log, s.Revolver.EjectorRod_Pos_Rearward);
        log.WriteLine("It lets go of the trigger: the rod springs back");
        s.OffHand.Input.TriggerPressed = false;
        for (int i = 1; i <= 3; i++)
        {
            s.Frame();
            log.WriteLine("  frame {0}: rod z {1:0.000}", i, s.Rod.localPosition.z);
        }
        log.WriteLine("It takes a fresh cartridge and pushes it into the empty chamber at the gate:");
        s.PushRoundIn(log, s.SpawnRound());
        log.WriteLine("It grips the cylinder (grip button held): {0}", s.CylinderLine());
        s.GripCylinder();
        s.Press(s.OffHand, "Touchpad");
        log.WriteLine("  touchpad pressed: {0}", s.CylinderLine());
        s.Frame();
        log.WriteLine("  a frame later, no new press: {0}", s.CylinderLine());
        s.Press(s.OffHand, "Trigger");
        log.WriteLine("  trigger pressed: {0}", s.CylinderLine());
        s.OffHand.Input.GripPressed = false;
        log.WriteLine("It pinches the gate and pushes it up:");
        s.DragGate(log, s.OffHand, 0.03f);
    }

    [Scenario("ManualRevolverEjectorRod")]
    public static void PlayEjectorRod(TextWriter log)
    {
        SingleActionRevolverScene s = BuildWithEjectorRod();
        log.WriteLine("Gate closed: the left hand reaches for the rod: grabbed {0}", TryGrab(s.OffHand, s.RodHandle));
        s.ToggleGateByTouchpad();
        log.WriteLine("The right hand's touchpad opens the gate (the revolver's own toggle): gate {0}", s.GateOpen ? "open" : "closed");
        log.WriteLine("The right hand pulls the trigger: the rod pushes back and returns by itself: {0}", s.RodLine());
        s.GunHand.Input.TriggerDown = true;
        for (int i = 1; i <= 2; i++)
        {
            s.Frame();
            log.WriteLine("  frame {0}: {1}", i, s.RodLine());
        }
        log.WriteLine("The left hand grabs the rod (grabbed {0}) and drags it back:", TryGrab(s.OffHand, s.RodHandle));
        s.DragAlongRod(log, s.PointRodRearward.position);
        log.WriteLine("It lets go: the rod springs forward");
        Host.Release(s.OffHand);
        for (int i = 1; i <= 4; i++)
        {
            s.Frame();
            log.WriteLine("  frame {0}: rod z {1:0.000}", i, s.Rod.localPosition.z);
        }
    }

    [Scenario("ManualCylinderIndex")]
    public static void PlayCylinderIndex(TextWriter log)
    {
        SingleActionRevolverScene s = BuildWithCylinderGrip();
        log.WriteLine("Awake: pose override {0}, primary object {1}, bracing {2}", s.CylinderGrip.PoseOverride.name, s.CylinderGrip.PrimaryObject.name, s.CylinderGrip.DoesBracing);
        log.WriteLine("Gate closed: the left hand takes the cylinder (grabbed {0}) and presses the touchpad:", TryGrab(s.OffHand, s.CylinderGrip));
        s.Press(s.OffHand, "Touchpad");
        log.WriteLine("  {0}", s.CylinderLine());
        s.ToggleGateByTouchpad();
        log.WriteLine("The right hand's touchpad opens the gate; the left presses its touchpad:");
        s.Press(s.OffHand, "Touchpad");
        log.WriteLine("  pressed: {0}", s.CylinderLine());
        s.Press(s.OffHand, "Touchpad");
        log.WriteLine("  pressed again the next frame (cooldown): {0}", s.CylinderLine());
        s.Frames(18);
        s.Press(s.OffHand, "Touchpad");
        log.WriteLine("  pressed 0.2 s later: {0}", s.CylinderLine());
        s.OffHand.IsInStreamlinedMode = true;
        s.Frames(18);
        log.WriteLine("Streamlined controls:");
        s.Press(s.OffHand, "Touchpad");
        log.WriteLine("  touchpad: {0}", s.CylinderLine());
        s.Press(s.OffHand, "AX");
        log.WriteLine("  A/X button: {0}", s.CylinderLine());
        s.HoldByCylinderOnly();
        s.Frames(18);
        log.WriteLine("The right hand lets go; the left holds the revolver by the cylinder alone (alt-held {0}) and presses B/Y:", s.Revolver.IsAltHeld);
        s.Press(s.OffHand, "BY");
        log.WriteLine("  {0}", s.CylinderLine());
    }
}

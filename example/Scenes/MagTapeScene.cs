// MagTapeFix on two magazines taped together: one is in hand at a time, the other rides along; a button swaps them.
using System.IO;
using FistVR;
using UnityEngine;

/// <summary>
/// Builds a taped pair of magazines and a MagTapeFix, then drives a right hand's grab, carry and
/// button input one frame at a time and logs where each magazine, its visuals and its layer end up.
/// </summary>
public class MagTapeScene
{
    public MagTapeFix Fix;
    public FVRFireArmMagazine Primary, Secondary;
    public GameObject PrimaryVisuals, SecondaryVisuals;
    public FVRViveHand Hand;

    public static MagTapeScene Build()
    {
        // Default spawn: the primary is the parent and both magazines are Free.
        return Build(false, FVRFireArmMagazine.MagazineState.Free, FVRFireArmMagazine.MagazineState.Free);
    }

    // The prefab: one magazine (the primary, or the secondary if secondaryIsParent) with the other taped beside it,
    // upside down, as its child; each with its visuals; the fix on its own object, the magazines' relative poses
    // baked in the editor (its context menu). The magazines' states are as the game spawns them (Locked: loaded into a gun,
    // which the game makes its parent).
    public static MagTapeScene Build(bool secondaryIsParent, FVRFireArmMagazine.MagazineState primaryState, FVRFireArmMagazine.MagazineState secondaryState)
    {
        MagTapeScene s = new MagTapeScene();
        // The names follow each magazine's role, not its place in the hierarchy, so the visuals
        // lookups below work either way round.
        FVRFireArmMagazine parent = MakeMagazine(secondaryIsParent ? "SecondaryMagazine" : "PrimaryMagazine", null, new Vector3(0f, 1f, 0.3f));
        FVRFireArmMagazine child = MakeMagazine(secondaryIsParent ? "PrimaryMagazine" : "SecondaryMagazine", parent.transform, new Vector3(0.03f, 0f, 0f));
        // Rotated 180 degrees about z; its 3 cm x offset is local to the parent magazine.
        child.transform.localRotation = Quaternion.Euler(0f, 0f, 180f);
        s.Primary = secondaryIsParent ? child : parent;
        s.Secondary = secondaryIsParent ? parent : child;
        // Transform.Find matches the child that MakeMagazine names name + "Visuals"; if either
        // name changed, Find returns null and .gameObject throws.
        s.PrimaryVisuals = s.Primary.transform.Find("PrimaryMagazineVisuals").gameObject;
        s.SecondaryVisuals = s.Secondary.transform.Find("SecondaryMagazineVisuals").gameObject;
        s.Primary.State = primaryState;
        s.Secondary.State = secondaryState;
        // A Locked magazine moves under a new "Gun" object with its world pose kept, so a locked
        // child leaves its partner's hierarchy before the fix is set up.
        foreach (FVRFireArmMagazine m in new[] { s.Primary, s.Secondary })
            if (m.State == FVRFireArmMagazine.MagazineState.Locked) m.transform.SetParent(new GameObject("Gun").transform, true);
        s.Fix = Host.Build("MagTape", null, Vector3.zero).AddComponent<MagTapeFix>();
        s.Fix.PrimaryMagazine = s.Primary;
        s.Fix.SecondaryMagazine = s.Secondary;
        s.Fix.PrimaryVisuals = s.PrimaryVisuals;
        s.Fix.SecondaryVisuals = s.SecondaryVisuals;
        // Baked only after both magazines are assigned and any locked one is reparented, so the
        // stored poses match the spawned arrangement.
        s.Fix.CalculateReltativeMagPositions();
        Host.Activate(parent.gameObject);
        Host.Activate(s.Fix.gameObject);
        s.Hand = Host.MakeHand("RightHand", true);
        return s;
    }

    /// <summary>
    /// Each magazine is an Interactable-layer object with a rigidbody, a 2.5 x 15 x 6 cm box
    /// collider and an empty visuals child; the magazine component is added last.
    /// </summary>
    static FVRFireArmMagazine MakeMagazine(string name, Transform parent, Vector3 localPos)
    {
        GameObject go = Host.Build(name, parent, localPos);
        go.layer = LayerMask.NameToLayer("Interactable");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.025f, 0.15f, 0.06f);
        Host.Build(name + "Visuals", go.transform, Vector3.zero);
        return go.AddComponent<FVRFireArmMagazine>();
    }

    /// <summary>
    /// Decided only by the primary's own active flag: whenever the primary is inactive, the
    /// secondary counts as active.
    /// </summary>
    public FVRFireArmMagazine Active { get { return Primary.gameObject.activeSelf ? Primary : Secondary; } }
    public FVRFireArmMagazine Taped { get { return Active == Primary ? Secondary : Primary; } }

    // The taped magazine's pose in the active one's frame.
    public Vector3 TapedLocalPos { get { return Taped.transform.localPosition; } }

    // The hand takes the active magazine, and the game moves it with the hand while held.
    public void PickUp(Vector3 pos)
    {
        Host.Grab(Hand, Active);
        CarryTo(pos);
    }

    public void CarryTo(Vector3 pos)
    {
        Host.MoveHand(Hand, pos);
        // Only the hand moves when it holds nothing.
        if (Hand.CurrentInteractable != null) Hand.CurrentInteractable.transform.position = pos;
        Host.Frame();
    }

    // The holding hand presses the touchpad (at that direction) or the A/X button.
    public void PressTouchpad(Vector2 axes)
    {
        Hand.Input.TouchpadAxes = axes;
        Hand.Input.TouchpadDown = true;
        Host.Frame();
    }

    public void PressAX()
    {
        Hand.Input.AXButtonDown = true;
        Host.Frame();
    }

    public static string Layer(GameObject go)
    {
        // NameToLayer returns -1 for an undefined layer name, which no object's layer matches, so
        // the raw layer number is printed instead.
        if (go.layer == LayerMask.NameToLayer("NoCol")) return "NoCol";
        if (go.layer == LayerMask.NameToLayer("Interactable")) return "Interactable";
        return go.layer.ToString();
    }

    string Describe(FVRFireArmMagazine m)
    {
        // "stored" stands for a null RootRigidbody, as on a magazine whose rigidbody has been
        // taken away.
        return string.Format("{0}: active {1}, held {2}, parent {3}, rigidbody {4}, layer {5}", m.name, m.gameObject.activeSelf, m.IsHeld,
            m.transform.parent == null ? "none" : m.transform.parent.name, m.RootRigidbody != null ? "yes" : "stored", Layer(m.gameObject));
    }

    public void Report(TextWriter log)
    {
        log.WriteLine("  in hand: {0}", Hand.CurrentInteractable == null ? "nothing" : Hand.CurrentInteractable.name);
        log.WriteLine("  {0}", Describe(Primary));
        log.WriteLine("  {0}", Describe(Secondary));
        // The visuals' parent names show which magazine each visuals object currently hangs under.
        log.WriteLine("  visuals: primary's under {0} (shown {1}), secondary's under {2} (shown {3}); taped magazine at {4} in the active one's frame",
            PrimaryVisuals.transform.parent.name, PrimaryVisuals.activeInHierarchy, SecondaryVisuals.transform.parent.name, SecondaryVisuals.activeInHierarchy, Host.Vec(TapedLocalPos));
    }

    [Scenario("MagTapeFix")]
    public static void Play(TextWriter log)
    {
        MagTapeScene s = Build();
        // One frame lets Start run before the first report.
        Host.Frame();
        log.WriteLine("Spawned (Start):");
        s.Report(log);
        log.WriteLine("The right hand picks the pair up by the primary and carries it off:");
        s.PickUp(new Vector3(0.2f, 1.2f, 0.4f));
        log.WriteLine("  primary at {0}, taped magazine at {1} in its frame", Host.Vec(s.Primary.transform.position), Host.Vec(s.TapedLocalPos));
        // Moves the taped magazine 2 cm up in its parent's frame; the next frame's reading shows
        // whether the fix puts it back.
        s.Taped.transform.localPosition += new Vector3(0f, 0.02f, 0f);
        log.WriteLine("The taped magazine is knocked 2 cm off its pose: {0}", Host.Vec(s.TapedLocalPos));
        Host.Frame();
        log.WriteLine("  next frame: {0}", Host.Vec(s.TapedLocalPos));
        log.WriteLine("The hand (streamlined controls) presses A/X:");
        // Streamlined controls swap on A/X; classic controls use the touchpad direction, tested
        // left then right below.
        s.Hand.IsInStreamlinedMode = true;
        s.PressAX();
        s.Report(log);
        log.WriteLine("Classic controls: the touchpad pressed to the left, then to the right:");
        s.Hand.IsInStreamlinedMode = false;
        s.PressTouchpad(new Vector2(-1f, 0f));
        log.WriteLine("  left: in hand {0}", s.Hand.CurrentInteractable.name);
        s.PressTouchpad(Vector2.right);
        log.WriteLine("  right:");
        s.Report(log);
        log.WriteLine("Another pair spawns with the secondary locked in a gun (Start):");
        // Replaces the scene with a fresh pair whose secondary starts Locked; its first frame runs
        // Start on that arrangement.
        s = Build(false, FVRFireArmMagazine.MagazineState.Free, FVRFireArmMagazine.MagazineState.Locked);
        Host.Frame();
        s.Report(log);
    }
}

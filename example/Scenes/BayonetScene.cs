// LinearBayonet, LinearSheath and SheathTrigger: the sheath wires the trigger on its mouth; the player slides the
// bayonet in until it locks, draws it out into the hand, and the sheathed bayonet keeps its interaction rules.
using System.IO;
using FistVR;
using UnityEngine;

public class BayonetScene
{
    public LinearSheath Sheath;
    public LinearBayonet Bayonet;
    public BoxCollider Mouth, SheathBody, Tip, Blade, Handle;
    public FVRQuickBeltSlot Slot;
    public FVRViveHand Hand;
    bool m_tipInMouth;

    // The prefabs: the sheath at the origin with its mouth at z 0 and its body along +Z (the guard rests at the mouth
    // when sheathed, 0.28 m behind it when the tip clears the mouth); the bayonet 0.6 m behind the mouth, pointing +Z,
    // in the right hand; a quickbelt slot.
    public static BayonetScene Build()
    {
        BayonetScene s = new BayonetScene();
        GameObject sheath = Host.Build("Sheath", null, Vector3.zero);
        sheath.AddComponent<Rigidbody>();
        s.Sheath = sheath.AddComponent<LinearSheath>();
        s.SheathBody = Host.Build("SheathBody", sheath.transform, Vector3.zero).AddComponent<BoxCollider>();
        s.SheathBody.center = new Vector3(0f, 0f, 0.15f);
        s.SheathBody.size = new Vector3(0.05f, 0.02f, 0.3f);
        s.Mouth = Host.Build("Mouth", sheath.transform, Vector3.zero).AddComponent<BoxCollider>();
        s.Mouth.size = new Vector3(0.06f, 0.04f, 0.04f);
        s.Mouth.gameObject.layer = LayerMask.NameToLayer("Interactable");
        s.Sheath.SheathBodyCollider = s.SheathBody;
        s.Sheath.EntranceTrigger = s.Mouth;
        s.Sheath.SheathedPoint = Host.Build("SheathedPoint", sheath.transform, Vector3.zero).transform;
        s.Sheath.UnsheathedPoint = Host.Build("UnsheathedPoint", sheath.transform, new Vector3(0f, 0f, -0.28f)).transform;
        s.Sheath.AudioSheathLock = new AudioEvent();
        s.Sheath.AudioDrawDetach = new AudioEvent();

        GameObject bayonet = Host.Build("Bayonet", null, new Vector3(0f, 0f, -0.6f));
        bayonet.AddComponent<Rigidbody>();
        s.Bayonet = bayonet.AddComponent<LinearBayonet>();
        s.Handle = Part(bayonet, "Handle", new Vector3(0f, 0f, -0.06f), new Vector3(0.03f, 0.03f, 0.12f));
        s.Blade = Part(bayonet, "Blade", new Vector3(0f, 0f, 0.14f), new Vector3(0.02f, 0.005f, 0.28f));
        s.Tip = Part(bayonet, "Cube Tip", new Vector3(0f, 0f, 0.28f), new Vector3(0.01f, 0.01f, 0.01f));
        s.Bayonet.HandleCollider = s.Handle;
        s.Bayonet.BladeColliders = new Collider[] { s.Blade };
        s.Bayonet.AudClipDettach = new AudioEvent();
        s.Bayonet.QBSlotType = FVRQuickBeltSlot.QuickbeltSlotType.Standard;
        s.Bayonet.Size = FVRPhysicalObject.FVRPhysicalObjectSize.Small;
        s.Bayonet.MP.UsesSweepTesting = true;

        GameObject slot = Host.Build("QuickbeltSlot", null, new Vector3(0.3f, 0f, 0f));
        s.Slot = slot.AddComponent<FVRQuickBeltSlot>();

        Host.Activate(sheath);
        Host.Activate(bayonet);
        Host.Activate(slot);
        s.Hand = Host.MakeHand("RightHand", true);
        Host.Grab(s.Hand, s.Bayonet);
        return s;
    }

    static BoxCollider Part(GameObject root, string name, Vector3 pos, Vector3 size)
    {
        BoxCollider c = Host.Build(name, root.transform, pos).AddComponent<BoxCollider>();
        c.size = size;
        return c;
    }

    // One frame with the hand at z on the sheath's axis. A free bayonet in the hand follows it (the game's physics);
    // when the tip comes into the mouth the physics reports it to the mouth's trigger.
    public void HandTo(float z)
    {
        Host.MoveHand(Hand, new Vector3(0f, 0f, z));
        if (Bayonet.IsHeld && Bayonet.CurrentState == LinearBayonet.State.Free) Bayonet.transform.position = Hand.Input.Pos;
        bool inMouth = Overlaps(Mouth, Tip);
        if (inMouth && !m_tipInMouth) Host.TriggerEnter(Mouth, Tip);
        m_tipInMouth = inMouth;
        Host.Frame();
    }

    // The hand moves to z in steps of 2 cm a frame (1.8 m/s).
    public void HandAlong(float z)
    {
        float from = Hand.Input.Pos.z;
        int n = Mathf.Max(1, (int)(Mathf.Abs(z - from) / 0.02f + 0.5f));
        for (int i = 1; i <= n; i++) HandTo(from + (z - from) * i / n);
    }

    static bool Overlaps(BoxCollider box, Collider other)
    {
        Collider[] found = new Collider[16];
        int n = Physics.OverlapBoxNonAlloc(box.transform.TransformPoint(box.center), box.size * 0.5f, found, box.transform.rotation, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
            if (found[i] == other) return true;
        return false;
    }

    // The hand takes the sheathed bayonet by its handle.
    public void GrabBayonet()
    {
        Host.Grab(Hand, Bayonet);
    }

    // The game's quickbelt takes the sheath: a slotted object's colliders leave the player's layers ("NoCol"), then
    // the object is told its slot.
    public void PutSheathInSlot()
    {
        foreach (Collider c in Sheath.GetComponentsInChildren<Collider>(true)) c.gameObject.layer = LayerMask.NameToLayer("NoCol");
        Slot.CurObject = Sheath;
        Sheath.SetQuickBeltSlot(Slot);
    }

    public static string Layer(Collider c)
    {
        int l = c.gameObject.layer;
        return l == LayerMask.NameToLayer("Default") ? "Default" : l == LayerMask.NameToLayer("Interactable") ? "Interactable" : l == LayerMask.NameToLayer("NoCol") ? "NoCol" : l.ToString();
    }

    string State()
    {
        Rigidbody rb = Bayonet.RootRigidbody;
        return string.Format("{0} at {1}, parent {2}, {3}, slot type {4}, size {5}, in the hand {6}",
            Bayonet.CurrentState, Host.Vec(Bayonet.transform.position), Bayonet.transform.parent != null ? Bayonet.transform.parent.name : "none",
            rb.isKinematic ? "kinematic" : "dynamic", Bayonet.QBSlotType, Bayonet.Size, Hand.CurrentInteractable == Bayonet && Bayonet.IsHeld);
    }

    [Scenario("LinearBayonet")]
    [Scenario("LinearSheath")]
    [Scenario("SheathTrigger")]
    public static void Play(TextWriter log)
    {
        BayonetScene s = Build();
        SheathTrigger trigger = s.Mouth.GetComponent<SheathTrigger>();
        log.WriteLine("Sheath awake: its mouth has a SheathTrigger for {0}; mouth is a trigger {1}, layer {2}",
            trigger != null && trigger.Sheath == s.Sheath ? "the sheath" : "nothing", s.Mouth.isTrigger, Layer(s.Mouth));

        log.WriteLine("The hand brings the bayonet, tip first, to the mouth:");
        while (s.Bayonet.CurrentState == LinearBayonet.State.Free && s.Hand.Input.Pos.z < -0.2f) s.HandTo(s.Hand.Input.Pos.z + 0.02f);
        log.WriteLine("  tip in the mouth: {0}; sheath's bayonet {1}", s.State(), s.Sheath.Bayonet != null ? s.Sheath.Bayonet.name : "none");
        log.WriteLine("  sheath and bayonet collide: body/blade {0}, body/handle {1}, mouth/tip {2}",
            !Physics.GetIgnoreCollision(s.SheathBody, s.Blade), !Physics.GetIgnoreCollision(s.SheathBody, s.Handle), !Physics.GetIgnoreCollision(s.Mouth, s.Tip));
        s.HandAlong(-0.16f);
        log.WriteLine("  pushed halfway: {0}", s.State());
        Host.Release(s.Hand);
        Host.Frame();
        log.WriteLine("  let go halfway: {0}", s.State());
        s.GrabBayonet();
        for (float z = s.Hand.Input.Pos.z + 0.03f; s.Bayonet.CurrentState == LinearBayonet.State.Sliding && z < 0.05f; z += 0.03f)
        {
            s.HandTo(z);
            log.WriteLine("  pushed, hand at z {0:0.00}: {1}", z, s.State());
        }
        log.WriteLine("  locked: hand holds {0}, handle layer {1}", s.Hand.CurrentInteractable != null ? s.Hand.CurrentInteractable.name : "nothing", Layer(s.Handle));

        log.WriteLine("While sheathed: interactable {0}, distant-grabbable {1}", s.Bayonet.IsInteractable(), s.Bayonet.IsDistantGrabbable());
        s.Bayonet.IsPickUpLocked = true;
        log.WriteLine("  with pick-up locked: interactable {0}", s.Bayonet.IsInteractable());
        s.Bayonet.IsPickUpLocked = false;
        s.PutSheathInSlot();
        log.WriteLine("  sheath put in a quickbelt slot: sheath body layer {0}, bayonet handle layer {1}", Layer(s.SheathBody), Layer(s.Handle));

        log.WriteLine("The hand takes the bayonet's handle and draws it:");
        s.GrabBayonet();
        log.WriteLine("  grabbed: {0}", s.State());
        for (int i = 1; s.Bayonet.CurrentState == LinearBayonet.State.Sliding && i < 15; i++)
        {
            s.HandTo(-0.03f * i);
            if (i % 5 == 0 || s.Bayonet.CurrentState != LinearBayonet.State.Sliding) log.WriteLine("  pulled, hand at z {0:0.00}: {1}", -0.03f * i, s.State());
        }
        log.WriteLine("  drawn: sheath's bayonet {0}, gravity {1}, blade layer {2}, sweep testing {3}; sheath and blade still ignore each other {4}",
            s.Sheath.Bayonet != null ? s.Sheath.Bayonet.name : "none", s.Bayonet.RootRigidbody.useGravity, Layer(s.Blade), s.Bayonet.MP.UsesSweepTesting, Physics.GetIgnoreCollision(s.SheathBody, s.Blade));

        log.WriteLine("Sheathed again, then the bayonet loses its parent:");
        s.HandAlong(-0.5f);
        s.HandAlong(0f);
        log.WriteLine("  {0}", s.State());
        s.LoseParent();
        Host.Frame();
        log.WriteLine("  next frame: {0}", s.State());
    }

    // Something outside the scripts takes the sheathed bayonet off its sheath (its parent cleared).
    public void LoseParent()
    {
        Bayonet.transform.SetParent(null);
    }
}

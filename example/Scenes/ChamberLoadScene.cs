// ManualChamberLoad behind an open chamber: the off hand guides a round in, grabs the chambered round to pull it out,
// and a round slides out by itself with the muzzle raised or the gun shucked back.
using System.IO;
using FistVR;
using UnityEngine;

public class ChamberLoadScene
{
    public FVRFireArm Gun;
    public FVRFireArmChamber Chamber;
    public ManualChamberLoad Loader;
    public Transform Seat;
    public BoxCollider LoaderTrigger, ChamberCollider;
    public FVRViveHand GunHand, OffHand;

    // The prefab: the gun at the origin (its rigidbody the root's), its open chamber 5 cm up and 10 cm ahead facing +z
    // with the vanilla chamber collider and the proxy round; the loader's trigger volume reaches 12 cm behind the seat.
    // The gun in the right hand.
    public static ChamberLoadScene Build()
    {
        ChamberLoadScene s = new ChamberLoadScene();
        GameObject root = Host.Build("Gun", null, Vector3.zero);
        root.AddComponent<Rigidbody>();
        s.Gun = root.AddComponent<FVRFireArm>();
        // The chamber is at (0, 0.05, 0.1) in the gun's space; the seat, proxy round and loader
        // sit at its origin.
        GameObject chamber = Host.Build("Chamber", root.transform, new Vector3(0f, 0.05f, 0.1f));
        s.ChamberCollider = chamber.AddComponent<BoxCollider>();
        s.ChamberCollider.isTrigger = true;
        s.ChamberCollider.size = new Vector3(0.02f, 0.02f, 0.06f);
        s.Chamber = chamber.AddComponent<FVRFireArmChamber>();
        s.Chamber.Firearm = s.Gun;
        s.Chamber.RoundType = FireArmRoundType.a12g_Shotgun;
        s.Chamber.IsAccessible = true;
        s.Chamber.ProxyRound = Host.Build("ProxyRound", chamber.transform, Vector3.zero).transform;
        s.Seat = Host.Build("SeatedPoint", chamber.transform, Vector3.zero).transform;
        GameObject loader = Host.Build("ManualLoader", chamber.transform, Vector3.zero);
        s.LoaderTrigger = loader.AddComponent<BoxCollider>();
        s.LoaderTrigger.isTrigger = true;
        // Centre -0.06 and length 0.12 make the volume span z -0.12 to 0 from the seat, so
        // LoadPath's start at -0.06 and the palmed stack at -0.09 are both inside.
        s.LoaderTrigger.center = new Vector3(0f, 0f, -0.06f);
        s.LoaderTrigger.size = new Vector3(0.04f, 0.04f, 0.12f);
        s.Loader = loader.AddComponent<ManualChamberLoad>();
        s.Loader.chamber = s.Chamber;
        s.Loader.ChamberSeatedPoint = s.Seat;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        return s;
    }

    // The left hand picks up a new round of the chamber's type lying beside the gun.
    public FVRFireArmRound PickRound()
    {
        // 20 cm right of and 10 cm below the origin, outside the trigger volume.
        FVRFireArmRound r = TubeLoadScene.MakeShell(new Vector3(0.2f, -0.1f, 0f), Chamber.RoundType);
        Host.Grab(OffHand, r);
        return r;
    }

    // The left hand goes over one frame to the point at seatPos in the seat's space; the game carries the held round
    // with it, and the physics reports it staying in the loader's trigger volume when it overlaps it.
    public void MoveOffHand(Vector3 seatPos)
    {
        Vector3 pos = Seat.TransformPoint(seatPos);
        Host.MoveHand(OffHand, pos);
        FVRFireArmRound held = OffHand.CurrentInteractable as FVRFireArmRound;
        if (held != null)
        {
            // Placed at the hand now, so the overlap test below sees the round where this frame
            // leaves it.
            held.transform.position = pos;
            Collider c = held.GetComponent<Collider>();
            // Reported before the frame runs, and only while overlapping; a round outside the
            // volume is never reported.
            if (Overlaps(c, LoaderTrigger)) Host.TriggerStay(LoaderTrigger, c);
        }
        Host.Frame();
    }

    static bool Overlaps(Collider a, Collider b)
    {
        // Only the first 8 hits are looked at; among more overlapping colliders the trigger can go
        // unseen.
        Collider[] hits = new Collider[8];
        // Uses the round's world bounding box, not its oriented collider; Collide makes the query
        // return trigger volumes.
        int n = Physics.OverlapBoxNonAlloc(a.bounds.center, a.bounds.extents, hits, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++) if (hits[i] == b) return true;
        return false;
    }

    // The hand's path (in the seat's space) guiding a round from 6 cm behind the seat into the chamber, a step a frame.
    public static readonly Vector3[] LoadPath = { new Vector3(0.005f, 0.004f, -0.06f), new Vector3(0.004f, 0f, -0.04f), new Vector3(0f, 0.003f, -0.02f), new Vector3(0f, 0f, -0.003f) };

    // The left hand picks up a round, guides it into the chamber and goes away.
    public void LoadRound()
    {
        PickRound();
        foreach (Vector3 p in LoadPath) MoveOffHand(p);
        // Moved away without a frame, so the next frame starts with the hand clear.
        Host.MoveHand(OffHand, new Vector3(0.2f, -0.1f, 0f));
    }

    // The left hand grabs the chambered round's rim, which it can only while the chamber is full and open.
    public bool GrabRim()
    {
        if (!Loader.IsInteractable()) return false;
        Host.Grab(OffHand, Loader);
        return true;
    }

    // The gun hand turns the gun's muzzle up by deg (the held gun turns with it).
    public void RaiseMuzzle(float deg)
    {
        // Absolute, not added to the current tilt; a negative x angle lifts +z, so 45 gives a 45
        // deg climb and 0 levels the gun.
        Gun.transform.rotation = Quaternion.Euler(-deg, 0f, 0f);
    }

    // The gun hand jerks the gun backward at speed for n frames: the held gun's rigidbody moves with the hand.
    public void Shuck(float speed, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            // The hand moves back speed x FrameTime each frame along the gun's -z.
            Host.MoveHand(GunHand, GunHand.Input.Pos - Gun.transform.forward * speed * Host.FrameTime);
            Gun.transform.position = GunHand.Input.Pos;
            // The rigidbody takes the hand's velocity, so the loader sees the gun moving at the
            // shuck's speed.
            Gun.RootRigidbody.velocity = GunHand.Input.VelLinearWorld;
            Host.Frame();
        }
        // Zeroed so frames after the shuck carry none of its motion.
        Gun.RootRigidbody.velocity = Vector3.zero;
    }

    // The game fires the chambered round: it is spent.
    public void FireRound()
    {
        // Only marks it spent; the round stays in the chamber.
        Chamber.IsSpent = true;
    }

    public float ProxyZ { get { return Chamber.ProxyRound.localPosition.z; } }

    public static FVRFireArmRound LooseRound()
    {
        // The first unheld round the search gives; with several loose rounds which one comes back
        // is unspecified, so the scenario destroys each loose round before loading the next.
        foreach (FVRFireArmRound r in Object.FindObjectsOfType<FVRFireArmRound>()) if (!r.IsHeld) return r;
        return null;
    }

    string Held()
    {
        FVRInteractiveObject o = OffHand.CurrentInteractable;
        return o == null ? "nothing" : o == Loader ? "the chambered round's rim" : o.name;
    }

    [Scenario("ManualChamberLoad")]
    public static void Play(TextWriter log)
    {
        ChamberLoadScene s = Build();
        log.WriteLine("Awake: vanilla chamber collider enabled {0}, loader trigger enabled {1}", s.ChamberCollider.enabled, s.LoaderTrigger.enabled);

        log.WriteLine("The left hand guides a round in (positions in the seat's space, +z into the chamber):");
        FVRFireArmRound round = s.PickRound();
        foreach (Vector3 p in LoadPath)
        {
            s.MoveOffHand(p);
            // The round compares equal to null once destroyed; that is logged as seated.
            log.WriteLine("  hand {0}: round {1}, chamber full {2}, hand holds {3}", Host.Vec(p),
                round != null ? Host.Vec(s.Seat.InverseTransformPoint(round.transform.position)) : "seated", s.Chamber.IsFull, s.Held());
        }

        log.WriteLine("The left hand grabs the chambered round and pulls it back:");
        log.WriteLine("  grabbed {0}", s.GrabRim());
        foreach (float z in new float[] { -0.02f, -0.04f, -0.055f })
        {
            s.MoveOffHand(new Vector3(0f, 0f, z));
            log.WriteLine("  hand z {0,6:0.000}: proxy round z {1,6:0.000}, chamber full {2}, hand holds {3}", z, s.ProxyZ, s.Chamber.IsFull, s.Held());
        }
        Object.Destroy(s.OffHand.CurrentInteractable.gameObject);
        log.WriteLine("  the chamber empty, the left hand can grab the rim: {0}", s.GrabRim());

        log.WriteLine("A round loaded, the hand away; the muzzle raised:");
        s.LoadRound();
        foreach (float deg in new float[] { 10f, 45f })
        {
            s.RaiseMuzzle(deg);
            // Stops as soon as the chamber empties, after at most 25 frames, logging every 8th.
            for (int i = 1; i <= 25 && s.Chamber.IsFull; i++)
            {
                Host.Frame();
                if (i % 8 == 0) log.WriteLine("  {0} deg up, {1,2} frames: proxy round z {2,6:0.000}", deg, i, s.ProxyZ);
            }
            log.WriteLine("  {0} deg up: chamber full {1}, loose round {2}", deg, s.Chamber.IsFull, s.LooseRoundText());
        }
        s.RaiseMuzzle(0f);

        log.WriteLine("A round loaded and fired, the gun level and shucked back:");
        // The round that slid out is removed so LooseRound reports only the next one.
        Object.Destroy(LooseRound().gameObject);
        s.LoadRound();
        log.WriteLine("  the next round loaded: proxy round z {0:0.000}", s.ProxyZ);
        s.FireRound();
        // One frame at 3 m/s, then three idle frames before the next reading.
        s.Shuck(3f, 1);
        log.WriteLine("  at 3 m/s for a frame: proxy round z {0:0.000}", s.ProxyZ);
        Host.Frames(3);
        log.WriteLine("  3 frames later:       proxy round z {0:0.000}", s.ProxyZ);
        // Up to 20 one-frame shucks at 5 m/s, stopping once the chamber is empty.
        for (int i = 1; i <= 20 && s.Chamber.IsFull; i++)
        {
            s.Shuck(5f, 1);
            if (!s.Chamber.IsFull) log.WriteLine("  at 5 m/s: out after {0} frames, loose round {1}", i, s.LooseRoundText());
        }
        Object.Destroy(LooseRound().gameObject);
        s.LoadRound();
        // The same 3 m/s shuck on an unfired round, for up to 5 frames.
        for (int i = 1; i <= 5 && s.Chamber.IsFull; i++)
        {
            s.Shuck(3f, 1);
            if (!s.Chamber.IsFull) log.WriteLine("  an unfired round at 3 m/s: out after {0} frames", i);
        }

        log.WriteLine("A stack of two palmed rounds held 9 cm behind the seat for three frames (the loader's log on), then guided in:");
        FVRFireArmRound palmed = s.PickRound();
        // One proxy on the held round makes a stack of two.
        palmed.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        s.Loader.debug = true;
        // Held 9 cm behind the seat: inside the volume, but behind LoadPath's first point.
        for (int i = 0; i < 3; i++) s.MoveOffHand(new Vector3(0f, 0f, -0.09f));
        s.Loader.debug = false;
        foreach (Vector3 p in LoadPath) s.MoveOffHand(p);
        // A destroyed stack reads as null and counts 0; otherwise the held round plus its proxies.
        log.WriteLine("  chamber full {0}, hand holds {1}, rounds left in it {2}", s.Chamber.IsFull, s.Held(), palmed == null ? 0 : 1 + palmed.ProxyRounds.Count);
    }

    string LooseRoundText()
    {
        FVRFireArmRound r = LooseRound();
        return r == null ? "none" : string.Format("at {0} moving {1}{2}", Host.Vec(Seat.InverseTransformPoint(r.transform.position)), Host.Vec(r.RootRigidbody.velocity), r.IsSpent ? " (spent)" : "");
    }
}

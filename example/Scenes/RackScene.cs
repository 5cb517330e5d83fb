// ITR2Rack in a gun rack's volume: items put in lock, grabbed ones come free, locked ones ride along with the rack.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FistVR;
using UnityEngine;

/// <summary>
/// Build must run first: UpdateContacts, Toss, Carry and Locked all read the fields it fills.
/// </summary>
public class RackScene
{
    public FVRPhysicalObject Rack;
    public BoxCollider Frame, Volume;
    public ITR2Rack RackScript;
    public GameObject HoverGeo;
    public FVRPhysicalObject Pistol, Magazine;
    public FVRViveHand Hand, OffHand;
    /// <summary>
    /// Colliders already reported inside the volume; UpdateContacts uses this set so that each
    /// change in overlap sends one trigger message, not one per call.
    /// </summary>
    readonly HashSet<Collider> m_inside = new HashSet<Collider>();

    // The prefab: a rack (physical object with a rigidbody and a solid frame) with a trigger volume above the frame
    // holding the ITR2Rack and its hover indicator; a pistol and a magazine lie loose beside it.
    public static RackScene Build()
    {
        RackScene s = new RackScene();
        GameObject root = Host.Build("GunRack", null, new Vector3(0f, 1f, 0f));
        // Kinematic, so the rack stays where it is put and moves only when Carry sets its
        // transform.
        root.AddComponent<Rigidbody>().isKinematic = true;
        s.Rack = root.AddComponent<FVRPhysicalObject>();
        s.Frame = root.AddComponent<BoxCollider>();
        s.Frame.size = new Vector3(1f, 0.1f, 0.3f);
        GameObject volume = Host.Build("RackVolume", root.transform, new Vector3(0f, 0.2f, 0f));
        s.Volume = volume.AddComponent<BoxCollider>();
        // A trigger: items pass into the volume rather than rest on it. Its overlaps reach
        // ITR2Rack only through the messages UpdateContacts sends.
        s.Volume.isTrigger = true;
        s.Volume.size = new Vector3(1f, 0.3f, 0.3f);
        s.RackScript = volume.AddComponent<ITR2Rack>();
        s.HoverGeo = Host.Build("HoverGeo", volume.transform, Vector3.zero);
        s.RackScript.HoverGeo = s.HoverGeo;
        s.RackScript.lockSound = new AudioEvent();
        s.RackScript.grabSound = new AudioEvent();
        Host.Activate(root);
        // The items start outside the volume. The volume is centred at x 0 and spans x -0.5 to
        // 0.5, while an item at x 2 with extent 0.05 reaches down only to 1.95.
        s.Pistol = MakeItem("Pistol", new Vector3(2f, 1f, 0f));
        s.Magazine = MakeItem("Magazine", new Vector3(2f, 1f, 0.5f));
        s.Hand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        return s;
    }

    // A loose item: a rigidbody with a 10 cm box collider.
    public static FVRPhysicalObject MakeItem(string name, Vector3 pos)
    {
        GameObject go = Host.Build(name, null, pos);
        go.AddComponent<Rigidbody>();
        // Every extent is 0.05 m, and UpdateContacts adds it to the volume's half-size on each
        // axis.
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
        FVRPhysicalObject item = go.AddComponent<FVRPhysicalObject>();
        Host.Activate(go);
        return item;
    }

    public static Collider ColliderOf(FVRPhysicalObject item) { return item.GetComponent<Collider>(); }

    // The physics: trigger messages for each item whose collider began or stopped overlapping the rack's volume.
    public void UpdateContacts()
    {
        foreach (FVRPhysicalObject item in new FVRPhysicalObject[] { Pistol, Magazine })
        {
            // Unity's == null is also true for a destroyed object, so the magazine is skipped once
            // it has despawned.
            if (item == null) continue;
            Collider c = ColliderOf(item);
            Bounds a = c.bounds, b = Volume.bounds;
            // The test uses the world-space bounds of the two colliders. They overlap when, on all
            // three axes, the distance between centres is at most the sum of extents; touching
            // faces count as inside. Example: a pistol at local (-0.2, 0, 0) gives |-0.2| <= 0.05
            // + 0.5 on x, and its y and z centres coincide with the volume's, so it is inside.
            bool inside = Mathf.Abs(a.center.x - b.center.x) <= a.extents.x + b.extents.x
                && Mathf.Abs(a.center.y - b.center.y) <= a.extents.y + b.extents.y
                && Mathf.Abs(a.center.z - b.center.z) <= a.extents.z + b.extents.z;
            // HashSet.Add and Remove return false when the set is unchanged, so an item that stays
            // inside or stays outside sends nothing.
            if (inside && m_inside.Add(c)) Host.TriggerEnter(Volume, c);
            else if (!inside && m_inside.Remove(c)) Host.TriggerExit(Volume, c);
        }
    }

    // A loose item lands in the rack, still moving as the throw left it.
    public void Toss(FVRPhysicalObject item, Vector3 localPos, Vector3 velocity)
    {
        // localPos is in the volume's frame, so (-0.2, 0, 0) lands 0.2 m along the volume's own x
        // axis from its centre, wherever the rack has been moved.
        item.transform.position = Volume.transform.TransformPoint(localPos);
        item.RootRigidbody.velocity = velocity;
        // The spin gives Locked a nonzero angular velocity to report, alongside the linear one.
        item.RootRigidbody.angularVelocity = new Vector3(0f, 3f, 0f);
        // Contacts are sent before the frame, so the rack sees the item enter while the item still
        // has its toss velocity.
        UpdateContacts();
        Host.Frame();
    }

    // The hand moves to pos and turns to rot; the game's hand joint brings the object it holds along.
    public void Carry(FVRViveHand hand, Vector3 pos, Quaternion rot)
    {
        Host.MoveHand(hand, pos);
        hand.transform.rotation = rot;
        // The held object is put at the hand's exact pose right here, before the frame runs.
        hand.CurrentInteractable.transform.position = pos;
        hand.CurrentInteractable.transform.rotation = rot;
        Host.Frame();
        // Contacts are updated after the frame, so the rack's script first sees the new overlap on
        // the following frame; Play runs an extra Host.Frame after each Carry for that reason.
        UpdateContacts();
    }

    public void GrabAndFrame(FVRViveHand hand, FVRPhysicalObject obj)
    {
        Host.Grab(hand, obj);
        Host.Frame();
    }

    public void ReleaseAndFrame(FVRViveHand hand)
    {
        Host.Release(hand);
        Host.Frame();
    }

    // The rack's own bookkeeping lists, for printing.
    public int Count(string list)
    {
        // Reads a non-public list of ITR2Rack by name. If no field has that name, GetField returns
        // null and the next line throws.
        FieldInfo f = typeof(ITR2Rack).GetField(list, BindingFlags.Instance | BindingFlags.NonPublic);
        return ((List<FVRPhysicalObject>)f.GetValue(RackScript)).Count;
    }

    public string Locked(FVRPhysicalObject item)
    {
        // GetIgnoreCollision reports whether collisions between the rack's solid frame and the
        // item are switched off.
        return string.Format("kinematic {0}, kinematic-locked {1}, velocity {2}, spin {3}, ignores the rack frame {4}",
            item.RootRigidbody.isKinematic, item.m_isKinematicLocked, Host.Vec(item.RootRigidbody.velocity),
            Host.Vec(item.RootRigidbody.angularVelocity), Physics.GetIgnoreCollision(Frame, ColliderOf(item)));
    }

    [Scenario("ITR2Rack")]
    public static void Play(TextWriter log)
    {
        RackScene s = Build();
        // The rack runs one frame before anything arrives, so the first line logs the indicator's
        // resting state.
        Host.Frame();
        log.WriteLine("Rack built: indicator shown {0}", s.HoverGeo.activeSelf);
        s.Toss(s.Pistol, new Vector3(-0.2f, 0f, 0f), new Vector3(0f, -2f, 0.5f));
        log.WriteLine("A loose pistol lands in the rack at {0}, falling at (0, -2, 0.5) m/s:", Host.Vec(s.Pistol.transform.position));
        log.WriteLine("  locked: {0}", s.Locked(s.Pistol));
        s.GrabAndFrame(s.Hand, s.Pistol);
        log.WriteLine("The right hand grabs the pistol:");
        log.WriteLine("  free: {0}; indicator shown {1}", s.Locked(s.Pistol), s.HoverGeo.activeSelf);
        s.Carry(s.Hand, new Vector3(-0.2f, 1.8f, 0f), Quaternion.identity);
        Host.Frame();
        log.WriteLine("The hand carries it up out of the rack: indicator shown {0}, rack tracks {1} items", s.HoverGeo.activeSelf, s.Count("_trackedObjects"));
        s.Carry(s.Hand, new Vector3(0.1f, 1.2f, 0f), Quaternion.Euler(0f, 0f, 90f));
        Host.Frame();
        log.WriteLine("It carries the pistol back in: indicator shown {0}, pistol still free: kinematic {1}", s.HoverGeo.activeSelf, s.Pistol.RootRigidbody.isKinematic);
        s.ReleaseAndFrame(s.Hand);
        log.WriteLine("The hand lets go inside the rack:");
        log.WriteLine("  frozen at {0}: {1}; indicator shown {2}", Host.Vec(s.Pistol.transform.position), s.Locked(s.Pistol), s.HoverGeo.activeSelf);
        s.Toss(s.Magazine, new Vector3(0.3f, 0f, 0f), new Vector3(0f, -1f, 0f));
        log.WriteLine("A magazine lands beside it: kinematic {0}, ignores the pistol {1}; rack holds {2} frozen",
            s.Magazine.RootRigidbody.isKinematic, Physics.GetIgnoreCollision(ColliderOf(s.Pistol), ColliderOf(s.Magazine)), s.Count("_frozenObjects"));
        // The left hand grabs the rack itself and never touches the items, so any change in the
        // items' world positions comes from the rack.
        s.GrabAndFrame(s.OffHand, s.Rack);
        s.Carry(s.OffHand, new Vector3(1f, 1.5f, 0f), Quaternion.Euler(0f, 90f, 0f));
        log.WriteLine("The left hand lifts the rack to {0} and turns it 90 deg about up:", Host.Vec(s.Rack.transform.position));
        // InverseTransformPoint gives each item's position in the rack's frame. If that position
        // is unchanged from before the lift, the item rode along with the rack.
        log.WriteLine("  pistol at {0} (on the rack {1}), turned {2:0.0} deg about up, {3:0.0} deg about forward",
            Host.Vec(s.Pistol.transform.position), Host.Vec(s.Rack.transform.InverseTransformPoint(s.Pistol.transform.position)),
            Host.Angle(s.Pistol.transform.eulerAngles.y), Host.Angle(s.Pistol.transform.eulerAngles.z));
        log.WriteLine("  magazine at {0} (on the rack {1})", Host.Vec(s.Magazine.transform.position), Host.Vec(s.Rack.transform.InverseTransformPoint(s.Magazine.transform.position)));
        // Unity defers Destroy, so the lists are counted only after a frame.
        Object.Destroy(s.Magazine.gameObject);
        Host.Frame();
        log.WriteLine("The magazine despawns: rack tracks {0}, frozen {1}", s.Count("_trackedObjects"), s.Count("_frozenObjects"));
        // Only the ITR2Rack component is destroyed; the volume and the pistol remain, and the log
        // then reads the pistol's kinematic flag and collision setting.
        Object.Destroy(s.RackScript);
        Host.Frame();
        log.WriteLine("The rack's script is destroyed: pistol kinematic {0}, ignores the rack frame {1}",
            s.Pistol.RootRigidbody.isKinematic, Physics.GetIgnoreCollision(s.Frame, ColliderOf(s.Pistol)));
    }
}

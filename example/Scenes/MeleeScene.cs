// MeleeImprovement on a sword (right hand), a shield and a mace (left hand), against a wall and a Sosig.
using System.IO;
using System.Reflection;
using FistVR;
using UnityEngine;

/// <summary>
/// Builds a sword, a shield, a mace, a wall and a jointed Sosig, then drives the two hands through
/// scripted grabs, swings, stabs and shots. It logs what MeleeImprovement and the game's melee code
/// leave on the objects. Every step runs through Host frames, so each action has finished its
/// frames before the next log line reads state.
/// </summary>
public class MeleeScene
{
    public FVRPhysicalObject Sword, Shield, Mace;
    /// <summary>
    /// One MeleeImprovement per weapon. Each is added before its object is activated, so its
    /// settings are in place when it starts.
    /// </summary>
    public MeleeImprovement SwordMI, ShieldMI, MaceMI;
    public Collider Blade, ShieldFace, MaceHead, Wall;
    public Sosig Sosig;
    /// <summary>
    /// BuildLink makes these as children of the Sosig at heights 1.6, 1.2, 0.75 and 0.3 m; all but
    /// the torso get a CharacterJoint.
    /// </summary>
    public SosigLink Head, Torso, Thigh, Leg;
    public FVRViveHand RightHand, LeftHand;

    // A sword prefab, built inactive: grip at the root, blade along +z with its edge along +x, tip 0.9 m out.
    public static GameObject BuildSword(string name, Vector3 pos)
    {
        GameObject root = Host.Build(name, null, pos);
        root.AddComponent<Rigidbody>().mass = 1.2f;
        FVRPhysicalObject sword = root.AddComponent<FVRPhysicalObject>();
        // The grip sits 10 cm up the root; Grip and Carry put this point at the hand.
        sword.PoseOverride = Host.Build("PoseOverride", root.transform, new Vector3(0f, 0f, 0.1f)).transform;
        sword.PoseOverride_Touch = Host.Build("PoseOverride_Touch", root.transform, new Vector3(0f, -0.01f, 0.1f)).transform;
        // The touch-controller variant of the grip sits 1 cm lower and is pitched -15 degrees.
        sword.PoseOverride_Touch.localRotation = Quaternion.Euler(-15f, 0f, 0f);
        // Centred 0.5 m out and 0.8 m long, the blade box spans z 0.1 to 0.9 and so ends at the
        // tip. It is 5 cm wide along x (the edge) and 1 cm thick along y (the flat).
        Host.Build("Blade", root.transform, new Vector3(0f, 0f, 0.5f)).AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.01f, 0.8f);
        sword.MP.IsMeleeWeapon = true;
        sword.MP.CanNewStab = true;
        sword.MP.StabAngularThreshold = 20f;
        sword.MP.StabVelocityRequirement = 1f;
        // The only component named in this file is x, as blunt. The sword's base and high damage
        // put their weight on y and z, the mace's on x.
        sword.MP.BaseDamageBCP = new Vector3(10f, 50f, 20f);
        sword.MP.HighDamageBCP = new Vector3(0f, 100f, 50f);
        sword.MP.EndPoint = Host.Build("Tip", root.transform, new Vector3(0f, 0f, 0.9f)).transform;
        // The tip transform also serves as the stab direction reference.
        sword.MP.StabDirection = sword.MP.EndPoint;
        return root;
    }

    /// <summary>
    /// Each link is a box with its own rigidbody, parented to the Sosig at the given local height.
    /// Only jointed links get a CharacterJoint, so a link built with jointed false has no J.
    /// </summary>
    static SosigLink BuildLink(Sosig s, string name, SosigLink.SosigBodyPart part, float height, Vector3 size, bool jointed)
    {
        GameObject go = Host.Build(name, s.transform, new Vector3(0f, height, 0f));
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = size;
        SosigLink link = go.AddComponent<SosigLink>();
        link.S = s;
        link.BodyPart = part;
        if (jointed) link.J = go.AddComponent<CharacterJoint>();
        return link;
    }

    // The sword on a table, the shield and the mace on a rack, a wall to the right and a Sosig 1 m ahead.
    public static MeleeScene Build()
    {
        MeleeScene s = new MeleeScene();
        // The player body is assigned before any weapon below is activated.
        GM.CurrentPlayerBody = new GameObject("PlayerBody").AddComponent<FVRPlayerBody>();

        GameObject sword = BuildSword("Sword", new Vector3(0.3f, 1f, 0f));
        s.Sword = sword.GetComponent<FVRPhysicalObject>();
        s.Blade = sword.transform.Find("Blade").GetComponent<Collider>();
        // Added while the sword is still inactive, so the right-hand pose overrides below are set
        // before it runs; Activate comes only after them.
        s.SwordMI = sword.AddComponent<MeleeImprovement>();
        // The right-hand pose is the base PoseOverride shifted 2 cm along x and rolled 10 degrees.
        // That lets the grip-pose log lines in Play tell it apart from the base pose at (0, 0,
        // 0.1) roll 0.
        GameObject right = Host.Build("RightHandPose", sword.transform, new Vector3(0.02f, 0f, 0.1f));
        right.transform.localRotation = Quaternion.Euler(0f, 0f, 10f);
        s.SwordMI.RightHandPoseOverride = right.transform;
        // Pairs the same offset and roll with the base touch pose's 1 cm drop and -15 degree
        // pitch.
        GameObject rightTouch = Host.Build("RightHandPose_Touch", sword.transform, new Vector3(0.02f, -0.01f, 0.1f));
        rightTouch.transform.localRotation = Quaternion.Euler(-15f, 0f, 10f);
        s.SwordMI.PoseOverride_Touch_RightHand = rightTouch.transform;
        Host.Activate(sword);

        GameObject shield = Host.Build("Shield", null, new Vector3(-0.8f, 1f, 0f));
        shield.AddComponent<Rigidbody>().mass = 3f;
        s.Shield = shield.AddComponent<FVRPhysicalObject>();
        // The face sits 5 cm in front of the shield's origin along local z. It has no rigidbody of
        // its own, so Shoot falls back to its attached root rigidbody's object to find a
        // damageable.
        BoxCollider face = Host.Build("Face", shield.transform, new Vector3(0f, 0f, 0.05f)).AddComponent<BoxCollider>();
        face.size = new Vector3(0.5f, 0.7f, 0.05f);
        s.ShieldFace = face;
        s.ShieldMI = shield.AddComponent<MeleeImprovement>();
        s.ShieldMI.IsShield = true;
        Host.Activate(shield);

        // The mace's damage is mostly blunt (BCP x), and it does not cleave.
        GameObject mace = Host.Build("Mace", null, new Vector3(-0.8f, 1f, 0.5f));
        mace.AddComponent<Rigidbody>().mass = 1.5f;
        s.Mace = mace.AddComponent<FVRPhysicalObject>();
        s.Mace.MP.IsMeleeWeapon = true;
        s.Mace.MP.BaseDamageBCP = new Vector3(80f, 0f, 0f);
        s.Mace.MP.HighDamageBCP = new Vector3(120f, 0f, 10f);
        // The head sphere, 6 cm in radius, sits 0.5 m along the mace's z.
        SphereCollider head = Host.Build("Head", mace.transform, new Vector3(0f, 0f, 0.5f)).AddComponent<SphereCollider>();
        head.radius = 0.06f;
        s.MaceHead = head;
        s.MaceMI = mace.AddComponent<MeleeImprovement>();
        s.MaceMI.EnableCleave = false;
        Host.Activate(mace);

        // With no rigidbody the wall is static. It is 0.1 m thick along x at x 1.2, so its near
        // face at x 1.15 lies across the sword's path along +x.
        GameObject wall = Host.Build("Wall", null, new Vector3(1.2f, 1.2f, 0.6f));
        wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 3f, 3f);
        s.Wall = wall.GetComponent<Collider>();
        Host.Activate(wall);

        // The Sosig's origin is 1 m ahead on z, so ThrustAt and StabInto approach its links from
        // -z.
        GameObject sosig = Host.Build("Sosig", null, new Vector3(0f, 0f, 1f));
        s.Sosig = sosig.AddComponent<Sosig>();
        // Hit reports per link whether it ended severed.
        s.Sosig.CanBeSevered = true;
        s.Head = BuildLink(s.Sosig, "Head", SosigLink.SosigBodyPart.Head, 1.6f, new Vector3(0.2f, 0.25f, 0.2f), true);
        s.Torso = BuildLink(s.Sosig, "Torso", SosigLink.SosigBodyPart.Torso, 1.2f, new Vector3(0.3f, 0.5f, 0.25f), false);
        s.Thigh = BuildLink(s.Sosig, "Thigh", SosigLink.SosigBodyPart.UpperLink, 0.75f, new Vector3(0.25f, 0.4f, 0.25f), true);
        s.Leg = BuildLink(s.Sosig, "Leg", SosigLink.SosigBodyPart.LowerLink, 0.3f, new Vector3(0.2f, 0.45f, 0.2f), true);
        Host.Activate(sosig);

        // The bool marks the right hand; neither hand holds anything until Take or Host.Grab.
        s.RightHand = Host.MakeHand("RightHand", true);
        s.LeftHand = Host.MakeHand("LeftHand", false);
        return s;
    }

    static Vector3 Grip(FVRPhysicalObject w)
    {
        // Falls back to the object's origin when there is no PoseOverride, as for the shield and
        // the mace.
        return w.PoseOverride != null ? w.PoseOverride.position : w.transform.position;
    }

    // The game's physics holds a held object with its grip (PoseOverride, else its origin) at the hand, moving with it.
    public static void Carry(FVRPhysicalObject w)
    {
        // Translation only: the object keeps its rotation while its grip is moved onto the hand.
        // For example, a hand at (0.3, 1, 0.2) and a grip at (0.3, 1, 0.1) shift it 0.1 m along z.
        // The object must already be held, since m_hand supplies the position.
        w.transform.position += w.m_hand.Input.Pos - Grip(w);
        // The root rigidbody takes the hand's linear velocity, which Strike later reverses for the
        // collision.
        w.RootRigidbody.velocity = w.m_hand.Input.VelLinearWorld;
    }

    // The hand takes the object and holds it for a frame.
    public void Take(FVRViveHand hand, FVRPhysicalObject w)
    {
        // Grab, snap to the hand, then one frame so the game sees the object held in place.
        Host.Grab(hand, w);
        Carry(w);
        Host.Frame();
    }

    // The hand moves its weapon at vel for a few frames, so that part ends at partAt.
    public static void MoveWeapon(FVRPhysicalObject w, Transform part, Vector3 partAt, Vector3 vel)
    {
        // Keeps the part's current offset from the grip, so placing the hand at handAt puts the
        // part at partAt.
        Vector3 handAt = partAt - (part.position - Grip(w));
        // Four frames with i = 3, 2, 1, 0. The hand starts three frames of travel behind handAt
        // and reaches it exactly on the last frame, so the object arrives moving at vel.
        for (int i = 3; i >= 0; i--)
        {
            Host.MoveHand(w.m_hand, handAt - vel * (Host.FrameTime * i));
            Carry(w);
            Host.Frame();
        }
    }

    // The hand swings the weapon at vel until part meets the target: the physics reports the collision, then the hand stops.
    public static void Strike(FVRPhysicalObject w, Collider part, Collider target, Vector3 vel)
    {
        // The part ends 0.3 m short of the target's centre, back along the swing. For example, the
        // wall at x 1.2 with vel (3, 0, 0) leaves the blade centre at x 0.9.
        MoveWeapon(w, part.transform, target.transform.position - vel.normalized * 0.3f, vel);
        // The reported relative velocity is the weapon's own, reversed, as for a target standing
        // still.
        Host.Collide(part, target, -w.RootRigidbody.velocity);
        // Moving the hand to where it already is stops it after the hit.
        Host.MoveHand(w.m_hand, w.m_hand.Input.Pos);
    }

    // The hand thrusts the sword at 1.5 m/s so that its tip stops 7.5 cm short of the link's front; the blade
    // glances sideways off the round body, so the physics gives the sword a lagging velocity.
    public void ThrustAt(SosigLink link, Vector3 glancingVelocity)
    {
        // The point on the link's collider nearest a spot 1 m toward -z, that is, its front face
        // toward the player.
        Vector3 front = link.GetComponent<Collider>().ClosestPoint(link.transform.position - Vector3.forward);
        MoveWeapon(Sword, Sword.MP.EndPoint, front - Vector3.forward * 0.075f, new Vector3(0f, 0f, 1.5f));
        // Overwrites the carried velocity after placement. The following frame lets the game act
        // on it before the log reads it back.
        Sword.RootRigidbody.velocity = glancingVelocity;
        Host.Frame();
    }

    // The game's own stab: the blade goes 10 cm into the link and the melee params joint it there.
    public void StabInto(SosigLink link)
    {
        Vector3 front = link.GetComponent<Collider>().ClosestPoint(link.transform.position - Vector3.forward);
        // The tip ends 10 cm inside the link, past its front face.
        MoveWeapon(Sword, Sword.MP.EndPoint, front + Vector3.forward * 0.1f, new Vector3(0f, 0f, 1.5f));
        Host.MoveHand(RightHand, RightHand.Input.Pos);
        // Sets the stab state directly on the melee params, leaving the blade jointed to this
        // link. The drag loop in Play ends when IsJointedToObject turns false.
        Sword.MP.m_stabbedLink = link;
        Sword.MP.IsJointedToObject = true;
    }

    // The sword hand moves at vel for a frame.
    public void MoveSwordHand(Vector3 vel)
    {
        // One frame's travel at vel from the hand's current position, with the sword carried
        // along.
        Host.MoveHand(RightHand, RightHand.Input.Pos + vel * Host.FrameTime);
        Carry(Sword);
        Host.Frame();
    }

    // The game's bullet hits the collider: it deals its damage to the damageable there.
    public static void Shoot(Collider hit, Vector3 dir)
    {
        // Looks on the hit collider first, then on its attached rigidbody's object, as with the
        // shield face.
        IFVRDamageable d = hit.GetComponent<IFVRDamageable>();
        if (d == null && hit.attachedRigidbody != null) d = hit.attachedRigidbody.GetComponent<IFVRDamageable>();
        Damage dam = new Damage();
        dam.Class = Damage.DamageClass.Projectile;
        // The hit point is the collider point nearest a spot 1 m back along dir, that is, on the
        // side the shot comes from.
        dam.point = hit.ClosestPoint(hit.transform.position - dir);
        dam.strikeDir = dir;
        d.Damage(dam);
    }

    public static float MaxUnconsciousTime(Sosig s)
    {
        // Reads a non-public instance field through reflection.
        return (float)typeof(Sosig).GetField("m_maxUnconsciousTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s);
    }

    static string Pulse(FVRViveHand hand)
    {
        // A frequency above zero means a pulse is set; it is shown together with its amplitude.
        return hand.Vibration.m_frequency > 0f ? string.Format("{0:0} Hz x {1:0.00}", hand.Vibration.m_frequency, hand.Vibration.m_amplitude) : "none";
    }

    // What the link took since it last took damage 'before'.
    static string Hit(SosigLink l, Damage before)
    {
        // Damage is compared by reference. The same object as before means nothing new; with
        // before null, any damage the link ever took counts.
        string d = l.m_lastDamage == before ? "no damage" : string.Format("{0:0.##} cutting", l.m_lastDamage.Dam_Cutting);
        // The severed and exploded flags are appended only when set.
        return string.Format("{0}: {1}{2}{3}", l.name, d, l.m_isJointSevered ? ", severed" : "", l.m_isExploded ? ", exploded" : "");
    }

    [Scenario("MeleeImprovement")]
    public static void Play(TextWriter log)
    {
        MeleeScene s = Build();
        MeleeParams mp = s.Sword.MP;
        // Prints the stab limits as they stand after activation, next to the 20 degrees and 1 m/s
        // the prefab set.
        log.WriteLine("Stab tuning: the sword prefab's 20 deg / 1.00 m/s stab limits are now {0:0} deg / {1:0.00} m/s", mp.StabAngularThreshold, mp.StabVelocityRequirement);

        s.Take(s.RightHand, s.Sword);
        Transform pose = s.Sword.PoseOverride;
        log.WriteLine("Grip pose: right hand takes the sword: PoseOverride {0} roll {1:0.0}", Host.Vec(pose.localPosition), Host.Angle(pose.localEulerAngles.z));
        // A frame passes after this release before the left hand takes the sword. The right hand's
        // retake below follows the left release at once, with no frame between.
        Host.Release(s.RightHand);
        Host.Frame();
        s.Take(s.LeftHand, s.Sword);
        log.WriteLine("           left hand takes it:        PoseOverride {0} roll {1:0.0}", Host.Vec(pose.localPosition), Host.Angle(pose.localEulerAngles.z));
        Host.Release(s.LeftHand);
        s.Take(s.RightHand, s.Sword);
        log.WriteLine("           right hand takes it from the left hand at once: PoseOverride {0} roll {1:0.0}", Host.Vec(pose.localPosition), Host.Angle(pose.localEulerAngles.z));

        // A 12 rad/s spin about the hand's local x, held for six frames and then zeroed for
        // thirty, so RotIntensity is read during and after.
        s.RightHand.Input.VelAngularLocal = new Vector3(12f, 0f, 0f);
        Host.Frames(6);
        log.WriteLine("Wrist flick at 12 rad/s for 6 frames: RotIntensity {0:0.00} (the blade lags the wrist)", s.Sword.RotIntensity);
        s.RightHand.Input.VelAngularLocal = Vector3.zero;
        Host.Frames(30);
        log.WriteLine("  wrist still for 30 frames: RotIntensity {0:0.00}", s.Sword.RotIntensity);

        Strike(s.Sword, s.Blade, s.Wall, new Vector3(3f, 0f, 0f));
        log.WriteLine("Wall: the sword hits it at (3.000, 0.000, 0.000): pushed back and damped to {0}, hand pulse {1}", Host.Vec(s.Sword.RootRigidbody.velocity), Pulse(s.RightHand));
        string intensities = "";
        int frames = 0;
        // frames == 0 forces at least one frame even if MoveIntensity already reads 1. Counting
        // stops when it reaches 1 or at 60, and only the first six values are logged.
        while (frames < 60 && (frames == 0 || s.Sword.MoveIntensity < 1f))
        {
            Host.Frame();
            frames++;
            if (frames <= 6) intensities += string.Format(" {0:0.00}", s.Sword.MoveIntensity);
        }
        log.WriteLine("  hit-stop: MoveIntensity in the next 6 frames{0}; back to 1.00 after {1} frames", intensities, frames);

        // The blade's edge lies along x, so a swing along +x leads with the edge; the swing along
        // -y below meets the torso with the flat.
        Strike(s.Sword, s.Blade, s.Torso.GetComponent<Collider>(), new Vector3(2f, 0f, 0f));
        log.WriteLine("Edge cut: edge-on swing at 2 m/s into the torso: {0}", Hit(s.Torso, null));
        // Taken after the edge cut, so the next Hit reports only damage from the flat swing.
        Damage before = s.Torso.m_lastDamage;
        Strike(s.Sword, s.Blade, s.Torso.GetComponent<Collider>(), new Vector3(0f, -2f, 0f));
        log.WriteLine("          flat of the blade down at 2 m/s:     {0}", Hit(s.Torso, before));

        s.ThrustAt(s.Torso, new Vector3(0.5f, 0f, 1f));
        log.WriteLine("Stab assist: thrust at 1.5 m/s, tip 7.5 cm short of the torso, glancing at (0.500, 0.000, 1.000): velocity {0}", Host.Vec(s.Sword.RootRigidbody.velocity));

        s.StabInto(s.Leg);
        int steps = 0;
        // Drags until the joint lets go or 40 frames pass; the distance logged is steps times
        // FrameTime at 1 m/s.
        while (mp.IsJointedToObject && steps < 40)
        {
            s.MoveSwordHand(new Vector3(1f, 0f, 0f));
            steps++;
            if (steps == 1) log.WriteLine("Drag: blade stabbed into the leg, hand drags it sideways at 1 m/s: {0} a frame", Hit(s.Leg, null));
        }
        log.WriteLine("  after {0} frames ({1:0.00} m): {2}, blade jointed {3}", steps, steps * Host.FrameTime, Hit(s.Leg, null), mp.IsJointedToObject);
        Host.Frames(40);
        s.StabInto(s.Torso);
        before = s.Torso.m_lastDamage;
        // One frame pulling back along -z, after which the joint state and any new torso damage
        // are read.
        s.MoveSwordHand(new Vector3(0f, 0f, -0.5f));
        log.WriteLine("Withdraw: blade stabbed into the torso, hand pulls back at 0.5 m/s: blade jointed {0}, {1}", mp.IsJointedToObject, Hit(s.Torso, before));
        Host.Frames(40);

        // The thigh is a jointed link; Hit shows whether this swing severs it.
        Strike(s.Sword, s.Blade, s.Thigh.GetComponent<Collider>(), new Vector3(3f, 0f, 0f));
        log.WriteLine("Cleave: swing at 3 m/s into the thigh: {0}; follow-through velocity {1}, hand pulse {2}", Hit(s.Thigh, null), Host.Vec(s.Sword.RootRigidbody.velocity), Pulse(s.RightHand));

        s.Take(s.LeftHand, s.Shield);
        // Vector3.forward and -Vector3.forward put the damage point on opposite sides of the face,
        // as Shoot derives it.
        Shoot(s.ShieldFace, Vector3.forward);
        log.WriteLine("Shield: a shot from behind hits it: shield hand pulse {0}", Pulse(s.LeftHand));
        Shoot(s.ShieldFace, -Vector3.forward);
        log.WriteLine("        a shot from the front:       shield hand pulse {0}", Pulse(s.LeftHand));
        Collider torso = s.Torso.GetComponent<Collider>();
        // The same punch at 2 m/s and then at 1 m/s, forty frames apart. The log reads shudder and
        // stagger after the first, and concussion, stun and stagger after the second.
        Strike(s.Shield, s.ShieldFace, torso, new Vector3(0f, 0f, 2f));
        log.WriteLine("        punched forward at 2 m/s into the torso (bash): Sosig shudder {0:0.0}, stagger {1:0.0} s", s.Sosig.m_shudderAmount, s.Sosig.m_staggerTime);
        Host.Frames(40);
        Strike(s.Shield, s.ShieldFace, torso, new Vector3(0f, 0f, 1f));
        log.WriteLine("        pushed forward at 1 m/s (parry): concussed {0:0.0} s, stunned {1:0.0} s, stagger {2:0.0} s", s.Sosig.m_concussTime, s.Sosig.m_stunTime, s.Sosig.m_staggerTime);
        Host.Release(s.LeftHand);

        s.Take(s.LeftHand, s.Mace);
        Collider head = s.Head.GetComponent<Collider>();
        // The mace hits the head at 1.5 m/s and then at 2.5 m/s, with forty frames between.
        Strike(s.Mace, s.MaceHead, head, new Vector3(1.5f, 0f, 0f));
        log.WriteLine("Blunt: the mace hits the head at 1.5 m/s: can be knocked out {0}, max unconscious {1:0} s, concussed {2:0.0} s, stunned {3:0.0} s, stagger {4:0.0} s",
            s.Sosig.CanBeKnockedOut, MaxUnconsciousTime(s.Sosig), s.Sosig.m_concussTime, s.Sosig.m_stunTime, s.Sosig.m_staggerTime);
        Host.Frames(40);
        Strike(s.Mace, s.MaceHead, head, new Vector3(2.5f, 0f, 0f));
        log.WriteLine("       at 2.5 m/s: knocked out {0:0.0} s, shudder {1:0.0}", s.Sosig.m_unconsciousTime, s.Sosig.m_shudderAmount);

        // The sword is still in the right hand; the head is a jointed link, and Hit reports
        // whether it ends severed.
        Strike(s.Sword, s.Blade, head, new Vector3(3f, 0f, 0f));
        log.WriteLine("Cleave: the sword swings at 3 m/s into the head: {0}", Hit(s.Head, null));
    }
}

// UnderbarrelChainsaw and its UnderbarrelChainsawInterface: the saw run from its own grip, or mounted under a gun and
// run from the gun's fore grip on its interface; it cuts what the blade overlaps, lodges in a Sosig, shakes and is heard.
using System.Collections.Generic;
using System.IO;
using FistVR;
using UnityEngine;

// A damageable thing in the world (a crate): it keeps the hits it takes.
public class DamageRecorder : MonoBehaviour, IFVRDamageable
{
    public readonly List<Damage> Hits = new List<Damage>();

    public void Damage(Damage d) { Hits.Add(d); }
}

public class ChainsawScene
{
    // What the listening AI was told by the scene settings.
    public class Heard
    {
        public float Loudness, Range;
        public int Iff;
        public AIEntity Source;
    }

    public UnderbarrelChainsaw Saw;
    public UnderbarrelChainsawInterface Interface;
    public Collider Blade;
    public AudioClip Idle, Buzzing, Hitting;
    public FVRFireArm Gun;
    public FVRFireArmAttachmentMount Mount;
    public FVRAlternateGrip Foregrip;
    public FVRPlayerBody Player;
    public FVRViveHand RightHand, LeftHand;
    public readonly List<Heard> HeardSounds = new List<Heard>();

    // The prefabs: the saw at the origin, blade along +Z from 0.1 to 0.5 m, with its foregrip interface; a gun with a
    // mount and a fore grip 1 m to the right; the player's body and the scene settings the AI listens to.
    public static ChainsawScene Build()
    {
        ChainsawScene s = new ChainsawScene();
        GameObject world = Host.Build("World", null, Vector3.zero);
        s.Player = Host.Build("PlayerBody", world.transform, Vector3.zero).AddComponent<FVRPlayerBody>();
        s.Player.PlayerEntities.Add(Host.Build("PlayerEntity", s.Player.transform, Vector3.zero).AddComponent<AIEntity>());
        FVRSceneSettings settings = Host.Build("SceneSettings", world.transform, Vector3.zero).AddComponent<FVRSceneSettings>();
        settings.PerceiveableSoundEvent += s.Hear;
        GM.CurrentPlayerBody = s.Player;
        GM.CurrentSceneSettings = settings;

        GameObject root = Host.Build("UnderbarrelChainsaw", null, Vector3.zero);
        root.AddComponent<Rigidbody>();
        s.Saw = root.AddComponent<UnderbarrelChainsaw>();
        BoxCollider body = Host.Build("Body", root.transform, Vector3.zero).AddComponent<BoxCollider>();
        body.size = new Vector3(0.1f, 0.15f, 0.2f);
        BoxCollider blade = Host.Build("Blade", root.transform, new Vector3(0f, 0f, 0.3f)).AddComponent<BoxCollider>();
        blade.size = new Vector3(0.02f, 0.06f, 0.4f);
        s.Blade = blade;
        s.Saw.BladeCols = new Collider[] { blade };
        s.Saw.BladePoint1 = Host.Build("BladePoint1", root.transform, new Vector3(0f, 0f, 0.1f)).transform;
        s.Saw.BladePoint2 = Host.Build("BladePoint2", root.transform, new Vector3(0f, 0f, 0.5f)).transform;
        s.Saw.SawAudio = Host.Build("SawAudio", root.transform, Vector3.zero).AddComponent<AudioSource>();
        s.Saw.StartingAudio = Host.Build("StartingAudio", root.transform, Vector3.zero).AddComponent<AudioSource>();
        s.Idle = new AudioClip { name = "Idle" };
        s.Buzzing = new AudioClip { name = "Buzzing" };
        s.Hitting = new AudioClip { name = "Hitting" };
        s.Saw.AudClip_Idle = s.Idle;
        s.Saw.AudClip_Buzzing = s.Buzzing;
        s.Saw.AudClip_Hitting = s.Hitting;
        s.Saw.BladeSolid = Host.Build("BladeSolid", blade.transform, Vector3.zero).AddComponent<MeshRenderer>();
        s.Saw.BladeSolid.materials = new Material[] { new Material() };
        s.Saw.BladeBits = Host.Build("BladeBits", blade.transform, Vector3.zero).AddComponent<MeshRenderer>();
        s.Saw.BladeBits.materials = new Material[] { new Material() };
        s.Saw.EngineRot = Host.Build("EngineRot", root.transform, Vector3.zero).transform;
        s.Saw.Sparks = Host.Build("Sparks", blade.transform, Vector3.zero).AddComponent<ParticleSystem>();
        s.Saw.EngineSmoke = Host.Build("EngineSmoke", root.transform, Vector3.zero).AddComponent<ParticleSystem>();
        s.Interface = Host.Build("ChainsawInterface", root.transform, new Vector3(0f, -0.08f, 0f)).AddComponent<UnderbarrelChainsawInterface>();
        s.Interface.Attachment = s.Saw;
        s.Saw.AttachmentInterface = s.Interface;

        GameObject gun = Host.Build("Gun", null, new Vector3(1f, 0f, 0f));
        gun.AddComponent<Rigidbody>();
        s.Gun = gun.AddComponent<FVRFireArm>();
        s.Mount = Host.Build("UnderbarrelMount", gun.transform, new Vector3(0f, -0.05f, 0.2f)).AddComponent<FVRFireArmAttachmentMount>();
        s.Mount.Parent = s.Gun;
        s.Foregrip = Host.Build("Foregrip", gun.transform, new Vector3(0f, -0.05f, 0.25f)).AddComponent<FVRAlternateGrip>();
        s.Foregrip.PrimaryObject = s.Gun;

        Host.Activate(world);
        Host.Activate(root);
        Host.Activate(gun);
        s.RightHand = Host.MakeHand("RightHand", true);
        s.LeftHand = Host.MakeHand("LeftHand", false);
        return s;
    }

    void Hear(float loudness, float maxDistanceHeard, Vector3 pos, int iff, AIEntity source)
    {
        HeardSounds.Add(new Heard { Loudness = loudness, Range = maxDistanceHeard, Iff = iff, Source = source });
    }

    // The right hand goes to pos over one frame; what it holds follows it, its rigidbody at the hand's velocity (the
    // game's hand-following physics); then a frame runs.
    public void MoveTo(Vector3 pos)
    {
        Host.MoveHand(RightHand, pos);
        FVRPhysicalObject held = RightHand.CurrentInteractable as FVRPhysicalObject;
        if (held != null)
        {
            held.transform.position = pos;
            if (held.RootRigidbody != null)
            {
                held.RootRigidbody.velocity = RightHand.Input.VelLinearWorld;
                held.RootRigidbody.angularVelocity = RightHand.Input.VelAngularWorld;
            }
        }
        Host.Frame();
    }

    // The right hand stays where it is for n frames.
    public void Hold(int n)
    {
        for (int i = 0; i < n; i++) MoveTo(RightHand.Input.Pos);
    }

    // The right hand moves at speed (m/s) along the saw's forward axis (negative: pulls back) for the given time.
    public void Push(float speed, float seconds)
    {
        int n = (int)System.Math.Round(seconds / Host.FrameTime);
        for (int i = 0; i < n; i++) MoveTo(RightHand.Input.Pos + Saw.transform.forward * (speed * Host.FrameTime));
    }

    // The game's FVRFireArmAttachment.AttachToMount: the saw goes onto the gun's mount, gives up its own rigidbody,
    // and its interface is told.
    public void MountOnGun()
    {
        Saw.curMount = Mount;
        Saw.transform.SetParent(Mount.transform, false);
        Saw.transform.localPosition = Vector3.zero;
        Saw.transform.localRotation = Quaternion.identity;
        Saw.StoreAndDestroyRigidbody();
        Interface.OnAttach();
    }

    // The game's DetachFromMount: the interface is told first, then the saw leaves the mount with its rigidbody back.
    public void TakeOffGun()
    {
        Interface.OnDetach();
        Saw.curMount = null;
        Saw.transform.SetParent(null);
        Saw.RecoverRigidbody();
    }

    // The game's AttachableForegrip hands a grab of the interface on to the gun's fore grip
    // (FVRAlternateGrip.BeginInteractionFromAttachedGrip); grabbing the fore grip itself leaves no attached grip.
    public void GrabForegrip(FVRViveHand hand, bool throughInterface)
    {
        Host.MoveHand(hand, Foregrip.transform.position);
        Foregrip.LastGrabbedInGrip = throughInterface ? Interface : null;
        Gun.AltGrip = Foregrip;
        Foregrip.BeginInteraction(hand);
    }

    // A damageable crate 0.2 m wide, centred at z on the saw's axis.
    public DamageRecorder AddCrate(float z)
    {
        GameObject crate = Host.Build("Crate", null, new Vector3(0f, 0f, z));
        crate.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        DamageRecorder r = crate.AddComponent<DamageRecorder>();
        Host.Activate(crate);
        return r;
    }

    // A Sosig whose torso link (with its rigidbody) is 0.2 m wide, centred at z on the saw's axis.
    public SosigLink AddSosig(float z)
    {
        GameObject sosig = Host.Build("Sosig", null, new Vector3(0f, 0f, z));
        GameObject torso = Host.Build("Torso", sosig.transform, Vector3.zero);
        torso.AddComponent<Rigidbody>();
        torso.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        SosigLink link = torso.AddComponent<SosigLink>();
        link.S = sosig.AddComponent<Sosig>();
        Host.Activate(sosig);
        return link;
    }

    // The hand pushes the saw 0.1 m forward over 0.1 s (the blade meets a target 0.55 m ahead halfway) and holds it
    // there until it lodges or the contact has lasted the given time; returns the time of contact.
    public float HoldAgainst(float seconds)
    {
        Push(1f, 0.1f);
        float t = 0.05f;
        while (LodgeJoint == null && t < seconds - 0.001f)
        {
            Hold(1);
            t += Host.FrameTime;
        }
        return t;
    }

    public FixedJoint LodgeJoint { get { return Saw.GetComponent<FixedJoint>(); } }

    public float Scroll { get { return Saw.BladeSolid.materials[0].GetVector("_MainTexVelocity").x; } }

    public float SmokeRate { get { return Saw.EngineSmoke.emission.rateOverTime.constantMax; } }

    string Motor()
    {
        AudioSource a = Saw.SawAudio;
        return string.Format("running {0}, motor {1:0.00}, intensity {2:0.00}; saw audio {3} {4}, volume {5:0.00}, pitch {6:0.00}; blade scroll {7:0.00}, smoke {8:0.0}/s",
            Saw.m_isRunning, Saw.m_motorSpeed, Saw.m_sawingIntensity, a.isPlaying ? "playing" : "stopped", a.clip != null ? a.clip.name : "-", a.volume, a.pitch, Scroll, SmokeRate);
    }

    [Scenario("UnderbarrelChainsaw")]
    public static void Play(TextWriter log)
    {
        ChainsawScene s = Build();
        log.WriteLine("Held by its own grip (right hand), trigger fully pulled:");
        Host.Grab(s.RightHand, s.Saw);
        s.RightHand.Input.TriggerFloat = 1f;
        for (int i = 1; i <= 3; i++)
        {
            s.Hold(30);
            log.WriteLine("  after {0:0.00} s: {1}", i * 30 * Host.FrameTime, s.Motor());
        }
        Quaternion engine = s.Saw.EngineRot.localRotation;
        s.Hold(1);
        log.WriteLine("  the engine assembly turns {0:0.0} deg in a frame, to x {1:0.0}", Quaternion.Angle(engine, s.Saw.EngineRot.localRotation), s.Saw.EngineRot.localEulerAngles.x);
        s.RightHand.Input.TriggerFloat = 0f;
        s.Hold(90);
        log.WriteLine("  trigger let go, 1 s later: {0}", s.Motor());
        Host.Release(s.RightHand);
        s.Hold(1);
        log.WriteLine("  saw let go: {0}", s.Motor());
        s.Hold(30);
        log.WriteLine("  0.33 s later: motor {0:0.00}, starting audio {1}", s.Saw.m_motorSpeed, s.Saw.StartingAudio.isPlaying ? "playing" : "stopped");

        log.WriteLine("Shaking and noise while running (1 s at full trigger):");
        Host.Grab(s.RightHand, s.Saw);
        s.RightHand.Input.TriggerFloat = 1f;
        s.Hold(89);
        s.HeardSounds.Clear();
        s.Hold(1);
        float kick = s.Saw.RootRigidbody.velocity.magnitude;
        log.WriteLine("  one physics step kicks the saw by {0:0.000} m/s, {1:0.000} rad/s (0.1 + 0.3 x intensity {2:0.00} = {3:0.000})",
            kick, s.Saw.RootRigidbody.angularVelocity.magnitude, s.Saw.m_sawingIntensity, 0.1f + 0.3f * s.Saw.m_sawingIntensity);
        s.Hold(89);
        foreach (Heard h in s.HeardSounds)
            log.WriteLine("  AI hears it: loudness {0:0.0}, range {1:0.0} m, iff {2}, from {3}", h.Loudness, h.Range, h.Iff, h.Source == s.Player.PlayerEntities[0] ? "the player's entity" : "?");

        log.WriteLine("Cutting: the running saw is pushed 0.1 m into a crate (0.55-0.75 m ahead) and held there 0.5 s:");
        DamageRecorder crate = s.AddCrate(0.65f);
        s.Push(1f, 0.1f);
        s.Hold(45);
        log.WriteLine("  {0} hits in 0.55 s of contact; saw audio {1}", crate.Hits.Count, s.Saw.SawAudio.clip.name);
        Damage d = crate.Hits[crate.Hits.Count - 1];
        log.WriteLine("  last hit: cutting {0:0.0} (250 x intensity {1:0.00}), blunt {2}, total {3:0.0}, {4}, iff {5}, at {6}, normal {7}",
            d.Dam_Cutting, s.Saw.m_sawingIntensity, d.Dam_Blunt, d.Dam_TotalKinetic, d.Class, d.Source_IFF, Host.Vec(d.point), Host.Vec(d.hitNormal));
        s.Push(-1f, 0.1f);
        int hits = crate.Hits.Count;
        s.Hold(30);
        log.WriteLine("  pulled back out: {0} more hits, saw audio {1}", crate.Hits.Count - hits, s.Saw.SawAudio.clip.name);
        Object.Destroy(crate.gameObject);

        log.WriteLine("Lodging: a Sosig's torso stands 0.55-0.75 m ahead:");
        SosigLink link = s.AddSosig(0.65f);
        float brief = s.HoldAgainst(0.2f);
        log.WriteLine("  blade held against it {0:0.00} s: lodged {1}", brief, s.LodgeJoint != null);
        s.Push(-1f, 0.1f);
        s.Hold(45);
        float t = s.HoldAgainst(2f);
        FixedJoint j = s.LodgeJoint;
        log.WriteLine("  pulled away, then held against it again: lodged after {0:0.00} s, joint on {1} to {2}, collision {3}", t, j.gameObject.name, j.connectedBody.gameObject.name, j.enableCollision);
        s.Push(-1f, 0.03f);
        log.WriteLine("  pulled back slowly (1 m/s): lodged {0}", s.LodgeJoint != null);
        s.Push(-5f, 0.03f);
        log.WriteLine("  ripped back fast (5 m/s): lodged {0}, joint destroyed {1}; the link's last hit: cutting {2} (the tear), at {3}",
            s.LodgeJoint != null, j == null, link.m_lastDamage.Dam_Cutting, Host.Vec(link.m_lastDamage.point));
        Host.Release(s.RightHand);
        Host.Frame();
        Object.Destroy(link.transform.root.gameObject);

        log.WriteLine("Mounted under the gun (gun in the right hand), the left hand takes the fore grip on the saw's interface, trigger 0.8:");
        s.MountOnGun();
        Host.Grab(s.RightHand, s.Gun);
        s.GrabForegrip(s.LeftHand, true);
        s.LeftHand.Input.TriggerFloat = 0.8f;
        s.Hold(135);
        log.WriteLine("  1.5 s later: {0}; gun shaken to {1:0.00} m/s", s.Motor(), s.Gun.RootRigidbody.velocity.magnitude);
        Host.Release(s.LeftHand);
        Host.Frame();
        log.WriteLine("  fore grip let go: running {0}, intensity {1}", s.Saw.m_isRunning, s.Saw.m_sawingIntensity);
        s.GrabForegrip(s.LeftHand, false);
        s.Hold(30);
        log.WriteLine("  the gun's own fore grip taken instead: running {0}", s.Saw.m_isRunning);
    }

    [Scenario("UnderbarrelChainsawInterface")]
    public static void PlayInterface(TextWriter log)
    {
        ChainsawScene s = Build();
        log.WriteLine("Before: gun's attached melee weapon {0}", Name(s.Gun.CurrentAttachableMeleeWeapon));
        s.MountOnGun();
        log.WriteLine("Saw mounted under the gun: attached melee weapon {0}", Name(s.Gun.CurrentAttachableMeleeWeapon));
        s.TakeOffGun();
        log.WriteLine("Saw taken off: attached melee weapon {0}", Name(s.Gun.CurrentAttachableMeleeWeapon));
    }

    static string Name(Object o) { return o != null ? o.name : "none"; }
}

// MetalClashEffect on a sword (custom sparks and clips): the right hand swings it at a steel plate, a wooden post and a metal rail.
using System.IO;
using FistVR;
using UnityEngine;

/// <summary>
/// Sets up a sword carrying MetalClashEffect with custom sparks and one clip. It then swings the
/// sword at three static targets and logs whether each hit spawned sparks or changed the clash
/// pitch.
/// </summary>
public class MetalClashScene
{
    public FVRPhysicalObject Sword;
    public MetalClashEffect Clash;
    public Collider Blade, Guard, Steel, Wood, Rail;
    public GameObject SparkPrefab;
    public AudioSource Audio;
    public FVRViveHand Hand;

    /// <summary>
    /// A static box target. A PMat with a MatDef of the given sound type is added only when sound
    /// is not None, so the rail carries none.
    /// </summary>
    static Collider BuildTarget(string name, Vector3 pos, Vector3 size, MatSoundType sound)
    {
        GameObject go = Host.Build(name, null, pos);
        BoxCollider c = go.AddComponent<BoxCollider>();
        c.size = size;
        if (sound != MatSoundType.None)
        {
            MatDef def = new MatDef();
            def.SoundType = sound;
            go.AddComponent<PMat>().MatDef = def;
        }
        Host.Activate(go);
        return c;
    }

    // MeleeScene's sword with a cross-guard, its blade the only clash collider; custom sparks and one clip;
    // the targets 1 m apart ahead of the player. The right hand holds the sword.
    public static MetalClashScene Build()
    {
        MetalClashScene s = new MetalClashScene();
        // Seeds Unity's random generator so that random draws repeat between runs.
        Random.InitState(8);
        // The spark prefab stays active 10 m below the scene; Sparks leaves it out of its count.
        s.SparkPrefab = Host.Build("Sparks", null, new Vector3(0f, -10f, 0f));
        s.SparkPrefab.AddComponent<ParticleSystem>();
        Host.Activate(s.SparkPrefab);

        GameObject root = MeleeScene.BuildSword("Sword", new Vector3(0f, 1f, 0f));
        s.Sword = root.GetComponent<FVRPhysicalObject>();
        s.Blade = root.transform.Find("Blade").GetComponent<Collider>();
        // The guard is a collider on the sword but is not in BladeColliders.
        BoxCollider guard = Host.Build("Guard", root.transform, new Vector3(0f, 0f, 0.1f)).AddComponent<BoxCollider>();
        guard.size = new Vector3(0.2f, 0.03f, 0.03f);
        s.Guard = guard;
        s.Clash = root.AddComponent<MetalClashEffect>();
        // All of the effect's settings are made before Activate.
        s.Clash.BladeColliders = new Collider[] { s.Blade };
        s.Clash.UseVanillaSparks = false;
        s.Clash.CustomSparkPrefab = s.SparkPrefab;
        s.Clash.UseVanillaAudio = false;
        s.Clash.CustomClashClips = new AudioClip[] { new AudioClip() };
        Host.Activate(root);
        // Fetched only after activation; no code in this file adds an AudioSource.
        s.Audio = root.GetComponent<AudioSource>();

        s.Steel = BuildTarget("SteelPlate", new Vector3(-1f, 1.2f, 1f), new Vector3(0.01f, 0.6f, 0.8f), MatSoundType.Metal);
        s.Wood = BuildTarget("WoodenPost", new Vector3(0f, 1.2f, 1f), new Vector3(0.15f, 2f, 0.15f), MatSoundType.Wood);
        s.Rail = BuildTarget("Rail", new Vector3(1f, 1.2f, 1f), new Vector3(0.04f, 0.04f, 2f), MatSoundType.None);
        // The rail has no PMat; its only material cue is this physic material's name.
        PhysicMaterial metal = new PhysicMaterial();
        metal.name = "Metal_Rail";
        s.Rail.sharedMaterial = metal;

        s.Hand = Host.MakeHand("RightHand", true);
        // Held and snapped to the hand, then one frame, as MeleeScene.Take does.
        Host.Grab(s.Hand, s.Sword);
        MeleeScene.Carry(s.Sword);
        Host.Frame();
        return s;
    }

    // The spark objects spawned so far and not yet destroyed.
    public int Sparks()
    {
        int n = 0;
        // Counts every active particle system except the prefab, so each spawned spark object adds
        // one until it is destroyed.
        foreach (ParticleSystem p in Object.FindObjectsOfType<ParticleSystem>())
            if (p.gameObject != SparkPrefab) n++;
        return n;
    }

    // The hand swings the sword at speed (m/s, along +x) until part meets the target; says what it spawned and played.
    public string Swing(Collider part, Collider target, float speed)
    {
        int before = Sparks();
        // A clash is inferred from a change in the source's pitch, so a clip played at an
        // unchanged pitch reads as no clash sound.
        float pitch = Audio.pitch;
        MeleeScene.Strike(Sword, part, target, new Vector3(speed, 0f, 0f));
        string r = Sparks() > before ? "sparks" : "no sparks";
        return r + (Audio.pitch != pitch ? string.Format(", clash at pitch {0:0.000}", Audio.pitch) : ", no clash sound");
    }

    [Scenario("MetalClashEffect")]
    public static void Play(TextWriter log)
    {
        MetalClashScene s = Build();
        log.WriteLine("Sword ready: clash audio source added, max distance {0:0} m", s.Audio.maxDistance);
        log.WriteLine("Blade hits the steel plate at 5 m/s:   {0}", s.Swing(s.Blade, s.Steel, 5f));
        GameObject spark = null;
        // Keeps the last particle system found other than the prefab; after the first swing that
        // is the one spark object.
        foreach (ParticleSystem p in Object.FindObjectsOfType<ParticleSystem>())
            if (p.gameObject != s.SparkPrefab) spark = p.gameObject;
        log.WriteLine("  sparks at {0} facing {1}", Host.Vec(spark.transform.position), Host.Vec(spark.transform.forward));
        // A second collision in the same frame, with the velocity reversed. A count of one spark
        // object afterwards means this hit spawned nothing.
        Host.Collide(s.Blade, s.Steel, new Vector3(-5f, 0f, 0f));
        log.WriteLine("  it bounces and hits again in the same frame: {0} (cooldown), {1} spark object(s)", s.Sparks() == 1 ? "nothing new" : "new sparks", s.Sparks());
        Host.Frames(10);
        log.WriteLine("Blade hits it again at 1 m/s:          {0}", s.Swing(s.Blade, s.Steel, 1f));
        log.WriteLine("Cross-guard hits it at 5 m/s:          {0}", s.Swing(s.Guard, s.Steel, 5f));
        log.WriteLine("Blade hits the wooden post at 5 m/s:   {0}", s.Swing(s.Blade, s.Wood, 5f));
        log.WriteLine("Blade hits the rail (physic material \"Metal_Rail\") at 2 m/s: {0}", s.Swing(s.Blade, s.Rail, 2f));
        Host.Frames(10);
        // Only the steel plate's MatDef is allowed, and the rail is then swung at again at the
        // same speed.
        s.Clash.AllowedTargetMatDefs = new MatDef[] { s.Steel.GetComponent<PMat>().MatDef };
        log.WriteLine("  with only the steel plate's material allowed:               {0}", s.Swing(s.Blade, s.Rail, 2f));
        // Ninety idle frames, after which the remaining spark objects are counted.
        Host.Frames(90);
        log.WriteLine("One second later: {0} spark object(s) left", s.Sparks());
    }
}

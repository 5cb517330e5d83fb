// PushFeedBoltAction on a push-feed bolt-action rifle: rounds fed muzzle-down drop out, a short stroke leaves a loose
// cartridge in the breech that the bolt can take back, that falls out when the rifle is turned over, or that a hand takes.
using System.Collections.Generic;
using System.IO;
using FistVR;
using UnityEngine;

public class PushFeedBoltScene : BoltActionScene
{
    public PushFeedBoltAction Feed;

    // The rifle with 5 rounds in its magazine, the bolt closed on an empty chamber.
    public static PushFeedBoltScene Build(bool controlledFeed)
    {
        PushFeedBoltScene s = new PushFeedBoltScene();
        GameObject root = s.BuildRifle("MosinPushFeed", 5);
        s.Magazine.m_numRounds = 5;
        s.Feed = root.AddComponent<PushFeedBoltAction>();
        s.Feed.UsesControlledFeed = controlledFeed;
        s.Feed.JamSound = new AudioEvent();
        s.Feed.DebugMode = false;
        Host.Activate(root);
        // The game's ammo manager knows the round's prefab; the player stands still.
        AM.STypeDic[Caliber] = new Dictionary<FireArmRoundClass, FVRObject>();
        AM.STypeDic[Caliber][FireArmRoundClass.FMJ] = new FVRObject { m_prefab = s.RoundPrefab.gameObject };
        GM.CurrentMovementManager = new GameObject("MovementManager").AddComponent<FVRMovementManager>();
        s.TakeRifle();
        return s;
    }

    // The round the feed left loose in the breech: the newest round parented to the rifle.
    public FVRFireArmRound Loose
    {
        get
        {
            FVRFireArmRound r = NewestRound();
            return r != null && r.transform.parent == Rifle.transform ? r : null;
        }
    }

    // The bolt pushed from the rear to lowest and pulled back to back: a short stroke.
    public void ShortStroke(float lowest, float back)
    {
        WorkBolt(60f, 0.9f);
        WorkBolt(60f, 0.6f);
        WorkBolt(60f, lowest);
        WorkBolt(60f, back);
    }

    string Breech()
    {
        FVRFireArmRound loose = Loose;
        return string.Format("loose cartridge {0}, proxy full {1}, proxy shown {2}, chamber full {3}",
            loose != null ? "at " + Host.Vec(loose.transform.position) + (loose.RootRigidbody.isKinematic ? " (kinematic)" : "") : "none",
            Rifle.m_proxy.IsFull, Rifle.m_proxy.ProxyRenderer.enabled, Rifle.Chamber.IsFull);
    }

    [Scenario("PushFeedBoltAction")]
    public static void Play(TextWriter log)
    {
        PushFeedBoltScene s = Build(false);
        log.WriteLine("Push-feed rifle, 5 rounds in the magazine; the left hand opens the bolt.");
        s.OpenBolt();
        s.Aim(new Vector3(90f, 0f, 0f));
        s.WorkBolt(60f, 0.9f);
        FVRFireArmRound dropped = NewestRound();
        log.WriteLine("Muzzle pointed down, bolt pushed over the magazine: magazine {0}, proxy full {1}", s.Magazine.m_numRounds, s.Rifle.m_proxy.IsFull);
        log.WriteLine("  the round drops out at {0}, velocity {1}, max spin {2}", Host.Vec(dropped.transform.position), Host.Vec(dropped.RootRigidbody.velocity), dropped.RootRigidbody.maxAngularVelocity);

        s.Aim(Vector3.zero);
        s.WorkBolt(60f, 1f);
        s.ShortStroke(0.3f, 0.34f);
        log.WriteLine("Level, bolt pushed to 0.3 and pulled back to 0.34: {0}, chamber accessible {1}", s.Breech(), s.Rifle.Chamber.IsAccessible);
        s.WorkBolt(60f, 0.25f);
        log.WriteLine("Bolt pushed forward again to 0.25: {0}", s.Breech());
        s.WorkBolt(60f, 0f);
        log.WriteLine("Bolt home: {0}", s.Breech());

        s.WorkBolt(60f, 1f);
        s.ShortStroke(0.3f, 0.5f);
        log.WriteLine("Extracted, fed again, short-stroked to 0.5: {0}", s.Breech());
        FVRFireArmRound loose = s.Loose;
        s.Aim(new Vector3(0f, 0f, 180f));
        s.WorkBolt(60f, 0.5f);
        log.WriteLine("Rifle turned over: {0}", s.Breech());
        log.WriteLine("  the cartridge falls: parent {0}, kinematic {1}, gravity {2}", loose.transform.parent == null ? "none" : loose.transform.parent.name, loose.RootRigidbody.isKinematic, loose.RootRigidbody.useGravity);

        s.Aim(Vector3.zero);
        s.WorkBolt(60f, 1f);
        s.ShortStroke(0.3f, 0.4f);
        loose = s.Loose;
        log.WriteLine("Fed and short-stroked again: {0}", s.Breech());
        Host.Release(s.BoltHand);
        Host.Grab(s.BoltHand, loose);
        Host.Frame();
        log.WriteLine("The left hand takes the cartridge: held {0}, proxy full {1}", loose != null && loose.IsHeld, s.Rifle.m_proxy.IsFull);
    }
}

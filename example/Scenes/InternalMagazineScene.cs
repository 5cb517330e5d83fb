// AdvanceInternalMagazineLoading on a bolt-action rifle with an internal magazine: a fired case sticks the handle until
// it is yanked up, a slow pull ejects weakly, rounds are pressed down one by one into the well, a full magazine refuses.
using System.IO;
using FistVR;
using UnityEngine;

public class InternalMagazineScene : BoltActionScene
{
    public AdvanceInternalMagazineLoading Loading;

    // The rifle with an empty 5-round magazine and a round in its chamber: the case of the last shot if fired.
    public static InternalMagazineScene Build(bool fired)
    {
        InternalMagazineScene s = new InternalMagazineScene();
        // Capacity 5, so the sixth round pushed in Play finds no room.
        GameObject root = s.BuildRifle("MosinInternalMag", 5);
        s.Loading = root.AddComponent<AdvanceInternalMagazineLoading>();
        Host.Activate(root);
        // Set after activation; fired marks it spent, leaving a case in the chamber rather than a
        // live round.
        s.Rifle.Chamber.SetRound(s.RoundPrefab);
        s.Rifle.Chamber.IsSpent = fired;
        s.TakeRifle();
        Host.Frame();
        return s;
    }

    // A round lying on the bench.
    public static FVRFireArmRound NewRound(FireArmRoundType type)
    {
        GameObject go = Host.Build("Round", null, new Vector3(0.1f, 0.1f, 0.2f));
        FVRFireArmRound r = MakeRound(go, type);
        Host.Activate(go);
        return r;
    }

    // The left hand lets go of what it holds, takes the round and, from 5 cm above the reload trigger, presses it
    // down 2 mm a frame to maxDepth; the physics reports the round's stay in the trigger. Returns the depth at which
    // the round went into the magazine, or -1 if it is still in the hand.
    public float PushRound(FVRFireArmRound round, float maxDepth)
    {
        Host.Release(BoltHand);
        Host.Grab(BoltHand, round);
        Collider c = round.GetComponent<Collider>();
        // Depth runs from -0.05 (5 cm above) to maxDepth in 2 mm steps: for 0.014 that is 33
        // frames. The 0.1 mm slack keeps float drift from dropping the last step.
        for (int i = 0; -0.05f + 0.002f * i <= maxDepth + 0.0001f; i++)
        {
            float depth = -0.05f + 0.002f * i;
            // Positive depth lies below the trigger's centre, along the rifle's up.
            Vector3 pos = ReloadTrigger.transform.position - Rifle.transform.up * depth;
            Host.MoveHand(BoltHand, pos);
            round.transform.position = pos;
            Host.Frame();
            // ClosestPoint returns the point itself when it is inside the box, so the stay is
            // reported only once the round's centre is in the trigger.
            if (Vector3.Distance(ReloadTrigger.ClosestPoint(pos), pos) < 0.0001f) Host.TriggerStay(ReloadTrigger, c);
            // The round compares equal to null once destroyed, which is taken as having gone into
            // the magazine.
            if (round == null) return depth;
        }
        return -1f;
    }

    public string Forces()
    {
        return string.Format("ejection forces {0:0.###}, {1:0.###}, spin {2:0.###}", Rifle.RightwardEjectionForce, Rifle.UpwardEjectionForce, Rifle.YSpinEjectionTorque);
    }

    // The bolt pulled from closed to the rear at step lerp a frame; prints the forces on the way and the ejected round.
    public void PullBolt(TextWriter log, float step)
    {
        // Rounded to the nearest whole: a step of 0.005 gives 200 frames, 0.2 gives 5.
        int frames = (int)(1f / step + 0.5f);
        for (int i = 1; i <= frames; i++)
        {
            WorkBolt(60f, step * i);
            // Logged 3/5 of the way: frame 120 of 200 or frame 3 of 5, lerp 0.6 either way.
            if (i == frames * 3 / 5) log.WriteLine("  bolt at {0:0.00}: {1}", Rifle.BoltLerp, Forces());
        }
        FVRFireArmRound ejected = NewestRound();
        log.WriteLine("  at the rear the {0} is thrown out at {1}", ejected.IsSpent ? "case" : "round", Host.Vec(ejected.RootRigidbody.velocity));
    }

    [Scenario("AdvanceInternalMagazineLoading")]
    public static void Play(TextWriter log)
    {
        InternalMagazineScene s = Build(true);
        log.WriteLine("Started: reload trigger tag {0}, drop-in loadable {1}, integrated {2}", s.ReloadTrigger.gameObject.tag, s.Magazine.IsDropInLoadable, s.Magazine.IsIntegrated);

        log.WriteLine("Fired case in the chamber; the left hand turns the handle up slowly:");
        for (int a = 5; a <= 60; a += 5)
        {
            s.WorkBolt(a, 0f);
            if (a % 20 == 0) log.WriteLine("  hand at {0} deg: handle {1:0} deg ({2}), hand speed up {3:0.00} m/s", a, s.Handle.rotAngle, s.Handle.HandleRot, s.BoltHand.Input.VelLinearWorld.y);
        }
        s.WorkBolt(60f, 0.3f);
        log.WriteLine("  pulled back: bolt {0:0.00}, handle {1:0} deg", s.Rifle.BoltLerp, s.Handle.rotAngle);
        // From 18 to 60 deg in one frame: the yank.
        s.WorkBolt(18f, 0f);
        s.WorkBolt(60f, 0f);
        log.WriteLine("Yanked up at {0:0.00} m/s: handle {1:0} deg ({2})", s.BoltHand.Input.VelLinearWorld.y, s.Handle.rotAngle, s.Handle.HandleRot);
        log.WriteLine("Bolt pulled back slowly (0.45 of its travel a second): before, {0}", s.Forces());
        s.PullBolt(log, 0.005f);

        log.WriteLine("Rounds pressed down into the well, bolt open:");
        // Six rounds for five slots, so the last is refused.
        for (int i = 1; i <= 6; i++)
        {
            float depth = s.PushRound(NewRound(Caliber), 0.014f);
            log.WriteLine("  round {0}: {1}; magazine {2}/{3}", i, depth >= 0f ? string.Format("seated at {0:0.000} m", depth) : "refused, still in the hand", s.Magazine.m_numRounds, s.Magazine.m_capacity);
        }

        log.WriteLine("Bolt closed on a round and pulled back fast:");
        Host.Release(s.BoltHand);
        Host.Grab(s.BoltHand, s.Handle);
        // The handle was left at the rear; lerp 0.8 leaves the rear and strips the top round, and
        // lerp 0 chambers it, so the magazine drops by one.
        for (int i = 4; i >= 0; i--) s.WorkBolt(60f, 0.2f * i);
        log.WriteLine("  chambered {0}, magazine {1}", s.Rifle.Chamber.IsFull, s.Magazine.m_numRounds);
        s.PullBolt(log, 0.2f);

        log.WriteLine("A stack of three palmed rounds pressed into the well:");
        // Two proxies make a stack of three.
        FVRFireArmRound palmed = NewRound(Caliber);
        palmed.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        palmed.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        s.PushRound(palmed, 0.014f);
        log.WriteLine("  magazine {0}/{1}, rounds left in the hand {2}", s.Magazine.m_numRounds, s.Magazine.m_capacity, palmed == null ? 0 : 1 + palmed.ProxyRounds.Count);
    }
}

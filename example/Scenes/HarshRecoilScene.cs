// HarshRecoilController on a hand cannon: fired with a second hand or shouldered it stays put; fired one-handed it flies out of the hand.
using System.IO;
using FistVR;
using UnityEngine;

public class HarshRecoilScene
{
    public FVRFireArm Gun;
    public FVRFireArmChamber Chamber;
    public FVRAlternateGrip Foregrip;
    public HarshRecoilController Recoil;
    public BoxCollider Receiver, Barrel;
    public FVRViveHand GunHand, OffHand;

    // The prefab: the gun at 1.2 m pointing ahead, a receiver and a barrel collider, one loaded chamber, a foregrip,
    // and the controller on the gun's root with no weapon assigned; the gun in the right hand.
    public static HarshRecoilScene Build()
    {
        HarshRecoilScene s = new HarshRecoilScene();
        GameObject root = Host.Build("HandCannon", null, new Vector3(0f, 1.2f, 0f));
        root.AddComponent<Rigidbody>();
        s.Gun = root.AddComponent<FVRFireArm>();
        s.Gun.PositionInterpSpeed = 1f;
        s.Gun.RotationInterpSpeed = 1f;
        s.Receiver = root.AddComponent<BoxCollider>();
        s.Receiver.size = new Vector3(0.05f, 0.15f, 0.2f);
        s.Barrel = Host.Build("Barrel", root.transform, new Vector3(0f, 0.05f, 0.2f)).AddComponent<BoxCollider>();
        s.Barrel.size = new Vector3(0.04f, 0.04f, 0.25f);
        s.Chamber = Host.Build("Chamber", root.transform, new Vector3(0f, 0.05f, 0.05f)).AddComponent<FVRFireArmChamber>();
        s.Chamber.Firearm = s.Gun;
        s.Gun.FChambers.Add(s.Chamber);
        s.Foregrip = Host.Build("Foregrip", root.transform, new Vector3(0f, -0.03f, 0.2f)).AddComponent<FVRAlternateGrip>();
        s.Foregrip.PrimaryObject = s.Gun;
        s.Recoil = root.AddComponent<HarshRecoilController>();
        Host.Activate(root);
        s.Chamber.Autochamber(FireArmRoundClass.FMJ);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Gun);
        UnityEngine.Random.InitState(10);
        return s;
    }

    // The player pulls the trigger; the game's firearm fires the chambered round, which stays in the chamber spent.
    public void PullTrigger()
    {
        GunHand.Input.TriggerDown = true;
        GunHand.Input.TriggerPressed = true;
        GunHand.Input.TriggerFloat = 1f;
        if (Chamber.IsFull && !Chamber.IsSpent) Chamber.IsSpent = true;
        Host.Frame();
        GunHand.Input.TriggerPressed = false;
        GunHand.Input.TriggerFloat = 0f;
    }

    // The right hand catches the flying gun; the game's hand-following physics holds it still in the hand.
    public void Catch()
    {
        Host.Grab(GunHand, Gun);
        Gun.RootRigidbody.velocity = Vector3.zero;
        Gun.RootRigidbody.angularVelocity = Vector3.zero;
    }

    // The game's firearm ejects the spent case and chambers the next round.
    public void Cycle()
    {
        Chamber.Autochamber(FireArmRoundClass.FMJ);
        Host.Frame();
    }

    // The off hand takes the foregrip; the game's grip registers itself as the gun's AltGrip.
    public void HoldForegrip()
    {
        Host.Grab(OffHand, Foregrip);
        Gun.AltGrip = Foregrip;
    }

    public void LetGoForegrip()
    {
        Host.Release(OffHand);
        Gun.AltGrip = null;
    }

    // The player brings the stock to the shoulder (or takes it off); the game's firearm notices the stock at the head.
    public void Shoulder(bool on)
    {
        Gun.m_isShoulderStabilized = on;
    }

    // The off hand cups the gun hand; the game's firearm counts the gun as two-hand stabilized.
    public void Brace(bool on)
    {
        if (on) Host.MoveHand(OffHand, GunHand.Input.Pos + new Vector3(0f, -0.05f, 0f));
        Gun.m_isTwoHandStabilized = on;
    }

    public string State()
    {
        return string.Format("in hand {0}, colliders on {1}/{2}, angular drag {3:0.00}, velocity {4}, spin {5}",
            Gun.IsHeld && GunHand.CurrentInteractable == Gun, Receiver.enabled, Barrel.enabled, Gun.RootRigidbody.angularDrag,
            Host.Vec(Gun.RootRigidbody.velocity), Host.Vec(Gun.RootRigidbody.angularVelocity));
    }

    [Scenario("HarshRecoilController")]
    public static void Play(TextWriter log)
    {
        HarshRecoilScene s = Build();
        log.WriteLine("Prefab interp speeds: position {0}, rotation {1}", s.Gun.PositionInterpSpeed, s.Gun.RotationInterpSpeed);
        Host.Frame();
        log.WriteLine("After the first frame: position {0}, rotation {1}", s.Gun.PositionInterpSpeed, s.Gun.RotationInterpSpeed);
        s.Gun.PositionInterpSpeed = 8f;
        Host.Frames(10);
        log.WriteLine("The game later sets position speed 8; ten frames on it is still {0} (set once)", s.Gun.PositionInterpSpeed);

        s.HoldForegrip();
        s.PullTrigger();
        log.WriteLine("Fired with the left hand on the foregrip: {0}", s.State());
        s.LetGoForegrip();
        s.Cycle();
        s.Shoulder(true);
        s.PullTrigger();
        log.WriteLine("Fired with the stock shouldered: {0}", s.State());
        s.Shoulder(false);
        s.Cycle();
        s.Brace(true);
        s.PullTrigger();
        log.WriteLine("Fired with the left hand bracing the right: {0}", s.State());
        s.Brace(false);
        s.Cycle();

        s.PullTrigger();
        log.WriteLine("Fired one-handed: {0}", s.State());
        int frames = 0;
        while (!s.Receiver.enabled && frames < 100) { Host.Frame(); frames++; }
        log.WriteLine("  colliders back on after {0} frames ({1:0.000} s): {2}", frames, frames * Host.FrameTime, s.State());
        while (s.Gun.RootRigidbody.angularDrag != 0.05f && frames < 300) { Host.Frame(); frames++; }
        log.WriteLine("  angular drag back to {0:0.00} after {1} frames ({2:0.00} s)", s.Gun.RootRigidbody.angularDrag, frames, frames * Host.FrameTime);

        s.Catch();
        s.Cycle();
        s.PullTrigger();
        Host.Frames(10);
        s.Catch();
        s.Cycle();
        s.PullTrigger();
        log.WriteLine("Caught, fired one-handed, caught again 0.1 s later and fired once more: {0}", s.State());
        for (frames = 0; s.Gun.RootRigidbody.angularDrag != 0.05f && frames < 300; frames++) Host.Frame();
        log.WriteLine("  angular drag back to {0:0.00} after {1} frames ({2:0.00} s)", s.Gun.RootRigidbody.angularDrag, frames, frames * Host.FrameTime);
    }
}

// MagazineForceBoltHoldOpen on a magazine: loaded into guns whose bolt or slide has no last-round hold-open.
using System.IO;
using FistVR;
using UnityEngine;

public class HoldOpenMagazineScene
{
    public FVRFireArmMagazine Magazine;
    public MagazineForceBoltHoldOpen HoldOpen;
    public ClosedBoltWeapon Rifle;
    public Handgun Pistol;
    public OpenBoltReceiver Smg;
    public FVRViveHand GunHand, MagHand;

    // The prefabs: a closed-bolt rifle, a pistol and an open-bolt SMG on the bench, none holding its bolt or slide open on
    // the last round; the magazine with this script (dropping the bolt on eject when dropOnEject) in the left hand.
    public static HoldOpenMagazineScene Build(bool dropOnEject)
    {
        HoldOpenMagazineScene s = new HoldOpenMagazineScene();
        GameObject rifle = Host.Build("Rifle", null, new Vector3(-0.5f, 1f, 0f));
        s.Rifle = rifle.AddComponent<ClosedBoltWeapon>();
        s.Rifle.Bolt = Host.Build("Bolt", rifle.transform, Vector3.zero).AddComponent<ClosedBolt>();
        s.Rifle.Bolt.HasLastRoundBoltHoldOpen = false;
        GameObject pistol = Host.Build("Pistol", null, new Vector3(0f, 1f, 0f));
        s.Pistol = pistol.AddComponent<Handgun>();
        s.Pistol.Slide = Host.Build("Slide", pistol.transform, Vector3.zero).AddComponent<HandgunSlide>();
        s.Pistol.Slide.HasLastRoundSlideHoldOpen = false;
        GameObject smg = Host.Build("Smg", null, new Vector3(0.5f, 1f, 0f));
        s.Smg = smg.AddComponent<OpenBoltReceiver>();
        s.Smg.Bolt = Host.Build("Bolt", smg.transform, Vector3.zero).AddComponent<OpenBoltReceiverBolt>();
        s.Smg.Bolt.HasLastRoundBoltHoldOpen = false;
        GameObject mag = Host.Build("Magazine", null, new Vector3(0f, 1f, 0.5f));
        s.Magazine = mag.AddComponent<FVRFireArmMagazine>();
        s.Magazine.m_capacity = s.Magazine.m_numRounds = 1;
        s.HoldOpen = mag.AddComponent<MagazineForceBoltHoldOpen>();
        s.HoldOpen.DropBoltOnMagazineEject = dropOnEject;
        Host.Activate(rifle);
        Host.Activate(pistol);
        Host.Activate(smg);
        Host.Activate(mag);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.MagHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.MagHand, s.Magazine);
        return s;
    }

    // The right hand picks the gun up; the left hand pushes the magazine into its well, where the game's well loads it.
    public void Insert(FVRFireArm gun)
    {
        if (GunHand.CurrentInteractable != gun)
        {
            Host.Release(GunHand);
            Host.Grab(GunHand, gun);
        }
        if (MagHand.CurrentInteractable != Magazine) Host.Grab(MagHand, Magazine);
        Host.MoveHand(MagHand, gun.transform.position + new Vector3(0f, -0.05f, 0f));
        Magazine.transform.position = MagHand.Input.Pos;
        Host.Release(MagHand);
        Magazine.FireArm = gun;
        gun.Magazine = Magazine;
        Host.Frame();
    }

    // The gun hand presses the magazine release: the game's gun lets the magazine fall out.
    public void Eject()
    {
        FVRFireArm gun = Magazine.FireArm;
        GunHand.Input.AXButtonDown = true;
        gun.Magazine = null;
        Magazine.FireArm = null;
        Magazine.transform.position = gun.transform.position + new Vector3(0f, -0.3f, 0f);
        Host.Frame();
    }

    // The trigger fires the magazine's last round; the game's action then stays open only if it holds open on the last round.
    public void FireLastRound()
    {
        FVRFireArm gun = Magazine.FireArm;
        GunHand.Input.TriggerDown = true;
        Magazine.m_numRounds = 0;
        if (gun == Rifle && Rifle.Bolt.HasLastRoundBoltHoldOpen) Rifle.Bolt.m_isBoltLocked = true;
        if (gun == Pistol && Pistol.Slide.HasLastRoundSlideHoldOpen) Pistol.EngageSlideRelease();
        if (gun == Smg && Smg.Bolt.HasLastRoundBoltHoldOpen) Smg.m_isBoltCatchEngaged = true;
        Host.Frame();
        Magazine.m_numRounds = 1;
    }

    public bool HoldsOpenOnLastRound(FVRFireArm gun)
    {
        if (gun == Rifle) return Rifle.Bolt.HasLastRoundBoltHoldOpen;
        if (gun == Pistol) return Pistol.Slide.HasLastRoundSlideHoldOpen;
        return Smg.Bolt.HasLastRoundBoltHoldOpen;
    }

    public bool HeldOpen(FVRFireArm gun)
    {
        if (gun == Rifle) return Rifle.Bolt.IsBoltLocked();
        if (gun == Pistol) return Pistol.IsSlideCatchEngaged();
        return Smg.IsBoltCatchEngaged();
    }

    public void Print(TextWriter log, FVRFireArm gun, string what)
    {
        log.WriteLine("  {0,-26} holds open on last round {1,-5}  held open {2}", what + ":", HoldsOpenOnLastRound(gun), HeldOpen(gun));
    }

    [Scenario("MagazineForceBoltHoldOpen")]
    public static void Play(TextWriter log)
    {
        HoldOpenMagazineScene s = Build(true);
        log.WriteLine("A magazine that drops the action on eject, in three guns that do not hold open on the last round:");
        FVRFireArm[] guns = new FVRFireArm[] { s.Rifle, s.Pistol, s.Smg };
        foreach (FVRFireArm gun in guns)
        {
            log.WriteLine(gun.GetType().Name + " " + gun.name);
            s.Print(log, gun, "on the bench");
            s.Insert(gun);
            s.Print(log, gun, "magazine in");
            s.FireLastRound();
            s.Print(log, gun, "last round fired");
            s.Eject();
            s.Print(log, gun, "magazine out");
        }
    }
}

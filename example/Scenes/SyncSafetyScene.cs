// ClosedBoltSyncSafety on a closed-bolt rifle: a separate safety/selector switch the off hand clicks through the gun's modes.
using System.IO;
using FistVR;
using UnityEngine;

public class SyncSafetyScene
{
    public const float BoltRear = -0.08f;

    public ClosedBoltWeapon Rifle;
    public ClosedBoltSyncSafety Switch;
    public FVRViveHand GunHand, OffHand;

    // The prefab: the rifle set to Single of its modes Safe (lever at 0 deg), Single (30), FullAuto (60), its AK-style bolt locking out
    // safe behind z -0.05; on the receiver's side the clickable switch and its lever turning about Z; the rifle in the right hand.
    public static SyncSafetyScene Build()
    {
        SyncSafetyScene s = new SyncSafetyScene();
        GameObject root = Host.Build("Rifle", null, Vector3.zero);
        s.Rifle = root.AddComponent<ClosedBoltWeapon>();
        s.Rifle.FireSelector_Modes = new ClosedBoltWeapon.FireSelectorMode[] {
            Mode(ClosedBoltWeapon.FireSelectorModeType.Safe, 0f),
            Mode(ClosedBoltWeapon.FireSelectorModeType.Single, 30f),
            Mode(ClosedBoltWeapon.FireSelectorModeType.FullAuto, 60f) };
        s.Rifle.m_fireSelectorMode = 1;
        s.Rifle.Bolt = Host.Build("Bolt", root.transform, new Vector3(0f, 0.03f, 0f)).AddComponent<ClosedBolt>();
        s.Rifle.Bolt.UsesAKSafetyLock = true;
        s.Rifle.Bolt.m_boltZ_safetylock = -0.05f;
        GameObject sw = Host.Build("SyncSafety", root.transform, new Vector3(0.02f, 0f, -0.1f));
        s.Switch = sw.AddComponent<ClosedBoltSyncSafety>();
        s.Switch.IsSimpleInteract = true;
        s.Switch.SelectorSwitch = Host.Build("SwitchLever", sw.transform, Vector3.zero).transform;
        Host.Activate(root);
        s.GunHand = Host.MakeHand("RightHand", true);
        s.OffHand = Host.MakeHand("LeftHand", false);
        Host.Grab(s.GunHand, s.Rifle);
        return s;
    }

    static ClosedBoltWeapon.FireSelectorMode Mode(ClosedBoltWeapon.FireSelectorModeType type, float pos)
    {
        ClosedBoltWeapon.FireSelectorMode m = new ClosedBoltWeapon.FireSelectorMode();
        m.ModeType = type;
        m.SelectorPosition = pos;
        return m;
    }

    public float SwitchAngle { get { return Host.Angle(Switch.SelectorSwitch.localEulerAngles.z); } }

    // The off hand clicks the switch.
    public void Click()
    {
        Host.Tap(OffHand, Switch);
        Host.Frame();
    }

    // The gun hand's touchpad works the rifle's own selector: the game's ClosedBoltWeapon steps to its next mode.
    public void ToggleOwnSelector()
    {
        GunHand.Input.TouchpadDown = true;
        Rifle.m_fireSelectorMode = (Rifle.m_fireSelectorMode + 1) % Rifle.FireSelector_Modes.Length;
        Host.Frame();
    }

    // The off hand draws the bolt by its handle all the way back, where the game's bolt catch holds it, and lets go.
    public void LockBoltBack()
    {
        Host.Grab(OffHand, Rifle.Bolt);
        Host.MoveHand(OffHand, Rifle.Bolt.transform.position + new Vector3(0f, 0f, BoltRear));
        Rifle.Bolt.m_boltZ_current = BoltRear;
        Rifle.Bolt.CurPos = ClosedBolt.BoltPos.Locked;
        Rifle.Bolt.m_isBoltLocked = true;
        Host.Frame();
        Host.Release(OffHand);
        Host.Frame();
    }

    // The gun hand presses the bolt release: the game's bolt runs home.
    public void ReleaseBolt()
    {
        GunHand.Input.BYButtonDown = true;
        Rifle.Bolt.ReleaseBolt();
        Rifle.Bolt.m_boltZ_current = 0f;
        Rifle.Bolt.CurPos = ClosedBolt.BoltPos.Forward;
        Host.Frame();
    }

    public void Print(TextWriter log, string what)
    {
        log.WriteLine("  {0,-32} mode {1} {2,-8} switch lever {3,3:0} deg", what + ":", Rifle.FireSelectorModeIndex,
            Rifle.FireSelector_Modes[Rifle.FireSelectorModeIndex].ModeType, SwitchAngle);
    }

    [Scenario("ClosedBoltSyncSafety")]
    public static void Play(TextWriter log)
    {
        SyncSafetyScene s = Build();
        s.Print(log, "awake, rifle in hand");
        log.WriteLine("The off hand clicks the separate switch:");
        for (int i = 0; i < 4; i++)
        {
            s.Click();
            s.Print(log, "click");
        }
        s.LockBoltBack();
        log.WriteLine("Bolt locked back behind the AK safety notch (forward of it: {0}):", s.Rifle.Bolt.IsBoltForwardOfSafetyLock());
        s.Click();
        s.Print(log, "click towards Safe: refused");
        s.ReleaseBolt();
        s.Click();
        s.Print(log, "bolt home, click");
        log.WriteLine("The gun hand works the rifle's own selector; the switch follows:");
        s.ToggleOwnSelector();
        s.Print(log, "own selector");
        s.ToggleOwnSelector();
        s.Print(log, "own selector");
    }
}

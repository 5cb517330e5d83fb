/*
 * Scene tests for break-action guns: a flaregun and a derringer whose hinged barrels swing with
 * the hand or with gravity and latch shut, and a top-break revolver's release, yank, lock and
 * extractor star. They also cover the derringer's barrel switcher, which carries round type,
 * recoil, audio and muzzle points per barrel. Each test builds its scene, drives it with Host
 * grabs, hand moves and frames, and checks hinge or arm angles, states and chambers. The shared
 * "scene" collection makes xUnit run these one at a time with the bolt-action tests.
 */
using System.IO;
using FistVR;
using UnityEngine;
using Xunit;

[Collection("scene")]
public class BreakActionTests
{
    public BreakActionTests() { Host.Reset(); }

    /// <summary>
    /// Left open for 60 frames, the barrel settles at 35 degrees. Grabbed by the handle, it follows
    /// the hand to about 25 degrees while staying Open. Pushing it shut ends in Idle at 0.
    /// </summary>
    [Fact]
    public void FlaregunBarrelFollowsTheHandAndLatchesShut()
    {
        FlaregunScene s = FlaregunScene.Build();
        s.OpenBreech();
        Host.Frames(60);
        Assert.Equal(35f, s.HingeAngle, 1);

        Host.Grab(s.OffHand, s.Handle);
        s.SwingHandTo(30f);
        s.SwingHandTo(25f);
        Assert.Equal(Flaregun.HingeState.Open, s.Gun.m_hingeState);
        Assert.InRange(s.HingeAngle, 24f, 26f);

        s.PushShut(System.IO.TextWriter.Null, 12);
        Assert.Equal(Flaregun.HingeState.Idle, s.Gun.m_hingeState);
        Assert.Equal(0f, s.HingeAngle, 3);
    }

    /// <summary>
    /// After a shot, the hinge is taken over as Open on the next frame and falls fully open (35
    /// degrees, lerp 1) within 40 frames. A wrist flick then latches it Idle at 0.
    /// </summary>
    [Fact]
    public void FiredFlaregunIsTakenOverAsOpenFallsOpenAndAFlickLatchesIt()
    {
        FlaregunScene s = FlaregunScene.Build();
        s.FireFlare();
        Host.Frame();
        Assert.Equal(Flaregun.HingeState.Open, s.Gun.m_hingeState);
        Host.Frames(40);
        Assert.Equal(35f, s.HingeAngle, 1);
        Assert.Equal(1f, s.Gun.m_hingeLerp, 2);

        // TextWriter.Null discards anything written to it.
        s.FlickWrist(TextWriter.Null, 15f, 4);
        Assert.Equal(Flaregun.HingeState.Idle, s.Gun.m_hingeState);
        Assert.Equal(0f, s.HingeAngle, 3);
    }

    /// <summary>
    /// Grabbed straight after firing, the barrel stays Open even with the hand at 0. It latches to
    /// Idle only after being swung out to 20 and 30 and back to 10.
    /// </summary>
    [Fact]
    public void FlaregunTakenFromFiringLatchesByHandOnlyAfterSwingingOpen()
    {
        FlaregunScene s = FlaregunScene.Build();
        s.FireFlare();
        Host.Grab(s.OffHand, s.Handle);
        Assert.Equal(Flaregun.HingeState.Open, s.Gun.m_hingeState);
        s.SwingHandTo(0f);
        Assert.Equal(Flaregun.HingeState.Open, s.Gun.m_hingeState);
        s.SwingHandTo(20f);
        s.SwingHandTo(30f);
        s.SwingHandTo(10f);
        Assert.Equal(Flaregun.HingeState.Idle, s.Gun.m_hingeState);
    }

    /// <summary>
    /// While the breech is closed, the held handle is the gun's AltGrip and keeps its
    /// functionality. Opening turns that functionality off, and letting go clears AltGrip.
    /// </summary>
    [Fact]
    public void FlaregunHandleIsTheForegripOnlyWhileClosed()
    {
        FlaregunScene s = FlaregunScene.Build();
        Host.Grab(s.OffHand, s.Handle);
        Host.Frame();
        Assert.Same(s.Handle, s.Gun.AltGrip);
        Assert.True(s.Handle.FunctionalityEnabled);
        s.OpenBreech();
        Host.Frame();
        Assert.False(s.Handle.FunctionalityEnabled);
        Host.Release(s.OffHand);
        Assert.Null(s.Gun.AltGrip);
    }

    /// <summary>
    /// Barrel 0 is fired and barrel 1 is live. Falling open to 45 degrees opens chamber 0, ejects
    /// the one spent case and keeps the live round. Swinging shut by hand latches Closed at 0 and
    /// shuts chamber 0 off.
    /// </summary>
    [Fact]
    public void DerringerBarrelFallsOpenEjectsTheSpentCaseAndSnapsShutByHand()
    {
        DerringerScene s = LoadedDerringer();
        s.OpenBreech();
        Host.Frames(60);
        Assert.Equal(45f, s.HingeAngle, 1);
        Assert.True(s.Chamber(0).IsAccessible);
        Assert.Equal(1, s.Ejected(true));
        Assert.True(s.Chamber(1).IsFull);

        s.SwingShut(TextWriter.Null, 9f);
        Assert.Equal(Derringer.HingeState.Closed, s.Gun.m_hingeState);
        Assert.Equal(0f, s.HingeAngle, 3);
        Assert.False(s.Chamber(0).IsAccessible);
    }

    // A fast swing latches at once (hand speed along the stroke); a slow one only once most of the stroke is done.
    [Theory]
    [InlineData(9f, 36f)]
    [InlineData(3f, 9f)]
    public void DerringerHandLatchesBySpeedOrByStroke(float degPerFrame, float latchedAt)
    {
        DerringerScene s = DerringerScene.Build();
        s.OpenBreech();
        Host.Frames(60);
        Host.Grab(s.OffHand, s.Latch);
        // The hand starts at the 45-degree open stop and steps degPerFrame toward 0. The loop ends
        // on the first Closed state, so angle holds where it latched: at 9 per step by about 36,
        // at 3 per step only near 9.
        float angle = 45f;
        while (s.Gun.m_hingeState != Derringer.HingeState.Closed) s.SwingHandTo(TextWriter.Null, angle -= degPerFrame);
        Assert.InRange(angle, latchedAt - 0.1f, latchedAt + 2.5f);
    }

    /// <summary>
    /// HingeValues puts the open stop at openAngle with 0 as closed. Gravity swings the barrel
    /// fully open toward either sign (45 or -45, lerp 1), and a flick latches it Closed either way.
    /// </summary>
    [Theory]
    [InlineData(45f)]
    [InlineData(-45f)]
    public void DerringerGravityOpensWhicheverWayTheHingeOpensAndAFlickShutsIt(float openAngle)
    {
        DerringerScene s = DerringerScene.Build();
        s.Gun.HingeValues = new Vector2(0f, openAngle);
        s.OpenBreech();
        Host.Frames(60);
        Assert.Equal(openAngle, s.HingeAngle, 1);
        Assert.Equal(1f, s.Gun.m_hingeLerp, 2);
        s.FlickWrist(TextWriter.Null, 15f, 4);
        Assert.Equal(Derringer.HingeState.Closed, s.Gun.m_hingeState);
    }

    /// <summary>
    /// A close made by the gun itself is undone on the next frame: the hinge comes back as Open
    /// within 2 degrees of closed and then falls open to 45 within 60 frames.
    /// </summary>
    [Fact]
    public void DerringerNativeCloseIsTakenOverAsAnOpenSwingFromTheClosedAngle()
    {
        DerringerScene s = DerringerScene.Build();
        s.OpenBreech();
        Host.Frames(60);
        s.NativeClose();
        Host.Frame();
        Assert.Equal(Derringer.HingeState.Open, s.Gun.m_hingeState);
        Assert.InRange(s.HingeAngle, 0f, 2f);
        Host.Frames(60);
        Assert.Equal(45f, s.HingeAngle, 1);
    }

    [Fact]
    public void DerringerBarrelAtTheClosedStopDoesNotLatchUntilItHasSwungOpen()
    {
        // Here gravity holds the barrel at 0, yet it stays Open because it has not swung open
        // first.
        DerringerScene s = DerringerScene.Build();
        s.Gun.transform.rotation = Quaternion.AngleAxis(-100f, Vector3.right); // muzzle up and past: gravity pulls the barrel shut
        s.OpenBreech();
        Host.Frames(30);
        Assert.Equal(Derringer.HingeState.Open, s.Gun.m_hingeState);
        Assert.Equal(0f, s.HingeAngle, 3);
    }

    /// <summary>
    /// Opening ejects the spent case and, unless AutoEjectOnlySpent is set, the live round too. A
    /// round loaded into chamber 0 while the action stays open remains there for 30 more frames, so
    /// ejection runs once per opening.
    /// </summary>
    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void DerringerEjectsOncePerOpening(bool onlySpent, int liveEjected)
    {
        DerringerScene s = LoadedDerringer();
        s.Latch.AutoEjectOnlySpent = onlySpent;
        s.OpenBreech();
        Host.Frames(30);
        Assert.Equal(1, s.Ejected(true));
        Assert.Equal(liveEjected, s.Ejected(false));
        s.LoadRound(0);
        Host.Frames(30);
        Assert.True(s.Chamber(0).IsFull);
    }

    /// <summary>
    /// Both chambers are loaded and barrel 0 is fired, leaving a spent case in chamber 0 and a live
    /// round in chamber 1.
    /// </summary>
    static DerringerScene LoadedDerringer()
    {
        DerringerScene s = DerringerScene.Build();
        s.LoadRound(0);
        s.LoadRound(1);
        s.FireBarrel(0);
        return s;
    }

    /// <summary>
    /// Starting on barrel 0 (a41_Short) with hammer iteration off, a press to the right on the
    /// touchpad moves to barrel 1. The gun then takes that barrel's round type (a22_LR), both
    /// recoil profiles and its audio set.
    /// </summary>
    [Fact]
    public void SwitcherTouchpadRightSwitchesTheBarrelWithItsRoundRecoilAndAudio()
    {
        DerringerScene s = DerringerScene.Build();
        Assert.False(s.Gun.DoesHammerIterateBarrel);
        Assert.Equal(FireArmRoundType.a41_Short, s.Gun.RoundType);
        s.PressTouchpad(new Vector2(1f, 0f));
        Assert.Equal(1, s.Gun.m_curBarrel);
        Assert.Equal(FireArmRoundType.a22_LR, s.Gun.RoundType);
        Assert.Same(s.Recoil[1], s.Gun.RecoilProfile);
        Assert.Same(s.RecoilStocked[1], s.Gun.RecoilProfileStocked);
        Assert.Same(s.Audio[1], s.Gun.AudioClipSet);
    }

    /// <summary>
    /// Only a right-side press of enough length switches. (-1, 0) is on the wrong side, and (0.1,
    /// 0) is too short. (0.7, 0.75), about 47 degrees up, is outside the accepted range, while
    /// (0.8, 0.6), about 37 degrees up, is inside. In streamlined mode even (-1, 0) switches.
    /// </summary>
    [Theory]
    [InlineData(false, -1f, 0f, 0)]
    [InlineData(false, 0.1f, 0f, 0)]
    [InlineData(false, 0.7f, 0.75f, 0)]
    [InlineData(false, 0.8f, 0.6f, 1)]
    [InlineData(true, -1f, 0f, 1)]
    public void SwitcherInputRules(bool streamlined, float x, float y, int barrel)
    {
        DerringerScene s = DerringerScene.Build();
        s.GunHand.IsInStreamlinedMode = streamlined;
        s.PressTouchpad(new Vector2(x, y));
        Assert.Equal(barrel, s.Gun.m_curBarrel);
    }

    /// <summary>
    /// With no hand holding the gun, a barrel change made by IterateBarrel still reaches the round
    /// type and audio one frame later.
    /// </summary>
    [Fact]
    public void SwitcherFollowsABarrelChangedElsewhereEvenWhenNotHeld()
    {
        DerringerScene s = DerringerScene.Build();
        Host.Release(s.GunHand);
        s.Gun.IterateBarrel();
        Host.Frame();
        Assert.Equal(FireArmRoundType.a22_LR, s.Gun.RoundType);
        Assert.Same(s.Audio[1], s.Gun.AudioClipSet);
    }

    /// <summary>
    /// A device far from both muzzles leaves barrel 0 on its own muzzle. Devices at each muzzle's
    /// local position take over both MuzzlePoints once both barrels allow devices. Disallowing
    /// barrel 1 gives it back its muzzle, and destroying the switcher gives barrel 0 back its own.
    /// </summary>
    [Fact]
    public void SwitcherRoutesEachBarrelToTheNearestDeviceInRangeAndRestoresOnDestroy()
    {
        DerringerScene s = DerringerScene.Build();
        s.AttachMuzzleDevice("Far", new Vector3(0f, 0.2f, 0.1f));
        Host.Frame();
        Assert.Same(s.Muzzles[0], s.Gun.Barrels[0].MuzzlePoint);
        MuzzleDevice top = s.AttachMuzzleDevice("Top", s.Muzzles[0].localPosition);
        MuzzleDevice bottom = s.AttachMuzzleDevice("Bottom", s.Muzzles[1].localPosition);
        s.Switcher.BarrelSupportsMuzzleDevice.AddRange(new bool[] { true, true });
        Host.Frame();
        Assert.Same(top.Muzzle, s.Gun.Barrels[0].MuzzlePoint);
        Assert.Same(bottom.Muzzle, s.Gun.Barrels[1].MuzzlePoint);
        s.Switcher.BarrelSupportsMuzzleDevice[1] = false;
        Host.Frame();
        Assert.Same(s.Muzzles[1], s.Gun.Barrels[1].MuzzlePoint);
        Object.Destroy(s.Switcher);
        Assert.Same(s.Muzzles[0], s.Gun.Barrels[0].MuzzlePoint);
    }

    /// <summary>
    /// After the release, the arm follows the hand to 30 degrees (angle and rotation alike). Spun
    /// 70 degrees, the cylinder locks at the nearest 60-degree stop when pushed shut: 70 rounds to
    /// one chamber, so CurChamber is 1 and z is -60.
    /// </summary>
    [Fact]
    public void TopBreakReleaseUnlocksTheHandBreaksItAndPushingShutLocksItAligned()
    {
        TopBreakRevolverScene s = GrippedRevolver();
        s.PressRelease();
        Assert.False(s.Gun.isCylinderArmLocked);
        s.SwingHandTo(30f);
        Assert.Equal(30f, s.ArmAngle, 1);
        Assert.Equal(30f, s.ArmRot, 1);
        s.SpinCylinder(70f);
        s.SwingHandTo(0f);
        Assert.True(s.Gun.isCylinderArmLocked);
        Assert.Equal(0f, s.ArmAngle, 3);
        Assert.Equal(1, s.Gun.CurChamber);
        Assert.Equal(-60f, Host.Angle(s.Gun.Cylinder.transform.localEulerAngles.z), 2);
    }

    /// <summary>
    /// On a gripped barrel, a downward yank of 2.7 unlocks it, and so does a wrist turn of 13 rad/s
    /// with no downward speed. A yank of 1 is too slow, and -2.7 goes the wrong way. Ungripped, 2.7
    /// leaves the barrel locked.
    /// </summary>
    [Theory]
    [InlineData(true, 2.7f, 0f, false)]
    [InlineData(true, 1f, 0f, true)]
    [InlineData(true, -2.7f, 0f, true)]
    [InlineData(true, 0f, 13f, false)]
    [InlineData(false, 2.7f, 0f, true)]
    public void TopBreakYankUnlocksOnlyAGrippedBarrel(bool gripped, float downSpeed, float wristRadPerSec, bool locked)
    {
        TopBreakRevolverScene s = GrippedRevolver();
        if (!gripped) Host.Release(s.OffHand);
        s.OffHand.Input.VelAngularWorld = new Vector3(wristRadPerSec, 0f, 0f);
        s.Yank(downSpeed);
        Assert.Equal(locked, s.Gun.isCylinderArmLocked);
    }

    // Pushed shut, fast or slow, it locks once it was open past 1.5 x LockSnapThreshold; barely cracked open, it does not.
    [Theory]
    [InlineData(30f, 5f, true)]
    [InlineData(30f, 1f, true)]
    [InlineData(3f, 1f, false)]
    public void TopBreakLocksWhenPushedShut(float openedTo, float degPerFrame, bool locked)
    {
        TopBreakRevolverScene s = GrippedRevolver();
        s.PressRelease();
        s.SwingHandTo(openedTo);
        s.SwingHandTo(0f, degPerFrame);
        Assert.Equal(locked, s.Gun.isCylinderArmLocked);
    }

    /// <summary>
    /// At 35 degrees all six chambers are unchanged. By 40 degrees the star has emptied the three S
    /// chambers, and with the gun pitched up 60 degrees it has emptied the three L chambers as
    /// well.
    /// </summary>
    [Theory]
    [InlineData(0f, "---LLL")]
    [InlineData(60f, "------")]
    public void TopBreakStarEjectsSpentCasesAndLiveRoundsWhenPointingUp(float pitchUp, string left)
    {
        TopBreakRevolverScene s = GrippedRevolver();
        s.PointGun(pitchUp);
        s.PressRelease();
        s.SwingHandTo(35f);
        Assert.Equal("SSSLLL", s.Chambers);
        s.SwingHandTo(40f);
        Assert.Equal(left, s.Chambers);
    }

    /// <summary>
    /// With ExtractorStar set to null, opening to 40 degrees still empties the three S chambers.
    /// </summary>
    [Fact]
    public void TopBreakWithoutAStarStillEjectsTheSpentCases()
    {
        TopBreakRevolverScene s = GrippedRevolver();
        s.Helper.ExtractorStar = null;
        s.PressRelease();
        s.SwingHandTo(40f);
        Assert.Equal("---LLL", s.Chambers);
    }

    // The release alone, no hand on the barrel: raised, the barrel falls open; lowered, it falls shut and locks.
    [Fact]
    public void TopBreakReleaseAloneLetsTheBarrelFallOpen()
    {
        // Pointed up 60 degrees, the released arm ends unlocked between 20 and 61 degrees. Pointed
        // level, it falls shut and locks.
        TopBreakRevolverScene s = TopBreakRevolverScene.Build();
        Host.Frame();
        s.PointGun(60f);
        s.PressRelease();
        s.FallShut(TextWriter.Null, 30, 30);
        Assert.False(s.Gun.isCylinderArmLocked);
        Assert.InRange(s.ArmAngle, 20f, 61f);
        s.PointGun(0f);
        s.FallShut(TextWriter.Null, 200, 200);
        Assert.True(s.Gun.isCylinderArmLocked);
    }

    /// <summary>
    /// Opening to 40 degrees trips the star, which ends 0.015 to 0.022 out. Going back to 20 and
    /// out again leaves it at 0, but going back to 8 re-arms it, so the reset angle lies between 8
    /// and 20.
    /// </summary>
    [Fact]
    public void TopBreakStarTripsOnceAndRearmsBelowTheResetAngle()
    {
        TopBreakRevolverScene s = GrippedRevolver();
        s.PressRelease();
        s.SwingHandTo(40f);
        Assert.InRange(s.Star.localPosition.z, 0.015f, 0.022f); // tripped: thrown out, snapping back
        s.SwingHandTo(20f);
        s.SwingHandTo(40f);
        Assert.Equal(0f, s.Star.localPosition.z, 3);
        s.SwingHandTo(8f);
        s.SwingHandTo(40f);
        Assert.InRange(s.Star.localPosition.z, 0.015f, 0.022f);
    }

    /// <summary>
    /// Moving the off hand 0.5 along -x lets go of the grip within a frame. With no hand left,
    /// gravity closes the arm to 0 and it locks.
    /// </summary>
    [Fact]
    public void TopBreakGripLetsGoOfADriftingHandAndGravityClosesTheBarrel()
    {
        TopBreakRevolverScene s = GrippedRevolver();
        s.PressRelease();
        s.SwingHandTo(40f);
        Host.MoveHand(s.OffHand, s.OffHand.Input.Pos + new Vector3(-0.5f, 0f, 0f));
        Host.Frame();
        Assert.False(s.Grip.IsHeld);
        s.FallShut(TextWriter.Null, 200, 200);
        Assert.True(s.Gun.isCylinderArmLocked);
        Assert.Equal(0f, s.ArmAngle, 3);
    }

    /// <summary>
    /// Builds the revolver, runs one frame and grips the barrel with the off hand, the start for
    /// seven of the eight top-break tests.
    /// </summary>
    static TopBreakRevolverScene GrippedRevolver()
    {
        TopBreakRevolverScene s = TopBreakRevolverScene.Build();
        Host.Frame();
        Host.Grab(s.OffHand, s.Grip);
        return s;
    }
}

/*
 * Scene-level checks for the TT33 half-cock safety, a Mars pistol's feed cycle, hold-open
 * magazines, a synced safety lever and the FMG9 folding stock. Each test builds a fresh scene
 * helper, drives it with simulated clicks, swipes, hands and frames, and then asserts on the gun's
 * public state and on scene geometry. The constructor resets the shared Host before every test.
 * All three test classes share the "scene" collection, so xUnit runs them one after another and
 * never in parallel against that single host.
 */
using System.IO;
using FistVR;
using OpenScripts2;
using UnityEngine;
using Xunit;
using HS = TT33HalfCockSafety.HammerState;

/// <summary>
/// Every test class that touches Host joins this collection; a test running in parallel would
/// corrupt another's hands and frames.
/// </summary>
[Collection("scene")]
public class PistolClosedBoltTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this reset runs before each one.
    /// </summary>
    public PistolClosedBoltTests() { Host.Reset(); }

    [Fact]
    public void TT33ClicksStepTheHammerAndHalfCockLocksTheSlide()
    {
        TT33Scene s = TT33Scene.Build();
        s.PullSlide(0.02f, false);
        // The first click is expected to stop at half cock: the slide is locked, the hammer does
        // not count as cocked, the gun's safety flag is set and the hammer sits at 25 degrees.
        s.Click();
        Assert.Equal(HS.HalfCock, s.HalfCock.CurrentState);
        Assert.True(s.SlideLocked && !s.HammerCocked && s.Gun.m_isSafetyEngaged);
        Assert.Equal(25f, s.HammerAngle, 2);
        // The half-cock lock must not leave the slide grabbed or pulled back; it stays at z 0.
        Assert.False(s.Gun.Slide.IsHeld);
        Assert.Equal(0f, s.SlideZ, 4);
        // A second click goes on to full cock at 60 degrees, which frees the slide and clears the
        // safety flag.
        s.Click();
        Assert.Equal(HS.FullCock, s.HalfCock.CurrentState);
        Assert.True(s.HammerCocked && !s.SlideLocked && !s.Gun.m_isSafetyEngaged);
        Assert.Equal(60f, s.HammerAngle, 2);
        // A long press from full cock lowers the hammer all the way to Uncocked at 0 degrees,
        // skipping half cock.
        s.LongPress();
        Assert.Equal(HS.Uncocked, s.HalfCock.CurrentState);
        Assert.False(s.HammerCocked);
        Assert.Equal(0f, s.HammerAngle, 2);
    }

    /// <summary>
    /// Columns are x, trigger, start state, expected state and the swipe's y samples. Rows one and
    /// two differ only in y: 0.3, 0.1, -0.1 reaches full cock, while 0.3, 0.2, 0.1 stops at half
    /// cock. Flipping x to -0.8 moves nothing. From full cock, the samples -0.2, 0, 0.2 change
    /// nothing with trigger 0, but lower the hammer with trigger 0.5.
    /// </summary>
    [Theory]
    [InlineData(0.8f, 0f, HS.Uncocked, HS.FullCock, new float[] { 0.3f, 0.1f, -0.1f })]
    [InlineData(0.8f, 0f, HS.Uncocked, HS.HalfCock, new float[] { 0.3f, 0.2f, 0.1f })]
    [InlineData(-0.8f, 0f, HS.Uncocked, HS.Uncocked, new float[] { 0.3f, 0.1f, -0.1f })]
    [InlineData(0.8f, 0f, HS.FullCock, HS.FullCock, new float[] { -0.2f, 0f, 0.2f })]
    [InlineData(0.8f, 0.5f, HS.FullCock, HS.Uncocked, new float[] { -0.2f, 0f, 0.2f })]
    public void TT33ClassicSwipes(float x, float trigger, HS from, HS expected, float[] ys)
    {
        TT33Scene s = TT33Scene.Build();
        // SetState puts the hammer in the start state directly, so each row tests one swipe in
        // isolation.
        s.HalfCock.SetState(from);
        s.Swipe(x, trigger, ys);
        Assert.Equal(expected, s.HalfCock.CurrentState);
    }

    [Fact]
    public void TT33FollowsTheGunsHammerAndReadsInputOnlyWhileHeld()
    {
        TT33Scene s = TT33Scene.Build();
        // A full 0.08 pull cocks the gun's own hammer, and the script is expected to mirror it as
        // FullCock at 60 degrees.
        s.PullSlide(0.08f, true);
        Assert.Equal(HS.FullCock, s.HalfCock.CurrentState);
        Assert.Equal(60f, s.HammerAngle, 2);
        // Dry firing drops the gun's hammer, and the script follows it back to Uncocked and 0
        // degrees.
        s.DryFire();
        Assert.Equal(HS.Uncocked, s.HalfCock.CurrentState);
        Assert.Equal(0f, s.HammerAngle, 2);
        // Once the gun hand lets go, a click must be ignored: the state stays Uncocked.
        Host.Release(s.GunHand);
        s.Click();
        Assert.Equal(HS.Uncocked, s.HalfCock.CurrentState);
    }

    [Fact]
    public void TT33DisabledRestoresTheSafetyRuleAndFreesTheSlide()
    {
        TT33Scene s = TT33Scene.Build();
        // While the script is enabled, the gun no longer requires a cocked hammer for its safety;
        // disabling the script must bring that rule back.
        Assert.False(s.Gun.DoesSafetyRequireCockedHammer);
        // This click sets half cock and locks the slide, so the assertion below proves that
        // disabling the script undoes the lock.
        s.Click();
        s.HalfCock.enabled = false;
        Assert.True(s.Gun.DoesSafetyRequireCockedHammer);
        Assert.False(s.SlideLocked);
    }

    /// <summary>
    /// Sets the magazine count directly, then runs one frame so the scripts see it before the test
    /// touches the slide.
    /// </summary>
    static MarsPistolScene Mars(int rounds)
    {
        MarsPistolScene s = MarsPistolScene.Build();
        s.Magazine.m_numRounds = rounds;
        s.Frame();
        return s;
    }

    [Fact]
    public void MarsRackCarriesTheCartridgeFromMagazineToChamber()
    {
        MarsPistolScene s = Mars(7);
        // Drawing the slide fully to 0.08 pulls the barrel to -0.05, engages the catch and lifts
        // one cartridge out (7 becomes 6), moving the proxy to z -0.04.
        s.DrawSlide(TextWriter.Null, 0.08f);
        Assert.Equal(-0.05f, s.BarrelZ, 4);
        Assert.True(s.Gun.IsSlideCatchEngaged());
        Assert.Equal(6, s.Magazine.m_numRounds);
        Assert.Equal(-0.04f, s.Proxy.transform.position.z, 4);
        Host.Release(s.OffHand);
        // The bound of 30 frames keeps a catch that never drops from hanging the test. On every
        // frame while the catch holds, the slide must stay at -0.08.
        for (int i = 0; i < 30 && s.Gun.IsSlideCatchEngaged(); i++)
        {
            Assert.Equal(-0.08f, s.Gun.Slide.transform.localPosition.z, 4);
            s.Frame();
        }
        // When the catch drops, the barrel is back at 0, the elevator at 0 and the proxy has risen
        // to y 0.02.
        Assert.Equal(0f, s.BarrelZ, 4);
        Assert.Equal(0f, s.ElevatorY, 4);
        Assert.Equal(0.02f, s.Proxy.transform.position.y, 4);
        // Letting the slide run home for 30 frames lowers the elevator to -0.02 and chambers
        // exactly one round.
        s.LetGo(TextWriter.Null, 30);
        Assert.Equal(HandgunSlide.SlidePos.Forward, s.Gun.Slide.CurPos);
        Assert.Equal(-0.02f, s.ElevatorY, 4);
        Assert.Equal(1, s.Chambered);
    }

    /// <summary>
    /// A 0.03 pull is too short to strip a round, so all 7 stay. A full 0.08 pull on an empty
    /// magazine leaves 0. Either way the slide closes with no catch and nothing chambered.
    /// </summary>
    [Theory]
    [InlineData(7, 0.03f, 7)]
    [InlineData(0, 0.08f, 0)]
    public void MarsShortPullOrEmptyMagazineFeedsNothingAndLeavesTheSlideClosed(int rounds, float pull, int left)
    {
        MarsPistolScene s = Mars(rounds);
        s.DrawSlide(TextWriter.Null, pull);
        s.LetGo(TextWriter.Null, 40);
        Assert.Equal(left, s.Magazine.m_numRounds);
        Assert.Equal(HandgunSlide.SlidePos.Forward, s.Gun.Slide.CurPos);
        Assert.False(s.Gun.IsSlideCatchEngaged());
        Assert.Equal(0, s.Chambered);
        Assert.Equal(0f, s.BarrelZ, 4);
    }

    [Fact]
    public void MarsDisabledMidCycleDropsTheCatchAndResetsTheParts()
    {
        MarsPistolScene s = Mars(7);
        s.DrawSlide(TextWriter.Null, 0.08f);
        s.Frame();
        // Disabling the script mid-cycle must release the catch and return the barrel to 0 and the
        // elevator to -0.02, the same values as the closed rest state.
        s.Mars.enabled = false;
        Assert.False(s.Gun.IsSlideCatchEngaged());
        Assert.Equal(0f, s.BarrelZ, 4);
        Assert.Equal(-0.02f, s.ElevatorY, 4);
    }

    [Fact]
    public void HoldOpenMagazineTurnsTheHoldOpenOnOnlyWhileIn()
    {
        // The flag passed to Build is the drop-on-eject switch; false here keeps the action held
        // open.
        HoldOpenMagazineScene s = HoldOpenMagazineScene.Build(false);
        // Inserting the magazine turns on the rifle's last-round bolt hold-open, and ejecting it
        // turns the hold-open off again.
        s.Insert(s.Rifle);
        Assert.True(s.Rifle.Bolt.HasLastRoundBoltHoldOpen);
        s.Eject();
        Assert.False(s.Rifle.Bolt.HasLastRoundBoltHoldOpen);
    }

    /// <summary>
    /// Rows pair each gun index (0 rifle, 1 pistol, 2 smg, picked from the array below) with the
    /// drop flag off and on.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(0, true)]
    [InlineData(1, false)]
    [InlineData(1, true)]
    [InlineData(2, false)]
    [InlineData(2, true)]
    public void HoldOpenMagazineEjectDropsTheActionWhenAsked(int gun, bool drop)
    {
        HoldOpenMagazineScene s = HoldOpenMagazineScene.Build(drop);
        FVRFireArm g = new FVRFireArm[] { s.Rifle, s.Pistol, s.Smg }[gun];
        s.Insert(g);
        s.FireLastRound();
        Assert.True(s.HeldOpen(g));
        s.Eject();
        // An open action stays open after eject only when drop is false. In every row the
        // last-round hold-open is off once the magazine is out.
        Assert.Equal(!drop, s.HeldOpen(g));
        Assert.False(s.HoldsOpenOnLastRound(g));
    }

    [Fact]
    public void HoldOpenMagazineDestroyedInTheGunRestoresIt()
    {
        HoldOpenMagazineScene s = HoldOpenMagazineScene.Build(false);
        s.Insert(s.Pistol);
        // Destroying the magazine in the gun must undo the hold-open within one frame, just as an
        // eject does.
        Object.Destroy(s.Magazine.gameObject);
        Host.Frame();
        Assert.False(s.Pistol.Slide.HasLastRoundSlideHoldOpen);
    }

    [Fact]
    public void SyncSafetyClicksCycleTheModesAndTurnTheLever()
    {
        SyncSafetyScene s = SyncSafetyScene.Build();
        // In this scene the lever angle tracks the mode at 30 degrees per index: it starts at 30,
        // the next click goes to mode 2 (60) and the one after wraps to mode 0 (0).
        Assert.Equal(30f, s.SwitchAngle, 2);
        s.Click();
        Assert.Equal(2, s.Rifle.FireSelectorModeIndex);
        Assert.Equal(60f, s.SwitchAngle, 2);
        s.Click();
        Assert.Equal(0, s.Rifle.FireSelectorModeIndex);
        Assert.Equal(0f, s.SwitchAngle, 2);
    }

    [Theory]
    [InlineData(2, 2)]
    [InlineData(0, 1)]
    public void SyncSafetyBoltBehindTheAkLockRefusesOnlySafe(int from, int expected)
    {
        SyncSafetyScene s = SyncSafetyScene.Build();
        while (s.Rifle.FireSelectorModeIndex != from) s.Click();
        // With the bolt locked back, the step from mode 2 into mode 0 is refused and the mode
        // stays 2, while the step from 0 to 1 still goes through.
        s.LockBoltBack();
        s.Click();
        Assert.Equal(expected, s.Rifle.FireSelectorModeIndex);
    }

    [Fact]
    public void SyncSafetyFollowsTheOwnSelectorAndClicksOnFromThere()
    {
        SyncSafetyScene s = SyncSafetyScene.Build();
        // With custom ModePositions the lever angle is read from this array by mode index.
        s.Switch.ModePositions = new float[] { -10f, 0f, 10f };
        // Toggling the gun's own selector to mode 2 moves the lever to 10 degrees, and the next
        // click wraps to mode 0 at -10.
        s.ToggleOwnSelector();
        Assert.Equal(10f, s.SwitchAngle, 2);
        s.Click();
        Assert.Equal(0, s.Rifle.FireSelectorModeIndex);
        Assert.Equal(-10f, s.SwitchAngle, 2);
    }

    [Fact]
    public void FMG9FoldingPutsTheGunOnSafeAndUnfoldingRestoresIt()
    {
        FMG9Scene s = FMG9Scene.Build(false);
        // Folding the stock to 175 puts every mode on safe, disables the magazine release collider
        // and the trigger guard, and moves both the guard and the foregrip to layer 9.
        s.SwingStock(null, 175f, 35f);
        Assert.True(s.AllSafe);
        Assert.False(s.MagRelease.m_colliders[0].enabled || s.TriggerGuard.enabled);
        Assert.Equal(9, s.TriggerGuard.gameObject.layer);
        Assert.Equal(9, s.Foregrip.gameObject.layer);
        // Unfolding restores mode 1 to FullAuto, turns both colliders back on and returns the
        // layers to 0 and 8.
        s.SwingStock(null, -5f, 35f);
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.FullAuto, s.Gun.FireSelector_Modes[1].ModeType);
        Assert.True(s.MagRelease.m_colliders[0].enabled && s.TriggerGuard.enabled);
        Assert.Equal(0, s.TriggerGuard.gameObject.layer);
        Assert.Equal(8, s.Foregrip.gameObject.layer);
    }

    [Fact]
    public void FMG9FoldedPrefabIsNotSafeUntilTheStockIsFirstHandled()
    {
        FMG9Scene s = FMG9Scene.Build(true);
        // A prefab that starts folded is not made safe by frames alone; the first time the stock
        // is handled, the safe modes are applied.
        Host.Frames(3);
        Assert.False(s.AllSafe);
        Host.Grab(s.OffHand, s.Stock);
        Host.Frame();
        Assert.True(s.AllSafe);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FMG9BoltBackLocksOnlyTheDeployedStock(bool folded)
    {
        FMG9Scene s = FMG9Scene.Build(folded);
        Host.Grab(s.OffHand, s.Stock);
        Host.Frame();
        // Firing with the stock deployed lets go of it and disables its collider until the bolt
        // returns home, while a folded stock stays held and grabbable.
        s.Fire();
        Assert.Equal(folded, s.Stock.IsHeld);
        Assert.Equal(folded, s.Stock.m_colliders[0].enabled);
        s.BoltHome();
        Assert.True(s.Stock.m_colliders[0].enabled);
    }

    /// <summary>
    /// Columns are angular speed, linear speed, whether a foregrip is held, and whether the stock
    /// deploys. Only 20 and 5 with one hand deploy it; angular 8, linear 2 or a held foregrip leave
    /// it folded.
    /// </summary>
    [Theory]
    [InlineData(20f, 5f, false, true)]
    [InlineData(8f, 5f, false, false)]
    [InlineData(20f, 2f, false, false)]
    [InlineData(20f, 5f, true, false)]
    public void FMG9FlickDeploysTheFoldedStockOneHanded(float angular, float linear, bool twoHanded, bool deploys)
    {
        FMG9Scene s = FMG9Scene.Build(true);
        s.SwingStock(null, 175f, 5f);
        // Releasing the off hand leaves the gun hand as the only hand, so the flick comes from it
        // alone.
        Host.Release(s.OffHand);
        if (twoHanded) s.HoldForegrip();
        s.Flick(angular, linear);
        Host.Frame();
        // A deploy ends at Min and 0 degrees with safe lifted, while a refused flick leaves the
        // stock at Max and 170 degrees, still safe.
        Assert.Equal(deploys ? MovableObjectPart.E_State.Min : MovableObjectPart.E_State.Max, s.Stock.State);
        Assert.Equal(deploys ? 0f : 170f, s.StockAngle, 1);
        Assert.Equal(!deploys, s.AllSafe);
    }
}

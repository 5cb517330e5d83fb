/*
 * Tests a lever gun's hammer, safety latch, lever gate and dust cover, and then loading shells
 * into a tube and rounds into a chamber. Squeeze sets the lever's racking displacement, which
 * becomes a lever target angle; the lever turns toward that target at 400 degrees a second, and
 * the hammer and cover follow the lever. The loading tests move the off hand through offsets,
 * relative to the loading port or the chamber seat, and check the round's layer, position and
 * velocity and the magazine or chamber contents.
 */
using FistVR;
using UnityEngine;
using Xunit;

[Collection("scene")]
public class LeverTubeTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test starts from a reset Host.
    /// </summary>
    public LeverTubeTests() { Host.Reset(); }

    /// <summary>
    /// Releases the squeeze and runs 20 frames, so the lever returns toward closed before the next
    /// step.
    /// </summary>
    static void Settle(LeverActionScene s) { s.Squeeze(0f); s.Frames(20); }

    // The lever thrown fully open and closed again: the game's cycle cocks the hammer.
    static void CycleLever(LeverActionScene s) { Settle(s); s.Squeeze(0.03f); s.Frames(15); Settle(s); }

    [Fact]
    public void HammerTapsGoHalfThenFullCockAndAHoldDecocks()
    {
        LeverActionScene s = LeverActionScene.Build();
        Assert.Null(s.Gun.Hammer);
        Assert.Equal(400f, s.Gun.m_leverRotSpeed);
        // One down tap puts the hammer at half cock (-18 degrees) without counting it as cocked.
        s.TapTouchpad(LeverActionScene.Down);
        s.Frame();
        Assert.Equal(-18f, s.HammerAngle, 2);
        Assert.False(s.Gun.m_isHammerCocked);
        // At half cock the trigger does not register, and a 0.03 squeeze leaves the lever at 0, so
        // the lever is blocked.
        s.PullTrigger();
        Assert.False(s.Gun.m_hasTriggeredUpSinceBegin);
        s.Squeeze(0.03f);
        s.Frames(10);
        Assert.Equal(0f, s.Gun.m_curLeverRot);
        Settle(s);
        // A second tap goes to full cock at -36, and holding down for 36 frames lowers the hammer
        // back to 0.
        s.TapTouchpad(LeverActionScene.Down);
        s.Frame();
        Assert.Equal(-36f, s.HammerAngle, 2);
        Assert.True(s.Gun.m_isHammerCocked);
        s.PressTouchpad(LeverActionScene.Down, 36);
        Assert.Equal(0f, s.HammerAngle, 2);
        Assert.False(s.Gun.m_isHammerCocked);
    }

    [Fact]
    public void SafetyNeedsTheLeverClosedAndBlocksTriggerLeverAndHammerTapButNotDecock()
    {
        LeverActionScene s = LeverActionScene.Build();
        // The up tap is made while the lever is open, and the latch is still at 0 after the cycle,
        // so it was ignored.
        s.Squeeze(0.013f);
        s.Frames(10);
        s.TapTouchpad(LeverActionScene.Up);
        CycleLever(s);
        Assert.Equal(0f, s.LatchAngle, 2);
        // With the lever closed, an up tap raises the latch to 30 within 3 frames.
        s.TapTouchpad(LeverActionScene.Up);
        s.Frames(3);
        Assert.Equal(30f, s.LatchAngle, 2);
        s.PullTrigger();
        Assert.Equal(0, s.ShotsFired);
        s.Squeeze(0.03f);
        s.Frames(10);
        Assert.Equal(0f, s.Gun.m_curLeverRot);
        Settle(s);
        // With the safety on, holding down still decocks, but the down taps that follow do not
        // raise the hammer.
        s.PressTouchpad(LeverActionScene.Down, 36);
        Assert.False(s.Gun.m_isHammerCocked);
        s.TapTouchpad(LeverActionScene.Down);
        s.TapTouchpad(LeverActionScene.Down);
        s.Frame();
        Assert.Equal(0f, s.HammerAngle, 2);
    }

    [Fact]
    public void StreamlinedControlsTakeAnyTouchpadDirectionAndAXForSafety()
    {
        LeverActionScene s = LeverActionScene.Build();
        s.GunHand.IsInStreamlinedMode = true;
        // In streamlined mode an up tap cocks the hammer instead of moving the latch; a sideways
        // hold decocks, and AX sets the safety.
        s.TapTouchpad(LeverActionScene.Up);
        s.Frame();
        Assert.Equal(-18f, s.HammerAngle, 2);
        Assert.Equal(0f, s.LatchAngle, 2);
        s.PressTouchpad(new Vector2(1f, 0f), 36);
        Assert.Equal(0f, s.HammerAngle, 2);
        s.PressAX();
        s.Frames(4);
        Assert.Equal(30f, s.LatchAngle, 2);
    }

    [Theory]
    [InlineData(0.013f, -34f, 0.013f)]
    [InlineData(0.0255f, -68f, 0.0255f)]
    [InlineData(0.04f, -68f, 0.026f)]
    public void ShortStrokeSetsTheLeverTargetAndItTurnsAt400(float squeeze, float target, float displacement)
    {
        LeverActionScene s = LeverActionScene.Build();
        s.Squeeze(squeeze);
        // The target is -68 × displacement / 0.026, so 0.013 gives -34. Displacement stops at
        // 0.026, so a 0.04 squeeze still aims for -68.
        Assert.Equal(target, s.Gun.m_tarLeverRot, 2);
        Assert.Equal(displacement, s.Gun.m_rackingDisplacement, 4);
        s.Frame();
        // In one frame the lever turns only 400 × frame time toward its target, and the hammer
        // follows at 36/68 of the lever angle.
        Assert.Equal(-400f * Host.FrameTime, s.Gun.m_curLeverRot, 3);
        Assert.Equal(-36f * 400f * Host.FrameTime / 68f, s.HammerAngle, 2);
    }

    [Theory]
    [InlineData(10, 0.001f, 0f)]
    [InlineData(1, 0.004f, 0f)]
    [InlineData(1, 0.008f, -20.923f)]
    [InlineData(3, 0.003f, -23.538f)]
    public void GateHoldsTheLeverAgainstSlowOrTinyMoves(int steps, float step, float target)
    {
        LeverActionScene s = LeverActionScene.Build();
        // Each squeeze is cumulative (step × i), so the total displacement is steps × step.
        for (int i = 1; i <= steps; i++) s.Squeeze(step * i);
        // Ten 0.001 steps and a single 0.004 move leave the target at 0. A single 0.008 gives -68
        // × 0.008 / 0.026 = -20.923, and three 0.003 steps give -23.538 for 0.009.
        Assert.Equal(target, s.Gun.m_tarLeverRot, 2);
    }

    [Fact]
    public void LeverCycleCocksTheHammerAndTheShotDropsIt()
    {
        LeverActionScene s = LeverActionScene.Build();
        // A full cycle leaves the hammer at -36; the shot drops it to 0 within 2 frames, and a tap
        // afterward only half-cocks it.
        CycleLever(s);
        Assert.Equal(-36f, s.HammerAngle, 2);
        s.PullTrigger();
        Assert.Equal(1, s.ShotsFired);
        s.Frames(2);
        Assert.Equal(0f, s.HammerAngle, 2);
        s.TapTouchpad(LeverActionScene.Down);
        s.Frame();
        Assert.Equal(-18f, s.HammerAngle, 2);
    }

    [Fact]
    public void DustCoverOpensWithTheLeverAndTapClosesItOnlyWithTheLeverClosed()
    {
        LeverActionScene s = LeverActionScene.Build();
        s.Squeeze(0.013f);
        s.Frames(2);
        // Two frames into the first squeeze the cover has not moved yet.
        Assert.Equal(0f, s.CoverAngle);
        s.Frames(20);
        // 0.0038 × 68 / 0.026 ≈ 9.94, so the lever opens to about -10 degrees, and even that opens
        // the cover to -80.
        s.Squeeze(0.0038f);
        s.Frames(10);
        Assert.Equal(-10f, s.Gun.m_curLeverRot, 0);
        Assert.Equal(-80f, s.CoverAngle, 2);
        // A tap is ignored while the lever is open; after 25 frames the lever is closed and a tap
        // shuts the cover, then a further tap reopens it.
        s.TapCover();
        Assert.Equal(-80f, s.CoverAngle, 2);
        s.Frames(25);
        s.TapCover();
        s.Frames(12);
        Assert.Equal(0f, s.CoverAngle, 2);
        s.TapCover();
        s.Frames(5);
        Assert.Equal(-80f, s.CoverAngle, 2);
    }

    [Fact]
    public void SlidingCoverMovesOnlyItsAxis()
    {
        LeverActionScene s = LeverActionScene.Build();
        s.Cover.Mode = LeverActionDustCover.CoverInterpMode.Translate;
        s.Cover.MotionAxis = LeverActionDustCover.CoverAxis.Z;
        s.Cover.OpenVal = -0.05f;
        s.TapCover();
        // In translate mode only the chosen axis moves: z goes to OpenVal, y keeps 0.035 and the
        // angle stays 0.
        Assert.True(new Vector3(0f, 0.035f, -0.05f) == s.Cover.transform.localPosition);
        Assert.Equal(0f, s.CoverAngle);
    }

    [Fact]
    public void CoverWithoutRifleClosesAndOpensByTap()
    {
        // Without a rifle, a simple-interact cover that starts open sits at z -0.05, and each tap
        // toggles it.
        GameObject go = Host.Build("Cover", null, Vector3.zero);
        LeverActionDustCover c = go.AddComponent<LeverActionDustCover>();
        c.IsSimpleInteract = true;
        c.StartsOpen = true;
        Host.Activate(go);
        FVRViveHand hand = Host.MakeHand("Hand", false);
        Assert.Equal(-0.05f, go.transform.localPosition.z);
        Host.Tap(hand, c);
        Host.Frame();
        Assert.Equal(0f, go.transform.localPosition.z);
        Host.Tap(hand, c);
        Host.Frame();
        Assert.Equal(-0.05f, go.transform.localPosition.z);
    }

    /// <summary>
    /// Offset from the loading port (see the position check below) that is close enough to start a
    /// slide.
    /// </summary>
    static readonly Vector3 NearPort = new Vector3(0.02f, -0.03f, -0.01f);

    [Fact]
    public void ShellSlidesAlongTheRailIntoTheTube()
    {
        TubeLoadScene s = TubeLoadScene.Build();
        // No animated carrier, a disabled well collider and no native trigger mean that only the
        // slide path can load this tube.
        Assert.False(s.Gun.UsesAnimatedCarrier);
        Assert.False(s.WellCollider.enabled);
        Assert.True(s.NativeTrigger == null);
        FVRFireArmRound shell = s.PickShell();
        s.MoveOffHand(NearPort);
        // Near the port the shell goes to the NoCol layer while it rides the rail.
        Assert.Equal("NoCol", TubeLoadScene.Layer(shell));
        s.MoveOffHand(new Vector3(0.01f, 0f, 0.04f));
        // The hand's x offset is dropped, so the shell stays on the rail axis, 0.05 along z from
        // the port.
        Assert.True(s.Port.position + new Vector3(0f, 0f, 0.05f) == shell.transform.position);
        s.MoveOffHand(new Vector3(0f, 0f, 0.08f));
        Assert.True(shell == null);
        Assert.Equal(1, s.Tube.m_numRounds);
        // At 0.08 along the rail the shell is used up: it is destroyed, the tube holds one round
        // and drop-in loading is off.
        Assert.False(s.Tube.IsDropInLoadable);
    }

    [Fact]
    public void PalmedShellsStayInTheHandAndGoInOneBySlide()
    {
        TubeLoadScene s = TubeLoadScene.Build();
        FVRFireArmRound shell = s.PickShell();
        // An added proxy round means two shells are palmed; one slides in and the rest stay in the
        // hand on the Default layer.
        shell.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        s.MoveOffHand(NearPort);
        s.MoveOffHand(new Vector3(0f, 0f, 0.08f));
        Assert.Equal(1, s.Tube.m_numRounds);
        Assert.True(shell != null && s.OffHand.CurrentInteractable == shell);
        Assert.Equal("Default", TubeLoadScene.Layer(shell));
        // The repeated moves near the port let the post-load cooldown pass before the second
        // slide.
        for (int i = 0; i < 15; i++) s.MoveOffHand(NearPort);
        s.MoveOffHand(new Vector3(0f, 0f, 0.08f));
        Assert.True(shell == null);
        Assert.Equal(2, s.Tube.m_numRounds);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ShellPulledBackOrDroppedMidSlideComesFree(bool drop)
    {
        TubeLoadScene s = TubeLoadScene.Build();
        FVRFireArmRound shell = s.PickShell();
        s.MoveOffHand(NearPort);
        s.MoveOffHand(new Vector3(0f, 0f, 0.03f));
        if (drop) { Host.Release(s.OffHand); Host.Frame(); }
        else s.MoveOffHand(new Vector3(0.1f, -0.1f, -0.1f));
        Assert.Equal("Default", TubeLoadScene.Layer(shell));
        Assert.Equal(!drop, shell.IsHeld);
        // A drop mid-slide leaves the shell with velocity (0, 0, -1.2), while pulling it back
        // keeps it held and still.
        Assert.True((drop ? new Vector3(0f, 0f, -1.2f) : Vector3.zero) == shell.RootRigidbody.velocity);
        Assert.Equal(0, s.Tube.m_numRounds);
    }

    [Theory]
    [InlineData("wrong type")]
    [InlineData("tube full")]
    [InlineData("cooldown")]
    public void NoSlideForWrongShellFullTubeOrJustAfterALoad(string why)
    {
        TubeLoadScene s = TubeLoadScene.Build();
        if (why == "wrong type") s.Tube.RoundType = FireArmRoundType.a45_ACP;
        if (why == "tube full") s.Tube.m_numRounds = 5;
        // Loading one shell first makes the next attempt fall in the cooldown right after a load.
        if (why == "cooldown") { s.PickShell(); s.MoveOffHand(NearPort); s.MoveOffHand(new Vector3(0f, 0f, 0.1f)); }
        int before = s.Tube.m_numRounds;
        FVRFireArmRound shell = s.PickShell();
        s.MoveOffHand(NearPort);
        Assert.Equal("Default", TubeLoadScene.Layer(shell));
        // A refused shell follows the hand exactly, with no snap to the rail.
        Assert.True(s.Port.position + NearPort == shell.transform.position);
        Assert.Equal(before, s.Tube.m_numRounds);
    }

    [Theory]
    [InlineData(false, 30f)]
    [InlineData(true, 0f)]
    public void CarrierLiftsForAHandNearAndStaysUpWhileAShellIsOnIt(bool lowerPath, float pumpedAngle)
    {
        TubeLoadScene s = TubeLoadScene.Build();
        s.Frames(8);
        Assert.Equal(0f, s.CarrierAngle);
        s.MoveOffHand(NearPort);
        s.Frames(6);
        // A hand near the port lifts the carrier to 30 degrees and turns the gate to -30 within 6
        // frames, and moving away lowers the carrier again.
        Assert.Equal(30f, s.CarrierAngle, 2);
        Assert.Equal(-30f, s.GateAngle, 2);
        s.MoveOffHand(new Vector3(0.2f, -0.2f, -0.1f));
        s.Frames(6);
        Assert.Equal(0f, s.CarrierAngle, 2);
        s.Gun.m_isExtractedRoundOnLowerPath = lowerPath;
        s.PumpBack();
        s.Frames(8);
        // After pumping back, the carrier stays up at 30 unless the extracted round is on the
        // lower path.
        Assert.Equal(pumpedAngle, s.CarrierAngle, 2);
    }

    [Fact]
    public void RoundGuidedBehindTheChamberIsChambered()
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        Assert.False(s.ChamberCollider.enabled);
        FVRFireArmRound round = s.PickRound();
        s.MoveOffHand(ChamberLoadScene.LoadPath[0]);
        s.MoveOffHand(ChamberLoadScene.LoadPath[1]);
        // At the second path point the round is held 0.04 behind the seat on its axis; reaching
        // the fourth point chambers it, destroys it and empties the hand.
        Assert.Equal(new Vector3(0f, 0f, -0.04f), s.Seat.InverseTransformPoint(round.transform.position));
        s.MoveOffHand(ChamberLoadScene.LoadPath[3]);
        Assert.True(s.Chamber.IsFull);
        Assert.True(round == null);
        Assert.True(s.OffHand.CurrentInteractable == null);
    }

    [Fact]
    public void PalmedRoundsStayInTheHandWhenOneIsChambered()
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        FVRFireArmRound round = s.PickRound();
        round.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        foreach (Vector3 p in ChamberLoadScene.LoadPath) s.MoveOffHand(p);
        Assert.True(s.Chamber.IsFull);
        Assert.True(round != null && s.OffHand.CurrentInteractable == round);
        // SetRound(null) empties the chamber so that the palmed remainder can go through the path
        // again.
        s.Chamber.SetRound(null);
        foreach (Vector3 p in ChamberLoadScene.LoadPath) s.MoveOffHand(p);
        Assert.True(s.Chamber.IsFull);
        Assert.True(round == null);
    }

    [Fact]
    public void RoundHeldFarBehindTheChamberDoesNotStartALoadEachFrame()
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        s.Loader.debug = true;
        s.PickRound();
        // Debug output goes to Console, so Console.Out is swapped for a buffer and restored before
        // the assertion.
        System.IO.StringWriter log = new System.IO.StringWriter();
        System.IO.TextWriter console = System.Console.Out;
        System.Console.SetOut(log);
        // A round held at -0.09 for three moves must not log "Loading aborted"; that means no load
        // was started.
        for (int i = 0; i < 3; i++) s.MoveOffHand(new Vector3(0f, 0f, -0.09f));
        System.Console.SetOut(console);
        Assert.DoesNotContain("Loading aborted", log.ToString());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LoadAbortsWhenPulledBackOrLetGo(bool letGo)
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        FVRFireArmRound round = s.PickRound();
        s.MoveOffHand(ChamberLoadScene.LoadPath[0]);
        if (letGo) Host.Release(s.OffHand);
        else s.MoveOffHand(new Vector3(0f, 0f, -0.2f));
        s.MoveOffHand(new Vector3(0.01f, 0f, -0.003f));
        Assert.False(s.Chamber.IsFull);
        Vector3 local = s.Seat.InverseTransformPoint(round.transform.position);
        // Letting go leaves the round at -0.06 behind the seat; pulling back frees it to follow
        // the hand, here to x 0.01.
        if (letGo) Assert.Equal(-0.06f, local.z, 4);
        else Assert.Equal(0.01f, local.x, 4);
    }

    [Theory]
    [InlineData("breech closed")]
    [InlineData("wrong round")]
    public void NoLoadIntoAClosedBreechOrForTheWrongRound(string why)
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        FVRFireArmRound round = s.PickRound();
        if (why == "breech closed") s.Chamber.IsAccessible = false;
        else round.RoundType = FireArmRoundType.a45_ACP;
        foreach (Vector3 p in ChamberLoadScene.LoadPath) s.MoveOffHand(p);
        Assert.False(s.Chamber.IsFull);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PullingTheRimExtractsIntoTheHandOrReseatsWhenLetGo(bool letGo)
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        s.LoadRound();
        Assert.True(s.GrabRim());
        s.MoveOffHand(new Vector3(0f, 0f, -0.03f));
        // The proxy round follows the rim 1:1 at first, to -0.03.
        Assert.Equal(-0.03f, s.ProxyZ, 4);
        if (letGo) Host.Release(s.OffHand);
        s.MoveOffHand(new Vector3(0f, 0f, -0.06f));
        // At -0.06 the proxy resets: a held rim extracts the round into the hand, while letting go
        // earlier seats it again.
        Assert.Equal(0f, s.ProxyZ);
        Assert.Equal(letGo, s.Chamber.IsFull);
        Assert.False(s.Loader.IsHeld);
        FVRFireArmRound r = s.OffHand.CurrentInteractable as FVRFireArmRound;
        Assert.Equal(!letGo, r != null && r.IsHeld && r.m_hand == s.OffHand);
    }

    [Theory]
    [InlineData(10f, false, false)]
    [InlineData(45f, false, true)]
    [InlineData(45f, true, false)]
    public void RaisedMuzzleLetsAnUnfiredRoundSlideOut(float deg, bool spent, bool ejected)
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        s.LoadRound();
        if (spent) s.FireRound();
        s.RaiseMuzzle(deg);
        // The chamber is still full after 22 frames at 45 degrees; the unfired round leaves on
        // frame 23 with velocity -0.5 along the seat's forward axis. At 10 degrees, or with a
        // spent round, it stays.
        Host.Frames(22);
        Assert.True(s.Chamber.IsFull);
        Host.Frame();
        Assert.Equal(ejected, !s.Chamber.IsFull);
        if (ejected) Assert.True(-s.Seat.forward * 0.5f == ChamberLoadScene.LooseRound().RootRigidbody.velocity);
    }

    [Fact]
    public void AfterAGravityEjectionTheNextRoundIsShownSeated()
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        s.LoadRound();
        s.RaiseMuzzle(45f);
        Host.Frames(23);
        s.RaiseMuzzle(0f);
        Object.Destroy(ChamberLoadScene.LooseRound().gameObject);
        s.LoadRound();
        Host.Frames(5);
        Assert.True(s.Chamber.IsFull);
        // After a gravity ejection the next round loaded shows its proxy seated at 0.
        Assert.Equal(0f, s.ProxyZ);
    }

    [Theory]
    [InlineData(3f, false, 3)]
    [InlineData(5f, true, 7)]
    public void ShuckingBackEjectsTheRoundASpentOneHarder(float speed, bool spent, int frames)
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        s.LoadRound();
        if (spent) s.FireRound();
        // The round is still chambered one frame before the last; an unfired round needs 3 frames
        // at speed 3, a spent one 7 frames at speed 5.
        s.Shuck(speed, frames - 1);
        Assert.True(s.Chamber.IsFull);
        s.Shuck(speed, 1);
        Assert.False(s.Chamber.IsFull);
    }

    [Fact]
    public void BelowTheShuckThresholdAPartlyShuckedRoundSlidesBackIn()
    {
        ChamberLoadScene s = ChamberLoadScene.Build();
        s.LoadRound();
        // Two frames at speed 3 draw the proxy back to -0.04 without ejecting.
        s.Shuck(3f, 2);
        Assert.Equal(-0.04f, s.ProxyZ, 3);
        s.Shuck(1.4f, 4);
        // At 1.4 the shuck is below the threshold, and the round slides back in at 0.5 per second,
        // gaining 4 × 0.5 × frame time over 4 frames, until it is seated at 0.
        Assert.Equal(-0.04f + 4 * 0.5f * Host.FrameTime, s.ProxyZ, 3);
        s.Shuck(1.4f, 4);
        Assert.Equal(0f, s.ProxyZ);
    }
}

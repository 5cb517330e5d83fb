/*
 * Scene tests for three bolt-action parts: the G41 Mauser handle with its release button, the
 * push-feed bolt action, and advance internal-magazine loading. Each test builds a scene, moves
 * hands and runs frames through the static Host, then checks gun, bolt, chamber and magazine
 * state. Ejected and dropped rounds are read back with BoltActionScene.NewestRound. Being in the
 * "scene" collection, xUnit runs these tests one after another with the other scene tests on the
 * shared Host.
 */
using System.IO;
using FistVR;
using UnityEngine;
using Xunit;

[Collection("scene")]
public class BoltActionTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this resets Host's static scene state before
    /// every test.
    /// </summary>
    public BoltActionTests() { Host.Reset(); }

    // G41MauserHandle

    [Fact]
    public void G41HandleTurnsUpCyclesTheBoltAndSnapsBackToSemiAuto()
    {
        // With one round loaded, turning to 60 degrees makes the gun manual and moves the latch to
        // 0.005. Pulling back drives m_handleLerp to 1 and extracts, which spawns a round. Pushing
        // home chambers. Released at 15 degrees, the handle springs back to 0, the latch to 0.01,
        // and the gun cycles on shot again.
        G41Scene s = G41Scene.Build(1, true);
        // Before anything touches the handle, the gun must still cycle on shot after a frame.
        Host.Frame();
        Assert.True(s.Gun.ReciprocatesOnShot);
        s.TakeHandle();
        s.TurnHandle(60f);
        Assert.Equal(60f, s.HandleAngle, 1);
        Assert.False(s.Gun.ReciprocatesOnShot);
        Assert.True(s.Gun.Bolt.m_isHandleHeld);
        Assert.Equal(0.005f, s.Latch.localPosition.z, 4);
        // A slide of -0.1 goes past the -0.05 the other tests treat as fully back, and the
        // expected lerp of 1 shows the travel is held at its end.
        s.SlideHandle(-0.1f);
        Assert.Equal(1f, s.Gun.Bolt.m_handleLerp, 3);
        Assert.False(s.Gun.Chamber.IsFull);
        Assert.NotNull(BoltActionScene.NewestRound());
        s.SlideHandle(0f);
        Assert.True(s.Gun.Chamber.IsFull);
        // 15 degrees is below the unlock angle bracketed in the next test, so letting go here must
        // bring the handle fully down.
        s.TurnHandle(15f);
        Host.Release(s.OffHand);
        Host.Frame();
        Assert.Equal(0f, s.HandleAngle, 3);
        Assert.Equal(0.01f, s.Latch.localPosition.z, 4);
        Assert.True(s.Gun.ReciprocatesOnShot);
        Assert.False(s.Gun.Bolt.m_isHandleHeld);
    }

    /// <summary>
    /// At 45 degrees the handle is still locked, so a -0.05 slide leaves it at 0. At 56 degrees it
    /// follows the slide to -0.05. The unlock angle therefore lies between 45 and 56.
    /// </summary>
    [Theory]
    [InlineData(45f, 0f)]
    [InlineData(56f, -0.05f)]
    public void G41HandleSlidesOnlyOnceTurnedPastTheUnlockAngle(float angle, float z)
    {
        G41Scene s = G41Scene.Build(0, false);
        s.TakeHandle();
        s.TurnHandle(angle);
        s.SlideHandle(-0.05f);
        Assert.Equal(z, s.HandleZ, 4);
    }

    /// <summary>
    /// Merely holding the handle already turns the gun manual. Released at 40 degrees, the handle
    /// stays turned up instead of dropping back as it does from 15, and the gun stays manual.
    /// </summary>
    [Fact]
    public void G41HandleHeldOrLeftTurnedUpKeepsTheGunManual()
    {
        G41Scene s = G41Scene.Build(0, false);
        s.TakeHandle();
        Host.Frame();
        Assert.False(s.Gun.ReciprocatesOnShot);
        s.TurnHandle(40f);
        Host.Release(s.OffHand);
        Host.Frame();
        Assert.Equal(40f, s.HandleAngle, 1);
        Assert.False(s.Gun.ReciprocatesOnShot);
    }

    /// <summary>
    /// Empty, HoldOpen leaves the catch locked, the handle at -0.05 and the chamber empty. With one
    /// round, the bolt runs home to 0 and chambers it. In both cases the bolt release leaves the
    /// catch unlocked and the handle at 0.
    /// </summary>
    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public void G41CatchHoldsOnlyAnEmptyGunOpenAndTheBoltReleaseFreesIt(int rounds, bool held)
    {
        G41Scene s = G41Scene.Build(rounds, false);
        s.HoldOpen();
        Assert.Equal(held, s.Handle.IsBoltCatchLocked());
        Assert.Equal(held ? -0.05f : 0f, s.HandleZ, 4);
        Assert.Equal(!held, s.Gun.Chamber.IsFull);
        s.PressBoltRelease(true);
        Assert.False(s.Handle.IsBoltCatchLocked());
        Assert.Equal(0f, s.HandleZ, 4);
    }

    [Fact]
    public void G41ClipGuideOpensBehindTheLockAndTheClosingBoltKnocksTheClipOut()
    {
        // The clip guide trigger is off while the bolt is forward and on once the bolt is held
        // back at -0.05. Loading a five-round clip frees the catch. Closing the bolt then chambers
        // a round, removes the clip and turns the guide off again.
        G41Scene s = G41Scene.Build(0, false);
        Host.Frame();
        Assert.False(s.Gun.ClipTrigger.activeSelf);
        s.HoldOpen();
        s.SlideHandle(-0.05f);
        Assert.True(s.Gun.ClipTrigger.activeSelf);
        s.LoadClip(5);
        Assert.False(s.Handle.IsBoltCatchLocked());
        Assert.NotNull(s.Gun.Clip);
        s.SlideHandle(0f);
        Assert.Null(s.Gun.Clip);
        Assert.True(s.Gun.Chamber.IsFull);
        Assert.False(s.Gun.ClipTrigger.activeSelf);
    }

    // G41MauserReleaseButton

    [Fact]
    public void G41ReleaseButtonIsWiredIgnoresTheGunHandAndCoolsDown()
    {
        // The button must point at the scene's handle and sit on the Interactable layer. A poke
        // from the hand holding the gun is ignored, while one from the off hand frees the catch. A
        // poke straight after a fresh hold-open is ignored, and one after 32 frames works, so the
        // button has a cooldown that ends within 32 frames.
        G41Scene s = G41Scene.Build(0, false);
        Assert.Same(s.Handle, s.Button.Handle);
        Assert.Equal(LayerMask.NameToLayer("Interactable"), s.ButtonCollider.gameObject.layer);
        s.HoldOpen();
        Host.Release(s.OffHand);
        Host.Poke(s.GunHand, s.Button);
        Assert.True(s.Handle.IsBoltCatchLocked());
        Host.Poke(s.OffHand, s.Button);
        Assert.False(s.Handle.IsBoltCatchLocked());
        s.HoldOpen();
        Host.Release(s.OffHand);
        Host.Poke(s.OffHand, s.Button);
        Assert.True(s.Handle.IsBoltCatchLocked());
        Host.Frames(32);
        Host.Poke(s.OffHand, s.Button);
        Assert.False(s.Handle.IsBoltCatchLocked());
    }

    // PushFeedBoltAction

    [Fact]
    public void PushFeedShortStrokeLeavesALooseCartridgeTheBoltTakesBackAndAHandCanTake()
    {
        // Build(false) is the push-feed case; Build(true) is the controlled feed of
        // PushFeedDoesNothingOnAControlledFeed. A stroke down to lerp 0.3 and back to 0.34 leaves
        // a kinematic loose cartridge at (0, -0.006, 0.07). The proxy stays full but hidden, and
        // the chamber is shut off.
        PushFeedBoltScene s = PushFeedBoltScene.Build(false);
        s.OpenBolt();
        s.ShortStroke(0.3f, 0.34f);
        FVRFireArmRound loose = s.Loose;
        Assert.NotNull(loose);
        Assert.Equal(0f, Vector3.Distance(new Vector3(0f, -0.006f, 0.07f), loose.transform.position), 4);
        Assert.True(loose.RootRigidbody.isKinematic);
        Assert.False(s.Rifle.m_proxy.ProxyRenderer.enabled);
        Assert.True(s.Rifle.m_proxy.IsFull);
        Assert.False(s.Rifle.Chamber.IsAccessible);
        // Working the bolt to 0.25 takes the loose round back. Its object is destroyed, which
        // Unity's overloaded == reports as null, and the proxy shows again.
        s.WorkBolt(60f, 0.25f);
        Assert.True(loose == null);
        Assert.True(s.Rifle.m_proxy.ProxyRenderer.enabled);
        s.WorkBolt(60f, 0f);
        Assert.True(s.Rifle.Chamber.IsFull);
        // A full opening and a new stroke to 0.4 give a fresh loose round. Grabbing it empties the
        // proxy.
        s.WorkBolt(60f, 1f);
        s.ShortStroke(0.3f, 0.4f);
        loose = s.Loose;
        Host.Release(s.BoltHand);
        Host.Grab(s.BoltHand, loose);
        Host.Frame();
        Assert.False(s.Rifle.m_proxy.IsFull);
        Assert.True(loose != null && loose.IsHeld);
    }

    /// <summary>
    /// A round is loosened only if the stroke reached low enough and was then pulled back far
    /// enough. Bottoming at 0.45 never commits it. Bottoming at 0.3 but coming back only 0.03, to
    /// 0.33, stays in the deadzone, whereas the 0.34 of the previous test does not. Bottoming at
    /// 0.39 and coming back 0.04, to 0.43, loosens it. The proxy is hidden exactly when a round is
    /// loose.
    /// </summary>
    [Theory]
    [InlineData(0.3f, 0.33f, false)]
    [InlineData(0.45f, 0.6f, false)]
    [InlineData(0.39f, 0.43f, true)]
    public void PushFeedLoosensOnlyACommittedRoundPulledBackPastTheDeadzone(float lowest, float back, bool loose)
    {
        PushFeedBoltScene s = PushFeedBoltScene.Build(false);
        s.OpenBolt();
        s.ShortStroke(lowest, back);
        Assert.Equal(loose, s.Loose != null);
        Assert.Equal(loose, !s.Rifle.m_proxy.ProxyRenderer.enabled);
    }

    /// <summary>
    /// Pitched 29 degrees muzzle down, the fed round stays put; at 31 or 90 degrees it drops, so
    /// the limit lies between 29 and 31. A dropped round must leave at (0, -0.05, 0.05) in the
    /// rifle's frame, which TransformVector turns into world space for the comparison.
    /// </summary>
    [Theory]
    [InlineData(29f, false)]
    [InlineData(31f, true)]
    [InlineData(90f, true)]
    public void PushFeedRoundFedMuzzleDownDropsOut(float pitch, bool drops)
    {
        PushFeedBoltScene s = PushFeedBoltScene.Build(false);
        s.OpenBolt();
        s.Aim(new Vector3(pitch, 0f, 0f));
        s.WorkBolt(60f, 0.9f);
        Assert.Equal(drops, !s.Rifle.m_proxy.IsFull);
        FVRFireArmRound dropped = BoltActionScene.NewestRound();
        Assert.Equal(drops, dropped != null);
        if (drops) Assert.Equal(0f, Vector3.Distance(s.Rifle.transform.TransformVector(new Vector3(0f, -0.05f, 0.05f)), dropped.RootRigidbody.velocity), 4);
    }

    /// <summary>
    /// The loose cartridge falls out (unparented, non-kinematic, proxy emptied) only with the
    /// action open and turned down. Level, it stays. Rolled 180 degrees, it stays at lerp 0.42 but
    /// falls at 0.5. Pitched 90 degrees, it falls at 0.5.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f, 0.5f, false)]
    [InlineData(0f, 180f, 0.42f, false)]
    [InlineData(0f, 180f, 0.5f, true)]
    [InlineData(90f, 0f, 0.5f, true)]
    public void PushFeedLooseCartridgeFallsOutOfAnOpenActionTurnedDown(float pitch, float roll, float lerp, bool falls)
    {
        PushFeedBoltScene s = PushFeedBoltScene.Build(false);
        s.OpenBolt();
        s.ShortStroke(0.3f, lerp);
        FVRFireArmRound loose = s.Loose;
        s.Aim(new Vector3(pitch, 0f, roll));
        s.WorkBolt(60f, lerp);
        Assert.Equal(falls, loose.transform.parent == null);
        Assert.Equal(falls, !loose.RootRigidbody.isKinematic);
        Assert.Equal(falls, !s.Rifle.m_proxy.IsFull);
    }

    /// <summary>
    /// With a controlled feed, the same moves (muzzle down at lerp 0.9, then a short stroke to 0.5)
    /// keep the proxy full and visible and spawn no round.
    /// </summary>
    [Fact]
    public void PushFeedDoesNothingOnAControlledFeed()
    {
        PushFeedBoltScene s = PushFeedBoltScene.Build(true);
        s.OpenBolt();
        s.Aim(new Vector3(90f, 0f, 0f));
        s.WorkBolt(60f, 0.9f);
        Assert.True(s.Rifle.m_proxy.IsFull);
        s.Aim(Vector3.zero);
        s.ShortStroke(0.3f, 0.5f);
        Assert.Null(BoltActionScene.NewestRound());
        Assert.True(s.Rifle.m_proxy.ProxyRenderer.enabled);
    }

    // AdvanceInternalMagazineLoading

    [Fact]
    public void InternalMagazineSeatsPressedRoundsAndRefusesWhenFull()
    {
        // The reload trigger stays untagged, and the magazine is integrated and not drop-in
        // loadable. Five rounds pushed 0.014 deep each seat: PushRound returns more than 0 and the
        // count rises. A sixth gets -1 and stays in the hand, so this magazine holds 5.
        InternalMagazineScene s = InternalMagazineScene.Build(false);
        Assert.Equal("Untagged", s.ReloadTrigger.gameObject.tag);
        Assert.False(s.Magazine.IsDropInLoadable);
        Assert.True(s.Magazine.IsIntegrated);
        s.OpenBolt();
        for (int i = 1; i <= 5; i++)
        {
            // The count checked after each push shows exactly one round seated per push.
            Assert.True(s.PushRound(InternalMagazineScene.NewRound(BoltActionScene.Caliber), 0.014f) > 0f);
            Assert.Equal(i, s.Magazine.m_numRounds);
        }
        FVRFireArmRound sixth = InternalMagazineScene.NewRound(BoltActionScene.Caliber);
        Assert.Equal(-1f, s.PushRound(sixth, 0.014f));
        Assert.True(sixth != null && sixth.IsHeld);
        Assert.Equal(5, s.Magazine.m_numRounds);
    }

    [Fact]
    public void InternalMagazineSeatsAPalmedStackRoundByRound()
    {
        // One added proxy round makes a stack of two. The first push seats one round, returns -1
        // and leaves the rest in the hand, and a second push seats the other.
        InternalMagazineScene s = InternalMagazineScene.Build(false);
        s.OpenBolt();
        FVRFireArmRound round = InternalMagazineScene.NewRound(BoltActionScene.Caliber);
        round.ProxyRounds.Add(new FVRFireArmRound.ProxyRound());
        Assert.Equal(-1f, s.PushRound(round, 0.014f));
        Assert.True(round.IsHeld);
        Assert.Equal(1, s.Magazine.m_numRounds);
        Assert.True(s.PushRound(round, 0.014f) > 0f);
        Assert.Equal(2, s.Magazine.m_numRounds);
    }

    /// <summary>
    /// The depth needed to seat a round rises with the count. Empty, 0.006 is not enough, though
    /// the 0.01 used elsewhere is. With four rounds, 0.010 fails and 0.012 seats.
    /// </summary>
    [Theory]
    [InlineData(0, 0.006f, false)]
    [InlineData(4, 0.010f, false)]
    [InlineData(4, 0.012f, true)]
    public void InternalMagazineSeatDepthGrowsAsTheMagazineFills(int rounds, float depth, bool seated)
    {
        InternalMagazineScene s = InternalMagazineScene.Build(false);
        s.Magazine.m_numRounds = rounds;
        s.OpenBolt();
        Assert.Equal(seated, s.PushRound(InternalMagazineScene.NewRound(BoltActionScene.Caliber), depth) > 0f);
        Assert.Equal(seated ? rounds + 1 : rounds, s.Magazine.m_numRounds);
    }

    /// <summary>
    /// A wrong caliber, a spent round, or a bolt worked back to 0.5 and forward to 0 each get -1
    /// and leave the count at 0. The "not withdrawn" case checks instead that a second round cannot
    /// be seated until it leaves the trigger.
    /// </summary>
    [Theory]
    [InlineData("caliber")]
    [InlineData("spent")]
    [InlineData("bolt closed")]
    [InlineData("not withdrawn")]
    public void InternalMagazineRefusesARound(string why)
    {
        InternalMagazineScene s = InternalMagazineScene.Build(false);
        s.OpenBolt();
        FVRFireArmRound round = InternalMagazineScene.NewRound(why == "caliber" ? FireArmRoundType.a792_57_Mauser : BoltActionScene.Caliber);
        round.IsSpent = why == "spent";
        if (why == "bolt closed") { s.WorkBolt(60f, 0.5f); s.WorkBolt(60f, 0f); }
        if (why == "not withdrawn")
        {
            s.PushRound(InternalMagazineScene.NewRound(BoltActionScene.Caliber), 0.01f);
            Host.Grab(s.BoltHand, round);
            // The assignment places the round at depth 0.01 and also hands that point to MoveHand
            // as the hand position.
            Host.MoveHand(s.BoltHand, round.transform.position = new Vector3(0f, -0.01f, 0f));
            // With one round already seated, the second sits in the trigger for 20 frames without
            // seating. Only a TriggerExit followed by a new TriggerStay seats it, bringing the
            // count to 2.
            for (int i = 0; i < 20; i++) { Host.Frame(); Host.TriggerStay(s.ReloadTrigger, round.GetComponent<Collider>()); }
            Assert.Equal(1, s.Magazine.m_numRounds);
            Host.TriggerExit(s.ReloadTrigger, round.GetComponent<Collider>());
            Host.TriggerStay(s.ReloadTrigger, round.GetComponent<Collider>());
            Assert.Equal(2, s.Magazine.m_numRounds);
            return;
        }
        Assert.Equal(-1f, s.PushRound(round, 0.014f));
        Assert.Equal(0, s.Magazine.m_numRounds);
    }

    /// <summary>
    /// On a one-round magazine with the bolt opened and closed, a pull in 0.005 steps ejects at
    /// scale 0.05: x velocity 2 × 0.05 = 0.1 and YSpinEjectionTorque 80 × 0.05 = 4. Steps of 0.2
    /// give the full 2 and 80. The next bolt move puts the torque back to 80.
    /// </summary>
    [Theory]
    [InlineData(0.005f, 0.05f)]
    [InlineData(0.2f, 1f)]
    public void InternalMagazineEjectsWeaklyOnlyOnASlowPull(float step, float scale)
    {
        InternalMagazineScene s = InternalMagazineScene.Build(false);
        s.OpenBolt();
        s.Magazine.m_numRounds = 1;
        s.WorkBolt(60f, 0.5f);
        s.WorkBolt(60f, 0f);
        // TextWriter.Null discards anything written to it.
        s.PullBolt(TextWriter.Null, step);
        Assert.Equal(2f * scale, BoltActionScene.NewestRound().RootRigidbody.velocity.x, 4);
        Assert.Equal(80f * scale, s.Rifle.YSpinEjectionTorque, 3);
        s.WorkBolt(60f, 0.3f);
        Assert.Equal(80f, s.Rifle.YSpinEjectionTorque, 3);
    }

    /// <summary>
    /// With the hammer cocked, the handle is turned up 5 degrees at a time. With a fired case it
    /// sticks at 18 degrees, the bolt's z angle matches, the hammer ends uncocked, and a pull to
    /// 0.3 leaves BoltLerp at 0. Unfired, the handle reaches 60, the hammer stays cocked and the
    /// bolt reaches 0.3.
    /// </summary>
    [Theory]
    [InlineData(true, 18f)]
    [InlineData(false, 60f)]
    public void InternalMagazineFiredCaseSticksTheHandleTurnedSlowly(bool fired, float angle)
    {
        InternalMagazineScene s = InternalMagazineScene.Build(fired);
        s.Rifle.m_isHammerCocked = true;
        for (int a = 5; a <= 60; a += 5) s.WorkBolt(a, 0f);
        Assert.Equal(angle, s.Handle.rotAngle, 3);
        Assert.Equal(angle, Host.Angle(s.Bolt.localEulerAngles.z), 1);
        Assert.Equal(!fired, s.Rifle.m_isHammerCocked);
        s.WorkBolt(60f, 0.3f);
        Assert.Equal(fired ? 0f : 0.3f, s.Rifle.BoltLerp, 3);
    }

    /// <summary>
    /// Slow turning sticks the handle at 18 degrees, but a jump straight to 60 frees it, and the
    /// bolt then travels to 0.3. Turning it back down through 45, 30, 15 and 0 re-arms the stick,
    /// so the next slow turn stops at 18 again.
    /// </summary>
    [Fact]
    public void InternalMagazineYankFreesTheStuckHandleUntilItIsTurnedDown()
    {
        InternalMagazineScene s = InternalMagazineScene.Build(true);
        for (int a = 5; a <= 20; a += 5) s.WorkBolt(a, 0f);
        Assert.Equal(18f, s.Handle.rotAngle, 3);
        s.WorkBolt(60f, 0f);
        s.WorkBolt(60f, 0.3f);
        Assert.Equal(0.3f, s.Rifle.BoltLerp, 3);
        s.WorkBolt(60f, 0f);
        for (int a = 45; a >= 0; a -= 15) s.WorkBolt(a, 0f);
        for (int a = 5; a <= 30; a += 5) s.WorkBolt(a, 0f);
        Assert.Equal(18f, s.Handle.rotAngle, 3);
    }
}

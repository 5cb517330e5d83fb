/*
 * Exercises a chainsaw bayonet and a sheathed bayonet through scene helpers that build objects,
 * grab them with simulated hands, set trigger input and advance frames with Hold or Host.Frame.
 * The chainsaw tests follow one path from trigger input to the motor, intensity, audio clip and
 * pitch, blade scroll, shaking, AI-heard sounds and recorded cutting damage. The bayonet tests
 * drive a blade through a sheath's trigger mouth, through its Sliding, Locked and Free states.
 * Each test starts from Host.Reset, so no scene state carries over between tests.
 */
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>
/// The tests share the "scene" collection, and xUnit runs tests in one collection one after
/// another, so the global Host state is never touched by two tests at once.
/// </summary>
[Collection("scene")]
public class ChainsawBayonetTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one.
    /// </summary>
    public ChainsawBayonetTests() { Host.Reset(); }

    /// <summary>
    /// Returns a saw held in the right hand that has already run for 90 frames at the given trigger
    /// value, so callers start from that settled state.
    /// </summary>
    static ChainsawScene RunningSaw(float trigger)
    {
        ChainsawScene s = ChainsawScene.Build();
        Host.Grab(s.RightHand, s.Saw);
        s.RightHand.Input.TriggerFloat = trigger;
        s.Hold(90);
        return s;
    }

    [Fact]
    public void HeldSawRunsMotorSoundAndBladeFromItsTrigger()
    {
        ChainsawScene s = RunningSaw(1f);
        s.Hold(45);
        float i = s.Saw.m_sawingIntensity;
        Assert.True(s.Saw.m_isRunning);
        Assert.Equal(1f, s.Saw.m_motorSpeed);
        Assert.InRange(i, 0.95f, 1.05f);
        Assert.True(s.Saw.SawAudio.isPlaying);
        Assert.Same(s.Buzzing, s.Saw.SawAudio.clip);
        // Pitch grows linearly with intensity; at full intensity it is 0.6 + 0.7 = 1.3.
        Assert.Equal(0.6f + 0.7f * i, s.Saw.SawAudio.pitch, 4);
        Assert.Equal(i, s.Scroll, 4);

        // With the trigger released but the saw still held, the motor idles: the idle clip plays
        // at volume 0.25 and the blade scroll drops to 0.01.
        s.RightHand.Input.TriggerFloat = 0f;
        s.Hold(90);
        Assert.Same(s.Idle, s.Saw.SawAudio.clip);
        Assert.Equal(0.25f, s.Saw.SawAudio.volume);
        Assert.Equal(0.01f, s.Scroll, 4);

        Host.Release(s.RightHand);
        s.Hold(1);
        // Letting go stops the saw and zeroes intensity within one frame, but the motor speed and
        // smoke rate only reach zero after 30 more frames.
        Assert.False(s.Saw.m_isRunning);
        Assert.Equal(0f, s.Saw.m_sawingIntensity);
        s.Hold(30);
        Assert.Equal(0f, s.Saw.m_motorSpeed);
        Assert.Equal(0f, s.SmokeRate);
    }

    // The engine assembly keeps turning past 90 degrees about x, at least the motor's 360 degrees a second.
    [Fact]
    public void EngineAssemblyKeepsTurning()
    {
        ChainsawScene s = RunningSaw(1f);
        for (int i = 0; i < 60; i++)
        {
            Quaternion before = s.Saw.EngineRot.localRotation;
            s.Hold(1);
            // Quaternion.Angle never exceeds 180, so the effective check is the lower bound: each
            // frame turns at least 360 degrees times the frame time.
            Assert.InRange(Quaternion.Angle(before, s.Saw.EngineRot.localRotation), 360f * Host.FrameTime, 180f);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MountedSawRunsOnlyFromTheForegripTakenOnItsInterface(bool throughInterface)
    {
        ChainsawScene s = ChainsawScene.Build();
        s.MountOnGun();
        Host.Grab(s.RightHand, s.Gun);
        s.GrabForegrip(s.LeftHand, throughInterface);
        s.LeftHand.Input.TriggerFloat = 0.8f;
        s.Hold(135);
        // Only a foregrip taken through the interface passes the left trigger to the saw; at 0.8
        // trigger the intensity settles between 0.75 and 0.85.
        Assert.Equal(throughInterface, s.Saw.m_isRunning);
        if (!throughInterface) return;
        Assert.InRange(s.Saw.m_sawingIntensity, 0.75f, 0.85f);
        Host.Release(s.LeftHand);
        s.Hold(1);
        Assert.False(s.Saw.m_isRunning);
    }

    [Fact]
    public void InterfaceRegistersTheSawAsTheGunsMeleeWeaponWhileMounted()
    {
        ChainsawScene s = ChainsawScene.Build();
        s.MountOnGun();
        Assert.Same(s.Saw, s.Gun.CurrentAttachableMeleeWeapon);
        s.TakeOffGun();
        Assert.Null(s.Gun.CurrentAttachableMeleeWeapon);
    }

    [Fact]
    public void RunningSawCutsWhatItsBladeOverlapsOncePerTick()
    {
        ChainsawScene s = RunningSaw(1f);
        DamageRecorder crate = s.AddCrate(0.65f);
        // After the first Push the blade overlaps the crate placed at 0.65; a push with a negative
        // first argument, further down, takes it off again.
        s.Push(1f, 0.1f);
        int before = crate.Hits.Count;
        s.Hold(90);
        // Over 90 frames 8 or 9 hits arrive, so cuts come about once every ten frames, not once
        // per frame.
        Assert.InRange(crate.Hits.Count - before, 8, 9);
        Assert.Same(s.Hitting, s.Saw.SawAudio.clip);
        Damage d = crate.Hits[crate.Hits.Count - 1];
        // Cutting damage is about 250 (within 5%), blunt damage is a fixed 15, and the total
        // kinetic damage is their sum.
        Assert.InRange(d.Dam_Cutting, 237.5f, 262.5f);
        Assert.Equal(15f, d.Dam_Blunt);
        Assert.Equal(d.Dam_Cutting + 15f, d.Dam_TotalKinetic);
        Assert.Equal(Damage.DamageClass.Melee, d.Class);
        Assert.Equal(0.55f, d.point.z, 4);
        Assert.Equal(-1f, d.hitNormal.z, 4);
        Assert.Equal(1f, d.strikeDir.z, 4);

        s.Push(-1f, 0.1f);
        int hits = crate.Hits.Count;
        s.Hold(30);
        // Once the blade is clear, no further hits are recorded and the buzzing clip replaces the
        // hitting clip.
        Assert.Equal(hits, crate.Hits.Count);
        Assert.Same(s.Buzzing, s.Saw.SawAudio.clip);
    }

    [Theory]
    [InlineData(0f, false)]
    [InlineData(1f, true)]
    public void SawCutsNeitherWhileIdlingNorItsOwnParts(float trigger, bool partOfTheSaw)
    {
        ChainsawScene s = RunningSaw(trigger);
        DamageRecorder target = s.AddCrate(0.45f);
        // SetParent with true keeps the crate's world position, so the only change is that it now
        // belongs to the saw.
        if (partOfTheSaw) target.transform.SetParent(s.Saw.transform, true);
        s.Hold(45);
        Assert.Empty(target.Hits);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SustainedContactLodgesInASosigUntilRippedOutOrLetGo(bool rip)
    {
        ChainsawScene s = RunningSaw(1f);
        SosigLink link = s.AddSosig(0.65f);
        // HoldAgainst reports how long contact lasted before the lodge joint formed; that time
        // falls between 0.3 and 0.5 seconds.
        float t = s.HoldAgainst(2f);
        FixedJoint j = s.LodgeJoint;
        Assert.NotNull(j);
        Assert.InRange(t, 0.3f, 0.5f);
        Assert.Same(link.GetComponent<Rigidbody>(), j.connectedBody);
        Assert.False(j.enableCollision);

        // A small backward push leaves the lodge in place; ripping needs the larger -5 push, and
        // letting go of the saw also frees it.
        s.Push(-1f, 0.03f);
        Assert.NotNull(s.LodgeJoint);
        if (rip) s.Push(-5f, 0.03f);
        else { Host.Release(s.RightHand); Host.Frame(); }
        // Unity overloads == so that a destroyed joint compares equal to null, while Assert.Null
        // would only check the reference.
        Assert.True(j == null);
        Assert.Null(s.LodgeJoint);
        // Ripping the saw out deals 375 cutting damage to the lodged link.
        if (rip) Assert.Equal(375f, link.m_lastDamage.Dam_Cutting);
    }

    [Fact]
    public void BriefContactsApartDoNotAddUpToALodge()
    {
        ChainsawScene s = RunningSaw(1f);
        s.AddSosig(0.65f);
        // The 0.25 and 0.3 second contacts total 0.55 seconds, over the lodge time, yet no joint
        // forms because the separate contacts do not add up.
        s.HoldAgainst(0.25f);
        s.Push(-1f, 0.1f);
        s.Hold(45);
        s.HoldAgainst(0.3f);
        Assert.Null(s.LodgeJoint);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RunningSawShakesTheBodyThatCarriesIt(bool mounted)
    {
        ChainsawScene s = ChainsawScene.Build();
        Rigidbody rb = s.Saw.RootRigidbody;
        if (mounted)
        {
            s.MountOnGun();
            Host.Grab(s.RightHand, s.Gun);
            s.GrabForegrip(s.LeftHand, true);
            s.LeftHand.Input.TriggerFloat = 1f;
            rb = s.Gun.RootRigidbody;
        }
        else
        {
            Host.Grab(s.RightHand, s.Saw);
            s.RightHand.Input.TriggerFloat = 1f;
        }
        s.Hold(90);
        // Both velocity magnitudes equal 0.1 + 0.3 × intensity; at full intensity that is 0.4.
        // When mounted, the gun's rigidbody is the one that shakes.
        float k = 0.1f + 0.3f * s.Saw.m_sawingIntensity;
        Assert.Equal(k, rb.velocity.magnitude, 4);
        Assert.Equal(k, rb.angularVelocity.magnitude, 4);
    }

    [Fact]
    public void RunningSawIsHeardByTheAIAndFallsSilentWhenStopped()
    {
        ChainsawScene s = RunningSaw(1f);
        s.HeardSounds.Clear();
        s.Hold(90);
        // Over 90 frames the AI hears 3 to 5 sounds.
        Assert.InRange(s.HeardSounds.Count, 3, 5);
        ChainsawScene.Heard h = s.HeardSounds[s.HeardSounds.Count - 1];
        // Loudness is about 50 × 0.5 = 25, and the range is loudness × 30 / 50, so 25 gives 15.
        Assert.InRange(h.Loudness, 50f * 0.5f * 0.95f, 50f * 0.5f * 1.05f);
        Assert.Equal(h.Loudness * 30f / 50f, h.Range, 3);
        Assert.Same(s.Player.PlayerEntities[0], h.Source);

        Host.Release(s.RightHand);
        s.HeardSounds.Clear();
        s.Hold(45);
        Assert.Empty(s.HeardSounds);
    }

    [Fact]
    public void BayonetSlidesInLocksAndIsDrawnIntoTheHand()
    {
        BayonetScene s = BayonetScene.Build();
        SheathTrigger trigger = s.Mouth.GetComponent<SheathTrigger>();
        Assert.Same(s.Sheath, trigger.Sheath);
        Assert.True(s.Mouth.isTrigger);

        // Entering the mouth parents the bayonet to the sheath and makes it kinematic. Its
        // quickbelt slot type becomes -1 and its blade stops colliding with the sheath body, while
        // the mouth still sees the tip.
        s.HandAlong(-0.3f);
        Assert.Equal(LinearBayonet.State.Sliding, s.Bayonet.CurrentState);
        Assert.Same(s.Sheath.transform, s.Bayonet.transform.parent);
        Assert.Same(s.Bayonet, s.Sheath.Bayonet);
        Assert.True(s.Bayonet.RootRigidbody.isKinematic);
        Assert.Equal((FVRQuickBeltSlot.QuickbeltSlotType)(-1), s.Bayonet.QBSlotType);
        Assert.True(Physics.GetIgnoreCollision(s.SheathBody, s.Blade));
        Assert.False(Physics.GetIgnoreCollision(s.Mouth, s.Tip));

        // Sliding in to -0.04 locks the bayonet at the sheath origin, takes it out of the hand and
        // restores the Standard slot type.
        s.HandAlong(-0.04f);
        Assert.Equal(LinearBayonet.State.Locked, s.Bayonet.CurrentState);
        Assert.Equal(Vector3.zero, s.Bayonet.transform.position);
        Assert.Null(s.Hand.CurrentInteractable);
        Assert.False(s.Bayonet.IsHeld);
        Assert.Equal(FVRQuickBeltSlot.QuickbeltSlotType.Standard, s.Bayonet.QBSlotType);

        s.GrabBayonet();
        s.HandAlong(-0.3f);
        Assert.Equal(LinearBayonet.State.Sliding, s.Bayonet.CurrentState);
        // Pulling out past -0.3 frees it: it is unparented, no longer kinematic, cleared from the
        // sheath and back in the hand.
        s.HandTo(-0.32f);
        Assert.Equal(LinearBayonet.State.Free, s.Bayonet.CurrentState);
        Assert.Null(s.Bayonet.transform.parent);
        Assert.False(s.Bayonet.RootRigidbody.isKinematic);
        Assert.Null(s.Sheath.Bayonet);
        Assert.Same(s.Bayonet, s.Hand.CurrentInteractable);
        Assert.True(s.Bayonet.IsHeld);
    }

    [Theory]
    [InlineData("wrong part")]
    [InlineData("turned")]
    [InlineData("mounted")]
    public void MouthRefusesAnythingButAFreeAlignedBayonetTip(string what)
    {
        BayonetScene s = BayonetScene.Build();
        Collider entering = s.Tip;
        if (what == "wrong part") entering = s.Handle;
        if (what == "turned") s.Bayonet.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        // An attached mount alone is enough to make the mouth refuse the bayonet.
        if (what == "mounted") s.Bayonet.curMount = Host.Build("Mount", null, Vector3.zero).AddComponent<FVRFireArmAttachmentMount>();
        Host.TriggerEnter(s.Mouth, entering);
        Assert.Null(s.Bayonet.transform.parent);
        Assert.Null(s.Sheath.Bayonet);
        Assert.False(Physics.GetIgnoreCollision(s.SheathBody, s.Blade));
    }

    [Theory]
    [InlineData(-0.055f, LinearBayonet.State.Locked)]
    [InlineData(-0.14f, LinearBayonet.State.Sliding)]
    [InlineData(-0.25f, LinearBayonet.State.Free)]
    public void LetGoOnTheTrackItLocksStaysOrDrops(float z, LinearBayonet.State expected)
    {
        BayonetScene s = BayonetScene.Build();
        // The bayonet is slid in to -0.2, released and grabbed again, so the release tested below
        // happens with the blade already on the track.
        s.HandAlong(-0.3f);
        s.HandAlong(-0.2f);
        Host.Release(s.Hand);
        s.GrabBayonet();
        s.HandTo(z);
        Host.Release(s.Hand);
        Assert.Equal(expected, s.Bayonet.CurrentState);
        // The blade stays parented and kinematic in every state except Free.
        Assert.Equal(expected != LinearBayonet.State.Free, s.Bayonet.transform.parent == s.Sheath.transform);
        Assert.Equal(expected != LinearBayonet.State.Free, s.Bayonet.RootRigidbody.isKinematic);
        Assert.Null(s.Hand.CurrentInteractable);
    }

    [Fact]
    public void SheathedBayonetKeepsItsInteractionRulesAndResetsWhenUnparented()
    {
        BayonetScene s = BayonetScene.Build();
        Assert.True(s.Bayonet.IsDistantGrabbable());
        s.HandAlong(-0.04f);
        Assert.True(s.Bayonet.IsInteractable());
        // Once locked, the bayonet can still be interacted with but not grabbed from a distance,
        // and IsPickUpLocked blocks interaction entirely.
        Assert.False(s.Bayonet.IsDistantGrabbable());
        s.Bayonet.IsPickUpLocked = true;
        Assert.False(s.Bayonet.IsInteractable());
        // With the sheath in a slot, the sheath body moves to the NoCol layer while the handle
        // stays on Interactable.
        s.PutSheathInSlot();
        Assert.Equal("NoCol", BayonetScene.Layer(s.SheathBody));
        Assert.Equal("Interactable", BayonetScene.Layer(s.Handle));

        // Losing the parent takes effect on the next frame: the bayonet returns to Free and gets
        // its physics back.
        s.LoseParent();
        Host.Frame();
        Assert.Equal(LinearBayonet.State.Free, s.Bayonet.CurrentState);
        Assert.False(s.Bayonet.RootRigidbody.isKinematic);
    }
}

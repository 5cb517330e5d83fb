using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>
/// The tests share the static Host, so they sit in one xUnit collection, which runs its tests one
/// at a time; each constructor resets the Host first.
/// </summary>
[Collection("scene")]
public class MeleeTests
{
    public MeleeTests() { Host.Reset(); }

    /// <summary>
    /// Most tests start from this: the sword already taken by the right hand.
    /// </summary>
    static MeleeScene Held()
    {
        MeleeScene s = MeleeScene.Build();
        s.Take(s.RightHand, s.Sword);
        return s;
    }

    static Collider Col(SosigLink l) { return l.GetComponent<Collider>(); }

    [Fact]
    public void MeleeImprovementCleaveSeversTheThighAndFollowsThrough()
    {
        MeleeScene s = Held();
        MeleeScene.Strike(s.Sword, s.Blade, Col(s.Thigh), new Vector3(3f, 0f, 0f));
        Assert.True(s.Thigh.m_isJointSevered);
        Assert.Equal(Damage.DamageClass.Melee, s.Thigh.m_lastDamage.Class);
        Assert.Equal(800f, s.Thigh.m_lastDamage.Dam_Cutting, 3);
        // Follow-through keeps 85% of the swing: 3 m/s x 0.85 = 2.55 m/s.
        Assert.Equal(2.55f, s.Sword.RootRigidbody.velocity.x, 4);
        Assert.Equal(160f, s.RightHand.Vibration.m_frequency);
    }

    // The grip pose is chosen by hand and controller when the weapon is taken.
    [Theory]
    [InlineData(true, ControlMode.Vive, 0.02f, 0f, 0f, 10f)]
    [InlineData(true, ControlMode.Index, 0.02f, -0.01f, -15f, 10f)]
    [InlineData(false, ControlMode.Vive, 0f, 0f, 0f, 0f)]
    [InlineData(false, ControlMode.Oculus, 0f, -0.01f, -15f, 0f)]
    public void GripPoseFollowsHandAndController(bool rightHand, ControlMode mode, float x, float y, float pitch, float roll)
    {
        MeleeScene s = Held();
        // Releasing and running a frame frees the sword, so the Take below picks the pose afresh.
        Host.Release(s.RightHand);
        Host.Frame();
        FVRViveHand hand = rightHand ? s.RightHand : s.LeftHand;
        // Set before Take, since the pose is only chosen when the weapon is taken.
        hand.CMode = mode;
        s.Take(hand, s.Sword);
        Transform p = s.Sword.PoseOverride;
        Assert.Equal(new Vector3(x, y, 0.1f), p.localPosition);
        // Unity reports euler angles in 0..360, so a pitch of -15 reads as 345 and is mapped to a
        // signed angle first.
        Assert.Equal(pitch, Host.Angle(p.localEulerAngles.x), 3);
        Assert.Equal(roll, Host.Angle(p.localEulerAngles.z), 3);
    }

    // A wall hit at 1.5 m/s or more pushes the sword back and stops it for a moment; a slower one does nothing.
    [Theory]
    [InlineData(3f, 0.7f, 0.15f)]
    [InlineData(1f, 1f, 1f)]
    public void WallHitDeflectsAndHitStops(float speed, float velocity, float intensity)
    {
        MeleeScene s = Held();
        MeleeScene.Strike(s.Sword, s.Blade, s.Wall, new Vector3(speed, 0f, 0f));
        // At 3 m/s the sword is pushed back to 0.7 m/s; at 1 m/s the velocity is left alone.
        Assert.Equal(velocity, s.Sword.RootRigidbody.velocity.x, 4);
        // The hit stop shows from the next frame on.
        Host.Frame();
        Assert.Equal(intensity, s.Sword.MoveIntensity, 4);
        // Four frames after the hit, rotation is still held back as much as movement was.
        Host.Frames(3);
        Assert.Equal(intensity, s.Sword.RotIntensity, 4);
        // Thirty-four frames after the hit, movement is back to full.
        Host.Frames(30);
        Assert.Equal(1f, s.Sword.MoveIntensity);
    }

    // Above 6 rad/s RotIntensity heads for 1 - 0.08 per rad/s over (at least 0.25), a ninth of the way a frame.
    [Theory]
    [InlineData(5f, 1f)]
    [InlineData(12f, 1f - 0.48f / 9f)]
    [InlineData(30f, 1f - 0.75f / 9f)]
    public void WristFlickSlowsRotation(float angularSpeed, float rotIntensity)
    {
        MeleeScene s = Held();
        s.RightHand.Input.VelAngularLocal = new Vector3(0f, angularSpeed, 0f);
        Host.Frame();
        // At 12 rad/s, 6 over gives a target of 1 - 0.48 = 0.52, and one ninth of the way from 1
        // is 1 - 0.48/9. At 30 rad/s, 1 - 24 x 0.08 is negative, so the 0.25 floor gives 1 -
        // 0.75/9.
        Assert.Equal(rotIntensity, s.Sword.RotIntensity, 4);
    }

    // A cleave blows up a head, severs a jointed link of a severable Sosig, and blows up any other link.
    [Theory]
    [InlineData("Head", true, false, true)]
    [InlineData("Torso", true, false, true)]
    [InlineData("Leg", false, false, true)]
    public void CleaveSeversOrExplodes(string link, bool severable, bool severed, bool exploded)
    {
        MeleeScene s = Held();
        // Set before the strike, since it decides between severing and exploding.
        s.Sosig.CanBeSevered = severable;
        // Links are found by child name; a wrong name makes Find return null and the test fails
        // here.
        SosigLink l = s.Sosig.transform.Find(link).GetComponent<SosigLink>();
        MeleeScene.Strike(s.Sword, s.Blade, Col(l), new Vector3(3f, 0f, 0f));
        Assert.Equal(severed, l.m_isJointSevered);
        Assert.Equal(exploded, l.m_isExploded);
    }

    // Below cleave speed an edge-on cut adds (150 + 100) x alignment x clamp(0.4 x speed, 0.5, 2).
    [Theory]
    [InlineData(2f, 0f, 200f)]
    [InlineData(1f, 0f, 125f)]
    [InlineData(2f, 1f, 0f)]
    public void EdgeAlignedCutDealsBonusDamage(float speed, float down, float cutting)
    {
        // At 2 m/s, 0.4 x 2 = 0.8 and 250 x 0.8 = 200; at 1 m/s, 0.4 is clamped up to 0.5, giving
        // 125.
        MeleeScene s = Held();
        // down turns the same speed from along x to straight down; at down = 1 the edge is not
        // aligned and no bonus is added.
        MeleeScene.Strike(s.Sword, s.Blade, Col(s.Torso), new Vector3(speed * (1f - down), -speed * down, 0f));
        // With no damage dealt m_lastDamage is null, read here as 0.
        Assert.Equal(cutting, s.Torso.m_lastDamage == null ? 0f : s.Torso.m_lastDamage.Dam_Cutting, 3);
    }

    // A blunt head hit staggers, concusses or knocks out by speed, and gives the Sosig a knockout cap of 90 s if it
    // had none; a hard body hit only staggers.
    [Theory]
    [InlineData("Head", 1f, 0f, 0f, 0.5f, 0f, 90f)]
    [InlineData("Head", 1.5f, 0f, 6f, 1f, 0f, 90f)]
    [InlineData("Head", 2.5f, 0f, 0f, 0f, 15f, 90f)]
    [InlineData("Head", 2.5f, 30f, 0f, 0f, 15f, 30f)]
    [InlineData("Torso", 2.5f, 0f, 0f, 0.7f, 0f, 0f)]
    public void BluntHitConcussesOrKnocksOut(string link, float speed, float maxBefore, float concuss, float stagger, float unconscious, float maxAfter)
    {
        // The mace is taken by the left hand, so this builds its own scene instead of using Held.
        MeleeScene s = MeleeScene.Build();
        s.Take(s.LeftHand, s.Mace);
        // The field is private and reached by name; if it is renamed, GetField returns null and
        // SetValue throws.
        FieldInfo max = typeof(Sosig).GetField("m_maxUnconsciousTime", BindingFlags.NonPublic | BindingFlags.Instance);
        max.SetValue(s.Sosig, maxBefore);
        MeleeScene.Strike(s.Mace, s.MaceHead, s.Sosig.transform.Find(link).GetComponent<Collider>(), new Vector3(speed, 0f, 0f));
        // Only a head hit makes the Sosig able to be knocked out.
        Assert.Equal(link == "Head", s.Sosig.CanBeKnockedOut);
        // 1 m/s staggers 0.5 s, 1.5 m/s concusses 6 s with a 1 s stagger, 2.5 m/s knocks out for
        // 15 s; a preset cap of 30 s is kept.
        Assert.Equal(concuss, s.Sosig.m_concussTime);
        Assert.Equal(stagger, s.Sosig.m_staggerTime, 4);
        Assert.Equal(unconscious, s.Sosig.m_unconsciousTime);
        Assert.Equal(maxAfter, MeleeScene.MaxUnconsciousTime(s.Sosig));
    }

    // The shield's forward hand speed decides: bash (1.2 m/s up), parry (0.8 up), or a light stagger.
    [Theory]
    [InlineData(2f, 2f, 1.5f, 0f)]
    [InlineData(1f, 0f, 1f, 3f)]
    [InlineData(0.5f, 0f, 0.4f, 0f)]
    public void ShieldBashesOrParries(float speed, float shudder, float stagger, float concuss)
    {
        MeleeScene s = MeleeScene.Build();
        s.Take(s.LeftHand, s.Shield);
        // Along z, the shield's forward: 2 m/s bashes, 1 m/s parries with a 3 s concussion, 0.5
        // m/s only staggers 0.4 s.
        MeleeScene.Strike(s.Shield, s.ShieldFace, Col(s.Torso), new Vector3(0f, 0f, speed));
        Assert.Equal(shudder, s.Sosig.m_shudderAmount);
        Assert.Equal(stagger, s.Sosig.m_staggerTime, 4);
        Assert.Equal(concuss, s.Sosig.m_concussTime);
    }

    // Feedback for a projectile or explosion from the front (or of unknown direction) while the shield is held.
    [Theory]
    [InlineData(-1f, Damage.DamageClass.Projectile, true, 140f)]
    [InlineData(0f, Damage.DamageClass.Explosive, true, 140f)]
    [InlineData(1f, Damage.DamageClass.Projectile, true, 0f)]
    [InlineData(-1f, Damage.DamageClass.Melee, true, 0f)]
    [InlineData(-1f, Damage.DamageClass.Projectile, false, 0f)]
    public void ShieldGivesFeedbackForShotsFromTheFront(float dirZ, Damage.DamageClass cls, bool held, float pulse)
    {
        MeleeScene s = MeleeScene.Build();
        s.Take(s.LeftHand, s.Shield);
        // Released after taking, so the shield is in the scene but no longer held.
        if (!held) Host.Release(s.LeftHand);
        Damage d = new Damage();
        d.Class = cls;
        // -z comes from the front and a zero vector counts as unknown; +z, from behind, gives no
        // pulse.
        d.strikeDir = new Vector3(0f, 0f, dirZ);
        ((IFVRDamageable)s.ShieldMI).Damage(d);
        Assert.Equal(pulse, s.LeftHand.Vibration.m_frequency);
    }

    // Sideways drag at 0.45 m/s or more cuts 80/s and tears the link out after 0.18 m; slower does nothing; pulling back withdraws.
    [Theory]
    [InlineData(1f, 0f, 17, 600f)]
    [InlineData(0.4f, 0f, 30, 0f)]
    [InlineData(0f, -0.5f, 1, 0f)]
    public void EmbeddedBladeTearsOutOrWithdraws(float sideways, float back, int framesToFree, float lastCutting)
    {
        MeleeScene s = Held();
        s.StabInto(s.Leg);
        int frames = 0;
        // Capped at 30 frames so a blade that never frees ends the loop; 30 means it is still
        // embedded.
        while (s.Sword.MP.IsJointedToObject && frames < 30)
        {
            s.MoveSwordHand(new Vector3(sideways, 0f, back));
            frames++;
            // 80 per second at 90 frames a second is 80/90 per frame of drag.
            if (frames == 1 && sideways >= 0.45f) Assert.Equal(80f / 90f, s.Leg.m_lastDamage.Dam_Cutting, 4);
        }
        // At 1 m/s and 90 frames a second the blade moves 1/90 m a frame; 0.18 m needs 16.2
        // frames, so it frees on frame 17.
        Assert.Equal(framesToFree, frames);
        Assert.Equal(lastCutting, s.Leg.m_lastDamage == null ? 0f : s.Leg.m_lastDamage.Dam_Cutting, 3);
        Assert.Equal(lastCutting > 0f, s.Leg.m_isJointSevered);
    }

    // A fast enough thrust with a Sosig just ahead of the tip is pulled toward the stab direction.
    [Theory]
    [InlineData(true, 0.4167f, 1.0833f)]
    [InlineData(false, 0.5f, 1f)]
    public void StabAssistPullsTowardASosigAhead(bool sosigAhead, float x, float z)
    {
        MeleeScene s = Held();
        // Deactivated, the torso cannot be found ahead of the tip.
        if (!sosigAhead) s.Torso.gameObject.SetActive(false);
        s.ThrustAt(s.Torso, new Vector3(0.5f, 0f, 1f));
        // About 0.0833 m/s moves from x to z; with no Sosig ahead the velocity is left as given.
        Assert.Equal(x, s.Sword.RootRigidbody.velocity.x, 3);
        Assert.Equal(z, s.Sword.RootRigidbody.velocity.z, 3);
    }

    [Fact]
    public void HalfSwordGripLocksTheSwordBetweenTheHandsAndHandsItOver()
    {
        HalfSwordScene s = HalfSwordScene.Build();
        // The hilt hand already holds the sword in the built scene; the blade hand takes the grip.
        Host.Grab(s.BladeHand, s.Grip);
        // Ten degree steps, held at 60 from the sixth frame on.
        for (int i = 1; i <= 30; i++) s.SwingBladeHandTo(Mathf.Min(10f * i, 60f));
        Assert.True(s.Sword.IsPivotLocked);
        Assert.Equal(60f, s.SwordYaw, 1);
        // While the pivot is locked, the hilt stays exactly in the hilt hand.
        Assert.Equal(0f, s.GripOffset(s.HiltHand), 4);

        // Letting go with the hilt hand passes the sword to the blade hand and ends half-swording.
        Host.Release(s.HiltHand);
        Host.Frame();
        Assert.Same(s.BladeHand, s.Sword.m_hand);
        Assert.False(s.Sword.IsPivotLocked);
        Assert.False(s.Grip.IsHeld);
        Assert.False(s.Grip.IsHalfSwording);
    }

    [Fact]
    public void HalfSwordGripNeedsTheSwordInHand()
    {
        HalfSwordScene s = HalfSwordScene.Build();
        Host.Release(s.HiltHand);
        // With no hand on the sword the grip cannot be taken, so the grab below does nothing.
        Assert.False(s.Grip.IsInteractable());
        Host.Grab(s.BladeHand, s.Grip);
        Assert.False(s.Grip.IsHeld);
        Assert.False(s.Sword.IsPivotLocked);
    }

    // Undamped, the sword turns at once so that the blade (or its back, inverted) points at the blade hand; hands
    // closer than 5 cm leave the pose as it was.
    [Theory]
    [InlineData(false, 0.35f, 90f)]
    [InlineData(true, 0.35f, -90f)]
    [InlineData(false, 0.04f, 0f)]
    public void HalfSwordPointsTheBladeAtTheBladeHand(bool invert, float reach, float yaw)
    {
        HalfSwordScene s = HalfSwordScene.Build();
        // No damping, so the turn is complete in one frame.
        s.Grip.TrackingDamping = 0f;
        s.Grip.InvertBladeDirection = invert;
        // Keeps the grip from ending when the hand is moved away.
        s.Grip.EndInteractionIfDistant = false;
        Host.Grab(s.BladeHand, s.Grip);
        // Starts the yaw at 0, which the 4 cm case expects to keep.
        s.SwingBladeHandTo(0f);
        Host.MoveHand(s.BladeHand, s.HiltHand.Input.Pos + new Vector3(reach, 0f, 0f));
        Host.Frame();
        Assert.Equal(yaw, Host.Angle(s.Sword.PivotLockRot.eulerAngles.y), 2);
        // The hilt is 0.1 m along the sword's forward axis from the pivot and must sit on the hilt
        // hand.
        Vector3 hilt = s.Sword.PivotLockPos + s.Sword.PivotLockRot * new Vector3(0f, 0f, 0.1f);
        Assert.Equal(0f, (hilt - s.HiltHand.Input.Pos).magnitude, 4);
    }

    [Fact]
    public void MetalClashSparksAndSoundsThenCoolsDown()
    {
        MetalClashScene s = MetalClashScene.Build();
        Assert.StartsWith("sparks, clash", s.Swing(s.Blade, s.Steel, 5f));
        // The pitch varies per clash, within 5%.
        Assert.InRange(s.Audio.pitch, 0.95f, 1.05f);
        // A hit straight after the first adds no sparks: the cooldown is running.
        Host.Collide(s.Blade, s.Steel, new Vector3(-5f, 0f, 0f));
        Assert.Equal(1, s.Sparks());
        // Eight frames later the cooldown has ended.
        Host.Frames(8);
        Host.Collide(s.Blade, s.Steel, new Vector3(-5f, 0f, 0f));
        Assert.Equal(2, s.Sparks());
        // The spark effects are gone within 90 frames.
        Host.Frames(90);
        Assert.Equal(0, s.Sparks());
    }

    // Only the blade, at 1.5 m/s or more, on metal: a metal sound type, metal sparks impact, a "metal" physic
    // material, or a listed material.
    [Theory]
    [InlineData("Blade", "Steel", 1.4f, false)]
    [InlineData("Guard", "Steel", 5f, false)]
    [InlineData("Blade", "Wood", 5f, false)]
    [InlineData("Blade", "WoodSparks", 5f, true)]
    [InlineData("Blade", "Rail", 2f, true)]
    [InlineData("Blade", "SteelNotListed", 5f, false)]
    [InlineData("Blade", "WoodListed", 5f, true)]
    public void MetalClashNeedsABladeFastOnMetal(string part, string target, float speed, bool clash)
    {
        MetalClashScene s = MetalClashScene.Build();
        // Names starting with "Steel" use the steel collider; only names ending in "Listed" set a
        // list.
        Collider t = target.StartsWith("Steel") ? s.Steel : target == "Rail" ? s.Rail : s.Wood;
        MatDef wood = s.Wood.GetComponent<PMat>().MatDef;
        // Changes the MatDef held by the wood collider's PMat, the same one the list below uses.
        if (target == "WoodSparks") wood.ImpactEffectType = BallisticImpactEffectType.MetalSparks;
        // Once a list is set, the steel target, not on it, no longer clashes.
        if (target.EndsWith("Listed")) s.Clash.AllowedTargetMatDefs = new MatDef[] { wood };
        s.Swing(part == "Blade" ? s.Blade : s.Guard, t, speed);
        Assert.Equal(clash ? 1 : 0, s.Sparks());
    }

    // Vanilla sparks are used when asked, even with a custom prefab; a missing custom clip falls back to the vanilla sound.
    // Both are silent here, but the clash starts its cooldown: custom sparks asked for right after it do not come.
    [Fact]
    public void MetalClashFallsBackToVanillaEffects()
    {
        MetalClashScene s = MetalClashScene.Build();
        s.Clash.UseVanillaSparks = true;
        // A null entry is a missing custom clip.
        s.Clash.CustomClashClips = new AudioClip[] { null };
        Assert.Equal("no sparks, no clash sound", s.Swing(s.Blade, s.Steel, 5f));
        s.Clash.UseVanillaSparks = false;
        // Custom sparks asked for while the cooldown is still running.
        Host.Collide(s.Blade, s.Steel, new Vector3(-5f, 0f, 0f));
        Assert.Equal(0, s.Sparks());
        Host.Frames(8);
        Host.Collide(s.Blade, s.Steel, new Vector3(-5f, 0f, 0f));
        Assert.Equal(1, s.Sparks());
    }
}

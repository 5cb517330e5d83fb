/*
 * Covers three add-ons: a rack that freezes items inside its trigger volume, a fixer that maps
 * quick-belt slots on loaded gear, and a recoil script that can knock a gun out of the hand. The
 * rack checks toss, grab and carry items through the volume, then read kinematic locks, collision
 * ignores and the sizes of the private _trackedObjects and _frozenObjects lists through s.Count.
 * The fixer checks load a vest and spawn items into its slots. The recoil checks pull the trigger
 * and count frames until colliders and angular drag come back.
 */
using FistVR;
using UnityEngine;
using Xunit;

[Collection("scene")]
public class RackRecoilTests
{
    public RackRecoilTests() { Host.Reset(); }

    /// <summary>
    /// Left and Right are offsets in the volume's local space, passed through the volume's
    /// TransformPoint. Fall is the motion given to tossed and spawned items; the later checks for
    /// zero velocity show the lock or snap has cancelled it.
    /// </summary>
    static readonly Vector3 Left = new Vector3(-0.2f, 0f, 0f), Right = new Vector3(0.3f, 0f, 0f), Fall = new Vector3(0f, -2f, 0f);

    [Fact]
    public void RackLocksTossedItemFreesItWhenGrabbedAndLocksItWhenReleasedInside()
    {
        RackScene s = RackScene.Build();
        // A tossed item that lands inside is expected to become kinematic, locked, motionless and
        // ignore collisions with the rack frame.
        s.Toss(s.Pistol, Left, Fall);
        Assert.True(s.Pistol.RootRigidbody.isKinematic);
        Assert.True(s.Pistol.m_isKinematicLocked);
        Assert.Equal(Vector3.zero, s.Pistol.RootRigidbody.velocity);
        Assert.True(Physics.GetIgnoreCollision(s.Frame, RackScene.ColliderOf(s.Pistol)));

        // Grabbing the item undoes all of that and shows the hover geometry.
        s.GrabAndFrame(s.Hand, s.Pistol);
        Assert.False(s.Pistol.RootRigidbody.isKinematic);
        Assert.False(s.Pistol.m_isKinematicLocked);
        Assert.False(Physics.GetIgnoreCollision(s.Frame, RackScene.ColliderOf(s.Pistol)));
        Assert.True(s.HoverGeo.activeSelf);

        s.Carry(s.Hand, new Vector3(0.1f, 1.2f, 0f), Quaternion.identity);
        // Released again at a point inside the volume, the item locks once more and the hover
        // geometry hides.
        s.ReleaseAndFrame(s.Hand);
        Assert.True(s.Pistol.RootRigidbody.isKinematic);
        Assert.False(s.HoverGeo.activeSelf);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ItemCarriedOutIsForgottenAndNotFrozenOnRelease(bool freezeLoose)
    {
        RackScene s = RackScene.Build();
        s.RackScript.freezeOnSceneStart = freezeLoose;
        s.Toss(s.Pistol, Left, Fall);
        // freezeOnSceneStart decides whether a tossed item freezes at all. In both rows, carrying
        // it out to (-0.2, 1.8, 0) empties the tracked list, so releasing it there leaves it
        // non-kinematic.
        Assert.Equal(freezeLoose, s.Pistol.RootRigidbody.isKinematic);
        s.GrabAndFrame(s.Hand, s.Pistol);
        s.Carry(s.Hand, new Vector3(-0.2f, 1.8f, 0f), Quaternion.identity);
        Host.Frame();
        Assert.False(s.HoverGeo.activeSelf);
        Assert.Equal(0, s.Count("_trackedObjects"));
        s.ReleaseAndFrame(s.Hand);
        Assert.False(s.Pistol.RootRigidbody.isKinematic);
    }

    // A held pistol's grip collider pokes out of the volume while its body stays in: released there, it still locks.
    [Fact]
    public void ItemWithAnotherColliderStillInsideStaysTracked()
    {
        RackScene s = RackScene.Build();
        Collider grip = Host.Build("Grip", s.Pistol.transform, new Vector3(0f, -0.1f, 0f)).AddComponent<BoxCollider>();
        s.GrabAndFrame(s.Hand, s.Pistol);
        // Only the grip is reported entering and then exiting; the pistol's own collider never
        // gets an exit, so the item keeps a collider counted inside.
        Host.TriggerEnter(s.Volume, grip);
        s.Carry(s.Hand, s.Volume.transform.TransformPoint(Left), Quaternion.identity);
        Host.TriggerExit(s.Volume, grip);
        s.ReleaseAndFrame(s.Hand);
        Assert.True(s.Pistol.RootRigidbody.isKinematic);
    }

    [Fact]
    public void FrozenItemsRideTheRackIgnoreEachOtherAndStayAfterLeavingTheVolume()
    {
        RackScene s = RackScene.Build();
        s.Toss(s.Pistol, Left, Fall);
        s.Toss(s.Magazine, Right, Fall);
        Collider pistol = RackScene.ColliderOf(s.Pistol), mag = RackScene.ColliderOf(s.Magazine);
        // Two frozen items also ignore each other, not just the frame.
        Assert.True(Physics.GetIgnoreCollision(pistol, mag));

        s.GrabAndFrame(s.OffHand, s.Rack);
        s.Carry(s.OffHand, new Vector3(3f, 2f, 0f), Quaternion.Euler(0f, 90f, 0f));
        // Even after the pistol reports leaving the volume, frozen items stay attached while the
        // rack moves.
        Host.TriggerExit(s.Volume, pistol);
        s.Carry(s.OffHand, new Vector3(3f, 2f, 1f), Quaternion.Euler(0f, 90f, 0f));
        // After the rack is carried and turned 90 degrees, the pistol keeps its rack-local offset,
        // whose x matches Left, and turns with the rack to 90 degrees of yaw.
        AssertNear(new Vector3(-0.2f, 0.2f, 0f), s.Rack.transform.InverseTransformPoint(s.Pistol.transform.position));
        Assert.Equal(90f, s.Pistol.transform.eulerAngles.y, 2);

        s.GrabAndFrame(s.Hand, s.Pistol);
        // Grabbing one item removes its ignore with the other frozen item, which stays kinematic.
        Assert.False(Physics.GetIgnoreCollision(pistol, mag));
        Assert.True(s.Magazine.RootRigidbody.isKinematic);
    }

    [Fact]
    public void ItemWithoutRigidbodyIsFoundFromItsColliderAndLocked()
    {
        RackScene s = RackScene.Build();
        // With its rigidbody removed, the pistol must still be traced from its collider, locked,
        // and counted as one of the 2 frozen items.
        s.Pistol.StoreAndDestroyRigidbody();
        s.Toss(s.Magazine, Right, Fall);
        s.Pistol.transform.position = s.Volume.transform.TransformPoint(Left);
        s.UpdateContacts();
        Assert.True(s.Pistol.m_isKinematicLocked);
        Assert.True(Physics.GetIgnoreCollision(RackScene.ColliderOf(s.Pistol), RackScene.ColliderOf(s.Magazine)));
        Assert.Equal(2, s.Count("_frozenObjects"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RackDoesNotCaptureItselfOrItsOwnParts(bool partSharingRackBody)
    {
        RackScene s = RackScene.Build();
        // The rack's own frame collider, or a part whose RootRigidbody is the rack's body, must be
        // skipped; nothing is tracked and the rack itself never locks.
        Collider c = s.Frame;
        if (partSharingRackBody)
        {
            FVRPhysicalObject part = RackScene.MakeItem("Part", s.Volume.transform.position);
            part.RootRigidbody = s.Rack.RootRigidbody;
            c = RackScene.ColliderOf(part);
        }
        Host.TriggerEnter(s.Volume, c);
        Host.Frame();
        Assert.Equal(0, s.Count("_trackedObjects"));
        Assert.False(s.Rack.m_isKinematicLocked);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GoneItemIsDroppedAndDestroyedRackReleasesTheRest(bool destroyed)
    {
        RackScene s = RackScene.Build();
        s.Toss(s.Pistol, Left, Fall);
        s.Toss(s.Magazine, Right, Fall);
        // A destroyed item and one that was only deactivated are both expected to drop from both
        // lists within one frame, leaving 1 each.
        if (destroyed) Object.Destroy(s.Magazine.gameObject);
        else s.Magazine.gameObject.SetActive(false);
        Host.Frame();
        Assert.Equal(1, s.Count("_trackedObjects"));
        Assert.Equal(1, s.Count("_frozenObjects"));

        // Destroying the rack script must release the remaining frozen item and restore its
        // collision with the frame.
        Object.Destroy(s.RackScript);
        Host.Frame();
        Assert.False(s.Pistol.RootRigidbody.isKinematic);
        Assert.False(Physics.GetIgnoreCollision(s.Frame, RackScene.ColliderOf(s.Pistol)));
    }

    [Fact]
    public void VaultFixerStripsCloneAndMapsAndSnapsTheSpawnedItem()
    {
        QuickBeltScene s = QuickBeltScene.Build();
        // The loaded instance comes back named with "(Clone)", and the fixer is expected to strip
        // that suffix.
        Assert.Equal("ChestRig(Clone)", s.LoadVest(new Vector3(0f, 1f, 0f)));
        Assert.Equal("ChestRig", s.Vest.name);
        FVRPhysicalObject mag = s.SpawnIntoSlot(0, "Magazine", new Vector3(0f, 0.5f, 0f), Fall);
        Host.Frame();
        // After one frame the slot map holds the spawned magazine for slot 0 and null for the
        // empty slot 1, and the magazine has been moved onto slot 0 and stopped.
        Assert.Same(mag, s.Map()[s.Slots[0]]);
        Assert.Null(s.Map()[s.Slots[1]]);
        AssertNear(s.Slots[0].transform.position, mag.transform.position);
        Assert.Equal(Vector3.zero, mag.RootRigidbody.velocity);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void VaultFixerSnapsOnlyWhenAsked(bool snap)
    {
        QuickBeltScene s = QuickBeltScene.Build();
        s.LoadVest(Vector3.zero);
        s.Fixer.snapObjectsOnLoad = snap;
        FVRPhysicalObject mag = s.SpawnIntoSlot(1, "Magazine", new Vector3(0f, -1f, 0f), Fall);
        Host.Frame();
        Assert.Same(mag, s.Map()[s.Slots[1]]);
        // With snapping off, the magazine stays at its spawn point (0, -1, 0) but is still mapped
        // to the slot.
        Assert.Equal(snap, mag.transform.position != new Vector3(0f, -1f, 0f));
    }

    [Fact]
    public void VaultFixerLeavesSlotsTheAreaAlreadyMapped()
    {
        QuickBeltScene s = QuickBeltScene.Build();
        FVRPhysicalObject mag = RackScene.MakeItem("Magazine", new Vector3(0f, -1f, 0f));
        // The slot already holds an item on the prefab before loading, so the fixer must keep that
        // mapping and leave the item where it is.
        s.Prefab.GetComponentsInChildren<FVRQuickBeltSlot>(true)[0].CurObject = mag;
        s.LoadVest(Vector3.zero);
        Host.Frame();
        Assert.Same(mag, s.Map()[s.Slots[0]]);
        Assert.Equal(new Vector3(0f, -1f, 0f), mag.transform.position);
    }

    [Fact]
    public void OneHandedShotKnocksTheGunOutAndRestoresCollidersAndDragOnTime()
    {
        HarshRecoilScene s = HarshRecoilScene.Build();
        Host.Frame();
        // One frame after start, the position interpolation speed has been overridden to 20.
        Assert.Equal(20f, s.Gun.PositionInterpSpeed);
        s.PullTrigger();
        Assert.False(s.Gun.IsHeld);
        Assert.Null(s.GunHand.CurrentInteractable);
        // A one-handed shot empties the hand and throws the gun up (y > 2) and back (z < -4), with
        // a spin (angular x > 5).
        Assert.True(s.Gun.RootRigidbody.velocity.y > 2f && s.Gun.RootRigidbody.velocity.z < -4f);
        Assert.True(s.Gun.RootRigidbody.angularVelocity.x > 5f);
        Assert.False(s.Receiver.enabled || s.Barrel.enabled);
        Assert.Equal(3f, s.Gun.RootRigidbody.angularDrag);
        // Frame count: the colliders are still off 7 frames after the shot and back on at frame 8.
        // Drag stays at 3 through frame 133 and returns to 0.05 by frame 135.
        Host.Frames(7);
        Assert.False(s.Receiver.enabled);
        Host.Frame();
        Assert.True(s.Receiver.enabled && s.Barrel.enabled);
        Host.Frames(125);
        Assert.Equal(3f, s.Gun.RootRigidbody.angularDrag);
        Host.Frames(2);
        Assert.Equal(0.05f, s.Gun.RootRigidbody.angularDrag);
    }

    // A second disarm while the first one's drag is still raised restores the drag the gun had before both.
    [Fact]
    public void CaughtAndDisarmedAgainTheDragStillComesBack()
    {
        HarshRecoilScene s = HarshRecoilScene.Build();
        Host.Frame();
        s.PullTrigger();
        Host.Frames(10);
        s.Catch();
        s.Cycle();
        s.PullTrigger();
        Assert.False(s.Gun.IsHeld);
        // 136 frames after the second shot covers the 135 that a single disarm needs for the drag
        // to come back.
        Host.Frames(136);
        Assert.Equal(0.05f, s.Gun.RootRigidbody.angularDrag);
    }

    [Theory]
    [InlineData("foregrip", true)]
    [InlineData("two hands", true)]
    [InlineData("shoulder", true)]
    [InlineData("shoulder unchecked", false)]
    [InlineData("no chance", true)]
    [InlineData("not held", false)]
    [InlineData("spent on pickup", true)]
    public void GunStaysPutUnlessFiredHeldAndUnsupported(string how, bool inHand)
    {
        HarshRecoilScene s = HarshRecoilScene.Build();
        if (how == "spent on pickup") s.Chamber.IsSpent = true;
        Host.Frame();
        if (how == "foregrip") s.HoldForegrip();
        if (how == "two hands") s.Brace(true);
        if (how.StartsWith("shoulder")) s.Shoulder(true);
        // This is set for every row, so only the "shoulder unchecked" row turns the shoulder check
        // off.
        s.Recoil.checkShoulderStabilization = how != "shoulder unchecked";
        if (how == "no chance") s.Recoil.disarmChance = 0f;
        if (how == "not held") Host.Release(s.GunHand);
        s.PullTrigger();
        Assert.Equal(inHand, s.Gun.IsHeld);
        // Only the unsupported shoulder row gets knocked out with velocity. A gun that was not
        // held is left unmoved and keeps its receiver collider on.
        Assert.Equal(how == "shoulder unchecked", s.Gun.RootRigidbody.velocity != Vector3.zero);
        Assert.Equal(how != "shoulder unchecked", s.Receiver.enabled);
    }

    [Fact]
    public void ColliderOffBeforeTheShotStaysOff()
    {
        HarshRecoilScene s = HarshRecoilScene.Build();
        // A collider already off before the shot is not turned on by the restore, while the
        // receiver collider comes back.
        s.Barrel.enabled = false;
        Host.Frame();
        s.PullTrigger();
        Host.Frames(10);
        Assert.True(s.Receiver.enabled);
        Assert.False(s.Barrel.enabled);
    }

    [Theory]
    [InlineData(true, 20f)]
    [InlineData(false, 1f)]
    public void InterpSpeedsAreOverriddenOnceAtStart(bool overrideSpeeds, float expected)
    {
        HarshRecoilScene s = HarshRecoilScene.Build();
        // With the override on, rotation speed becomes 20; with it off, it stays at 1. Setting 8
        // afterwards survives 5 frames, so the override is applied only once, at start.
        s.Recoil.overrideInterpSpeeds = overrideSpeeds;
        Host.Frame();
        Assert.Equal(expected, s.Gun.RotationInterpSpeed);
        s.Gun.RotationInterpSpeed = 8f;
        Host.Frames(5);
        Assert.Equal(8f, s.Gun.RotationInterpSpeed);
    }

    static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Compares vectors by distance with a tolerance of 1e-3, and prints both vectors through
        // Host.Vec when they differ.
        Assert.True((expected - actual).magnitude < 1e-3f, "expected " + Host.Vec(expected) + ", got " + Host.Vec(actual));
    }
}

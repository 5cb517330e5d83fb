/*
 * Covers single-action revolver add-ons (an enhancer that drives the loading gate, ejector rod and
 * cylinder indexing, a standalone ejector rod, and a cylinder grip), taped magazine pairs, and the
 * restoring of a gun's shoulder stock around an attachable one. Each revolver scene comes from one
 * of three builders and is driven by drags, pinches, named button presses and counted frames.
 * Helpers that take a TextWriter get TextWriter.Null, so their trace output is dropped.
 */
using System.IO;
using FistVR;
using UnityEngine;
using Xunit;

[Collection("scene")]
public class RevolverMagStockTests
{
    public RevolverMagStockTests() { Host.Reset(); }

    /// <summary>
    /// Discards the step trace that the drag and push helpers write.
    /// </summary>
    static readonly TextWriter Quiet = TextWriter.Null;

    [Fact]
    public void EnhancerDragsGatePullsRodSeatsCartridgeAndIndexes()
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildEnhanced();
        // The enhancer is expected to turn off StateToggles and the revolver's original rod
        // collider at build, so its own controls take over.
        Assert.False(s.Revolver.StateToggles);
        Assert.False(s.OriginalRodCollider.enabled);

        // Dragging down 0.03 with the free hand opens the gate.
        s.DragGate(Quiet, s.OffHand, -0.03f);
        Assert.True(s.GateOpen);

        FVRFireArmChamber atGate = s.ChamberAtGate;
        s.PinchRod();
        s.DragAlongRod(Quiet, s.Revolver.EjectorRod_Pos_Rearward);
        Assert.False(atGate.IsFull);
        // Releasing the trigger ends the pinch, and two frames later the rod is back at its rest
        // z.
        s.OffHand.Input.TriggerPressed = false;
        s.Frames(2);
        Assert.Equal(SingleActionRevolverScene.RodPos.z, s.Rod.localPosition.z, 4);

        FVRFireArmRound round = s.SpawnRound();
        s.PushRoundIn(Quiet, round);
        // Unity's overloaded == makes a destroyed round compare equal to null, so this shows the
        // round was consumed into the chamber as JHP.
        Assert.True(round == null);
        Assert.True(atGate.IsFull);
        Assert.Equal(FireArmRoundClass.JHP, atGate.m_roundClass);

        s.GripCylinder();
        // The touchpad indexes the cylinder only while the gate is open; here it advances from
        // chamber 0 to 1.
        s.Press(s.OffHand, "Touchpad");
        Assert.Equal(1, s.Revolver.CurChamber);
        s.OffHand.Input.GripPressed = false;

        // Dragging up 0.03 closes the gate again.
        s.DragGate(Quiet, s.OffHand, 0.03f);
        Assert.False(s.GateOpen);
    }

    // The hand holding the gun never drags the gate; a free hand opens it only by dragging down.
    [Theory]
    [InlineData(true, -0.03f)]
    [InlineData(false, 0.03f)]
    public void GateStaysClosed(bool gunHand, float dy)
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildEnhanced();
        s.DragGate(Quiet, gunHand ? s.GunHand : s.OffHand, dy);
        Assert.False(s.GateOpen);
    }

    [Fact]
    public void EnhancerRodEjectsOncePerStroke()
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildEnhanced();
        s.PinchRod();
        s.DragAlongRod(Quiet, s.Revolver.EjectorRod_Pos_Rearward);
        s.ChamberAtGate.Autochamber(FireArmRoundClass.FMJ);
        // The hand returns to the rod's rest point without releasing the trigger, so the second
        // drag is the same stroke and must not eject the refilled chamber.
        Host.MoveHand(s.OffHand, SingleActionRevolverScene.RodPos);
        s.Frame();
        s.DragAlongRod(Quiet, s.Revolver.EjectorRod_Pos_Rearward);
        Assert.True(s.ChamberAtGate.IsFull);

        // Releasing the trigger and waiting 3 frames ends the stroke, so the next pinch and drag
        // ejects again.
        s.OffHand.Input.TriggerPressed = false;
        s.Frames(3);
        s.PinchRod();
        s.DragAlongRod(Quiet, s.Revolver.EjectorRod_Pos_Rearward);
        Assert.False(s.ChamberAtGate.IsFull);
    }

    // The cartridge goes to the chamber at the gate (two back on such revolvers), and only into an empty one.
    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void CartridgeSeatsOnlyInTheEmptyChamberAtTheGate(bool twoBack, bool full)
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildEnhanced();
        s.Revolver.IsAccessTwoChambersBack = twoBack;
        s.DragGate(Quiet, s.OffHand, -0.03f);
        FVRFireArmChamber target = s.ChamberAtGate;
        // An empty target accepts the spawned JHP round. A full one keeps its FMJ round, and the
        // spawned round stays in the off hand.
        if (!full) target.SetRound(null);
        FVRFireArmRound round = s.SpawnRound();
        s.PushRoundIn(Quiet, round);
        Assert.Equal(full, round != null);
        Assert.Equal(full ? FireArmRoundClass.FMJ : FireArmRoundClass.JHP, target.m_roundClass);
        if (full) Assert.Equal(s.OffHand.CurrentInteractable, round);
    }

    [Fact]
    public void EnhancerDoesNotIndexWithTheGateClosed()
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildEnhanced();
        s.GripCylinder();
        s.Press(s.OffHand, "Touchpad");
        // With the gate closed, a touchpad press on the gripped cylinder leaves CurChamber at 0.
        Assert.Equal(0, s.Revolver.CurChamber);
    }

    [Fact]
    public void EjectorRodDraggedBackEjectsPushesCaseAndSpringsForward()
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildWithEjectorRod();
        // The rod handle cannot be grabbed until the touchpad has opened the gate.
        Assert.False(SingleActionRevolverScene.TryGrab(s.OffHand, s.RodHandle));
        s.ToggleGateByTouchpad();
        Assert.True(SingleActionRevolverScene.TryGrab(s.OffHand, s.RodHandle));

        FVRFireArmChamber atGate = s.ChamberAtGate;
        Host.MoveHand(s.OffHand, Vector3.Lerp(SingleActionRevolverScene.RodPos, s.PointRodRearward.position, 0.5f));
        s.Frame();
        // Halfway along the rod, the proxy round is pushed back to z -0.0125 but the chamber still
        // counts as full.
        Assert.Equal(-0.0125f, atGate.ProxyRound.localPosition.z, 4);
        Assert.True(atGate.IsFull);

        // A full drag to the rearward point empties the chamber, leaving exactly one loose round
        // in the scene.
        s.DragAlongRod(Quiet, s.PointRodRearward.position);
        Assert.Equal(s.PointRodRearward.localPosition.z, s.Rod.localPosition.z, 4);
        Assert.False(atGate.IsFull);
        Assert.Equal(1, SingleActionRevolverScene.LooseRounds());

        Host.Release(s.OffHand);
        // Once the hand lets go, the rod springs back to its rest z within 5 frames.
        s.Frames(5);
        Assert.Equal(SingleActionRevolverScene.RodPos.z, s.Rod.localPosition.z, 4);
    }

    [Fact]
    public void TriggerAutoPushRunsTheRodWithoutEjecting()
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildWithEjectorRod();
        s.ToggleGateByTouchpad();
        // Holding the gun hand's trigger with the gate open runs the rod to the rearward point in
        // one frame and back the next, without emptying the chamber.
        s.GunHand.Input.TriggerDown = true;
        s.Frame();
        Assert.Equal(s.PointRodRearward.localPosition.z, s.Rod.localPosition.z, 4);
        s.Frame();
        Assert.Equal(SingleActionRevolverScene.RodPos.z, s.Rod.localPosition.z, 4);
        Assert.True(s.ChamberAtGate.IsFull);
    }

    [Fact]
    public void CylinderGripIndexesOnTouchpadWithCooldown()
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildWithCylinderGrip();
        // The grip must pose at itself, report the revolver as its primary object and not do
        // bracing.
        Assert.Equal(s.CylinderGrip.transform, s.CylinderGrip.PoseOverride);
        Assert.Equal(s.Revolver, s.CylinderGrip.PrimaryObject);
        Assert.False(s.CylinderGrip.DoesBracing);

        Assert.True(SingleActionRevolverScene.TryGrab(s.OffHand, s.CylinderGrip));
        s.Press(s.OffHand, "Touchpad");
        Assert.Equal(0, s.Revolver.CurChamber);
        s.ToggleGateByTouchpad();
        // Two presses in a row index only once, and a press 18 frames later advances to chamber 2.
        s.Press(s.OffHand, "Touchpad");
        s.Press(s.OffHand, "Touchpad");
        Assert.Equal(1, s.Revolver.CurChamber);
        s.Frames(18);
        s.Press(s.OffHand, "Touchpad");
        Assert.Equal(2, s.Revolver.CurChamber);
    }

    // Streamlined controls index on A/X or B/Y, classic ones on the touchpad; held alone by the cylinder, the revolver's hand counts.
    [Theory]
    [InlineData(false, false, "AX", 0)]
    [InlineData(true, false, "Touchpad", 0)]
    [InlineData(true, false, "BY", 1)]
    [InlineData(false, true, "Touchpad", 1)]
    public void CylinderGripButtons(bool streamlined, bool altHeld, string button, int expected)
    {
        SingleActionRevolverScene s = SingleActionRevolverScene.BuildWithCylinderGrip();
        s.ToggleGateByTouchpad();
        // In the alternate row the revolver is held only by its cylinder grip; otherwise the off
        // hand grabs the grip.
        if (altHeld) s.HoldByCylinderOnly();
        else Host.Grab(s.OffHand, s.CylinderGrip);
        s.OffHand.IsInStreamlinedMode = streamlined;
        s.Press(s.OffHand, button);
        Assert.Equal(expected, s.Revolver.CurChamber);
    }

    [Fact]
    public void TapedMagazinesSwapInHandOnButton()
    {
        MagTapeScene s = MagTapeScene.Build();
        Host.Frame();
        // At rest only the primary is live: the secondary is inactive with no rigidbody, and its
        // visuals ride under the primary.
        Assert.False(s.Secondary.gameObject.activeSelf);
        Assert.True(s.Secondary.RootRigidbody == null);
        Assert.Equal(s.Primary.transform, s.SecondaryVisuals.transform.parent);

        s.PickUp(new Vector3(0.2f, 1.2f, 0.4f));
        s.Hand.IsInStreamlinedMode = true;
        // The swap hands over the secondary, active with its own rigidbody and unparented. The
        // primary is deactivated, parented under it and moved to layer NoCol, while both visuals
        // stay visible.
        s.PressAX();
        Assert.Equal(s.Secondary, s.Hand.CurrentInteractable);
        Assert.True(s.Secondary.IsHeld && s.Secondary.gameObject.activeSelf && s.Secondary.RootRigidbody != null);
        Assert.Null(s.Secondary.transform.parent);
        Assert.False(s.Primary.gameObject.activeSelf || s.Primary.IsHeld);
        Assert.Equal(s.Secondary.transform, s.Primary.transform.parent);
        Assert.Equal(LayerMask.NameToLayer("NoCol"), s.Primary.gameObject.layer);
        Assert.True(s.PrimaryVisuals.activeInHierarchy && s.SecondaryVisuals.activeInHierarchy);

        // Nudging the primary off its taped spot is undone within one frame, back to
        // Primary2SecondaryPos.
        s.Primary.transform.localPosition += new Vector3(0f, 0.02f, 0f);
        Host.Frame();
        Assert.Equal(s.Fix.Primary2SecondaryPos, s.Primary.transform.localPosition);
    }

    // A magazine spawned locked in a gun is the active one, before the hierarchy decides.
    [Theory]
    [InlineData(true, FVRFireArmMagazine.MagazineState.Free, FVRFireArmMagazine.MagazineState.Free, false)]
    [InlineData(false, FVRFireArmMagazine.MagazineState.Free, FVRFireArmMagazine.MagazineState.Locked, false)]
    [InlineData(true, FVRFireArmMagazine.MagazineState.Locked, FVRFireArmMagazine.MagazineState.Free, true)]
    public void SpawnPicksTheActiveMagazine(bool secondaryIsParent, FVRFireArmMagazine.MagazineState primary, FVRFireArmMagazine.MagazineState secondary, bool primaryActive)
    {
        // Build takes which magazine is the prefab's parent and the state each one spawns in.
        MagTapeScene s = MagTapeScene.Build(secondaryIsParent, primary, secondary);
        Host.Frame();
        Assert.Equal(primaryActive, s.Primary.gameObject.activeSelf);
        Assert.Equal(!primaryActive, s.Secondary.gameObject.activeSelf);
        Assert.Equal(s.Active.transform, s.PrimaryVisuals.transform.parent);
        // Whichever magazine ends up taped has no rigidbody of its own.
        Assert.True(s.Taped.RootRigidbody == null);
    }

    // A magazine spawned locked in a gun takes the other one under it, whichever was the prefab's parent.
    [Theory]
    [InlineData(false, FVRFireArmMagazine.MagazineState.Free, FVRFireArmMagazine.MagazineState.Locked)]
    [InlineData(true, FVRFireArmMagazine.MagazineState.Locked, FVRFireArmMagazine.MagazineState.Free)]
    public void MagazineSpawnedInAGunCarriesTheOtherTaped(bool secondaryIsParent, FVRFireArmMagazine.MagazineState primary, FVRFireArmMagazine.MagazineState secondary)
    {
        MagTapeScene s = MagTapeScene.Build(secondaryIsParent, primary, secondary);
        Host.Frame();
        Assert.Same(s.Active.transform, s.Taped.transform.parent);
    }

    // Classic controls swap on the touchpad pressed to the right only.
    [Theory]
    [InlineData(1f, true)]
    [InlineData(-1f, false)]
    public void ClassicTouchpadSwapsToTheRight(float x, bool swapped)
    {
        MagTapeScene s = MagTapeScene.Build();
        Host.Frame();
        s.PickUp(new Vector3(0.2f, 1.2f, 0.4f));
        // Only x decides the swap here: the press at x 1 swaps, and the press at x -1 keeps the
        // primary in hand.
        s.PressTouchpad(new Vector2(x, 0f));
        Assert.Equal(swapped ? s.Secondary : s.Primary, s.Hand.CurrentInteractable);
    }

    [Fact]
    public void BuiltInStockRestoredAfterDetachNotWhileMounted()
    {
        AttachableStockScene s = AttachableStockScene.Build();
        Host.Frame();
        s.MountStock();
        // Folding the mounted stock clears the gun's stock point and shoulder-stock flag, and the
        // built-in stock must not come back while the attachable stock is still mounted.
        s.FoldMountedStock();
        Host.Frame();
        Assert.Null(s.Gun.StockPos);
        Assert.False(s.Gun.HasActiveShoulderStock);

        // After the detach, one frame later, the built-in stock point and the shoulder-stock flag
        // are back.
        s.DetachStock();
        Host.Frame();
        Assert.Equal(s.BuiltInStockPos, s.Gun.StockPos);
        Assert.True(s.Gun.HasActiveShoulderStock);
    }

    // With an override stock point the gun gets that one even without a stock of its own; with neither, nothing.
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void OverrideStockPoint(bool withOverride, bool restored)
    {
        AttachableStockScene s = AttachableStockScene.Build(false, withOverride);
        Host.Frame();
        Assert.Equal(restored ? s.OverrideStockPos : null, s.Gun.StockPos);
        Assert.Equal(restored, s.Gun.HasActiveShoulderStock);
    }
}

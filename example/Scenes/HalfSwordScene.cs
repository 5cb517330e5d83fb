// HalfSwordGrip on a sword's blade: the left hand grabs the blade while the right hand holds the hilt.
using System.IO;
using FistVR;
using UnityEngine;

public class HalfSwordScene
{
    public FVRPhysicalObject Sword;
    public HalfSwordGrip Grip;
    public FVRViveHand HiltHand, BladeHand;

    // The sword (MeleeScene's prefab) with a grab collider 45 cm up the blade; the right hand holds it by the hilt.
    public static HalfSwordScene Build()
    {
        HalfSwordScene s = new HalfSwordScene();
        GameObject root = MeleeScene.BuildSword("Sword", new Vector3(0.3f, 1f, 0f));
        s.Sword = root.GetComponent<FVRPhysicalObject>();
        GameObject grip = Host.Build("BladeGrip", root.transform, new Vector3(0f, 0f, 0.45f));
        BoxCollider c = grip.AddComponent<BoxCollider>();
        c.isTrigger = true;
        c.size = new Vector3(0.06f, 0.04f, 0.3f);
        s.Grip = grip.AddComponent<HalfSwordGrip>();
        Host.Activate(root);
        s.HiltHand = Host.MakeHand("RightHand", true);
        s.BladeHand = Host.MakeHand("LeftHand", false);
        // The controllers are held level, facing forward.
        s.HiltHand.Input.Up = s.BladeHand.Input.Up = Vector3.up;
        s.HiltHand.Input.Right = s.BladeHand.Input.Right = Vector3.right;
        Host.Grab(s.HiltHand, s.Sword);
        MeleeScene.Carry(s.Sword);
        Host.Frame();
        return s;
    }

    // The physics step after the frame's fixed updates: the game holds a pivot-locked object at its pivot-lock pose,
    // any other held object at its hand.
    public void GameHolds()
    {
        if (Sword.IsPivotLocked)
        {
            Sword.transform.position = Sword.PivotLockPos;
            Sword.transform.rotation = Sword.PivotLockRot;
        }
        else if (Sword.m_hand != null) MeleeScene.Carry(Sword);
    }

    // The blade hand swings to yaw angle (degrees) around the hilt hand, at the blade grip's distance; a frame passes.
    public void SwingBladeHandTo(float yaw)
    {
        Host.MoveHand(BladeHand, HiltHand.Input.Pos + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 0.35f));
        Host.Frame();
        GameHolds();
    }

    public float SwordYaw { get { return Host.Angle(Sword.transform.eulerAngles.y); } }

    // How far the sword's grip (PoseOverride) is from the hand that holds the hilt.
    public float GripOffset(FVRViveHand hand) { return (Sword.PoseOverride.position - hand.Input.Pos).magnitude; }

    [Scenario("HalfSwordGrip")]
    public static void Play(TextWriter log)
    {
        HalfSwordScene s = Build();
        log.WriteLine("Sword held by the hilt: blade grip interactable {0}", s.Grip.IsInteractable());
        Host.Grab(s.BladeHand, s.Grip);
        log.WriteLine("Left hand grabs the blade: half-swording {0}, sword pivot-locked {1}", s.Grip.IsHalfSwording, s.Sword.IsPivotLocked);
        for (int yaw = 10; yaw <= 60; yaw += 10)
        {
            s.SwingBladeHandTo(yaw);
            if (yaw % 20 == 0) log.WriteLine("  blade hand at yaw {0,2}: sword yaw {1,5:0.0}, grip {2:0.000} m from the hilt hand", yaw, s.SwordYaw, s.GripOffset(s.HiltHand));
        }
        for (int i = 0; i < 10; i++) s.SwingBladeHandTo(60f);
        log.WriteLine("  held still 10 frames:  sword yaw {0,5:0.0}, grip {1:0.000} m from the hilt hand", s.SwordYaw, s.GripOffset(s.HiltHand));
        Host.Release(s.BladeHand);
        log.WriteLine("Left hand lets go of the blade: half-swording {0}, pivot-locked {1}, sword in {2}", s.Grip.IsHalfSwording, s.Sword.IsPivotLocked, s.Sword.m_hand.name);

        Host.Grab(s.BladeHand, s.Grip);
        s.SwingBladeHandTo(60f);
        Host.Release(s.HiltHand);
        log.WriteLine("Left hand on the blade again, right hand lets go of the hilt:");
        Host.Frame();
        s.GameHolds();
        log.WriteLine("  sword in {0} (held {1}, its current object: {2}), pivot-locked {3}, blade grip held {4}, half-swording {5}",
            s.Sword.m_hand.name, s.Sword.IsHeld, s.BladeHand.CurrentInteractable.name, s.Sword.IsPivotLocked, s.Grip.IsHeld, s.Grip.IsHalfSwording);
        Host.Frames(5);
        log.WriteLine("  5 frames later: still in {0}, grip {1:0.000} m from that hand", s.Sword.m_hand != null ? s.Sword.m_hand.name : "no hand", s.GripOffset(s.BladeHand));
    }
}

/*
 * Pokeable button that releases the handle's bolt catch, then blocks further releases until a
 * cooldown taken from the handle has run down each frame.
 */
using UnityEngine;
using FistVR;

public class G41MauserReleaseButton : FVRInteractiveObject
{
    [Tooltip("Reference to the G41MauserHandle on this weapon.")]
    public G41MauserHandle Handle;

    private float m_cooldownTimer = 0f;

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (m_cooldownTimer > 0f)
        {
            m_cooldownTimer -= Time.deltaTime;
        }
    }

    public override void Poke(FVRViveHand hand)
    {
        base.Poke(hand);

        if (m_cooldownTimer <= 0f && Handle != null)
        {
            // Pokes from the hand holding the weapon are ignored; with no weapon or no holding
            // hand, any hand releases.
            if (Handle.Weapon == null || Handle.Weapon.m_hand == null || hand != Handle.Weapon.m_hand)
            {
                m_cooldownTimer = Handle.ReleaseButtonCooldown;
                Handle.ReleaseBoltCatch();
            }
        }
    }
}

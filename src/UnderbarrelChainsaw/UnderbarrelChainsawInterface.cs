using FistVR;
using UnityEngine;

/// <summary>
/// Foregrip interface for the Underbarrel Chainsaw Attachment.
/// Registers the chainsaw as the firearm's attached melee weapon while mounted.
/// </summary>
public class UnderbarrelChainsawInterface : AttachableForegrip
{
    public bool ChainsawInterfaceDebug = false;

    public override void OnAttach()
    {
        base.OnAttach();
        if (ChainsawInterfaceDebug) Debug.Log("Interface: OnAttach called");
        
        if (Attachment != null && Attachment.curMount != null && Attachment.curMount.Parent is FVRFireArm fa)
        {
            fa.RegisterAttachedMeleeWeapon(Attachment as AttachableMeleeWeapon);
        }
    }

    public override void OnDetach()
    {
        if (ChainsawInterfaceDebug) Debug.Log("Interface: OnDetach called");
        
        if (Attachment != null && Attachment.curMount != null && Attachment.curMount.Parent is FVRFireArm fa)
        {
            fa.RegisterAttachedMeleeWeapon(null);
        }
        
        base.OnDetach();
    }
}

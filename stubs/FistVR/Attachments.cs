// Stand-in for the game's assembly (FistVR): only what src/ calls.
// Attachments: attachments, their interfaces and mounts, muzzle devices.
using UnityEngine;

namespace FistVR
{
    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public FVRPhysicalObject Parent;

        public FVRFireArmAttachmentMount GetRootMount()
        {
            FVRFireArmAttachment a = Parent as FVRFireArmAttachment;
            if (a != null && a.curMount != null && a.curMount != this) return a.curMount.GetRootMount();
            return this;
        }
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
        public FVRFireArmAttachmentInterface AttachmentInterface;
        public AudioEvent AudClipDettach;
    }

    public class FVRFireArmAttachmentInterface : FVRInteractiveObject
    {
        public FVRFireArmAttachment Attachment;

        public virtual void OnAttach() { }

        public virtual void OnDetach() { }
    }

    public class AttachableMeleeWeapon : FVRFireArmAttachment
    {
    }

    public class AttachableForegrip : FVRFireArmAttachmentInterface
    {
    }

    public class AttachableStock : FVRFireArmAttachmentInterface
    {
    }

    public class MuzzleDevice : FVRFireArmAttachment
    {
        public Transform Muzzle;
    }
}

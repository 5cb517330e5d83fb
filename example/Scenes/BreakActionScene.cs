// What the flare gun and Derringer scenes share: the gun in the right hand, its barrel swung on its hinge by the left hand, gravity and flicks.
using System.IO;
using FistVR;
using UnityEngine;

public abstract class BreakActionScene
{
    public FVRViveHand GunHand, OffHand;

    public abstract string Hinge { get; }

    public abstract bool Latched { get; }

    // The gun hand flicks the muzzle down sharply (rad/s about the hinge axis) for some frames, then holds still until the barrel latches.
    public void FlickWrist(TextWriter log, float radPerSec, int flickFrames)
    {
        GunHand.Input.VelAngularWorld = new Vector3(radPerSec, 0f, 0f);
        Host.Frames(log, flickFrames, 1, () => Hinge, () => Latched);
        GunHand.Input.VelAngularWorld = Vector3.zero;
        if (!Latched) log.WriteLine(" then holds still:");
        Host.Frames(log, 30, 1, () => Hinge, () => Latched);
    }
}

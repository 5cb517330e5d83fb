using FistVR;
using UnityEngine;
using Xunit;

[Collection("scene")]
public class BreakActionTests
{
    public BreakActionTests() { Host.Reset(); }

    [Fact]
    public void FlaregunBarrelFollowsTheHandAndLatchesShut()
    {
        FlaregunScene s = FlaregunScene.Build();
        s.OpenBreech();
        Host.Frames(60);
        Assert.Equal(35f, s.HingeAngle, 1);

        Host.Grab(s.OffHand, s.Handle);
        s.SwingHandTo(30f);
        s.SwingHandTo(25f);
        Assert.Equal(Flaregun.HingeState.Open, s.Gun.m_hingeState);
        Assert.InRange(s.HingeAngle, 24f, 26f);

        s.PushShut(System.IO.TextWriter.Null, 12);
        Assert.Equal(Flaregun.HingeState.Idle, s.Gun.m_hingeState);
        Assert.Equal(0f, s.HingeAngle, 3);
    }
}

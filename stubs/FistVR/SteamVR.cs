// Stand-in for the game's assembly (FistVR): only what src/ calls.
// The SteamVR types (namespace Valve.VR) that the hand's fields name.
namespace Valve.VR
{
    public enum SteamVR_Input_Sources
    {
        Any,
        LeftHand,
        RightHand
    }

    public class SteamVR_Action_Vibration
    {
        // The pulse last sent to the controller.
        public float m_frequency;
        public float m_amplitude;

        public void Execute(float secondsFromNow, float durationSeconds, float frequency, float amplitude, SteamVR_Input_Sources inputSource) { m_frequency = frequency; m_amplitude = amplitude; }
    }
}

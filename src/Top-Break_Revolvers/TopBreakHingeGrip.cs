/*
 * Passes each begin, update and end event of this grip to a TopBreakRevolverHelper chosen once in
 * Awake, and forcibly releases the grip once the hand strays too far from it.
 */
using UnityEngine;
using FistVR;

public class TopBreakHingeGrip : FVRInteractiveObject
{
    [Tooltip("Reference to the root TopBreakRevolverHelper. If unassigned, automatically finds it in parent.")]
    public TopBreakRevolverHelper Helper;
    private TopBreakRevolverHelper m_helper;

    public override void Awake()
    {
        base.Awake();
        // An assigned Helper wins over the parent lookup; if neither exists, every callback below
        // is skipped.
        m_helper = Helper != null ? Helper : GetComponentInParent<TopBreakRevolverHelper>();
        
        // Ensure grip automatically clears if hand drops away or drifts
        EndInteractionIfDistant = true;
        EndInteractionDistance = 0.35f;
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (m_helper != null)
        {
            m_helper.OnGripBegin(hand);
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        if (m_helper != null)
        {
            m_helper.OnGripUpdate(hand);
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // The helper hears of the release before the base class ends the interaction.
        if (m_helper != null)
        {
            m_helper.OnGripEnd(hand);
        }
        base.EndInteraction(hand);
    }

    public override void TestHandDistance()
    {
        if (EndInteractionIfDistant && m_hand != null)
        {
            // A hand exactly 0.35 away from the grip's position already counts as too far.
            if (Vector3.Distance(m_handPos, Transform.position) >= EndInteractionDistance)
            {
                ForceBreakInteraction();
            }
        }
    }
}

// The bolt-action rifle that PushFeedBoltAction and AdvanceInternalMagazineLoading sit on, with the game's
// bolt that turns and slides with the left hand, and the rounds both scenes (and the G41's) hand about.
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public class BoltActionScene
{
    /// <summary>
    /// The knob sits 5 cm off the bore axis and the bolt travels 10 cm, so bolt lerp 1 puts the
    /// bolt 0.1 m back.
    /// </summary>
    public const float KnobRadius = 0.05f, BoltTravel = 0.1f;
    public const FireArmRoundType Caliber = FireArmRoundType.a762_54_Mosin;

    public BoltActionRifle Rifle;
    public BoltActionRifle_Handle Handle;
    public Transform Bolt;
    public FVRFireArmMagazine Magazine;
    public BoxCollider ReloadTrigger;
    public FVRFireArmRound RoundPrefab;
    public FVRViveHand GunHand, BoltHand;

    // A round as its prefab holds it: rigidbody, collider, FVRFireArmRound.
    public static FVRFireArmRound MakeRound(GameObject go, FireArmRoundType type)
    {
        // The collider is 1 x 1 x 6 cm, long along z like the round.
        go.AddComponent<BoxCollider>().size = new Vector3(0.01f, 0.01f, 0.06f);
        FVRFireArmRound r = go.AddComponent<FVRFireArmRound>();
        r.RoundType = type;
        r.RoundClass = FireArmRoundClass.FMJ;
        r.RootRigidbody = go.AddComponent<Rigidbody>();
        return r;
    }

    // The prefab, built inactive: receiver, bolt on the bore axis with its handle knob to the right, chamber,
    // extraction points, moving proxy, an internal magazine of capacity rounds and its reload trigger above it.
    protected GameObject BuildRifle(string name, int capacity)
    {
        GameObject root = Host.Build(name, null, Vector3.zero);
        root.AddComponent<Rigidbody>();
        root.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.06f, 0.8f);
        Rifle = root.AddComponent<BoltActionRifle>();
        Bolt = Host.Build("Bolt", root.transform, Vector3.zero).transform;
        Handle = Host.Build("BoltHandle", Bolt, new Vector3(KnobRadius, 0f, 0f)).AddComponent<BoltActionRifle_Handle>();
        Handle.BoltActionHandle = Bolt;
        Handle.HandleRot = BoltActionRifle_Handle.BoltActionHandleRot.Down;
        Rifle.BoltHandle = Handle;
        Rifle.Chamber = Host.Build("Chamber", root.transform, new Vector3(0f, 0f, 0.1f)).AddComponent<FVRFireArmChamber>();
        Rifle.Chamber.RoundType = Caliber;
        Rifle.Chamber.IsAccessible = true;
        // Same point as the chamber, so a chambered round is ejected from where it sits.
        Rifle.Extraction_ChamberPos = Host.Build("Extraction_ChamberPos", root.transform, new Vector3(0f, 0f, 0.1f)).transform;
        Rifle.Extraction_MagazinePos = Host.Build("Extraction_MagazinePos", root.transform, new Vector3(0f, -0.02f, 0f)).transform;
        GameObject proxy = Host.Build("Proxy", root.transform, new Vector3(0f, 0f, 0.1f));
        Rifle.m_proxy = proxy.AddComponent<FVRFirearmMovingProxyRound>();
        Rifle.m_proxy.ProxyRenderer = proxy.AddComponent<MeshRenderer>();
        Magazine = Host.Build("Magazine", root.transform, new Vector3(0f, -0.03f, 0.03f)).AddComponent<FVRFireArmMagazine>();
        Magazine.RoundType = Caliber;
        Magazine.m_capacity = capacity;
        Magazine.IsDropInLoadable = true;
        Magazine.Profile = new FVRFirearmAudioSet();
        Magazine.Profile.MagazineInsertRound = new AudioEvent();
        Rifle.Magazine = Magazine;
        GameObject trigger = Host.Build("ReloadTrigger", root.transform, Vector3.zero);
        trigger.tag = "FVRFireArmMagazineReloadTrigger";
        trigger.AddComponent<FVRFireArmMagazineReloadTrigger>().Magazine = Magazine;
        ReloadTrigger = trigger.AddComponent<BoxCollider>();
        ReloadTrigger.isTrigger = true;
        ReloadTrigger.size = new Vector3(0.03f, 0.03f, 0.08f);
        Rifle.CockType = BoltActionRifle.HammerCockType.OnUp;
        Rifle.RightwardEjectionForce = 2f;
        Rifle.UpwardEjectionForce = 1f;
        Rifle.YSpinEjectionTorque = 80f;
        // This one prefab is what the bolt strips into the proxy and what the scenes put in the
        // chamber.
        RoundPrefab = MakeRound(Host.Prefab("Round 7.62x54R"), Caliber);
        return root;
    }

    // After activation: the right hand holds the rifle, the left takes the bolt handle.
    protected void TakeRifle()
    {
        GunHand = Host.MakeHand("RightHand", true);
        BoltHand = Host.MakeHand("LeftHand", false);
        Host.Grab(GunHand, Rifle);
        Host.Grab(BoltHand, Handle);
    }

    // The right hand turns the rifle to that rotation; the game keeps the held rifle in the hand.
    public void Aim(Vector3 euler)
    {
        GunHand.transform.rotation = Quaternion.Euler(euler);
        // Set together so the rifle's axes, which WorkBolt and BoltFollowsHand read, match the
        // hand at once.
        Rifle.transform.rotation = GunHand.transform.rotation;
    }

    // The left hand puts the knob at angle deg (0 = down, 60 = up) and bolt lerp (0 = closed, 1 = open); one frame.
    public void WorkBolt(float angle, float lerp)
    {
        // The knob turns about the bore axis: at 60 deg it lies at (0.025, 0.043, 0).
        Vector3 knob = Quaternion.AngleAxis(angle, Vector3.forward) * new Vector3(KnobRadius, 0f, 0f);
        // Converted from the rifle's space to world; lerp 0.5 puts the hand 5 cm behind the knob's
        // closed point.
        Host.MoveHand(BoltHand, Rifle.transform.TransformPoint(knob + new Vector3(0f, 0f, -lerp * BoltTravel)));
        // Only a handle held by the left hand follows it; once let go, the bolt stays where it
        // was.
        if (Handle.m_hand == BoltHand) BoltFollowsHand();
        Host.Frame();
        NewestRound(); // a round this frame let loose is seen now, after the older ones
    }

    // Opens the bolt from closed: the knob turned up over 4 frames, then pulled back over 5.
    public void OpenBolt()
    {
        // 15 deg steps reach 60, past the 55 deg Up mark, before the pull; 0.2 steps end at lerp
        // 1, the rear.
        for (int i = 1; i <= 4; i++) WorkBolt(15f * i, 0f);
        for (int i = 1; i <= 5; i++) WorkBolt(60f, 0.2f * i);
    }

    // The game's BoltActionRifle_Handle and BoltActionRifle: in battery the handle turns with the hand (up at 55 deg);
    // once it was up it slides with the hand. The bolt extracts and ejects at the rear, strips the magazine's top
    // round on its way forward and chambers it in battery.
    void BoltFollowsHand()
    {
        Vector3 hand = Rifle.transform.InverseTransformPoint(BoltHand.Input.Pos);
        // State and rotation are taken before any update; the steps below act only on the frame a
        // state changes, compared to these.
        BoltActionRifle_Handle.BoltActionHandleState was = Handle.HandleState;
        bool wasUp = Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up;
        float lerp = Rifle.BoltLerp;
        // The handle turns only while the bolt is in battery; once pulled back its angle holds.
        if (was == BoltActionRifle_Handle.BoltActionHandleState.Forward)
        {
            // The hand's angle around the bore axis, clamped to 0..60; a hand below the axis reads
            // 0.
            Handle.rotAngle = Mathf.Clamp(Mathf.Atan2(hand.y, hand.x) * Mathf.Rad2Deg, 0f, 60f);
            Handle.HandleRot = Handle.rotAngle >= 55f ? BoltActionRifle_Handle.BoltActionHandleRot.Up
                : Handle.rotAngle <= 2f ? BoltActionRifle_Handle.BoltActionHandleRot.Down : BoltActionRifle_Handle.BoltActionHandleRot.Mid;
        }
        // Slides only if the handle was already Up at the frame's start, so the frame it turns up
        // does not also pull it. hand.z of -0.05 gives lerp 0.5; a hand ahead of the knob gives 0.
        if (wasUp && Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up) lerp = Mathf.Clamp01(-hand.z / BoltTravel);
        Rifle.BoltLerp = lerp;
        // 1% bands at each end, so a lerp just short of 0 or 1 still counts as in battery or at
        // the rear.
        Handle.HandleState = lerp <= 0.01f ? BoltActionRifle_Handle.BoltActionHandleState.Forward
            : lerp >= 0.99f ? BoltActionRifle_Handle.BoltActionHandleState.Rear : BoltActionRifle_Handle.BoltActionHandleState.Mid;
        Rifle.CurBoltHandleState = Handle.HandleState;
        Bolt.localPosition = new Vector3(0f, 0f, -lerp * BoltTravel);
        Bolt.localEulerAngles = new Vector3(0f, 0f, Handle.rotAngle);
        // Only on the frame the bolt reaches the rear, so holding it there ejects once.
        if (Handle.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Rear && was != Handle.HandleState && Rifle.Chamber.IsFull)
        {
            Transform t = Rifle.transform;
            Rifle.Chamber.EjectRound(Rifle.Extraction_ChamberPos.position, t.right * Rifle.RightwardEjectionForce + t.up * Rifle.UpwardEjectionForce, t.up * Rifle.YSpinEjectionTorque);
        }
        // Strips on leaving the rear, only into an empty proxy and from a magazine with a round.
        // The count drops directly and the proxy takes RoundPrefab.
        if (was == BoltActionRifle_Handle.BoltActionHandleState.Rear && Handle.HandleState != was && !Rifle.m_proxy.IsFull && Magazine.HasARound())
        {
            Magazine.m_numRounds--;
            Rifle.m_proxy.IsFull = true;
            Rifle.m_proxy.Round = RoundPrefab;
        }
        // Runs after the strip, so a bolt that goes from the rear to battery in one frame strips
        // and chambers in that same frame.
        if (Handle.HandleState == BoltActionRifle_Handle.BoltActionHandleState.Forward && was != Handle.HandleState && Rifle.m_proxy.IsFull)
        {
            Rifle.Chamber.SetRound(Rifle.m_proxy.Round);
            Rifle.m_proxy.ClearProxy();
        }
    }

    // The rounds in the order they were first seen: the object search has no creation order.
    static readonly List<FVRFireArmRound> s_seen = new List<FVRFireArmRound>();

    // The newest round lying in the world (ejected, dropped or left loose), or null.
    public static FVRFireArmRound NewestRound()
    {
        // Destroyed or inactive rounds drop out, so the last entry is always one still in the
        // world.
        s_seen.RemoveAll(r => r == null || !r.gameObject.activeInHierarchy);
        // Rounds first seen in the same call keep the search's arbitrary order, which is why
        // WorkBolt calls this every frame.
        foreach (FVRFireArmRound r in Object.FindObjectsOfType<FVRFireArmRound>()) if (!s_seen.Contains(r)) s_seen.Add(r);
        return s_seen.Count > 0 ? s_seen[s_seen.Count - 1] : null;
    }
}

// The game's part: the frame loop the game runs, and the player's two hands.
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;

public static class Host
{
    public const float FrameTime = 1f / 90f;
    public static readonly List<FVRViveHand> Hands = new List<FVRViveHand>();
    static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();

    // A new scene: time back to 0, no hands, nothing started.
    public static void Reset()
    {
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            if (go.transform.parent == null) UnityEngine.Object.Destroy(go);
        Hands.Clear();
        s_started.Clear();
        Time.time = 0f;
        Time.frameCount = 0;
        Time.deltaTime = FrameTime;
        Time.fixedDeltaTime = FrameTime;
    }

    // An object built inactive, so that its components' fields are set before Awake; Activate wakes it.
    public static GameObject Build(string name, Transform parent, Vector3 localPos)
    {
        GameObject go = new GameObject(name);
        if (parent == null) go.SetActive(false);
        else go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go;
    }

    public static void Activate(GameObject root) { root.SetActive(true); }

    // A prefab asset: active itself but out of the scene (under an inactive holder), so Instantiate makes live copies.
    public static GameObject Prefab(string name)
    {
        return Build(name, Build(name + " (asset)", null, Vector3.zero).transform, Vector3.zero);
    }

    public static FVRViveHand MakeHand(string name, bool right)
    {
        FVRViveHand hand = new GameObject(name).AddComponent<FVRViveHand>();
        hand.IsThisTheRightHand = right;
        hand.PalmTransform = hand.transform;
        Hands.Add(hand);
        return hand;
    }

    // The hand goes to pos over one frame: its tracked velocity is what that move makes.
    public static void MoveHand(FVRViveHand hand, Vector3 pos)
    {
        hand.Input.VelLinearWorld = (pos - hand.Input.Pos) / FrameTime;
        hand.Input.Pos = pos;
        hand.transform.position = pos;
    }

    public static void Grab(FVRViveHand hand, FVRInteractiveObject obj)
    {
        MoveHand(hand, obj.transform.position);
        hand.Input.VelLinearWorld = Vector3.zero;
        obj.BeginInteraction(hand);
    }

    public static void Release(FVRViveHand hand)
    {
        if (hand.CurrentInteractable != null) hand.CurrentInteractable.EndInteraction(hand);
    }

    // The hand pokes the object (a button pushed by the finger).
    public static void Poke(FVRViveHand hand, FVRInteractiveObject obj)
    {
        MoveHand(hand, obj.transform.position);
        obj.Poke(hand);
    }

    // The hand touches a simple-interact object and presses its interact button: the game calls SimpleInteraction.
    public static void Tap(FVRViveHand hand, FVRInteractiveObject obj)
    {
        MoveHand(hand, obj.transform.position);
        if (obj.IsSimpleInteract) obj.SimpleInteraction(hand);
    }

    // Physics reports that collider other entered (left, or stays in) the trigger collider trigger.
    public static void TriggerEnter(Collider trigger, Collider other) { Message(trigger, other, "OnTriggerEnter"); }
    public static void TriggerExit(Collider trigger, Collider other) { Message(trigger, other, "OnTriggerExit"); }
    public static void TriggerStay(Collider trigger, Collider other) { Message(trigger, other, "OnTriggerStay"); }

    // Physics reports a collision of body with other: to the behaviours of body's collider object and of its rigidbody's.
    public static void Collide(Collider body, Collider other, Vector3 relativeVelocity)
    {
        Collision c = new Collision();
        c.collider = other;
        c.relativeVelocity = relativeVelocity;
        c.contacts = new ContactPoint[] { new ContactPoint { point = other.ClosestPoint(body.transform.position), normal = (body.transform.position - other.transform.position).normalized, otherCollider = other, thisCollider = body } };
        Message(body, c, "OnCollisionEnter");
    }

    static void Message(Collider target, object arg, string message)
    {
        List<GameObject> receivers = new List<GameObject> { target.gameObject };
        if (target.attachedRigidbody != null && target.attachedRigidbody.gameObject != target.gameObject) receivers.Add(target.attachedRigidbody.gameObject);
        foreach (GameObject go in receivers)
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                if (Live(b)) MonoBehaviour.DeliverMessage(b, message, arg);
    }

    public static void Frame()
    {
        Time.deltaTime = FrameTime;
        Time.fixedDeltaTime = FrameTime;
        Time.time += FrameTime;
        Time.frameCount++;
        List<MonoBehaviour> all = new List<MonoBehaviour>(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>());
        all.Sort((a, b) => Order(a).CompareTo(Order(b)));
        foreach (MonoBehaviour b in all)
            if (Live(b) && s_started.Add(b)) MonoBehaviour.DeliverMessage(b, "Start");
        Send(all, "Update");
        Send(all, "FixedUpdate");
        foreach (MonoBehaviour b in all)
        {
            FVRInteractiveObject io = b as FVRInteractiveObject;
            if (io != null && Live(io)) { io.FVRUpdate(); io.FVRFixedUpdate(); }
        }
        foreach (FVRViveHand hand in Hands)
            if (hand.CurrentInteractable != null) hand.CurrentInteractable.UpdateInteraction(hand);
        Send(all, "LateUpdate");
        foreach (FVRViveHand hand in Hands)
        {
            // A button's Down and Up are true for the one frame in which it changed.
            hand.Input.TriggerDown = false;
            hand.Input.TouchpadDown = hand.Input.TouchpadUp = false;
            hand.Input.AXButtonDown = hand.Input.BYButtonDown = false;
        }
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Frame();
    }

    // Up to n frames, printing state() every step frames, stopping once done() holds.
    public static void Frames(System.IO.TextWriter log, int n, int step, Func<string> state, Func<bool> done)
    {
        for (int i = 1; i <= n && !done(); i++)
        {
            Frame();
            if (i % step == 0 || done()) log.WriteLine("  after {0,2} frames: {1}", i, state());
        }
    }

    static void Send(List<MonoBehaviour> all, string message)
    {
        foreach (MonoBehaviour b in all)
            if (Live(b)) MonoBehaviour.DeliverMessage(b, message);
    }

    static bool Live(MonoBehaviour b)
    {
        return b != null && b.isActiveAndEnabled;
    }

    static int Order(MonoBehaviour b)
    {
        DefaultExecutionOrder attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder));
        return attr != null ? attr.order : 0;
    }

    public static string Vec(Vector3 v)
    {
        return string.Format("({0:0.000}, {1:0.000}, {2:0.000})", v.x, v.y, v.z);
    }

    public static float Angle(float euler)
    {
        return euler > 180f ? euler - 360f : euler;
    }
}

// QuickBeltAreaVaultFixer on a vest's QuickBeltArea: the vest is loaded from a vault with a magazine in one of its pouches.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FistVR;
using OpenScripts2;
using UnityEngine;

public class QuickBeltScene
{
    public GameObject Prefab;
    public FVRPhysicalObject Vest;
    public QuickBeltArea Area;
    public QuickBeltAreaVaultFixer Fixer;
    public FVRQuickBeltSlot[] Slots;

    // The prefab: a vest with a QuickBeltArea and the fixer on its root, and two pouch slots under it.
    public static GameObject BuildPrefab()
    {
        GameObject root = Host.Build("ChestRig", null, Vector3.zero);
        root.AddComponent<Rigidbody>();
        root.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.5f, 0.2f);
        root.AddComponent<FVRPhysicalObject>();
        root.AddComponent<QuickBeltArea>();
        root.AddComponent<QuickBeltAreaVaultFixer>();
        Host.Build("Pouch0", root.transform, new Vector3(-0.1f, 0f, 0.12f)).AddComponent<FVRQuickBeltSlot>();
        Host.Build("Pouch1", root.transform, new Vector3(0.1f, 0f, 0.12f)).AddComponent<FVRQuickBeltSlot>();
        return root;
    }

    public static QuickBeltScene Build()
    {
        QuickBeltScene s = new QuickBeltScene();
        s.Prefab = BuildPrefab();
        return s;
    }

    // The game's vault: instantiates the vest where it was saved (the area wakes and maps its empty pouches).
    // Returns the name the clone was given.
    public string LoadVest(Vector3 pos)
    {
        GameObject vest = Object.Instantiate(Prefab, pos, Quaternion.Euler(0f, 30f, 0f));
        string cloneName = vest.name;
        Host.Activate(vest);
        Vest = vest.GetComponent<FVRPhysicalObject>();
        Area = vest.GetComponent<QuickBeltArea>();
        Fixer = vest.GetComponent<QuickBeltAreaVaultFixer>();
        Slots = vest.GetComponentsInChildren<FVRQuickBeltSlot>();
        return cloneName;
    }

    // The game's vault, afterwards: spawns a saved item and puts it in a pouch, where the physics has it still loose.
    public FVRPhysicalObject SpawnIntoSlot(int slot, string name, Vector3 pos, Vector3 velocity)
    {
        FVRPhysicalObject item = RackScene.MakeItem(name, pos);
        item.RootRigidbody.velocity = velocity;
        item.SetQuickBeltSlot(Slots[slot]);
        Slots[slot].CurObject = item;
        return item;
    }

    // The area's private slot-to-object map, for printing.
    public IDictionary<FVRQuickBeltSlot, FVRPhysicalObject> Map()
    {
        FieldInfo f = typeof(QuickBeltArea).GetField("_subQBSlotsDictionary", BindingFlags.Instance | BindingFlags.NonPublic);
        return (IDictionary<FVRQuickBeltSlot, FVRPhysicalObject>)f.GetValue(Area);
    }

    public string Mapped(int slot)
    {
        FVRPhysicalObject o = Map()[Slots[slot]];
        return o == null ? "nothing" : o.name;
    }

    [Scenario("QuickBeltAreaVaultFixer")]
    public static void Play(TextWriter log)
    {
        QuickBeltScene s = Build();
        string cloneName = s.LoadVest(new Vector3(0f, 1f, 0f));
        log.WriteLine("The vault loads the vest as \"{0}\": awake, it is named \"{1}\"", cloneName, s.Vest.name);
        FVRPhysicalObject mag = s.SpawnIntoSlot(0, "Magazine", new Vector3(-0.2f, 0.9f, 0.3f), new Vector3(0f, -1.5f, 0f));
        log.WriteLine("It spawns a magazine into {0} at {1}, falling at {2}: the area maps {0} to {3}",
            s.Slots[0].name, Host.Vec(mag.transform.position), Host.Vec(mag.RootRigidbody.velocity), s.Mapped(0));
        Host.Frame();
        log.WriteLine("After a frame: the area maps {0} to {1}, {2} to {3}", s.Slots[0].name, s.Mapped(0), s.Slots[1].name, s.Mapped(1));
        log.WriteLine("  magazine snapped to {0} (pouch at {1}), turned {2:0.0} deg like the pouch, velocity {3}",
            Host.Vec(mag.transform.position), Host.Vec(s.Slots[0].transform.position), mag.transform.eulerAngles.y, Host.Vec(mag.RootRigidbody.velocity));
    }
}

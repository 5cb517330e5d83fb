// AttachableStockFix on a gun with a built-in stock and a mount that takes an attachable stock.
using System.IO;
using FistVR;
using UnityEngine;

public class AttachableStockScene
{
    public FVRFireArm Gun;
    public AttachableStockFix Fix;
    public Transform BuiltInStockPos, OverrideStockPos;
    public FVRFireArmAttachmentMount Mount;
    public FVRFireArmAttachment Stock;
    public Transform AttachedStockPos;

    public static AttachableStockScene Build()
    {
        return Build(true, false);
    }

    // The prefab: the gun (with its own stock point if builtInStock), a rear mount, the fix on the gun (with an override
    // stock point if withOverride); an attachable stock lying beside it, its AttachableStock interface as a child.
    public static AttachableStockScene Build(bool builtInStock, bool withOverride)
    {
        AttachableStockScene s = new AttachableStockScene();
        GameObject root = Host.Build("Gun", null, Vector3.zero);
        s.Gun = root.AddComponent<FVRFireArm>();
        s.BuiltInStockPos = Host.Build("StockPos", root.transform, new Vector3(0f, 0f, -0.3f)).transform;
        if (builtInStock)
        {
            s.Gun.StockPos = s.BuiltInStockPos;
            s.Gun.HasActiveShoulderStock = true;
        }
        s.Mount = Host.Build("RearMount", root.transform, new Vector3(0f, 0f, -0.1f)).AddComponent<FVRFireArmAttachmentMount>();
        s.Mount.Parent = s.Gun;
        s.Fix = root.AddComponent<AttachableStockFix>();
        if (withOverride)
        {
            s.OverrideStockPos = Host.Build("OverrideStockPos", root.transform, new Vector3(0f, 0f, -0.25f)).transform;
            s.Fix.OverrideBaseStockPos = s.OverrideStockPos;
        }
        Host.Activate(root);

        GameObject stock = Host.Build("AttachableStock", null, new Vector3(0.3f, 0f, 0f));
        s.Stock = stock.AddComponent<FVRFireArmAttachment>();
        AttachableStock iface = Host.Build("StockInterface", stock.transform, Vector3.zero).AddComponent<AttachableStock>();
        iface.Attachment = s.Stock;
        s.Stock.AttachmentInterface = iface;
        s.AttachedStockPos = Host.Build("StockPos", stock.transform, new Vector3(0f, 0f, -0.2f)).transform;
        Host.Activate(stock);
        return s;
    }

    // The game mounts the stock: it goes on the mount, and its interface gives the gun its own stock point.
    public void MountStock()
    {
        Stock.curMount = Mount;
        Stock.transform.SetParent(Mount.transform, false);
        Gun.StockPos = AttachedStockPos;
        Gun.HasActiveShoulderStock = true;
    }

    // The game's AttachableStock on detach: the gun loses its stock; the stock leaves the mount.
    public void DetachStock()
    {
        Gun.StockPos = null;
        Gun.HasActiveShoulderStock = false;
        Stock.curMount = null;
        Stock.transform.SetParent(null, true);
    }

    // A folding stock, still mounted, folded: the game clears the gun's stock.
    public void FoldMountedStock()
    {
        Gun.StockPos = null;
        Gun.HasActiveShoulderStock = false;
    }

    public string StockLine()
    {
        return string.Format("gun's stock point {0}, shoulder stock {1}", Gun.StockPos == null ? "none" : Gun.StockPos.parent.name + "/" + Gun.StockPos.name, Gun.HasActiveShoulderStock);
    }

    [Scenario("AttachableStockFix")]
    public static void Play(TextWriter log)
    {
        AttachableStockScene s = Build();
        Host.Frame();
        log.WriteLine("Spawned with its built-in stock: {0}", s.StockLine());
        s.MountStock();
        Host.Frame();
        log.WriteLine("An attachable stock is mounted: {0}", s.StockLine());
        s.FoldMountedStock();
        log.WriteLine("The mounted stock is folded: {0}", s.StockLine());
        Host.Frames(10);
        log.WriteLine("  10 frames later: {0}", s.StockLine());
        s.DetachStock();
        log.WriteLine("The stock is taken off the mount: {0}", s.StockLine());
        Host.Frame();
        log.WriteLine("  next frame: {0}", s.StockLine());

        Host.Reset();
        s = Build(false, true);
        Host.Frame();
        log.WriteLine("A gun without a stock of its own, the fix given an override stock point: {0}", s.StockLine());
    }
}

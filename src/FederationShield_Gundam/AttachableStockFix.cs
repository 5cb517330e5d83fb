using UnityEngine;
using FistVR;

// ==============================================================================
// Automatically restores base stock behavior after mounted attachable stocks are removed.
// ==============================================================================
public class AttachableStockFix : MonoBehaviour
{
    /// <summary>
    /// Used instead of the firearm's StockPos when set. The capture reads it only once, so later
    /// changes are ignored.
    /// </summary>
    [Tooltip("Manually assign the base stock position transform if it is not automatically detected from the firearm.")]
    public Transform OverrideBaseStockPos;

    private FVRFireArm m_firearm;
    private Transform m_savedBaseStockPos;
    private bool m_savedBaseHasStock;
    private bool m_hasInitializedBaseStock = false;
    [Tooltip("Forces the base firearm to register an active shoulder stock upon restoring.")]
    public bool OverrideHasActiveStock = true;

    public void Awake()
    {
        InitializeFirearm();
    }

    public void Update()
    {
        if (m_firearm == null)
        {
            // Retries every frame until a firearm is found on this object or a parent. Until then,
            // nothing below runs.
            InitializeFirearm();
            if (m_firearm == null)
            {
                return;
            }
        }

        // Capture the base stock state once.
        if (!m_hasInitializedBaseStock)
        {
            CaptureBaseStock();
        }

        // Skip if no stock was found initially on the firearm
        if (!m_savedBaseHasStock)
        {
            return;
        }

        // Check if the firearm lacks a stock position or stock shoulder support.
        if (!m_firearm.HasActiveShoulderStock || m_firearm.StockPos == null)
        {
            // Check if any attachable stock is still mounted on the firearm.
            if (!HasMountedStockAttachment())
            {
                // Restore the firearm base stock position and support flag
                m_firearm.StockPos = m_savedBaseStockPos;
                // This runs only when no attachable stock has a mount. Restoring while one is
                // mounted would overwrite the mounted stock's own position.
                m_firearm.HasActiveShoulderStock = true;
            }
        }
    }

    // Finds FVRFireArm components dynamically to support scene-based and dynamically instantiated objects.
    private void InitializeFirearm()
    {
        m_firearm = GetComponent<FVRFireArm>();
        if (m_firearm == null)
        {
            m_firearm = GetComponentInParent<FVRFireArm>();
        }

        if (m_firearm != null && !m_hasInitializedBaseStock)
        {
            CaptureBaseStock();
        }
    }

    // Captures the clean base state of the host FVRFireArm prior to attachable stock modifications.
    // Uses manual override if specified by the developer.
    private void CaptureBaseStock()
    {
        if (m_firearm == null)
        {
            return;
        }

        if (OverrideBaseStockPos != null)
        {
            m_savedBaseStockPos = OverrideBaseStockPos;
        }
        else
        {
            m_savedBaseStockPos = m_firearm.StockPos;
        }

        // Example: HasActiveShoulderStock false, a non-null saved position and
        // OverrideHasActiveStock true gives true. A null position gives false, and restoring is
        // then disabled for good.
        m_savedBaseHasStock = m_firearm.HasActiveShoulderStock || (m_savedBaseStockPos != null && OverrideHasActiveStock);
        m_hasInitializedBaseStock = true;
    }

    // Checks all child attachable stock objects to confirm if a user is currently using one.
    private bool HasMountedStockAttachment()
    {
        if (m_firearm == null)
        {
            return false;
        }

        // Passing true also collects inactive stocks, so a disabled child still counts.
        AttachableStock[] childStocks = m_firearm.GetComponentsInChildren<AttachableStock>(true);
        foreach (AttachableStock stock in childStocks)
        {
            // A stock counts as mounted only while its attachment has a current mount.
            if (stock != null && stock.Attachment != null && stock.Attachment.curMount != null)
            {
                return true;
            }
        }

        return false;
    }
}

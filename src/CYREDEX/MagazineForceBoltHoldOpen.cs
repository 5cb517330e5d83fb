/*
 * Makes a magazine force its host firearm's last-round hold-open flag on while it is inserted, and
 * puts the flag back when it leaves. Update polls the magazine's FireArm each frame. When it
 * differs from m_currentFireArm, OnMagazineDetached undoes the previous firearm first and
 * OnMagazineAttached then applies to the new one. Attaching caches at most one bolt or slide,
 * saves its original flag in the shared m_originalHoldOpenState and sets the flag true. Detaching
 * can optionally release a held bolt or slide, then restores the flag and clears the caches.
 * OnDestroy runs the same detach so a destroyed magazine leaves no change behind.
 */
using FistVR;
using UnityEngine;

public class MagazineForceBoltHoldOpen : MonoBehaviour
{
    /// <summary>
    /// Taken from this GameObject in Awake; if absent, Update does nothing.
    /// </summary>
    private FVRFireArmMagazine m_magazine;
    /// <summary>
    /// Firearm the flag was last applied to, compared each frame with the magazine's FireArm to
    /// detect insertion, ejection or a direct move between firearms.
    /// </summary>
    private FVRFireArm m_currentFireArm;

    // Cached bolts/slides so the original hold-open state can be restored on detach
    private ClosedBolt m_cachedClosedBolt;
    private Handgun m_cachedHandgun;
    private HandgunSlide m_cachedHandgunSlide;
    private OpenBoltReceiver m_cachedOpenBoltReceiver;
    private OpenBoltReceiverBolt m_cachedOpenBolt;
    /// <summary>
    /// A single saved value serves whichever bolt or slide is cached, since each attach caches at
    /// most one of them.
    /// </summary>
    private bool m_originalHoldOpenState;

    [Tooltip("If true, automatically releases and drops the bolt/slide forward when this magazine is ejected.")]
    public bool DropBoltOnMagazineEject = false;

    [Tooltip("Outputs magazine insertion, ejection, and bolt hold-open state changes to the Unity console.")]
    public bool EnableDebugLogging = false;

    private void Awake()
    {
        m_magazine = GetComponent<FVRFireArmMagazine>();
        if (m_magazine == null)
        {
            Debug.LogWarning("[MagazineForceBoltHoldOpen] No FVRFireArmMagazine found on " + gameObject.name, this);
        }
    }

    private void Update()
    {
        if (m_magazine == null)
        {
            return;
        }

        // Check if the attached firearm has changed
        if (m_magazine.FireArm != m_currentFireArm)
        {
            // Clear previous firearm settings if any
            if (m_currentFireArm != null)
            {
                // Runs before m_currentFireArm is reassigned, so the detach logs still name the
                // old firearm.
                OnMagazineDetached();
            }

            // Assign new firearm settings if attached
            if (m_magazine.FireArm != null)
            {
                OnMagazineAttached(m_magazine.FireArm);
            }

            // Assigned even when null, so an ejection is recorded once and detach is not repeated
            // on later frames.
            m_currentFireArm = m_magazine.FireArm;
        }
    }

    /// <summary>
    /// Typed branches are tried in order: closed bolt weapon, handgun, open bolt receiver. Each
    /// prefers the firearm's own Bolt or Slide field and otherwise searches its children, and it
    /// returns on the first hit.
    /// </summary>
    private void OnMagazineAttached(FVRFireArm fireArm)
    {
        // Check generic ClosedBoltWeapon
        var cbWeapon = fireArm as ClosedBoltWeapon;
        if (cbWeapon != null)
        {
            // If no ClosedBolt is found, control falls through to the later checks instead of
            // returning.
            ClosedBolt bolt = (cbWeapon.Bolt != null) ? cbWeapon.Bolt : fireArm.GetComponentInChildren<ClosedBolt>();
            if (bolt != null)
            {
                m_cachedClosedBolt = bolt;
                m_originalHoldOpenState = bolt.HasLastRoundBoltHoldOpen;
                bolt.HasLastRoundBoltHoldOpen = true;

                if (EnableDebugLogging)
                {
                    Debug.Log("[MagazineForceBoltHoldOpen] Forced HasLastRoundBoltHoldOpen on ClosedBoltWeapon: " + fireArm.gameObject.name, this);
                }
                return;
            }
        }

        // Check generic Handgun
        var handgun = fireArm as Handgun;
        if (handgun != null)
        {
            HandgunSlide slide = (handgun.Slide != null) ? handgun.Slide : fireArm.GetComponentInChildren<HandgunSlide>();
            if (slide != null)
            {
                m_cachedHandgun = handgun;
                m_cachedHandgunSlide = slide;
                m_originalHoldOpenState = slide.HasLastRoundSlideHoldOpen;
                slide.HasLastRoundSlideHoldOpen = true;

                if (EnableDebugLogging)
                {
                    Debug.Log("[MagazineForceBoltHoldOpen] Forced HasLastRoundSlideHoldOpen on Handgun: " + fireArm.gameObject.name, this);
                }
                return;
            }
        }

        // Check generic OpenBoltReceiver
        var obWeapon = fireArm as OpenBoltReceiver;
        if (obWeapon != null)
        {
            OpenBoltReceiverBolt bolt = (obWeapon.Bolt != null) ? obWeapon.Bolt : fireArm.GetComponentInChildren<OpenBoltReceiverBolt>();
            if (bolt != null)
            {
                m_cachedOpenBoltReceiver = obWeapon;
                m_cachedOpenBolt = bolt;
                m_originalHoldOpenState = bolt.HasLastRoundBoltHoldOpen;
                bolt.HasLastRoundBoltHoldOpen = true;

                if (EnableDebugLogging)
                {
                    Debug.Log("[MagazineForceBoltHoldOpen] Forced HasLastRoundBoltHoldOpen on OpenBoltReceiver: " + fireArm.gameObject.name, this);
                }
                return;
            }
        }

        // Fallback for custom/child components
        ClosedBolt generalClosedBolt = fireArm.GetComponentInChildren<ClosedBolt>();
        if (generalClosedBolt != null)
        {
            m_cachedClosedBolt = generalClosedBolt;
            m_originalHoldOpenState = generalClosedBolt.HasLastRoundBoltHoldOpen;
            generalClosedBolt.HasLastRoundBoltHoldOpen = true;

            if (EnableDebugLogging)
            {
                Debug.Log("[MagazineForceBoltHoldOpen] Forced HasLastRoundBoltHoldOpen on generic ClosedBolt: " + fireArm.gameObject.name, this);
            }
        }
        else
        {
            HandgunSlide generalSlide = fireArm.GetComponentInChildren<HandgunSlide>();
            if (generalSlide != null)
            {
                // Handgun is looked up only on the firearm's own GameObject. If it is null, detach
                // still restores the flag but cannot drop the slide.
                m_cachedHandgun = fireArm.GetComponent<Handgun>();
                m_cachedHandgunSlide = generalSlide;
                m_originalHoldOpenState = generalSlide.HasLastRoundSlideHoldOpen;
                generalSlide.HasLastRoundSlideHoldOpen = true;

                if (EnableDebugLogging)
                {
                    Debug.Log("[MagazineForceBoltHoldOpen] Forced HasLastRoundSlideHoldOpen on generic HandgunSlide: " + fireArm.gameObject.name, this);
                }
            }
            else
            {
                OpenBoltReceiverBolt generalOBBolt = fireArm.GetComponentInChildren<OpenBoltReceiverBolt>();
                if (generalOBBolt != null)
                {
                    // As with the slide above, a null receiver here means detach restores the flag
                    // but skips releasing the seer.
                    m_cachedOpenBoltReceiver = fireArm.GetComponent<OpenBoltReceiver>();
                    m_cachedOpenBolt = generalOBBolt;
                    m_originalHoldOpenState = generalOBBolt.HasLastRoundBoltHoldOpen;
                    generalOBBolt.HasLastRoundBoltHoldOpen = true;

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MagazineForceBoltHoldOpen] Forced HasLastRoundBoltHoldOpen on generic OpenBolt: " + fireArm.gameObject.name, this);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each block releases first if asked, then restores the saved flag and clears its cache. With
    /// nothing cached, as after an ejection followed by OnDestroy, the method changes nothing.
    /// </summary>
    private void OnMagazineDetached()
    {
        // Drop/Release cached bolt or slide if opted-in by user
        if (m_cachedClosedBolt != null)
        {
            // The release happens only while the bolt is locked, so a forward bolt is left alone.
            if (DropBoltOnMagazineEject && m_cachedClosedBolt.IsBoltLocked())
            {
                m_cachedClosedBolt.ReleaseBolt();
                if (EnableDebugLogging && m_currentFireArm != null)
                {
                    Debug.Log("[MagazineForceBoltHoldOpen] Released ClosedBolt on magazine eject for " + m_currentFireArm.gameObject.name, this);
                }
            }

            // The flag is restored after any release, so the forced value is not left on a firearm
            // that no longer holds this magazine.
            m_cachedClosedBolt.HasLastRoundBoltHoldOpen = m_originalHoldOpenState;
            m_cachedClosedBolt = null;
        }

        if (m_cachedHandgunSlide != null)
        {
            if (DropBoltOnMagazineEject && m_cachedHandgun != null && m_cachedHandgun.IsSlideCatchEngaged())
            {
                m_cachedHandgun.DropSlideRelease();
                if (EnableDebugLogging && m_currentFireArm != null)
                {
                    Debug.Log("[MagazineForceBoltHoldOpen] Dropped slide on magazine eject for " + m_currentFireArm.gameObject.name, this);
                }
            }

            m_cachedHandgunSlide.HasLastRoundSlideHoldOpen = m_originalHoldOpenState;
            m_cachedHandgun = null;
            m_cachedHandgunSlide = null;
        }

        if (m_cachedOpenBolt != null)
        {
            if (DropBoltOnMagazineEject && m_cachedOpenBoltReceiver != null && m_cachedOpenBoltReceiver.IsBoltCatchEngaged())
            {
                m_cachedOpenBoltReceiver.ReleaseSeer();
                if (EnableDebugLogging && m_currentFireArm != null)
                {
                    Debug.Log("[MagazineForceBoltHoldOpen] Released seer on magazine eject for " + m_currentFireArm.gameObject.name, this);
                }
            }

            m_cachedOpenBolt.HasLastRoundBoltHoldOpen = m_originalHoldOpenState;
            m_cachedOpenBoltReceiver = null;
            m_cachedOpenBolt = null;
        }
    }

    private void OnDestroy()
    {
        // Restores the flag if the magazine is destroyed while still inserted.
        OnMagazineDetached();
    }
}

using System;
using UnityEngine;
using FistVR;
using OpenScripts2;

/// <summary>
/// Drives the barrel and the elevator from the slide's position through a four-state cycle. It also
/// places the moving proxy round so it follows them. Only these transforms are moved here; firing
/// and feeding stay with Handgun, apart from the extract and slide-catch calls below.
/// </summary>
public class MarsPistolController : MonoBehaviour
{
    [Header("Component References")]
    [Tooltip("The main Handgun component on this weapon.")]
    public Handgun Handgun;
    [Tooltip("The HandgunSlide component on this weapon.")]
    public HandgunSlide Slide;
    [Tooltip("The physical barrel transform that recoils linearly with the slide.")]
    public Transform Barrel;
    [Tooltip("The elevator lift mechanism childed under the slide.")]
    public Transform Elevator;

    [Header("Barrel Travel Coordinates")]
    [Tooltip("Local position of the barrel when fully forward in battery.")]
    public Vector3 BarrelLocalPos_Forward;
    [Tooltip("Local position of the barrel when fully recoiled to the rear.")]
    public Vector3 BarrelLocalPos_Rear;

    [Header("Elevator Coordinates")]
    [Tooltip("Local position of the elevator inside the slide when lowered.")]
    public Vector3 ElevatorLocalPos_Down;
    [Tooltip("Local position of the elevator inside the slide when lifted in alignment with the bore.")]
    public Vector3 ElevatorLocalPos_Up;

    [Header("Visual Proxy Coordinates")]
    [Tooltip("Transform representing where the cartridge sits on the lowered elevator after rearward extraction.")]
    public Transform RoundPos_Extraction;
    [Tooltip("Transform representing the cartridge at the top of the raised elevator in bore alignment.")]
    public Transform RoundPos_ElevatorTop;
    [Tooltip("Transform representing the cartridge fully seated inside the chamber.")]
    public Transform RoundPos_Chamber;

    private bool _hasExtractedThisCycle;
    private float _slideZ_forward;
    private float _slideZ_rear;
    private FVRFirearmMovingProxyRound _cachedProxy;

    [Header("Debug Settings")]
    [Tooltip("Enables diagnostic logging to the Unity console.")]
    public bool EnableDebugLogging = false;
    [Tooltip("Speed at which the barrel returns forward under its own spring tension.")]
    public float BarrelReturnSpeed = 12.0f;
    [Tooltip("Speed at which the elevator raises the fresh cartridge.")]
    public float ElevatorLiftSpeed = 15.0f;
    [Tooltip("Speed at which the elevator drops back down after chambering.")]
    public float ElevatorDropSpeed = 15.0f;

    [Header("Feeding Parametrization")]
    [Range(0.0f, 1.0f)]
    [Tooltip("Percentage of slide rearward travel where the claws pull the cartridge backward from the magazine.")]
    public float ExtractionThreshold = 0.5f;

    public enum MarsState
    {
        LockedForward,     // Barrel forward, Elevator down
        Recoiling,         // Slide moving back, barrel locked to slide
        BarrelReturning,   // Slide held rear, barrel moving forward, then elevator raising
        SlideReturning     // Barrel home, Slide returning forward, elevator dropping
    }

    private MarsState _currentState = MarsState.LockedForward;
    private float _currentBarrelProgress = 1f;  // 1 = forward, 0 = rear
    private float _currentElevatorProgress = 0f; // 0 = down, 1 = up

    private void Awake()
    {
        if (Handgun == null)
        {
            Handgun = GetComponent<Handgun>();
        }
        if (Slide == null)
        {
            Slide = GetComponentInChildren<HandgunSlide>();
        }
    }

    private void Start()
    {
        if (Handgun == null || Slide == null)
        {
            if (EnableDebugLogging)
            {
                Debug.LogError("[MarsDebug] Critical Handgun or Slide reference missing. Disabling controller.");
            }
            // Setting enabled to false runs OnDisable, which copes with a null Handgun.
            this.enabled = false;
            return;
        }

        // Disable internal tilting barrel to prevent competing rotation transforms
        Handgun.HasTiltingBarrel = false;

        // Record slide axis limits
        if (Slide.Point_Slide_Forward != null)
        {
            _slideZ_forward = Slide.Point_Slide_Forward.localPosition.z;
        }
        else
        {
            _slideZ_forward = Slide.transform.localPosition.z;
        }

        if (Slide.Point_Slide_Rear != null)
        {
            _slideZ_rear = Slide.Point_Slide_Rear.localPosition.z;
        }
        else
        {
            // With no rear point, full travel is taken as 0.08 local units behind the forward
            // position.
            _slideZ_rear = _slideZ_forward - 0.08f;
        }
        
        // Cache the proxy round component from the chamber
        Transform proxyTrans = Handgun.transform.Find("m_proxyRound");
        if (proxyTrans != null)
        {
            _cachedProxy = proxyTrans.GetComponent<FVRFirearmMovingProxyRound>();
        }

        ResetMechanisms();
    }

    private void Update()
    {
        // Without Barrel or Elevator the state machine never advances, so ExtractRound and the
        // slide catch are never driven from here.
        if (Slide == null || Barrel == null || Elevator == null)
        {
            return;
        }

        // Current Slide Z
        float slideZ = Slide.transform.localPosition.z;
        // InverseLerp is clamped and gives 0 at forward and 1 at rear. With forward 0, rear -0.08
        // and slideZ -0.04, the result is 0.5. If both limits are equal it returns 0.
        float slideProgress = Mathf.InverseLerp(_slideZ_forward, _slideZ_rear, slideZ);

        switch (_currentState)
        {
            case MarsState.LockedForward:
                // Re-pinned every frame so other movement cannot leave the parts out of battery
                // while idle.
                Barrel.localPosition = BarrelLocalPos_Forward;
                Elevator.localPosition = ElevatorLocalPos_Down;
                _currentBarrelProgress = 1f;
                _currentElevatorProgress = 0f;

                // Detect slide starting to move rearward
                if (Slide.GetSlideSpeed() < -0.1f || slideProgress > 0.05f || Slide.CurPos > HandgunSlide.SlidePos.Forward)
                {
                    // Cleared here so each rearward stroke extracts exactly once.
                    _hasExtractedThisCycle = false;
                    TransitionToState(MarsState.Recoiling);
                }
                break;

            case MarsState.Recoiling:
                // Tie barrel's progress to slide's progress
                Barrel.localPosition = Vector3.Lerp(BarrelLocalPos_Forward, BarrelLocalPos_Rear, slideProgress);
                _currentBarrelProgress = 1f - slideProgress;

                // Trigger extraction from the magazine once the slide has gone past the configured threshold progress (default 50%)
                if (!_hasExtractedThisCycle && slideProgress >= ExtractionThreshold)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log(string.Format("[MarsDebug] Extracting cartridge backward from magazine at progress {0:F2}", slideProgress));
                    }
                    // The flag keeps this to one call per stroke, even if the slide hovers around
                    // the threshold.
                    Handgun.ExtractRound();
                    _hasExtractedThisCycle = true;
                }

                // Detect reaching full rearward limits
                if (Slide.CurPos == HandgunSlide.SlidePos.Rear || slideProgress >= 0.95f)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsDebug] Full rear recoil reached. Engaging slide catch and returning barrel forward.");
                    }
                    // The catch holds the slide rear while the barrel and elevator move. It is
                    // released only once the elevator is fully up.
                    Handgun.EngageSlideRelease();
                    _currentBarrelProgress = 0f;
                    TransitionToState(MarsState.BarrelReturning);
                }
                else if (slideProgress < 0.02f && Slide.CurPos == HandgunSlide.SlidePos.Forward)
                {
                    // Player released slide midway, return back to LockedForward
                    TransitionToState(MarsState.LockedForward);
                }
                break;

            case MarsState.BarrelReturning:
                // Barrel moves forward independently on its own spring
                _currentBarrelProgress = Mathf.MoveTowards(_currentBarrelProgress, 1f, Time.deltaTime * BarrelReturnSpeed);
                Barrel.localPosition = Vector3.Lerp(BarrelLocalPos_Rear, BarrelLocalPos_Forward, _currentBarrelProgress);

                // Barrel is fully home
                if (_currentBarrelProgress >= 1f)
                {
                    Barrel.localPosition = BarrelLocalPos_Forward;

                    // Elevator begins raising once the barrel is home
                    _currentElevatorProgress = Mathf.MoveTowards(_currentElevatorProgress, 1f, Time.deltaTime * ElevatorLiftSpeed);
                    Elevator.localPosition = Vector3.Lerp(ElevatorLocalPos_Down, ElevatorLocalPos_Up, _currentElevatorProgress);

                    // Barrel and Elevator are both fully in battery position
                    if (_currentElevatorProgress >= 1f)
                    {
                        Elevator.localPosition = ElevatorLocalPos_Up;
                        if (EnableDebugLogging)
                        {
                            Debug.Log("[MarsDebug] Barrel home and elevator raised. Tripping slide release forward.");
                        }

                        // Drop slide release to tell the slide to return forward
                        Handgun.DropSlideRelease();
                        TransitionToState(MarsState.SlideReturning);
                    }
                }
                break;

            case MarsState.SlideReturning:
                // Wait for the slide to reach forward OR slide progress falling below threshold
                if (Slide.CurPos == HandgunSlide.SlidePos.Forward || slideProgress <= 0.05f)
                {
                    // Slide is returning forward, elevator drops to receive fresh cartridges
                    _currentElevatorProgress = Mathf.MoveTowards(_currentElevatorProgress, 0f, Time.deltaTime * ElevatorDropSpeed);
                    Elevator.localPosition = Vector3.Lerp(ElevatorLocalPos_Down, ElevatorLocalPos_Up, _currentElevatorProgress);

                    if (_currentElevatorProgress <= 0f)
                    {
                        Elevator.localPosition = ElevatorLocalPos_Down;
                        TransitionToState(MarsState.LockedForward);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// LateUpdate runs after every Update, so this placement overrides the proxy position set
    /// earlier in the frame.
    /// </summary>
    private void LateUpdate()
    {
        if (Handgun == null || Slide == null)
            return;

        // Override the visual round proxy position and rotation so it sits cleanly in the elevator matching barrel/slide states
        if (RoundPos_Extraction == null || RoundPos_ElevatorTop == null || RoundPos_Chamber == null)
            return;
            
        if (Handgun.RoundPos_Magazine == null)
            return;

        // The round is moved only while the proxy holds one.
        if (_cachedProxy == null || !_cachedProxy.IsFull || _cachedProxy.ProxyRound == null)
            return;

        float slideZ = Slide.transform.localPosition.z;
        float slideProgress = Mathf.InverseLerp(_slideZ_forward, _slideZ_rear, slideZ);

        switch (_currentState)
        {
            // LockedForward has no case, so the proxy is left where other code puts it.
            case MarsState.Recoiling:
                // Sit at magazine position at start, draw backward to extraction position on elevator as slide recoils
                _cachedProxy.ProxyRound.position = Vector3.Lerp(Handgun.RoundPos_Magazine.position, RoundPos_Extraction.position, slideProgress);
                _cachedProxy.ProxyRound.rotation = Quaternion.Slerp(Handgun.RoundPos_Magazine.rotation, RoundPos_Extraction.rotation, slideProgress);
                break;

            // Elevator progress stays 0 until the barrel is home, so the round waits at the
            // extraction point while the barrel returns.
            case MarsState.BarrelReturning:
                // Ride up elevator from extraction position to top chamber position as elevator lifts
                _cachedProxy.ProxyRound.position = Vector3.Lerp(RoundPos_Extraction.position, RoundPos_ElevatorTop.position, _currentElevatorProgress);
                _cachedProxy.ProxyRound.rotation = Quaternion.Slerp(RoundPos_Extraction.rotation, RoundPos_ElevatorTop.rotation, _currentElevatorProgress);
                break;

            case MarsState.SlideReturning:
                // Cartridge in elevator slides forward into chamber cavity as slide moves forward
                // Calculate how far the slide has come forward (0 = rearward, 1 = fully forward)
                float slideForwardProgress = 1f - slideProgress;
                
                // Lerp from elevator position to chamber position as slide returns
                _cachedProxy.ProxyRound.position = Vector3.Lerp(RoundPos_ElevatorTop.position, RoundPos_Chamber.position, slideForwardProgress);
                _cachedProxy.ProxyRound.rotation = Quaternion.Slerp(RoundPos_ElevatorTop.rotation, RoundPos_Chamber.rotation, slideForwardProgress);
                break;
        }
    }

    /// <summary>
    /// Only the state changes here; each caller sets any progress values itself.
    /// </summary>
    private void TransitionToState(MarsState newState)
    {
        if (EnableDebugLogging)
        {
            Debug.Log(string.Format("[MarsDebug] State transition: {0} -> {1}", _currentState, newState));
        }
        _currentState = newState;
    }

    /// <summary>
    /// Returns to forward-and-down with a fresh cycle. A missing Barrel or Elevator is skipped.
    /// </summary>
    public void ResetMechanisms()
    {
        if (Barrel != null)
        {
            Barrel.localPosition = BarrelLocalPos_Forward;
        }
        if (Elevator != null)
        {
            Elevator.localPosition = ElevatorLocalPos_Down;
        }
        _currentState = MarsState.LockedForward;
        _currentBarrelProgress = 1f;
        _currentElevatorProgress = 0f;
        _hasExtractedThisCycle = false;
    }

    /// <summary>
    /// Dropping the catch before the reset keeps the slide from being left held rear when the cycle
    /// is abandoned.
    /// </summary>
    private void OnDisable()
    {
        // Safety drop of the slide catch if disabled or holstered
        if (Handgun != null && Handgun.IsSlideCatchEngaged())
        {
            Handgun.DropSlideRelease();
        }
        ResetMechanisms();
    }
}

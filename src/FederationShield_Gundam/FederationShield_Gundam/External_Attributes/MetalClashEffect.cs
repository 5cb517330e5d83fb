using System.Collections.Generic;
using FistVR;
using UnityEngine;

/// <summary>
/// MetalClashEffect
/// 
/// A highly configurable sword clash behavior script designed to add metal-on-metal impact effects 
/// when a melee weapon collides with a physical target. It filters collisions based on relative velocity 
/// thresholds and the physical material (MatDef) of the hit object, so that only metal targets spark.
/// 
/// ==========================================
/// HOW TO USE (UNITY MENU SETUP)
/// ==========================================
/// 1. Attachment: Attach this script as a component to the root GameObject of your melee weapon prefab 
///    that has a Rigidbody and Colliders.
/// 
/// 2. Assign Blade Colliders: Drag the specific physical blade Collider(s) into 
///    the "Blade Colliders" slot. If left empty, the script evaluates all non-trigger colliders on the object.
/// 
/// 3. Target Filtering (Optional):
///    - To lock sparks to specific materials, add their MatDef assets into 
///      the "Allowed Target Mat Defs" array.
/// 
/// 4. Velocity Thresholds:
///    - Adjust "Min Clash Velocity" to ignore light taps.
///    - Adjust "High Clash Velocity" to determine when an impact is considered a hard blow (triggers high-intensity spark/audio).
/// 
/// 5. Visual Sparks:
///    - To use the native particle engine, check "Use Vanilla Sparks" and choose Low/High magnitude scales, 
///      along with a visual spark tint color.
///    - To use your own custom prefab, uncheck "Use Vanilla Sparks", drag your ParticleSystem prefab into 
///      "Custom Spark Prefab", and set its auto-destruct Lifetime.
/// 
/// 6. Audio Playback:
///    - To use the native SM impact sounds, check "Use Vanilla Audio" and select the Impact Type and Audio Pool.
///    - To use custom sounds, uncheck "Use Vanilla Audio", assign your AudioClips to the "Custom Clash Clips" array, 
///      and adjust base volume and random pitch thresholds.
/// </summary>

// Centralizes custom clash effects (particle sparks and audio) when a weapon collides with a metal target.
[DisallowMultipleComponent]
public class MetalClashEffect : MonoBehaviour
{
    // The specific colliders on this weapon that count as the blade. If empty, all non-trigger colliders on this object are used.
    [Header("Collider Filtering")]
    [Tooltip("Specific blade colliders on this weapon. If empty, all non-trigger colliders on this object are used.")]
    public Collider[] BladeColliders;

    // Specific MatDef assets to trigger sparks on. If empty, any metal material triggers sparks.
    [Header("Target Material Filtering")]
    [Tooltip("Specific MatDef assets that are allowed to trigger clashes. If empty, any metal MatDef triggers.")]
    public MatDef[] AllowedTargetMatDefs;

    // Custom particle prefab to spawn on clash. If null or if UseVanillaSparks is true, the vanilla spark engine is utilized at the collision point.
    [Tooltip("Custom particle system prefab to spawn on clash. Overrides vanilla sparks if assigned.")]
    public GameObject CustomSparkPrefab;

    // Audio to play on clash. If empty or UseVanillaAudio is true, the native SM impact sounds are utilized.
    [Tooltip("Custom audio clips to play on clash. Overrides vanilla audio if assigned.")]
    public AudioClip[] CustomClashClips;

    // Velocity & Cooldown Controls
    [Header("Velocity Thresholds")]
    [Tooltip("Minimum collision velocity required to trigger clash effects.")]
    public float MinClashVelocity = 1.5f;

    [Tooltip("Velocity required to trigger hard impact sounds and maximum spark magnitude.")]
    public float HighClashVelocity = 4.5f;

    [Header("Cooldown")]
    [Tooltip("Cooldown in seconds between clash events to prevent multiple triggers in a single swing.")]
    public float CooldownTime = 0.08f;

    // Visual Spark Configuration
    [Header("Spark Configuration")]
    [Tooltip("If true or if no custom prefab is assigned, uses vanilla FXM sparks.")]
    public bool UseVanillaSparks = true;

    [Tooltip("Base visual magnitude when using vanilla sparks.")]
    public ImpactEffectMagnitude LowSparkMagnitude = ImpactEffectMagnitude.Small;

    [Tooltip("High-velocity visual magnitude when using vanilla sparks.")]
    public ImpactEffectMagnitude HighSparkMagnitude = ImpactEffectMagnitude.Medium;

    [Tooltip("Tint color applied to vanilla sparks.")]
    public Color VanillaSparkColor = Color.white;

    [Tooltip("Lifetime in seconds before destroying the instantiated custom spark object.")]
    public float CustomSparkLifetime = 1.0f;

    // Audio Configuration
    [Header("Audio Configuration")]
    [Tooltip("If true or if no custom clips are provided, uses Orrin's native SM impact sounds.")]
    public bool UseVanillaAudio = true;

    [Tooltip("Vanilla impact sound type to play when using native audio.")]
    public ImpactType WeaponImpactType = ImpactType.MetalMetal;

    [Tooltip("Vanilla audio pool used for impact playback.")]
    public FVRPooledAudioType AudioPool = FVRPooledAudioType.WeaponImpact_Stereo;

    [Tooltip("Maximum audible distance for vanilla clash audio.")]
    public float MaxAudioDistance = 25.0f;

    [Tooltip("Base volume multiplier for custom audio playback.")]
    [Range(0.0f, 1.0f)]
    public float CustomAudioVolume = 0.8f;

    [Tooltip("Minimum random pitch multiplier for custom audio.")]
    [Range(0.5f, 1.5f)]
    public float CustomAudioMinPitch = 0.95f;

    [Tooltip("Maximum random pitch multiplier for custom audio.")]
    [Range(0.5f, 1.5f)]
    public float CustomAudioMaxPitch = 1.05f;
    /// <summary>
    /// Filled once in Awake, so later changes to BladeColliders have no effect.
    /// </summary>
    private HashSet<Collider> m_bladeColliderSet = new HashSet<Collider>();

    private float m_cooldownTimer = 0.0f;
    private AudioSource m_audioSource;

    private void Awake()
    {
        // Null entries are skipped, so a list holding only nulls leaves the set empty and no clash
        // ever fires.
        if (BladeColliders != null && BladeColliders.Length > 0)
        {
            for (int i = 0; i < BladeColliders.Length; i++)
            {
                if (BladeColliders[i] != null)
                {
                    m_bladeColliderSet.Add(BladeColliders[i]);
                }
            }
        }
        else
        {
            // The fallback includes children and inactive colliders, but never triggers.
            Collider[] allCols = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < allCols.Length; i++)
            {
                if (!allCols[i].isTrigger) m_bladeColliderSet.Add(allCols[i]);
            }
        }

        // An existing AudioSource is used unchanged; only one added here gets 3D falloff and
        // MaxAudioDistance.
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null)
        {
            m_audioSource = gameObject.AddComponent<AudioSource>();
            m_audioSource.spatialBlend = 1.0f;
            m_audioSource.minDistance = 0.5f;
            m_audioSource.maxDistance = MaxAudioDistance;
            m_audioSource.playOnAwake = false;
        }
    }

    private void Update()
    {
        // Counted down here, so CooldownTime is measured in scaled frame time.
        if (m_cooldownTimer > 0.0f)
        {
            m_cooldownTimer -= Time.deltaTime;
        }
    }

    private void OnCollisionEnter(Collision colData)
    {
        // Check cooldown
        if (m_cooldownTimer > 0.0f) return;

        // Ensure contacts are available
        if (colData.contacts == null || colData.contacts.Length == 0) return;

        // Checks run cheapest first, so the component lookups in IsTargetValidMetal only happen
        // for hits fast enough to count.
        float relativeVelocity = colData.relativeVelocity.magnitude;
        if (relativeVelocity < MinClashVelocity) return;

        // Only the first contact is judged. If it is not on a blade collider, the whole collision
        // is ignored.
        ContactPoint contact = colData.contacts[0];

        // Check if our colliding collider is one of our assigned/valid blade colliders
        if (!m_bladeColliderSet.Contains(contact.thisCollider)) return;

        // Check if target material is metal
        if (!IsTargetValidMetal(contact.otherCollider, colData)) return;

        // Trigger Clash
        m_cooldownTimer = CooldownTime;
        // The cooldown is armed only for a confirmed blade-on-metal hit, so other hits never block
        // the next clash.
        TriggerSparks(contact.point, contact.normal, relativeVelocity);
        TriggerAudio(contact.point, relativeVelocity);
    }

    private void TriggerSparks(Vector3 point, Vector3 normal, float speed)
    {
        // Custom sparks need both the flag off and a prefab; otherwise vanilla sparks are used.
        // The prefab's forward axis is aimed along the contact normal.
        if (!UseVanillaSparks && CustomSparkPrefab != null)
        {
            // Instantiate custom spark particles
            Quaternion rot = Quaternion.LookRotation(normal);
            GameObject sparksObj = Instantiate(CustomSparkPrefab, point, rot);

            // Set auto-destruction
            Destroy(sparksObj, CustomSparkLifetime);
        }
        else
        {
            // Use the vanilla spark engine (FXM)
            // ImpactEffectType.MetalSparks = 1
            ImpactEffectMagnitude mag = LowSparkMagnitude;
            // A speed exactly at HighClashVelocity already counts as a hard hit.
            if (speed >= HighClashVelocity)
            {
                mag = HighSparkMagnitude;
            }

            // Check customization flags
            bool useCustomColor = VanillaSparkColor != Color.white;

            FXM.SpawnImpactEffect(
                point, 
                normal, 
                (int)BallisticImpactEffectType.MetalSparks, 
                mag, 
                false, 
                useCustomColor, 
                VanillaSparkColor, 
                null
            );
        }
    }

    private void TriggerAudio(Vector3 point, float speed)
    {
        if (!UseVanillaAudio && CustomClashClips != null && CustomClashClips.Length > 0)
        {
            // Play custom audio clips
            int randIdx = UnityEngine.Random.Range(0, CustomClashClips.Length);
            AudioClip clipToPlay = CustomClashClips[randIdx];
            if (clipToPlay != null)
            {
                // Adjust volume based on speed
                float normalizedSpeed = Mathf.InverseLerp(MinClashVelocity, HighClashVelocity, speed);
                float targetVol = Mathf.Lerp(0.4f, 1.0f, normalizedSpeed) * CustomAudioVolume;

                // Pitch is set on the shared source and stays until the next custom clash changes
                // it.
                m_audioSource.pitch = UnityEngine.Random.Range(CustomAudioMinPitch, CustomAudioMaxPitch);
                m_audioSource.PlayOneShot(clipToPlay, targetVol);
                return;
            }
        }

        // Play the vanilla metal weapon impact sound (also used when the picked custom clip is missing)
        AudioImpactIntensity intensity = AudioImpactIntensity.Medium;
        if (speed >= HighClashVelocity)
        {
            intensity = AudioImpactIntensity.Hard;
        }

        // Played at the contact point through the pool, not through m_audioSource.
        SM.PlayImpactSound(
            WeaponImpactType, 
            MatSoundType.Metal, 
            intensity, 
            point, 
            AudioPool, 
            MaxAudioDistance
        );
    }

    private bool IsTargetValidMetal(Collider otherCollider, Collision col)
    {
        // The PMat is looked for on the hit collider, then on the other object's rigidbody.
        PMat pmat = otherCollider.GetComponent<PMat>();
        if (pmat == null && col.collider.attachedRigidbody != null)
        {
            pmat = col.collider.attachedRigidbody.GetComponent<PMat>();
        }

        if (pmat == null || pmat.MatDef == null)
        {
            // Fallback: Check shared material name of PhysicMaterial as well
            if (otherCollider.sharedMaterial != null && (AllowedTargetMatDefs == null || AllowedTargetMatDefs.Length == 0))
            {
                return otherCollider.sharedMaterial.name.IndexOf("Metal", System.StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return false;
        }

        MatDef targetDef = pmat.MatDef;

        // Filtering by the exact MatDef assets if assigned
        if (AllowedTargetMatDefs != null && AllowedTargetMatDefs.Length > 0)
        {
            // Exact asset match. An allow list replaces the metal category checks entirely.
            for (int i = 0; i < AllowedTargetMatDefs.Length; i++)
            {
                if (AllowedTargetMatDefs[i] == targetDef) return true;
            }
            return false;
        }

        // General category filter (any target matching metal categories)
        if (targetDef.SoundType == MatSoundType.Metal || targetDef.SoundType == MatSoundType.HighMetal)
        {
            return true;
        }

        // Also allow if it's connected to metal ballistic impacts
        if (targetDef.ImpactEffectType == BallisticImpactEffectType.MetalSparks)
        {
            return true;
        }

        return false;
    }
}

// Stand-in for the game's assembly (FistVR): only what src/ calls.
// Game: managers (GM, SM, FXM, AM), player body, scene settings, movement, audio and material types, enums.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class GM : MonoBehaviour
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRSceneSettings CurrentSceneSettings;
        public static FVRMovementManager CurrentMovementManager;
    }

    public static class SM
    {
        /// <summary>
        /// This stub plays nothing and always returns null, while the game plays the clip set at
        /// pos and returns the pooled audio source it used, so callers here must cope with a null
        /// source.
        /// </summary>
        public static FVRPooledAudioSource PlayCoreSound(FVRPooledAudioType type, AudioEvent ClipSet, Vector3 pos) { return null; }

        public static void PlayGenericSound(AudioEvent ClipSet, Vector3 pos) { }

        public static void PlayImpactSound(ImpactType impactType, MatSoundType soundType, AudioImpactIntensity intensity, Vector3 pos, FVRPooledAudioType type, float distLimit) { }
    }

    public static class FXM
    {
        /// <summary>
        /// Muzzle flashes and impact effects are empty bodies in this stub, so nothing is shown,
        /// whereas the game spawns the flash or effect at the given point.
        /// </summary>
        public static void InitiateMuzzleFlash(Vector3 pos, Vector3 dir, float intensity, Color col, float range) { }

        public static void SpawnImpactEffect(Vector3 point, Vector3 normal, int impactEffectType, ImpactEffectMagnitude magnitude, bool forwardBack, bool useColor, Color color, Transform parent) { }
    }

    public class AM : MonoBehaviour
    {
        public static Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRObject>> STypeDic = new Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRObject>>();

        public static FVRObject GetRoundSelfPrefab(FireArmRoundType rType, FireArmRoundClass rClass)
        {
            Dictionary<FireArmRoundType, Dictionary<FireArmRoundClass, FVRObject>> d = STypeDic;
            Dictionary<FireArmRoundClass, FVRObject> byClass;
            FVRObject o;
            if (d != null && d.TryGetValue(rType, out byClass) && byClass != null && byClass.TryGetValue(rClass, out o)) return o;
            return null;
        }
    }

    public class FVRObject
    {
        public GameObject m_prefab;

        public GameObject GetGameObject() { return m_prefab; }
    }

    public class AIEntity : MonoBehaviour
    {
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public List<AIEntity> PlayerEntities = new List<AIEntity>();
        public int m_playerIFF;

        public int GetPlayerIFF() { return m_playerIFF; }
    }

    public class FVRSceneSettings : MonoBehaviour
    {
        public delegate void PerceiveableSound(float loudness, float maxDistanceHeard, Vector3 pos, int iff, AIEntity source);

        // The AI that listens (in the game, each Sosig) subscribes here.
        public event PerceiveableSound PerceiveableSoundEvent;

        public void OnPerceiveableSound(float loudness, float maxDistanceHeard, Vector3 pos, int iff, AIEntity source)
        {
            if (PerceiveableSoundEvent != null) PerceiveableSoundEvent(loudness, maxDistanceHeard, pos, iff, source);
        }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public FVRViveHand[] Hands = new FVRViveHand[0];
        public Vector3 m_filteredVel;

        public Vector3 GetFilteredVel() { return m_filteredVel; }
    }

    [Serializable]
    public class AudioEvent
    {
    }

    public class FVRPooledAudioSource : MonoBehaviour
    {
    }

    public class FVRFirearmAudioSet
    {
        public AudioEvent MagazineInsertRound;
    }

    public class FVRFireArmRecoilProfile
    {
    }

    public class MatDef
    {
        public MatSoundType SoundType;
        public BallisticImpactEffectType ImpactEffectType;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ReadOnlyAttribute : Attribute
    {
    }

    public class PMat : MonoBehaviour
    {
        public MatDef MatDef;
    }

    public enum FirearmAudioEventType
    {
        BoltRelease,
        HandleUp,
        HandleDown,
        HandleBack,
        HandleBackEmpty,
        HandleForward,
        HandleForwardEmpty,
        CatchOnSlide,
        TriggerReset,
        Safety,
        FireSelector,
        BreachOpen,
        BreachClose,
        BipodOpen,
        BipodClosed
    }

    public enum FVRPooledAudioType
    {
        Generic,
        GunShot,
        GunTail,
        GunMech,
        GunHand,
        GenericClose,
        UIChirp,
        Casings,
        Impacts,
        EnvironmentInteractions,
        GeneralFirearmAudio,
        WeaponImpact_Stereo
    }

    public enum FireArmRoundType
    {
        a22_LR,
        a9_19_Parabellum,
        a45_ACP,
        a762_25_Tokarev,
        a357_Magnum,
        a45_LongColt,
        a41_Short,
        a792_57_Mauser,
        a762_54_Mosin,
        a3030_Winchester,
        a12g_Shotgun,
        aFlare
    }

    public enum FireArmRoundClass
    {
        FMJ,
        JHP,
        AP,
        Tracer,
        Incendiary,
        Buckshot,
        Slug
    }

    public enum ImpactEffectMagnitude
    {
        Small,
        Medium,
        Large
    }

    public enum BallisticImpactEffectType
    {
        Generic = 0,
        MetalSparks = 1
    }

    public enum ImpactType
    {
        Generic,
        MetalMetal
    }

    public enum AudioImpactIntensity
    {
        Light,
        Medium,
        Hard
    }

    public enum MatSoundType
    {
        None,
        Metal,
        HighMetal,
        Wood,
        Meat
    }
}

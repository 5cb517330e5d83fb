// Stand-in for the game's assembly (FistVR): only what src/ calls.
// Sosigs and damage: Sosig, SosigLink, Damage, IFVRDamageable.
using UnityEngine;

namespace FistVR
{
    public class Damage
    {
        public enum DamageClass { Abstract, Projectile, Explosive, Melee, Environment }

        public DamageClass Class;
        public float Dam_Blunt;
        public float Dam_Cutting;
        public float Dam_TotalKinetic;
        public int Source_IFF;
        public Vector3 point;
        public Vector3 hitNormal;
        public Vector3 strikeDir;
        public Vector3 edgeNormal;
        public float damageSize;
    }

    public interface IFVRDamageable
    {
        void Damage(Damage d);
    }

    public class Sosig : MonoBehaviour
    {
        public bool CanBeSevered;
        public bool CanBeKnockedOut;
        // What the last reaction of each kind was given (amount or seconds); the game's reactions are not modelled.
        public float m_shudderAmount;
        public float m_staggerTime;
        public float m_concussTime;
        public float m_stunTime;
        public float m_unconsciousTime;

        private float m_maxUnconsciousTime;

        public void Shudder(float f) { m_shudderAmount = f; }

        public void Stagger(float f) { m_staggerTime = f; }

        public void Concuss(float f) { m_concussTime = f; }

        public void Stun(float f) { m_stunTime = f; }

        public void KnockUnconscious(float f) { m_unconsciousTime = f; }

        public void SpawnLargeMustardBurst(Vector3 point, Vector3 dir) { }
    }

    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        public enum SosigBodyPart { Head, Torso, UpperLink, LowerLink }

        public Sosig S;
        public SosigBodyPart BodyPart;
        public CharacterJoint J;
        // The last damage taken, and whether the link was blown apart or cut off (no gibs, no joint breaking).
        public Damage m_lastDamage;
        public bool m_isExploded;
        public bool m_isJointSevered;

        public void Damage(Damage d) { m_lastDamage = d; }

        public void LinkExplodes(Damage.DamageClass damClass) { m_isExploded = true; }

        public void SeverJoint(Damage.DamageClass damClass, bool isPullApart) { m_isJointSevered = true; }
    }
}

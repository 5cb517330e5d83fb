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

        private float m_maxUnconsciousTime;

        public void Shudder(float f) { }

        public void Stagger(float f) { }

        public void Concuss(float f) { }

        public void Stun(float f) { }

        public void KnockUnconscious(float f) { }

        public void SpawnLargeMustardBurst(Vector3 point, Vector3 dir) { }
    }

    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        public enum SosigBodyPart { Head, Torso, UpperLink, LowerLink }

        public Sosig S;
        public SosigBodyPart BodyPart;
        public CharacterJoint J;

        public void Damage(Damage d) { }

        public void LinkExplodes(Damage.DamageClass damClass) { }

        public void SeverJoint(Damage.DamageClass damClass, bool isPullApart) { }
    }
}

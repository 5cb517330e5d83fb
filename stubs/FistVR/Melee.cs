// Stand-in for the game's assembly (FistVR): only what src/ calls.
// Melee: the melee parameters of a physical object.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class MeleeParams
    {
        public bool IsMeleeWeapon;
        public bool CanNewStab;
        public float StabAngularThreshold;
        public float StabVelocityRequirement;
        public bool UsesSweepTesting;
        public bool DoesCyclePosePoints;
        public Transform[] PosePoints = new Transform[0];
        public int m_poseIndex;
        public List<Transform> HighDamageVectors = new List<Transform>();
        public Vector3 BaseDamageBCP;
        public Vector3 HighDamageBCP;
        public Transform EndPoint;
        public Transform StabDirection;
        public bool m_isJointedToObject;
        public SosigLink m_stabbedLink;

        public int PoseIndex { get { return m_poseIndex; } }

        public bool IsJointedToObject { get { return m_isJointedToObject; } set { m_isJointedToObject = value; } }

        public SosigLink GetStabLink() { return m_stabbedLink; }

        public void DeJoint()
        {
            m_isJointedToObject = false;
            m_stabbedLink = null;
        }
    }
}

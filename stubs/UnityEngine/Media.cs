// Stand-in for the Unity engine: only what src/ calls.
// Audio, particles, materials, renderers and gizmos: they hold their fields; playing,
// emitting and drawing do nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Here isPlaying stays true until Stop is called, even with no clip set; in Unity it turns
        /// false once a non-looping clip finishes.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public class ParticleSystem : Component
    {
        internal MinMaxCurve m_rateOverTime = new MinMaxCurve(10f);

        public EmissionModule emission { get { return new EmissionModule(this); } }

        public void Emit(EmitParams emitParams, int count) { }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            internal MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
        }

        // Writes through to its system, as in Unity.
        public struct EmissionModule
        {
            readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public MinMaxCurve rateOverTime
            {
                get { return m_system.m_rateOverTime; }
                set { m_system.m_rateOverTime = value; }
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();

        public void SetVector(string name, Vector4 value) { m_vectors[name] = value; }
        public Vector4 GetVector(string name)
        {
            Vector4 v;
            return m_vectors.TryGetValue(name, out v) ? v : new Vector4();
        }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Material[] materials { get { return m_materials; } set { m_materials = value; } }
        public Material material
        {
            // This stub returns the stored first material itself, creating one only when the array
            // is empty; Unity's getter instead gives a per-renderer copy of the first shared
            // material.
            get
            {
                if (m_materials.Length == 0) m_materials = new Material[] { new Material() };
                return m_materials[0];
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}

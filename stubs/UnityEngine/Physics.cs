// Stand-in for the Unity engine: only what src/ calls.
// Physics without simulation: colliders, rigidbodies, joints, and queries that answer from the
// enabled colliders' world shapes (BoxCollider as an oriented box, SphereCollider as a sphere).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class PhysicMaterial : Object
    {
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
    }

    // A collider's shape in world space: an oriented box (half extents) or a sphere.
    internal struct Shape
    {
        public bool isSphere;
        public Vector3 center;
        public Quaternion rotation;
        public Vector3 half;
        public float radius;

        public Vector3 Axis(int i) { return rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward); }
        public float Half(int i) { return i == 0 ? half.x : i == 1 ? half.y : half.z; }

        public Vector3 ClosestPoint(Vector3 p)
        {
            if (isSphere)
            {
                Vector3 d = p - center;
                return d.magnitude <= radius ? p : center + d.normalized * radius;
            }
            Vector3 l = Quaternion.Inverse(rotation) * (p - center);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return center + rotation * l;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        internal virtual Shape WorldShape()
        {
            return new Shape { center = transform.position, rotation = transform.rotation };
        }

        public Bounds bounds
        {
            get
            {
                // The bounds are computed even for a disabled collider or an inactive object;
                // Unity returns an empty bounding box in those cases.
                Shape s = WorldShape();
                if (s.isSphere) return new Bounds(s.center, Vector3.one * (2f * s.radius));
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = s.Axis(i) * s.Half(i);
                    e += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
                }
                return new Bounds(s.center, e * 2f);
            }
        }

        public Vector3 ClosestPoint(Vector3 position) { return WorldShape().ClosestPoint(position); }

        internal static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Shape WorldShape()
        {
            return new Shape
            {
                center = transform.TransformPoint(center),
                rotation = transform.rotation,
                half = Vector3.Scale(Abs(transform.lossyScale), size) * 0.5f
            };
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Shape WorldShape()
        {
            Vector3 s = Abs(transform.lossyScale);
            return new Shape
            {
                isSphere = true,
                center = transform.TransformPoint(center),
                rotation = transform.rotation,
                radius = radius * Math.Max(s.x, Math.Max(s.y, s.z))
            };
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// A fixed default here; Unity computes the tensor from the attached colliders and the mass
        /// unless a script sets it.
        /// </summary>
        public Vector3 inertiaTensor { get; set; } = Vector3.one;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // Force: v += F/m*dt; Acceleration: v += F*dt; Impulse: v += F/m; VelocityChange: v += F.
        static Vector3 Change(Vector3 f, ForceMode mode, Vector3 invMass)
        {
            switch (mode)
            {
                case ForceMode.Force: return Vector3.Scale(f, invMass) * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return Vector3.Scale(f, invMass);
                default: return f;
            }
        }

        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            // Velocity changes at once here and nothing moves the body by it; Unity accumulates
            // forces and applies them in the next physics step, so velocity read right after the
            // call is unchanged there.
            velocity += Change(force, mode, Vector3.one / mass);
        }

        // Torque acts through the diagonal inertiaTensor in the body's frame.
        public void AddTorque(Vector3 torque) { AddTorque(torque, ForceMode.Force); }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            Quaternion r = rotation;
            Vector3 it = inertiaTensor;
            Vector3 inv = new Vector3(it.x == 0f ? 0f : 1f / it.x, it.y == 0f ? 0f : 1f / it.y, it.z == 0f ? 0f : 1f / it.z);
            // angularVelocity is not limited by maxAngularVelocity here, and inertiaTensor is
            // taken along the body's own axes; Unity clamps the angular speed to that limit.
            angularVelocity += r * Change(Quaternion.Inverse(r) * torque, mode, inv);
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool enableCollision { get; set; }
    }

    public class FixedJoint : Joint
    {
    }

    public class CharacterJoint : Joint
    {
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider thisCollider;
        public Collider otherCollider;
    }

    // Made by the host with the fields set.
    public class Collision
    {
        public Collider collider;
        public ContactPoint[] contacts = new ContactPoint[0];
        public Vector3 relativeVelocity;
        public Vector3 impulse;
        public Rigidbody rigidbody { get { return collider == null ? null : collider.attachedRigidbody; } }
        public Transform transform { get { return collider == null ? null : collider.transform; } }
        public GameObject gameObject { get { return collider == null ? null : collider.gameObject; } }
    }

    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        // Unity's built-in layers and the game's layers that the scripts name, at fixed indices.
        static readonly string[] s_names = MakeNames();
        static string[] MakeNames()
        {
            string[] n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "Interactable"; n[9] = "NoCol";
            return n;
        }

        public static int NameToLayer(string layerName) { return Array.IndexOf(s_names, layerName); }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);

        static readonly HashSet<KeyValuePair<Collider, Collider>> s_ignored = new HashSet<KeyValuePair<Collider, Collider>>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            var a = new KeyValuePair<Collider, Collider>(collider1, collider2);
            var b = new KeyValuePair<Collider, Collider>(collider2, collider1);
            if (ignore) { s_ignored.Add(a); s_ignored.Add(b); }
            else { s_ignored.Remove(a); s_ignored.Remove(b); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return s_ignored.Contains(new KeyValuePair<Collider, Collider>(collider1, collider2));
        }

        // Enabled colliders on objects active in hierarchy, in the layer mask, triggers as asked.
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal counts as Collide here, which matches Unity only while its
            // queriesHitTriggers setting is left at true.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            List<Collider> list = new List<Collider>();
            foreach (GameObject go in GameObject.s_all)
            {
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                {
                    Collider col = c as Collider;
                    if (col != null && col.enabled && (triggers || !col.isTrigger)) list.Add(col);
                }
            }
            return list;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Shape box = new Shape { center = center, rotation = orientation, half = halfExtents };
            int n = 0;
            foreach (Collider c in Candidates(mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (Overlaps(box, c.WorldShape())) results[n++] = c;
            }
            return n;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = new RaycastHit();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            Shape sphere = new Shape { isSphere = true, center = origin, rotation = Quaternion.identity, radius = radius };
            float best = float.PositiveInfinity;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Shape s = c.WorldShape();
                if (Overlaps(sphere, s)) continue; // as in Unity: colliders overlapping at the start are not hit
                float t = SweepDistance(origin, d, radius, s);
                if (t < 0f || t > maxDistance || t >= best) continue;
                best = t;
                Vector3 at = origin + d * t;
                Vector3 p = s.ClosestPoint(at);
                Vector3 nrm = (at - p).normalized;
                hitInfo.collider = c;
                hitInfo.point = p;
                hitInfo.normal = nrm == Vector3.zero ? -d : nrm;
                hitInfo.distance = t;
            }
            return hitInfo.collider != null;
        }

        // Distance along the ray at which a sphere of radius r first touches the shape (the box
        // is widened by r: a plain approximation at its edges), or -1.
        static float SweepDistance(Vector3 o, Vector3 d, float r, Shape s)
        {
            if (s.isSphere)
            {
                float R = s.radius + r;
                Vector3 m = o - s.center;
                float b = Vector3.Dot(m, d), c = m.sqrMagnitude - R * R;
                float disc = b * b - c;
                if (disc < 0f) return -1f;
                float t = -b - (float)Math.Sqrt(disc);
                return t >= 0f ? t : -1f;
            }
            Quaternion inv = Quaternion.Inverse(s.rotation);
            Vector3 lo = inv * (o - s.center), ld = inv * d;
            float tmin = 0f, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float h = s.Half(i) + r;
                float oi = i == 0 ? lo.x : i == 1 ? lo.y : lo.z;
                float di = i == 0 ? ld.x : i == 1 ? ld.y : ld.z;
                if (Math.Abs(di) < 1e-9f) { if (oi < -h || oi > h) return -1f; continue; }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            return tmin;
        }

        static bool Overlaps(Shape a, Shape b)
        {
            if (a.isSphere && b.isSphere) return (a.center - b.center).magnitude <= a.radius + b.radius;
            if (a.isSphere) return (b.ClosestPoint(a.center) - a.center).magnitude <= a.radius;
            if (b.isSphere) return (a.ClosestPoint(b.center) - b.center).magnitude <= b.radius;
            // separating axis test of two oriented boxes
            Vector3 T = b.center - a.center;
            List<Vector3> axes = new List<Vector3>();
            for (int i = 0; i < 3; i++) { axes.Add(a.Axis(i)); axes.Add(b.Axis(i)); }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    axes.Add(Vector3.Cross(a.Axis(i), b.Axis(j)));
            foreach (Vector3 L in axes)
            {
                if (L.sqrMagnitude < 1e-10f) continue;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += a.Half(i) * Math.Abs(Vector3.Dot(a.Axis(i), L));
                    rb += b.Half(i) * Math.Abs(Vector3.Dot(b.Axis(i), L));
                }
                if (Math.Abs(Vector3.Dot(T, L)) > ra + rb) return false;
            }
            return true;
        }
    }
}

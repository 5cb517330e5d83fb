// Stand-in for the Unity engine: only what src/ calls.
// The object model: Object, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        string m_name = "";
        internal bool m_destroyed;

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string value) { m_name = value; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // A destroyed object compares equal to null and is false as a bool.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_destroyed;
            bool bn = ReferenceEquals(b, null) || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        /// <summary>
        /// With no delay the object is destroyed at once here, so it compares equal to null right
        /// after the call; Unity defers the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        // Destroy happens at once; with a delay it happens when Time.time reaches it.
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { s_delayed.Add(new KeyValuePair<float, Object>(Time.time + t, obj)); return; }
            GameObject go = obj as GameObject;
            if (go != null) { DestroyGameObject(go, true); return; }
            Component c = obj as Component;
            if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            if (c != null) { DestroyComponent(c); return; }
            obj.m_destroyed = true;
        }

        static readonly List<KeyValuePair<float, Object>> s_delayed = new List<KeyValuePair<float, Object>>();

        internal static void RunDelayedDestroys()
        {
            for (int i = 0; i < s_delayed.Count; i++)
            {
                if (s_delayed[i].Key > Time.time) continue;
                Object o = s_delayed[i].Value;
                s_delayed.RemoveAt(i--);
                Destroy(o);
            }
        }

        static void DestroyComponent(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                if (mb.m_onEnableCalled) { mb.m_onEnableCalled = false; MonoBehaviour.DeliverMessage(mb, "OnDisable"); }
                if (mb.m_awoken) MonoBehaviour.DeliverMessage(mb, "OnDestroy");
            }
            if (c.gameObject != null) c.gameObject.m_components.Remove(c);
            c.m_destroyed = true;
        }

        static void DestroyGameObject(GameObject go, bool detach)
        {
            if (go.m_destroyed) return;
            foreach (Component c in go.m_components.ToArray())
                if (!(c is Transform)) DestroyComponent(c);
            foreach (Transform child in go.transform.m_children.ToArray())
                DestroyGameObject(child.gameObject, false);
            if (detach && go.transform.m_parent != null) go.transform.m_parent.m_children.Remove(go.transform);
            go.transform.m_destroyed = true;
            go.m_destroyed = true;
            GameObject.s_all.Remove(go);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, position, rotation);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T) found.Add((T)(object)go);
                foreach (Component c in go.m_components)
                    if (c is T) found.Add((T)(object)c);
            }
            return found.ToArray();
        }

        // ---- cloning: a GameObject with its children and components; references inside
        // the cloned hierarchy point to the clones, serialized fields are copied as Unity does.
        static Object Clone(Object original, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject;
            if (srcRoot == null && original is Component) srcRoot = ((Component)original).gameObject;
            if (srcRoot == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CloneStructure(srcRoot, null, map);
            root.name = srcRoot.name + "(Clone)";
            root.transform.m_localPosition = position.HasValue ? position.Value : srcRoot.transform.position;
            root.transform.m_localRotation = position.HasValue ? rotation : srcRoot.transform.rotation;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component && !(pair.Key is Transform))
                    CopyComponentFields((Component)pair.Key, (Component)pair.Value, map);
            if (root.activeInHierarchy) GameObject.Activate(root);
            return map[original];
        }

        static GameObject CloneStructure(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.name);
            go.m_activeSelf = src.m_activeSelf;
            go.m_layer = src.m_layer;
            go.tag = src.tag;
            Transform t = go.transform, st = src.transform;
            t.m_localPosition = st.m_localPosition;
            t.m_localRotation = st.m_localRotation;
            t.m_localScale = st.m_localScale;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            map[src] = go;
            map[st] = t;
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                Component nc = (Component)New(c.GetType());
                nc.m_gameObject = go;
                go.m_components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in st.m_children)
                CloneStructure(child.gameObject, t, map);
            return go;
        }

        static void CopyComponentFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            Behaviour sb = src as Behaviour;
            if (sb != null) ((Behaviour)dst).m_enabled = sb.m_enabled;
            for (Type t = src.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engineType) f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                    else if (IsSerialized(f)) f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
                }
            }
        }

        // Unity's rule: public or [SerializeField], not [NonSerialized], of a type it serializes.
        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && SerializableType(f.FieldType);
        }

        static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && SerializableType(t.GetGenericArguments()[0]);
            if (t.Assembly == typeof(Object).Assembly) return t.IsValueType;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly
                && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object New(Type t)
        {
            if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null value stays null in the copy; Unity's serialization gives a null field of a
            // serializable class type a fresh default instance instead.
            if (v == null) return null;
            Object o = v as Object;
            if (o != null)
            {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : o;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 7) return v;
            Array arr = v as Array;
            if (arr != null)
            {
                Array na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if (t.Assembly == typeof(Object).Assembly || !SerializableType(t)) return v;
            // The copy is made with the value's runtime type; Unity's default serialization uses
            // the field's declared type, so a derived instance held in a base-typed field comes
            // out as the base type there.
            object copy = t.IsValueType ? v : New(t);
            for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal int m_layer;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag has not been defined in
        /// its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public int layer
        {
            get { return m_layer; }
            set
            {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                m_layer = value;
            }
        }

        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Activate(this);
            else if (was && !now) Deactivate(this);
        }

        // Awake (once) and OnEnable on the behaviours of an object that just became active in
        // hierarchy, then on its active children.
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || mb.m_destroyed || !go.activeInHierarchy) continue;
                mb.AwakeAndEnable();
            }
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf && go.activeInHierarchy) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && mb.m_onEnableCalled) { mb.m_onEnableCalled = false; MonoBehaviour.DeliverMessage(mb, "OnDisable"); }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) Deactivate(child.gameObject);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && activeInHierarchy) mb.AwakeAndEnable();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T) return (T)(object)c;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in m_components)
                if (c is T) list.Add((T)(object)c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
                if (c is T) list.Add((T)(object)c);
            foreach (Transform child in go.transform.m_children)
                CollectInChildren(child.gameObject, includeInactive, list);
        }

        // As in Unity 5: only objects active in hierarchy are searched.
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null); }
        public void SendMessage(string methodName, object value)
        {
            if (!activeInHierarchy) return;
            object[] args = value == null ? new object[0] : new object[] { value };
            // A message that no behaviour has a method for is dropped silently here; Unity's
            // SendMessage logs an error in that case by default.
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour) MonoBehaviour.DeliverMessage(c, methodName, args);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject == null ? null : m_gameObject.transform; } }

        internal override string GetName() { return m_gameObject == null ? base.GetName() : m_gameObject.name; }
        internal override void SetName(string value) { if (m_gameObject == null) base.SetName(value); else m_gameObject.name = value; }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        public void SendMessage(string methodName) { m_gameObject.SendMessage(methodName, null); }
        public void SendMessage(string methodName, object value) { m_gameObject.SendMessage(methodName, value); }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                MonoBehaviour mb = this as MonoBehaviour;
                if (mb == null || !mb.m_awoken || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
                if (value && !mb.m_onEnableCalled) { mb.m_onEnableCalled = true; MonoBehaviour.DeliverMessage(mb, "OnEnable"); }
                else if (!value && mb.m_onEnableCalled) { mb.m_onEnableCalled = false; MonoBehaviour.DeliverMessage(mb, "OnDisable"); }
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy; } }
    }

    // Declares no Awake/Start/Update/...: the engine calls them by name, whatever their access.
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_onEnableCalled;

        internal void AwakeAndEnable()
        {
            if (!m_awoken) { m_awoken = true; DeliverMessage(this, "Awake"); }
            if (m_enabled && !m_onEnableCalled && !m_destroyed && m_gameObject.activeInHierarchy)
            {
                m_onEnableCalled = true;
                DeliverMessage(this, "OnEnable");
            }
        }

        static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        // Calls the instance method of that name (public or not, declared on the type or a base)
        // on one behaviour. Returns whether a method was found. A method declared without
        // parameters is also called when arguments are given (as Unity does for OnTriggerEnter etc.).
        public static bool DeliverMessage(Component c, string name, params object[] args)
        {
            if (c == null) return false;
            if (args == null) args = new object[0];
            MethodInfo m = FindMethod(c.GetType(), name, args);
            if (m == null && args.Length > 0) { args = new object[0]; m = FindMethod(c.GetType(), name, args); }
            if (m == null) return false;
            // An exception from the called method propagates to the caller here, with its original
            // stack trace; Unity logs exceptions thrown from its message callbacks and carries on.
            try { m.Invoke(c, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return true;
        }

        static MethodInfo FindMethod(Type type, string name, object[] args)
        {
            string key = type.AssemblyQualifiedName + ":" + name + ":" + args.Length;
            MethodInfo found;
            if (s_methods.TryGetValue(key, out found) && (found == null || Accepts(found, args))) return found;
            found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && !m.IsGenericMethodDefinition && Accepts(m, args)) { found = m; break; }
            s_methods[key] = found;
            return found;
        }

        static bool Accepts(MethodInfo m, object[] args)
        {
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
            {
                if (args[i] == null) { if (ps[i].ParameterType.IsValueType) return false; }
                else if (!ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }
    }
}

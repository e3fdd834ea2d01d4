// Stand-in for the game engine's Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject (UnityEngine); not the engine, just enough for the plug-ins to run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        static readonly List<Object> s_doomed = new List<Object>();   // destroyed, gone at the end of the frame
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static int s_nextId;
        internal int m_id;
        internal bool m_destroyed;
        internal string m_name = "";

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            m_id = ++s_nextId;
            m_destroyed = false;
            s_live.Add(this);
        }

        public string name
        {
            get { return this is Component c && c.m_gameObject != null ? c.m_gameObject.m_name : m_name; }
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.m_name = value; else m_name = value; }
        }

        public int GetInstanceID()
        {
            return m_id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !this;
        }

        public override int GetHashCode()
        {
            return m_id;
        }

        static bool IsNull(Object o)
        {
            return (object)o == null || o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // The object still answers as alive until the end of the frame's update loop (EngineLoop);
        // what is destroyed between frames goes before the next one starts.
        public static void Destroy(Object obj)
        {
            // A Transform is accepted here and then silently dropped at the end of the frame.
            // Unity refuses to destroy a Transform and logs an error.
            if (!IsNull(obj) && !s_doomed.Contains(obj)) s_doomed.Add(obj);
        }

        // The end of the frame: what was destroyed goes, and so does what its OnDestroy destroys.
        internal static void DestroyDoomed()
        {
            while (s_doomed.Count > 0)
            {
                Object obj = s_doomed[0];
                s_doomed.RemoveAt(0);
                Remove(obj);
            }
        }

        static void Remove(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                DestroyTree(go, go.activeInHierarchy);
                go.transform.SetParent(null, true);
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c.m_gameObject.activeInHierarchy && c is Behaviour) SendMessage(c, "OnDisable");
                if (c.m_awoken) SendMessage(c, "OnDestroy");
                c.m_gameObject.m_components.Remove(c);
                c.Kill();
            }
            else if (!(obj is Transform))
            {
                // A ScriptableObject destroyed here gets neither OnDisable nor OnDestroy. Unity
                // sends both.
                obj.Kill();
            }
        }

        static void DestroyTree(GameObject go, bool active)
        {
            foreach (Transform child in go.transform.m_children.ToArray()) DestroyTree(child.gameObject, active && child.gameObject.m_activeSelf);
            foreach (Component c in go.m_components.ToArray())
            {
                if (active && c is Behaviour) SendMessage(c, "OnDisable");
                if (c.m_awoken) SendMessage(c, "OnDestroy");
                c.Kill();
            }
            go.Kill();
        }

        internal void Kill()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>
        /// Does nothing here. Unity marks the target's root so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> r = new List<T>();
            foreach (Object o in s_live.ToArray()) if (o is T t && Enabled(o)) r.Add(t);
            return r.ToArray();
        }

        static bool Enabled(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.m_gameObject.activeInHierarchy && c.IsEnabled;
            return true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, true, new Pose(position, rotation));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, true, new Pose(position, rotation));
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Clone(original, parent, worldPositionStays, null);
        }

        internal struct Pose
        {
            public Vector3 p;
            public Quaternion r;

            public Pose(Vector3 p, Quaternion r)
            {
                this.p = p;
                this.r = r;
            }
        }

        static Object Clone(Object original, Transform parent, bool worldStays, Pose? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.m_gameObject;
            if (root == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(root, map);
            clone.m_name = root.m_name + "(Clone)";
            foreach (Object o in map.Values)
            {
                if (o is Component c && !(c is Transform)) Remap(c, map);
            }
            Transform t = clone.transform;
            if (pose.HasValue)
            {
                t.SetParent(parent, false);
                t.position = pose.Value.p;
                t.rotation = pose.Value.r;
            }
            else
            {
                t.localPosition = root.transform.position;
                t.localRotation = root.transform.rotation;
                t.SetParent(parent, worldStays);
            }
            clone.Wake();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.m_name);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, including private fields that Unity would
                // not serialize. Reference-type fields stay shared with the original unless they
                // are Object references, arrays of Objects or lists of Objects, which Remap
                // replaces. Unity copies only serialized fields and leaves the rest at their
                // initial values.
                Component n = (Component)c.MemberwiseClone();
                n.Register();
                n.m_gameObject = go;
                n.m_awoken = false;
                n.m_started = false;
                go.m_components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in src.transform.m_children)
            {
                GameObject k = CloneTree(child.gameObject, map);
                k.transform.m_parent = go.transform;
                go.transform.m_children.Add(k.transform);
            }
            return go;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        Array b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++) if (b.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) b.SetValue(m, i);
                        f.SetValue(c, b);
                    }
                    else if (v is IList l && !(v is Array) && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        IList b = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in l) b.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                        f.SetValue(c, b);
                    }
                }
            }
        }

        internal static MethodInfo Message(Type type, string message)
        {
            lock (s_messages)
            {
                if (!s_messages.TryGetValue((type, message), out MethodInfo m))
                {
                    for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    {
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    s_messages[(type, message)] = m;
                }
                return m;
            }
        }

        internal static void SendMessage(Object c, string message)
        {
            if (!(c is MonoBehaviour) && !(c is ScriptableObject)) return;
            MethodInfo m = Message(c.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        readonly Transform m_transform;

        public GameObject(string name)
        {
            m_name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (!was && activeInHierarchy) Wake();
            else if (was && !activeInHierarchy) Sleep();
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (!c.m_awoken)
                {
                    c.m_awoken = true;
                    SendMessage(c, "Awake");
                }
                if (c is Behaviour && !c.m_destroyed) SendMessage(c, "OnEnable");
            }
            foreach (Transform t in m_transform.m_children.ToArray()) t.gameObject.Wake();
        }

        void Sleep()
        {
            foreach (Component c in m_components.ToArray()) if (c is Behaviour) SendMessage(c, "OnDisable");
            foreach (Transform t in m_transform.m_children.ToArray()) if (t.gameObject.m_activeSelf) t.gameObject.Sleep();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy)
            {
                c.m_awoken = true;
                SendMessage(c, "Awake");
                if (c is Behaviour && !c.m_destroyed) SendMessage(c, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default(T);
        }


        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T c = GetComponent<T>();
            foreach (Transform k in m_transform.m_children)
            {
                if (c != null) break;
                c = k.gameObject.GetComponentInChildren<T>(includeInactive);
            }
            return c;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        internal virtual bool IsEnabled => true;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    /// <summary>
    /// There is no enabled switch here, so every Behaviour counts as enabled in FindObjectsOfType
    /// and gets OnEnable whenever its GameObject wakes. Unity's Behaviour.enabled can turn that off
    /// per component.
    /// </summary>
    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject s = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is sent. Unity also sends OnEnable to a newly created ScriptableObject.
            SendMessage(s, "Awake");
            return s;
        }
    }
}

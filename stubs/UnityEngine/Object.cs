// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and behaviours.
// Not the engine; just enough for the plug-in to run in a host that drives it (see EngineHost).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's flags are defined, and nothing in this stub reads hideFlags.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int s_nextId;
        // Every live object in creation order; destroyed ones are dropped in Compact.
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_dead;

        private readonly int m_id;
        private string m_name = "";
        internal bool m_destroyed;
        public HideFlags hideFlags;

        public Object()
        {
            m_id = ++s_nextId;
            if (s_dead > 256 && s_dead * 2 > s_live.Count) Compact();
            s_live.Add(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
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
            return this == (other as Object);
        }

        public override int GetHashCode()
        {
            return m_id;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // Immediate: the object (a game object with its components and children) is dead at once.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            GameObject go = obj as GameObject;
            // Neither path sends OnDestroy or OnDisable to the behaviours being destroyed. Unity
            // does, and it also delays the destruction until after the current Update loop.
            if (go != null) { go.Kill(); return; }
            Component c = obj as Component;
            if (c != null)
            {
                if (c is Transform)
                {
                    Console.Error.WriteLine("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                if (c.gameObject != null) c.gameObject.m_components.Remove(c);
            }
            obj.MarkDead();
        }

        internal void MarkDead()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            s_dead++;
        }

        // Kept objects (with their children) survive EngineHost.Reset, the stand-in's scene load.
        public static void DontDestroyOnLoad(Object target)
        {
            Component c = target as Component;
            GameObject go = c != null ? c.gameObject : target as GameObject;
            // Any object is marked, whether it is a child or not. Unity accepts only root game
            // objects and components on them, and only warns for the others.
            if (go != null) go.m_keep = true;
        }

        // Live components (or game objects) of type T on objects active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            for (int i = 0; i < s_live.Count; i++)
            {
                Object o = s_live[i];
                if (o.m_destroyed || !(o is T)) continue;
                GameObject go = o as GameObject;
                Component c = o as Component;
                if (c != null) go = c.gameObject;
                if (go != null && go.activeInHierarchy) found.Add((T)o);
            }
            return found.ToArray();
        }

        internal static void Compact()
        {
            s_live.RemoveAll(delegate(Object o) { return o.m_destroyed; });
            s_dead = 0;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public Component()
        {
            // Set by AddComponent so a constructor can already reach its game object.
            m_gameObject = GameObject.s_pendingOwner;
            GameObject.s_pendingOwner = null;
        }

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            List<T> list = new List<T>();
            Collect(m_gameObject, false, true, list);
            return list.Count > 0 ? list[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(m_gameObject, includeInactive, false, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(m_gameObject, includeInactive, false, result);
        }

        // Self first, then up the parents; only on active objects.
        public T GetComponentInParent<T>()
        {
            if (!m_gameObject.activeInHierarchy) return default(T);
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        // Depth first, self first.
        private static void Collect<T>(GameObject go, bool includeInactive, bool firstOnly, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            Walk(go, includeInactive, firstOnly, into);
        }

        private static bool Walk<T>(GameObject go, bool includeInactive, bool firstOnly, List<T> into)
        {
            List<Component> comps = go.m_components;
            for (int i = 0; i < comps.Count; i++)
            {
                if (!(comps[i] is T)) continue;
                into.Add((T)(object)comps[i]);
                if (firstOnly) return true;
            }
            List<Transform> kids = go.transform.m_children;
            for (int i = 0; i < kids.Count; i++)
            {
                GameObject k = kids[i].gameObject;
                if (!includeInactive && !k.activeSelf) continue;
                if (Walk(k, includeInactive, firstOnly, into)) return true;
            }
            return false;
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            // Only the flag changes. Unity also sends OnEnable or OnDisable when it flips, which
            // this stub never does.
            set { m_enabled = value; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject s_pendingOwner;

        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        private bool m_activeSelf = true;
        internal bool m_keep;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Add(typeof(Transform));
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        // A child of an inactive object is inactive in the hierarchy.
        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf) return false;
                Transform p = m_transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Deactivation sends nothing, and activation sends only Awake. Unity sends OnDisable
            // on deactivation and OnEnable on activation.
            if (value) Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)Add(typeof(T));
        }

        public T GetComponent<T>()
        {
            for (int i = 0; i < m_components.Count; i++)
            {
                if (m_components[i] is T) return (T)(object)m_components[i];
            }
            return default(T);
        }

        private Component Add(Type type)
        {
            // A text mesh needs a mesh renderer, which the engine adds first.
            if (type == typeof(TextMesh) && GetComponent<MeshRenderer>() == null) Add(typeof(MeshRenderer));
            GameObject prev = s_pendingOwner;
            s_pendingOwner = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                s_pendingOwner = prev;
            }
            c.m_gameObject = this;
            m_components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && activeInHierarchy)
            {
                mb.m_awoken = true;
                // Only Awake is sent here. Unity also sends OnEnable straight after it to an
                // enabled behaviour on an active object.
                EngineHost.Invoke(mb, EngineHost.AwakeMsg);
            }
            return c;
        }

        // Runs Awake on behaviours that were waiting for this object (and its active children) to become active.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            Component[] comps = m_components.ToArray();
            for (int i = 0; i < comps.Length; i++)
            {
                MonoBehaviour mb = comps[i] as MonoBehaviour;
                if (mb == null || mb.m_awoken || !activeInHierarchy) continue;
                mb.m_awoken = true;
                EngineHost.Invoke(mb, EngineHost.AwakeMsg);
            }
            Transform[] kids = m_transform.m_children.ToArray();
            for (int i = 0; i < kids.Length; i++)
            {
                if (kids[i] != null) kids[i].gameObject.Wake();
            }
        }

        // Children first, then the components, then the object itself.
        internal void Kill()
        {
            Transform[] kids = m_transform.m_children.ToArray();
            for (int i = 0; i < kids.Length; i++) kids[i].gameObject.Kill();
            if (m_transform.parent != null) m_transform.parent.m_children.Remove(m_transform);
            for (int i = 0; i < m_components.Count; i++) m_components[i].MarkDead();
            MarkDead();
        }
    }
}

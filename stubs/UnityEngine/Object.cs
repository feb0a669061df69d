// Stand-in for the engine's object model (UnityEngine): only what OblaLin uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        static int s_nextId;
        internal bool m_destroyed;
        int m_id = --s_nextId;

        string m_name;

        // Loaded assets (objects that are neither GameObjects nor components), for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Object> s_assets = new List<Object>();

        public Object()
        {
            if (!(this is Component) && !(this is GameObject)) s_assets.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }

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
            return other is Object o ? this == o : other == null && m_destroyed;
        }

        public override int GetHashCode()
        {
            return m_id;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_destroyed;
            bool bn = ReferenceEquals(b, null) || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o.m_destroyed;
        }

        internal object MemberwiseCloneOf()
        {
            return MemberwiseClone();
        }

        internal void ResetId()
        {
            m_id = --s_nextId;
            m_destroyed = false;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            MonoBehaviour.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_assets.Remove(this);
        }

        /// <summary>
        /// Does nothing in this stub. Unity marks the target so that loading a new scene does not
        /// destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, (Transform)null, false);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject go)
            {
                return (T)(Object)go.Clone(parent, worldPositionStays);
            }
            if (original is Component c)
            {
                return (T)(Object)c.gameObject.Clone(parent, worldPositionStays).GetComponent(c.GetType());
            }
            // This is a shallow copy: reference-type fields stay shared with the original. Because
            // no constructor runs, the clone is also never added to s_assets. Unity's Instantiate
            // copies serialized data into a new object that Resources.FindObjectsOfTypeAll can
            // find.
            T clone = (T)original.MemberwiseClone();
            clone.ResetId();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                return (T)(Object)go.Clone(parent, false, position, rotation);
            }
            if (original is Component c)
            {
                return (T)(Object)c.gameObject.Clone(parent, false, position, rotation).GetComponent(c.GetType());
            }
            return Instantiate(original, parent, false);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live<T>(false).ToArray();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return Live<T>(includeInactive).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Live<T>(false).ToArray();
        }

        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in GameObject.s_live.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is T t && !c.m_destroyed) yield return t;
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        // The engine's lookup is a native call: never inlined.
        public Transform transform { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => m_gameObject != null ? m_gameObject.transform : null; }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        /// <summary>
        /// includeInactive is ignored here, so this acts as the one-argument overload. Unity, given
        /// true, also searches inactive parents.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>();

        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform && m_gameObject != null)
            {
                m_gameObject.DestroyNow();
                return;
            }
            if (this is MonoBehaviour mb) mb.Teardown();
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }
}

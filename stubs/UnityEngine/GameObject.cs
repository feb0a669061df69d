// Stand-in for the engine's GameObject and Transform (UnityEngine): only what OblaLin uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every live object in a static list and builds each hierarchy from Transform parent
    /// links, which activity checks, component lookups and cloning all walk; a clone's whole tree
    /// is copied and placed before any of its behaviours are attached.
    /// </summary>
    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal List<Component> m_components = new List<Component>();
        Transform m_transform;
        bool m_activeSelf = true;


        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_live.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            List<MonoBehaviour> before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            m_activeSelf = value;
            foreach (MonoBehaviour b in Behaviours(true))
            {
                b.ActiveChanged(before.Contains(b));
            }
        }

        IEnumerable<MonoBehaviour> Behaviours(bool children)
        {
            IEnumerable<GameObject> gos = children ? m_transform.Descendants().Select(t => t.m_gameObject) : new[] { this };
            return gos.SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) mb.Attach();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();


        IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            foreach (Transform t in m_transform.Descendants())
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                foreach (T c in t.m_gameObject.m_components.OfType<T>()) yield return c;
            }
        }

        public T GetComponentInChildren<T>() => InChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => InChildren<T>(false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => InChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();

        public void GetComponentsInChildren<T>(List<T> results)
        {
            GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(InChildren<T>(includeInactive));
        }

        IEnumerable<T> InParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                foreach (T c in t.m_gameObject.m_components.OfType<T>()) yield return c;
            }
        }

        /// <summary>
        /// Components on inactive parents are returned too, unlike Unity, where this overload skips
        /// inactive objects.
        /// </summary>
        public T GetComponentInParent<T>() => InParent<T>().FirstOrDefault();

        // A position given to Instantiate is in place before the clone wakes, as the engine does it.
        internal GameObject Clone(Transform parent, bool worldPositionStays, Vector3? at = null, Quaternion? turn = null)
        {
            GameObject copy = CloneTree(name + "(Clone)");
            Transform t = copy.transform;
            Vector3 pos = at ?? m_transform.position;
            Quaternion rot = turn ?? m_transform.rotation;
            t.localScale = m_transform.localScale;
            t.SetParent(parent, false);
            if (worldPositionStays || parent == null || at.HasValue)
            {
                t.SetPositionAndRotation(pos, rot);
            }
            else
            {
                t.localPosition = m_transform.localPosition;
                t.localRotation = m_transform.localRotation;
            }
            copy.WakeTree();
            return copy;
        }

        GameObject CloneTree(string cloneName)
        {
            GameObject copy = new GameObject(cloneName) { m_activeSelf = m_activeSelf, layer = layer, tag = tag, hideFlags = hideFlags };
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                // Every field is copied, with shallow copies of collections, unlike Unity's
                // Instantiate, which copies only serialized fields.
                Component cc = (Component)c.MemberwiseCloneOf();
                CopyCollections(cc);
                cc.ResetId();
                cc.m_gameObject = copy;
                if (cc is MonoBehaviour mb) mb.ResetState();
                copy.m_components.Add(cc);
            }
            foreach (Transform child in m_transform.m_children)
            {
                GameObject cg = child.m_gameObject.CloneTree(child.m_gameObject.name);
                cg.transform.SetParent(copy.transform, false);
                cg.transform.localPosition = child.localPosition;
                cg.transform.localRotation = child.localRotation;
                cg.transform.localScale = child.localScale;
            }
            return copy;
        }

        static readonly Dictionary<Type, List<FieldInfo>> s_collectionFields = new Dictionary<Type, List<FieldInfo>>();

        // A clone gets its own copies of the lists, arrays, dictionaries and sets it holds, so it shares no collection with the original.
        static void CopyCollections(Component c)
        {
            Type type = c.GetType();
            if (!s_collectionFields.TryGetValue(type, out List<FieldInfo> fields))
            {
                fields = new List<FieldInfo>();
                for (Type t = type; t != null; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Type ft = f.FieldType;
                        Type def = ft.IsGenericType ? ft.GetGenericTypeDefinition() : null;
                        if (ft.IsArray || def == typeof(List<>) || def == typeof(Dictionary<,>) || def == typeof(HashSet<>)) fields.Add(f);
                    }
                }
                s_collectionFields[type] = fields;
            }
            foreach (FieldInfo f in fields)
            {
                object v = f.GetValue(c);
                if (v == null) continue;
                f.SetValue(c, v is Array a ? a.Clone() : Activator.CreateInstance(v.GetType(), v));
            }
        }

        void WakeTree()
        {
            foreach (Transform t in m_transform.Descendants().ToList())
            {
                foreach (MonoBehaviour mb in t.m_gameObject.m_components.OfType<MonoBehaviour>().ToList()) mb.Attach();
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToList()) child.m_gameObject.DestroyNow();
            foreach (Component c in m_components.ToList())
            {
                if (c is MonoBehaviour mb) mb.Teardown();
                c.m_destroyed = true;
            }
            m_destroyed = true;
            m_transform.SetParent(null, true);
            s_live.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// This stub never sets it, unlike Unity, which sets it to true whenever the transform
        /// changes.
        /// </summary>
        public bool hasChanged { get; set; }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        internal IEnumerable<Transform> Descendants()
        {
            yield return this;
            foreach (Transform c in m_children.ToList())
            {
                foreach (Transform d in c.Descendants()) yield return d;
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        /// <summary>
        /// For a root this stub gives 0, and SetAsLastSibling does nothing, unlike Unity, which
        /// orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t?.m_children.FirstOrDefault(c => c.name == part);
            }
            return t;
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            // Only position and rotation are kept, unlike Unity, which also adjusts localScale to
            // keep the world scale.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            return position + rotation * Vector3.Scale(lossyScale, p);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
        }

    }

    public class RectTransform : Transform
    {
    }
}

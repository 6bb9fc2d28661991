// Stand-in for UnityEngine.GameObject: a named node holding a Transform and components, with active state,
// tag, layer and scene; AddComponent runs Awake/OnEnable at once (for a live object), GetComponent* search the
// object, its children or its parents, Find looks objects up by name/tag.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Models a GameObject as a named node that owns its Transform and a component list, with an
    /// active flag, tag, layer and scene handle (0 for a prefab asset). Constructors and
    /// AddComponent register with EngineHost and call Reconcile, so a live object gets Awake and
    /// OnEnable at once; SetActive reconciles the whole subtree. The GetComponent* variants share
    /// Collect, CollectChildren and CollectParents, which skip destroyed components and stop at the
    /// first match when asked.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        /// <summary>Scene the object lives in; 0 for an asset (prefab) that is in no scene.</summary>
        internal int m_SceneHandle;

        public GameObject(string name) : this(name, typeof(Transform), false)
        {
            EngineHost.Reconcile(this);
        }

        public GameObject(string name, params Type[] components) : this(name, typeof(Transform), false)
        {
            foreach (Type t in components)
                if (typeof(Transform).IsAssignableFrom(t)) ReplaceTransform(t);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            EngineHost.Reconcile(this);
        }

        internal GameObject(string name, Type transformType, bool bare)
        {
            m_Name = name ?? "";
            m_SceneHandle = SceneManager.ActiveHandle;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
            EngineHost.RegisterGameObject(this);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; !ReferenceEquals(t, null); t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            EngineHost.Reconcile(this);
        }

        public int layer
        {
            get => m_Layer;
            // Any value is stored here; Unity reports an error for a layer outside 0 to 31.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any tag is accepted here, with null or empty becoming Untagged; Unity throws for a
            // tag not defined in the Tag Manager.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public Scene scene => new Scene(m_SceneHandle);

        internal void SetSceneRecursive(int handle)
        {
            m_SceneHandle = handle;
            foreach (Transform c in m_Transform.m_Children) c.m_GameObject.SetSceneRecursive(handle);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent: invalid component type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return null;
                ReplaceTransform(componentType);
                return m_Transform;
            }
            // Only the first type of each RequireComponent is added here; Unity adds every type it
            // names.
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            // No DisallowMultipleComponent check is made here, unlike Unity, which refuses a
            // second such component.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.RegisterBehaviour(mb);
            EngineHost.ReconcileComponent(c);
            return c;
        }

        /// <summary>Swaps the Transform for a subclass (RectTransform), keeping its place, values and children.</summary>
        internal void ReplaceTransform(Type type)
        {
            Transform old = m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            t.m_Children.AddRange(old.m_Children);
            foreach (Transform ch in t.m_Children) ch.m_Parent = t;
            if (!ReferenceEquals(old.m_Parent, null))
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = t;
            }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
        }

        private static bool Matches(Component c, Type type) => !c.m_Destroyed && type.IsInstanceOfType(c);

        internal void Collect(Type type, List<Component> into, bool firstOnly)
        {
            foreach (Component c in m_Components)
                if (Matches(c, type))
                {
                    into.Add(c);
                    if (firstOnly) return;
                }
        }

        internal void CollectChildren(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            Collect(type, into, firstOnly);
            if (firstOnly && into.Count > 0) return;
            foreach (Transform ch in m_Transform.m_Children.ToArray())
            {
                if (ch.m_Destroyed) continue;
                ch.m_GameObject.CollectChildren(type, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        internal void CollectParents(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            for (Transform t = m_Transform; !ReferenceEquals(t, null); t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                go.Collect(type, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        internal static T[] Cast<T>(List<Component> list)
        {
            var arr = new T[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)(object)list[i];
            return arr;
        }

        private static void Fill<T>(List<Component> list, List<T> results)
        {
            results.Clear();
            foreach (Component c in list) results.Add((T)(object)c);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (Matches(c, type)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var l = new List<Component>();
            Collect(typeof(T), l, false);
            return Cast<T>(l);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            CollectChildren(type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<Component>();
            CollectChildren(typeof(T), includeInactive, l, true);
            return l.Count > 0 ? (T)(object)l[0] : default;
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            CollectChildren(type, includeInactive, l, false);
            return l.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<Component>();
            CollectChildren(typeof(T), includeInactive, l, false);
            return Cast<T>(l);
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            var l = new List<Component>();
            CollectChildren(typeof(T), includeInactive, l, false);
            Fill(l, results);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            var l = new List<Component>();
            CollectParents(type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            var l = new List<Component>();
            CollectParents(typeof(T), includeInactive, l, true);
            return l.Count > 0 ? (T)(object)l[0] : default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<Component>();
            CollectParents(typeof(T), includeInactive, l, false);
            return Cast<T>(l);
        }

        // ---- finding ----

        /// <summary>A GameObject with the primitive's collider (and its renderer parts when those types exist).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            foreach (string part in new[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" })
            {
                Type t = typeof(GameObject).Assembly.GetType(part);
                if (t != null) go.AddComponent(t);
            }
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Plane:
                    // Plane and Quad get a flat BoxCollider here; Unity gives them a MeshCollider.
                    go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
            }
            return go;
        }
    }
}

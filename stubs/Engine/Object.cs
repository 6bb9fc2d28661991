// Stand-in for UnityEngine.Object: the base of every engine object. Instance ids, names, "== null" once
// destroyed, Instantiate (deep clone of a GameObject hierarchy with references inside it remapped; other objects
// through the CloneObject hook), Destroy (end of frame, optional delay), DestroyImmediate, DontDestroyOnLoad and
// FindObject(s)OfType over the live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public class Object
    {
        private static int s_NextId;
        // objects that are neither GameObjects nor components (textures, materials, scriptable objects...)
        private static readonly List<WeakReference<Object>> s_Loose = new List<WeakReference<Object>>();

        // The engine's own state of each object lives in a record owned by it, not in fields of its classes: the
        // plug-in copies components field by field up to the engine's base types (which, in the engine, hold no
        // managed fields), and a copied record is noticed (its owner is another object) and the object's own one
        // looked up again.
        private static readonly ConditionalWeakTable<Object, Native> s_Natives = new ConditionalWeakTable<Object, Native>();
        private Native m_Native;

        internal sealed class Native
        {
            public readonly Object Owner;
            public int Id;
            public bool Destroyed, Dying;
            public string Name = "";
            public GameObject GameObject;
            public bool Enabled = true;
            public bool Awoken, Started, EnabledSent;
            public int Seq;

            public Native(Object owner) { Owner = owner; Id = ++s_NextId; }
        }

        internal Native N
        {
            get
            {
                Native n = m_Native;
                return n != null && ReferenceEquals(n.Owner, this) ? n : Recover();
            }
        }

        private Native Recover()
        {
            m_Native = s_Natives.GetValue(this, o => new Native(o));
            return m_Native;
        }

        internal int m_InstanceID { get => N.Id; set => N.Id = value; }
        internal bool m_Destroyed { get => N.Destroyed; set => N.Destroyed = value; }
        internal bool m_Dying { get => N.Dying; set => N.Dying = value; }
        internal string m_Name { get => N.Name; set => N.Name = value; }

        public Object()
        {
            Recover();
            if (!(this is GameObject) && !(this is Component)) RegisterLoose(this);
        }

        private static void RegisterLoose(Object o)
        {
            if (s_Loose.Count > 256 && s_Loose.Count % 256 == 0)
                s_Loose.RemoveAll(w => !w.TryGetTarget(out Object t) || t.m_Destroyed);
            s_Loose.Add(new WeakReference<Object>(o));
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsDead(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xd = IsDead(x), yd = IsDead(y);
            if (xd || yd) return xd && yd;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsDead(exists);

        // ---- cloning ----

        /// <summary>Hook for Instantiate of a non-GameObject object: a shallow copy with a new id. Media types
        /// override it to copy their own data (pixels, vertices...). Components go through it too when their
        /// GameObject is cloned; the engine then copies lists/arrays and remaps references.</summary>
        protected virtual Object CloneObject()
        {
            Object c = (Object)MemberwiseClone();
            c.Recover();
            c.m_Name = m_Name;
            c.hideFlags = hideFlags;
            if (!(c is GameObject) && !(c is Component)) RegisterLoose(c);
            return c;
        }

        internal Object CloneObjectInternal() => CloneObject();

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)InstantiateCore(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)InstantiateCore(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)InstantiateCore(original, parent, true, position, rotation);

        private static Object InstantiateCore(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (ReferenceEquals(srcGo, null))
            {
                Object copy = original.CloneObject();
                copy.m_Name = original.m_Name + "(Clone)";
                if (copy is ScriptableObject so) ScriptableObject.Born(so);
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = Cloner.CloneHierarchy(srcGo, map);
            clone.m_Name = srcGo.m_Name + "(Clone)";
            Transform src = srcGo.transform, t = clone.transform;

            // placement: local values copied; world pose kept when asked; explicit position/rotation are world values
            t.m_LocalScale = src.m_LocalScale;
            if (!ReferenceEquals(parent, null) && !IsDead(parent))
            {
                if (position.HasValue)
                {
                    t.AttachTo(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (worldSpace)
                {
                    t.m_LocalPosition = src.position;
                    t.m_LocalRotation = src.rotation;
                    t.AttachTo(parent, true);
                }
                else
                {
                    t.m_LocalPosition = src.m_LocalPosition;
                    t.m_LocalRotation = src.m_LocalRotation;
                    t.AttachTo(parent, false);
                }
            }
            else
            {
                t.m_LocalPosition = position ?? src.m_LocalPosition;
                t.m_LocalRotation = rotation ?? src.m_LocalRotation;
                if (!position.HasValue && !ReferenceEquals(src.m_Parent, null))
                {
                    t.m_LocalPosition = src.position;
                    t.m_LocalRotation = src.rotation;
                }
                clone.SetSceneRecursive(SceneManagement.SceneManager.ActiveHandle);
            }
            EngineHost.Reconcile(clone);

            if (original is Component comp) return map.TryGetValue(comp, out object mc) ? (Object)mc : null;
            return clone;
        }

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            EngineHost.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// This stub ignores allowDestroyingAssets, so an asset is destroyed whatever the flag
        /// says. Unity refuses to destroy an asset and logs an error unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsDead(obj)) return;
            EngineHost.DestroyNow(obj);
        }

        /// <summary>Called once when the object is destroyed (after the life cycle messages).</summary>
        internal virtual void OnDestroyedInternal() { }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsDead(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (ReferenceEquals(go, null)) return;
            if (!ReferenceEquals(go.transform.m_Parent, null))
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            if (go.m_SceneHandle == 0) return;
            go.SetSceneRecursive(SceneManagement.SceneManager.DontDestroyHandle);
        }

        // ---- finding ----

        /// <summary>Live objects assignable to type: GameObjects and components in scenes (active ones unless
        /// includeInactive; assets when includeAssets), and the other objects.</summary>
        internal static List<Object> FindAll(Type type, bool includeInactive, bool includeAssets)
        {
            var result = new List<Object>();
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantComp = type.IsInterface || type.IsAssignableFrom(typeof(Component)) || typeof(Component).IsAssignableFrom(type);
            if (wantGo || wantComp)
            {
                foreach (GameObject go in EngineHost.AllGameObjects())
                {
                    if (!includeAssets && go.m_SceneHandle == 0) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (wantGo) result.Add(go);
                    if (wantComp)
                        foreach (Component c in go.m_Components)
                            if (!c.m_Destroyed && type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            if (type.IsInterface || !wantComp || type == typeof(Object))
            {
                foreach (WeakReference<Object> w in s_Loose.ToArray())
                    if (w.TryGetTarget(out Object o) && !o.m_Destroyed && type.IsInstanceOfType(o)) result.Add(o);
            }
            return result;
        }

        internal static void ClearLoose()
        {
            foreach (WeakReference<Object> w in s_Loose)
                if (w.TryGetTarget(out Object o)) o.m_Destroyed = true;
            s_Loose.Clear();
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            List<Object> all = FindAll(type, includeInactive, false);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// This stub returns objects in the order the scene walk finds them. Unity's
        /// FindObjectsOfType sorts them by instance id, as FindObjectsByType does with
        /// FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => ToArray<T>(FindAll(typeof(T), false, false));
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => ToArray<T>(FindAll(typeof(T), includeInactive, false));

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<Object> all = FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) all.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return ToArray<T>(all);
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();

        internal static T[] ToArray<T>(List<Object> list)
        {
            var arr = new T[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)(object)list[i];
            return arr;
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>Deep copy of a GameObject hierarchy for Instantiate: GameObjects and components copied, every
    /// reference to an object inside the hierarchy pointed at its copy, lists, arrays and serializable class
    /// instances copied rather than shared.</summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneNode(src, null, map, pairs);
            foreach (var p in pairs) FixFields(p.Value, p.Value.GetType(), map);
            return root;
        }

        private static GameObject CloneNode(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            Transform st = src.transform;
            var go = new GameObject(src.m_Name, st.GetType(), true);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.hideFlags = src.hideFlags;
            go.m_SceneHandle = 0;
            Transform t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            st.CopyExtraTo(t);
            map[src] = go;
            map[st] = t;
            if (!ReferenceEquals(parent, null))
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            foreach (Component c in src.m_Components.ToArray())
            {
                if (c is Transform || c.m_Destroyed) continue;
                // The copy starts as a field-by-field clone of the source component, so private
                // and non-serialized fields carry their current values into the clone. Unity
                // builds the copy through its serializer, so fields it does not serialize start
                // from their initializers there instead.
                Component copy = (Component)c.CloneObjectInternal();
                copy.ResetForClone(go);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                go.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
                if (copy is MonoBehaviour mb) EngineHost.RegisterBehaviour(mb);
            }
            foreach (Transform child in st.m_Children.ToArray())
                if (!child.m_Destroyed) CloneNode(child.m_GameObject, t, map, pairs);
            return go;
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform))
                        continue;
                    foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsInitOnly && fi.FieldType.IsValueType) continue;
                        Type ft = fi.FieldType;
                        if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft.IsPointer || typeof(Delegate).IsAssignableFrom(ft)) continue;
                        list.Add(fi);
                    }
                }
                f = list.ToArray();
                s_Fields[type] = f;
                return f;
            }
        }

        private static void FixFields(object target, Type type, Dictionary<object, object> map)
        {
            foreach (FieldInfo fi in FieldsOf(type))
            {
                object v;
                try { v = fi.GetValue(target); } catch { continue; }
                if (v == null) continue;
                object nv = Remap(v, map);
                if (!ReferenceEquals(nv, v))
                {
                    try { fi.SetValue(target, nv); } catch { }
                }
                else if (fi.FieldType.IsValueType && !fi.FieldType.IsPrimitive && IsPlainData(fi.FieldType) == false)
                {
                    // a struct holding references: fix its fields then write it back
                    object boxed = v;
                    FixFields(boxed, fi.FieldType, map);
                    try { fi.SetValue(target, boxed); } catch { }
                }
            }
        }

        private static bool IsPlainData(Type t)
            => t.Namespace == "UnityEngine" || t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid);

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v is Object uo) return map.TryGetValue(uo, out object m) ? m : v;
            if (map.TryGetValue(v, out object done)) return done;
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (v is Array arr)
            {
                Type et = t.GetElementType();
                if (et.IsPrimitive || et.IsEnum || et == typeof(string)) { object c0 = arr.Clone(); map[v] = c0; return c0; }
                Array copy = (Array)arr.Clone();
                map[v] = copy;
                if (arr.Rank == 1)
                    for (int i = 0; i < copy.Length; i++)
                    {
                        object e = copy.GetValue(i);
                        if (e != null) copy.SetValue(Remap(e, map), i);
                    }
                return copy;
            }
            if (t.IsGenericType)
            {
                Type gd = t.GetGenericTypeDefinition();
                if (gd == typeof(List<>))
                {
                    var src = (IList)v;
                    var copy = (IList)Activator.CreateInstance(t, src.Count);
                    map[v] = copy;
                    foreach (object e in src) copy.Add(e == null ? null : Remap(e, map));
                    return copy;
                }
                if (gd == typeof(Dictionary<,>) || gd == typeof(HashSet<>) || gd == typeof(Queue<>) || gd == typeof(Stack<>))
                {
                    object copy;
                    try { copy = Activator.CreateInstance(t, v); } catch { return v; }
                    map[v] = copy;
                    return copy;
                }
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(t))
            {
                object copy = s_MemberwiseClone.Invoke(v, null);
                map[v] = copy;
                // what isn't serialized isn't copied
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (fi.IsNotSerialized) fi.SetValue(copy, fi.FieldType.IsValueType ? Activator.CreateInstance(fi.FieldType) : null);
                FixFields(copy, t, map);
                return copy;
            }
            return v;
        }
    }
}

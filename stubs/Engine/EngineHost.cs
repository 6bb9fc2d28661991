// The engine's main loop, for the start program and the tests (no counterpart in the engine's API): Step() runs
// one frame (time, Start, FixedUpdate and the bodies' moves, Update, coroutines, Invoke, LateUpdate, OnGUI once per
// GUI event, end-of-frame destroys and scene loads), Run(n) runs n frames, Reset() destroys everything; input simulation,
// folders, the scene builder hook and the quit flag. Also the life cycle bookkeeping (Awake/OnEnable/OnDisable/
// OnDestroy) and the reflection lookup of the messages by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Drives the simulated frame. Step moves time, runs pending Starts, then fixed steps (at most
    /// 8 per frame), Update, Invoke calls, coroutines, LateUpdate, one OnGUI pass per GUI event,
    /// end-of-frame coroutines, due destroys and a deferred scene load, in that order. Behaviours
    /// sit in one registry sorted by DefaultExecutionOrder and then creation order. Reconcile sends
    /// Awake, OnEnable and OnDisable as an object's live state changes. Destruction sends OnDisable
    /// to a whole tree before any OnDestroy. Messages caches the reflected message methods per
    /// type. Invokes keeps timed MonoBehaviour.Invoke calls.
    /// </summary>
    public static class EngineHost
    {
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static bool s_BehavioursDirty;
        private static int s_Seq;
        private static readonly List<KeyValuePair<Object, double>> s_DestroyQueue = new List<KeyValuePair<Object, double>>();
        private static bool s_InStep;
        private static string s_PendingScene;
        private static AsyncOperation s_PendingSceneOp;

        /// <summary>Length of one frame in unscaled seconds (1/60 by default).</summary>
        public static float FrameDelta { get; set; } = 1f / 60f;

        /// <summary>Folder read by Application.persistentDataPath (PlayerPrefs are kept there).</summary>
        public static string PersistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "enginehost", "persistent");

        /// <summary>Folder read by Application.dataPath.</summary>
        public static string DataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data");

        /// <summary>Called by SceneManager.LoadScene(name) after the old scene's objects are gone, to fill the new one.</summary>
        public static event Action<string> BuildScene;

        /// <summary>Set once Application.Quit has been called.</summary>
        public static bool QuitRequested { get; internal set; }

        // ---- input simulation ----

        public static void PressKey(KeyCode key) => Input.Press(key);
        public static void ReleaseKey(KeyCode key) => Input.Release(key);
        public static void MoveMouse(Vector2 position) => Input.s_MousePosition = new Vector3(position.x, position.y, 0f);
        public static void Click(int button) => Input.Click(button);
        public static void Scroll(Vector2 delta) => Input.s_PendingScroll += delta;

        /// <summary>Makes a GameObject hierarchy an asset (a prefab): in no scene, never updated or found by
        /// FindObjectOfType; Instantiate makes live copies of it.</summary>
        public static void MakePrefab(GameObject go)
        {
            if (go == null) return;
            go.transform.Detach();
            // leave the live state before becoming an asset
            go.SetSceneRecursive(0);
            Reconcile(go);
        }

        // ---- frames ----

        public static void Run(int frames)
        {
            for (int i = 0; i < frames && !QuitRequested; i++) Step();
        }

        public static void Step()
        {
            bool outer = s_InStep;
            s_InStep = true;
            try
            {
                Time.BeginFrame(FrameDelta);
                Input.BeginFrame();
                RunStarts();

                int fixedSteps = 0;
                while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time && fixedSteps < 8)
                {
                    fixedSteps++;
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_InFixed = true;
                    try
                    {
                        Broadcast(m => m.FixedUpdate);
                        Rigidbody.Move(Time.fixedDeltaTime);
                        Physics.SendTriggers();
                        Coroutines.Advance(Coroutines.FixedUpdate);
                    }
                    finally { Time.s_InFixed = false; }
                }
                if (fixedSteps == 8) Time.s_FixedTime = Time.s_Time;

                Broadcast(m => m.Update);
                Invokes.Advance();
                Coroutines.Advance(Coroutines.NextFrame);
                RunStarts();
                Broadcast(m => m.LateUpdate);
                // one OnGUI pass per GUI event of this frame (input first, Repaint last), Event.current set to it
                foreach (Event e in Event.TakeFrameEvents())
                {
                    Event.current = e;
                    Broadcast(m => m.OnGUI);
                }
                Coroutines.Advance(Coroutines.EndOfFrame);

                ProcessDestroyQueue();
                if (s_PendingScene != null)
                {
                    string scene = s_PendingScene;
                    AsyncOperation op = s_PendingSceneOp;
                    s_PendingScene = null;
                    s_PendingSceneOp = null;
                    LoadSceneNow(scene);
                    op?.Finish();
                }
                Input.EndFrame();
                Compact();
            }
            finally { s_InStep = outer; }
        }

        /// <summary>Destroys every object (scenes, DontDestroyOnLoad, prefabs) and starts time over.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && ReferenceEquals(go.m_Transform.m_Parent, null)) DestroyNow(go);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_DestroyQueue.Clear();
            Coroutines.Clear();
            Invokes.Clear();
            Object.ClearLoose();
            s_PendingScene = null;
            s_PendingSceneOp = null;
            QuitRequested = false;
            Time.ResetAll();
            Input.ResetAll();
            SceneManager.ResetAll();
        }

        // ---- registry ----

        internal static void RegisterGameObject(GameObject go) => s_GameObjects.Add(go);

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            mb.m_Seq = ++s_Seq;
            s_Behaviours.Add(mb);
            s_BehavioursDirty = true;
        }

        /// <summary>Live GameObjects in creation order (assets included); safe while objects are created.</summary>
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            for (int i = 0; i < s_GameObjects.Count; i++)
            {
                GameObject g = s_GameObjects[i];
                if (!g.m_Destroyed) yield return g;
            }
        }

        private static void Compact()
        {
            int dead = 0;
            foreach (GameObject g in s_GameObjects) if (g.m_Destroyed) dead++;
            if (dead > 64 || dead * 4 > s_GameObjects.Count) s_GameObjects.RemoveAll(g => g.m_Destroyed);
            if (s_BehavioursDirty) SortBehaviours();
        }

        private static void SortBehaviours()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Behaviours.Sort((a, b) =>
            {
                int oa = Messages.Of(a.GetType()).Order, ob = Messages.Of(b.GetType()).Order;
                return oa != ob ? oa.CompareTo(ob) : a.m_Seq.CompareTo(b.m_Seq);
            });
            s_BehavioursDirty = false;
        }

        private static bool Live(MonoBehaviour mb)
            => !mb.m_Destroyed && mb.m_Enabled && mb.m_EnabledSent && mb.m_GameObject.m_SceneHandle != 0 && mb.m_GameObject.activeInHierarchy;

        private static void Broadcast(Func<Messages, MethodInfo> pick)
        {
            if (s_BehavioursDirty) SortBehaviours();
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Started || !Live(mb)) continue;
                MethodInfo mi = pick(Messages.Of(mb.GetType()));
                if (mi != null) Messages.Invoke(mi, mb, null);
            }
        }

        private static void RunStarts()
        {
            if (s_BehavioursDirty) SortBehaviours();
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Started || !mb.m_Awoken || !Live(mb)) continue;
                mb.m_Started = true;
                MethodInfo mi = Messages.Of(mb.GetType()).Start;
                if (mi == null) continue;
                object r = Messages.Invoke(mi, mb, null);
                if (r is IEnumerator routine && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
        }

        // ---- life cycle ----

        /// <summary>Sends Awake/OnEnable/OnDisable to the behaviours of go and its children as their live state
        /// (in a scene, active in hierarchy, enabled) now asks.</summary>
        internal static void Reconcile(GameObject go)
        {
            if (Object.IsDead(go)) return;
            foreach (Component c in go.m_Components.ToArray()) ReconcileComponent(c);
            foreach (Transform ch in go.m_Transform.m_Children.ToArray())
                if (!ch.m_Destroyed) Reconcile(ch.m_GameObject);
        }

        internal static void ReconcileComponent(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed || mb.m_Dying) return;
            GameObject go = mb.m_GameObject;
            bool live = go.m_SceneHandle != 0 && go.activeInHierarchy;
            Messages msg = Messages.Of(mb.GetType());
            if (live && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                if (msg.Awake != null) Messages.Invoke(msg.Awake, mb, null);
                if (mb.m_Destroyed || mb.m_Dying) return;
                live = go.m_SceneHandle != 0 && go.activeInHierarchy;
            }
            bool want = live && mb.m_Enabled;
            if (want && !mb.m_EnabledSent)
            {
                mb.m_EnabledSent = true;
                if (msg.OnEnable != null) Messages.Invoke(msg.OnEnable, mb, null);
            }
            else if (!want && mb.m_EnabledSent)
            {
                mb.m_EnabledSent = false;
                if (msg.OnDisable != null) Messages.Invoke(msg.OnDisable, mb, null);
            }
            if (!live) Coroutines.StopMatching(mb, r => true);
        }

        internal static void QueueDestroy(Object obj, float delay)
            => s_DestroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + Math.Max(0f, delay)));

        private static void ProcessDestroyQueue()
        {
            if (s_DestroyQueue.Count == 0) return;
            double now = Time.timeAsDouble;
            var due = new List<Object>();
            s_DestroyQueue.RemoveAll(p =>
            {
                if (p.Value > now + 1e-9) return false;
                due.Add(p.Key);
                return true;
            });
            foreach (Object o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsDead(obj) || obj.m_Dying) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.m_Dying = true;
                    if (c is MonoBehaviour mb) SendDeath(mb);
                    c.m_GameObject.m_Components.Remove(c);
                    Kill(c);
                    break;
                default:
                    obj.m_Dying = true;
                    if (obj is ScriptableObject)
                    {
                        MethodInfo d = Messages.Find(obj.GetType(), "OnDisable");
                        if (d != null) Messages.Invoke(d, obj, null);
                        MethodInfo x = Messages.Find(obj.GetType(), "OnDestroy");
                        if (x != null) Messages.Invoke(x, obj, null);
                    }
                    Kill(obj);
                    break;
            }
        }

        private static void SendDeath(MonoBehaviour mb)
        {
            Messages msg = Messages.Of(mb.GetType());
            if (mb.m_EnabledSent)
            {
                mb.m_EnabledSent = false;
                if (msg.OnDisable != null) Messages.Invoke(msg.OnDisable, mb, null);
            }
            if (mb.m_Awoken && msg.OnDestroy != null) Messages.Invoke(msg.OnDestroy, mb, null);
            Coroutines.StopMatching(mb, r => true);
            Invokes.Cancel(mb, null);
        }

        private static void Kill(Object o)
        {
            o.m_Destroyed = true;
            try { o.OnDestroyedInternal(); } catch (Exception e) { Debug.LogException(e); }
        }

        private static void DestroyGameObject(GameObject root)
        {
            var tree = new List<GameObject>();
            Collect(root, tree);
            foreach (GameObject go in tree) go.m_Dying = true;
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_EnabledSent)
                    {
                        mb.m_EnabledSent = false;
                        MethodInfo d = Messages.Of(mb.GetType()).OnDisable;
                        if (d != null) Messages.Invoke(d, mb, null);
                    }
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                {
                    c.m_Dying = true;
                    if (c is MonoBehaviour mb) SendDeath(mb);
                }
            root.m_Transform.Detach();
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components) Kill(c);
                Kill(go);
            }
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform ch in go.m_Transform.m_Children.ToArray()) Collect(ch.m_GameObject, into);
        }

        // ---- scenes ----

        /// <summary>Loads a scene now, or at the end of the frame when called during one.</summary>
        internal static void RequestScene(string name, AsyncOperation op)
        {
            // Outside a Step the scene is replaced at once, and during a Step it is replaced at
            // the end of that frame; Unity's SceneManager.LoadScene instead completes the load in
            // the next frame.
            if (s_InStep)
            {
                s_PendingScene = name;
                s_PendingSceneOp = op;
                return;
            }
            LoadSceneNow(name);
            op?.Finish();
        }

        private static void LoadSceneNow(string name)
        {
            int dontDestroy = SceneManager.DontDestroyHandle;
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_SceneHandle != 0 && go.m_SceneHandle != dontDestroy && ReferenceEquals(go.m_Transform.m_Parent, null))
                    DestroyNow(go);
            foreach (var p in s_DestroyQueue.ToArray())
                if (Object.IsDead(p.Key)) s_DestroyQueue.Remove(p);
            Scene old = SceneManager.GetActiveScene();
            Scene scene = SceneManager.Open(name);
            Time.s_LevelLoadTime = Time.s_Time;
            try { BuildScene?.Invoke(name); }
            catch (Exception e) { Debug.LogException(e); }
            SceneManager.FireLoaded(scene, old);
        }

        internal static void Quit()
        {
            if (QuitRequested) return;
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || mb.m_GameObject.m_SceneHandle == 0 || !mb.m_GameObject.activeInHierarchy) continue;
                MethodInfo mi = Messages.Of(mb.GetType()).OnApplicationQuit;
                if (mi != null) Messages.Invoke(mi, mb, null);
            }
            QuitRequested = true;
        }
    }

    /// <summary>The engine messages a behaviour type declares (found by name, public or private, in its class
    /// or a base class) and its execution order.</summary>
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_Any = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public MethodInfo Awake, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnEnable, OnDisable, OnDestroy, OnApplicationQuit;
        public int Order;

        internal static Messages Of(Type t)
        {
            if (s_Cache.TryGetValue(t, out Messages m)) return m;
            m = new Messages
            {
                Awake = Find(t, "Awake"),
                Start = Find(t, "Start"),
                Update = Find(t, "Update"),
                LateUpdate = Find(t, "LateUpdate"),
                FixedUpdate = Find(t, "FixedUpdate"),
                OnGUI = Find(t, "OnGUI"),
                OnEnable = Find(t, "OnEnable"),
                OnDisable = Find(t, "OnDisable"),
                OnDestroy = Find(t, "OnDestroy"),
                OnApplicationQuit = Find(t, "OnApplicationQuit"),
            };
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            m.Order = order?.order ?? 0;
            s_Cache[t] = m;
            return m;
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>A parameterless instance method of that name, in the type or a base type.</summary>
        internal static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                if (mi != null && !mi.IsGenericMethodDefinition) return mi;
            }
            return null;
        }

        /// <summary>A method of that name taking no or one argument (SendMessage, Invoke, StartCoroutine(string)).</summary>
        internal static MethodInfo FindAny(Type t, string name)
        {
            var key = new KeyValuePair<Type, string>(t, name);
            if (s_Any.TryGetValue(key, out MethodInfo found)) return found;
            MethodInfo mi = Find(t, name);
            for (Type b = t; mi == null && b != null && b != typeof(MonoBehaviour) && b != typeof(object); b = b.BaseType)
                foreach (MethodInfo m in b.GetMethods(Flags))
                    if (m.Name == name && m.GetParameters().Length == 1 && !m.IsGenericMethodDefinition) { mi = m; break; }
            s_Any[key] = mi;
            return mi;
        }

        /// <summary>Calls the method; an exception is logged (as the engine does) and the frame goes on.</summary>
        internal static object Invoke(MethodInfo mi, object target, object[] args)
        {
            try { return mi.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }
    }

    /// <summary>MonoBehaviour.Invoke calls waiting for their time.</summary>
    internal static class Invokes
    {
        private sealed class Entry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double At;
            public float Rate;
            public bool Gone;
        }

        private static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Clear() => s_Entries.Clear();

        internal static void Add(MonoBehaviour owner, string method, float delay, float rate)
            => s_Entries.Add(new Entry { Owner = owner, Method = method, At = Time.timeAsDouble + Math.Max(0f, delay), Rate = rate });

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            foreach (Entry e in s_Entries)
                if (ReferenceEquals(e.Owner, owner) && (method == null || e.Method == method)) e.Gone = true;
            s_Entries.RemoveAll(e => e.Gone);
        }

        internal static void Advance()
        {
            double now = Time.timeAsDouble;
            foreach (Entry e in s_Entries.ToArray())
            {
                if (e.Gone) continue;
                if (Object.IsDead(e.Owner)) { e.Gone = true; continue; }
                if (e.At > now + 1e-9) continue;
                if (e.Rate > 0f) e.At += e.Rate;
                else if (e.Rate == 0f) e.At = now + 1e-6;
                else e.Gone = true;
                if (!e.Owner.m_GameObject.activeInHierarchy) continue;
                MethodInfo mi = Messages.FindAny(e.Owner.GetType(), e.Method);
                if (mi == null)
                {
                    Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
                    e.Gone = true;
                    continue;
                }
                Messages.Invoke(mi, e.Owner, mi.GetParameters().Length == 0 ? null : new object[] { null });
            }
            s_Entries.RemoveAll(e => e.Gone);
        }
    }
}

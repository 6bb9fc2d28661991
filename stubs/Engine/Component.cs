// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour and ScriptableObject: components reach their
// GameObject and its other components; Behaviour.enabled sends OnEnable/OnDisable; MonoBehaviour runs
// coroutines (StartCoroutine/StopCoroutine) and delayed calls (Invoke) through the EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject { get => N.GameObject; set => N.GameObject = value; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        /// <summary>After the engine copied this component for Instantiate (its engine state is fresh): it joins
        /// its new GameObject.</summary>
        internal virtual void ResetForClone(GameObject owner)
        {
            m_GameObject = owner;
        }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled { get => N.Enabled; set => N.Enabled = value; }

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed && !ReferenceEquals(m_GameObject, null)) EngineHost.ReconcileComponent(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // life cycle state, kept by the EngineHost
        internal bool m_Awoken { get => N.Awoken; set => N.Awoken = value; }
        internal bool m_Started { get => N.Started; set => N.Started = value; }
        internal bool m_EnabledSent { get => N.EnabledSent; set => N.EnabledSent = value; }
        internal int m_Seq { get => N.Seq; set => N.Seq = value; }

        public bool useGUILayout { get; set; } = true;

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Only the IEnumerator overload exists here. Unity's MonoBehaviour also starts
            // coroutines by method name and has InvokeRepeating, CancelInvoke and IsInvoking,
            // which this stub lacks.
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null) Coroutines.StopMatching(this, c => c.m_Root == routine);
        }

        public void StopAllCoroutines() => Coroutines.StopMatching(this, c => true);

        // ---- delayed calls ----

        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);

    }

    /// <summary>A data object outside any scene; CreateInstance runs its Awake and OnEnable.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Born(so);
            return so;
        }

        internal static void Born(ScriptableObject so)
        {
            var awake = Messages.Find(so.GetType(), "Awake");
            if (awake != null) Messages.Invoke(awake, so, null);
            var onEnable = Messages.Find(so.GetType(), "OnEnable");
            if (onEnable != null) Messages.Invoke(onEnable, so, null);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}

// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent (no or one argument) with runtime
// listeners added, removed and invoked in order, and persistent ones (a target object's method, as a prefab keeps
// them) that Instantiate copies with their target.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        // runtime listeners: not serialized, so a copy made by Instantiate has none
        [NonSerialized] private List<Delegate> m_Calls;

        internal List<Delegate> m_Listeners => m_Calls ?? (m_Calls = new List<Delegate>());

        protected void AddDelegate(Delegate d)
        {
            if (d != null) m_Listeners.Add(d);
        }

        protected void RemoveDelegate(Delegate d)
        {
            int i = m_Listeners.FindLastIndex(x => Equals(x, d));
            if (i >= 0) m_Listeners.RemoveAt(i);
        }

        /// <summary>A listener set up with the prefab: a method of a target object, with fixed arguments or none.</summary>
        [Serializable]
        private class PersistentCall
        {
            public Object target;
            public string method;
            public object[] arguments;
            public UnityEventCallState state = UnityEventCallState.RuntimeOnly;
        }

        private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        /// <summary>Host API (the editor's UnityEventTools.AddPersistentListener): the target's public method, called
        /// with the fixed arguments, or with the event's own argument when none are given.</summary>
        public void AddPersistentListener(Object target, string method, params object[] arguments)
            => m_PersistentCalls.Add(new PersistentCall { target = target, method = method, arguments = arguments });

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public Object GetPersistentTarget(int index) => m_PersistentCalls[index].target;
        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].method;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].state = state;

        protected void InvokePersistent(object[] eventArguments)
        {
            foreach (PersistentCall c in m_PersistentCalls.ToArray())
            {
                if (c.state == UnityEventCallState.Off || c.target == null) continue;
                object[] args = c.arguments != null && c.arguments.Length > 0 ? c.arguments : eventArguments;
                MethodInfo m = c.target.GetType().GetMethod(c.method, BindingFlags.Public | BindingFlags.Instance, null, Array.ConvertAll(args, a => a.GetType()), null);
                try { m?.Invoke(c.target, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (Delegate d in m_Listeners.ToArray())
            {
                try { ((UnityAction)d)(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (Delegate d in m_Listeners.ToArray())
            {
                try { ((UnityAction<T0>)d)(arg0); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

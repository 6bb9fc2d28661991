// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent (no or one argument) with runtime
// listeners added, removed and invoked in order.
using System;
using System.Collections.Generic;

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

        // listeners set up in the editor (persistent ones): none exist here
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public string GetPersistentMethodName(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public void SetPersistentListenerState(int index, UnityEventCallState state) => throw new ArgumentOutOfRangeException(nameof(index));
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        public void Invoke()
        {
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
            foreach (Delegate d in m_Listeners.ToArray())
            {
                try { ((UnityAction<T0>)d)(arg0); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

// Stand-in for UnityEngine's coroutine types: Coroutine, YieldInstruction and the yields (WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, WaitForFixedUpdate, CustomYieldInstruction),
// AsyncOperation, and the scheduler that advances coroutines each frame, honouring what they yield.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Runs coroutines for MonoBehaviour owners. Coroutines.Start pushes the routine onto the
    /// Coroutine's stack and runs it at once until it yields something to wait for, recording in
    /// m_WaitKind which phase may resume it. Each frame the host calls Advance with a phase, and
    /// Ready decides for each coroutine whether its wait is over. Nested enumerators and custom
    /// yields are stacked and driven from the top. A coroutine whose owner is destroyed or inactive
    /// is stopped, and finished ones leave the running list at the end of each Advance.
    /// </summary>
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>A yield that keeps the coroutine waiting while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }

        public override void Reset() { m_WaitUntil = -1f; }
    }

    /// <summary>A running operation; a coroutine that yields it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Only isDone is offered here, set through Finish; Unity's AsyncOperation also has
        /// progress, priority, allowSceneActivation and the completed event.
        /// </summary>
        private bool m_Done;

        public virtual bool isDone => m_Done;

        /// <summary>Marks the operation finished.</summary>
        protected internal void Finish() => m_Done = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;

        // what it waits for
        internal int m_WaitKind;          // 0 next frame, 1 seconds, 2 fixed update, 3 end of frame, 4 coroutine, 5 async op
        internal double m_ResumeAt;
        internal int m_YieldFrame;
        internal Coroutine m_WaitCoroutine;
        internal AsyncOperation m_WaitOp;

        internal Coroutine() { }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
        }
    }

    internal static class Coroutines
    {
        internal const int NextFrame = 0, Seconds = 1, FixedUpdate = 2, EndOfFrame = 3, Nested = 4, Operation = 5;

        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static void Clear()
        {
            foreach (Coroutine c in s_Running) c.Stop();
            s_Running.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Running.Add(c);
            Run(c);
            return c;
        }

        internal static void StopMatching(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine c in s_Running.ToArray())
                if (ReferenceEquals(c.m_Owner, owner) && !c.m_Done && match(c)) c.Stop();
        }

        private static bool Ready(Coroutine c, int phase)
        {
            switch (c.m_WaitKind)
            {
                case NextFrame: return phase == NextFrame && Time.frameCount > c.m_YieldFrame;
                case Seconds: return phase == NextFrame && Time.frameCount > c.m_YieldFrame && Time.timeAsDouble >= c.m_ResumeAt;
                case FixedUpdate: return phase == FixedUpdate;
                case EndOfFrame: return phase == EndOfFrame;
                case Nested: return phase == NextFrame && c.m_WaitCoroutine.m_Done;
                case Operation: return phase == NextFrame && c.m_WaitOp.isDone;
            }
            return false;
        }

        /// <summary>Resumes every coroutine whose wait is over in this phase of the frame.</summary>
        internal static void Advance(int phase)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done) continue;
                if (Object.IsDead(c.m_Owner) || !c.m_Owner.m_GameObject.activeInHierarchy) { c.Stop(); continue; }
                if (Ready(c, phase)) Run(c);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Run(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { c.m_Done = true; return; }
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.Stop();
                    return;
                }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                c.m_YieldFrame = Time.frameCount;
                switch (y)
                {
                    case null:
                        c.m_WaitKind = NextFrame;
                        return;
                    case WaitForSeconds w:
                        c.m_WaitKind = Seconds;
                        c.m_ResumeAt = Time.timeAsDouble + w.m_Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        c.m_WaitKind = FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        c.m_WaitKind = EndOfFrame;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_WaitKind = Nested;
                        c.m_WaitCoroutine = other;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        c.m_WaitKind = Operation;
                        c.m_WaitOp = op;
                        return;
                    case CustomYieldInstruction custom:
                        if (!custom.keepWaiting) continue;
                        c.m_Stack.Push(new CustomWait(custom));
                        c.m_WaitKind = NextFrame;
                        return;
                    case IEnumerator nested:
                        c.m_Stack.Push(nested);
                        continue;
                    default:
                        c.m_WaitKind = NextFrame;
                        return;
                }
            }
        }

        /// <summary>Keeps yielding null while the instruction says to wait.</summary>
        private sealed class CustomWait : IEnumerator
        {
            private readonly CustomYieldInstruction m_Inner;
            public CustomWait(CustomYieldInstruction inner) { m_Inner = inner; }
            public object Current => null;
            public bool MoveNext() => m_Inner.keepWaiting;
            public void Reset() { }
        }
    }
}

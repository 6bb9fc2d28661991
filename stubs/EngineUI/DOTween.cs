// Stand-in for DOTween (DG.Tweening): tweens that move their values over the frames, driven from a hidden
// MonoBehaviour's Update (scaled time, or unscaled after SetUpdate(true)), with the eases the code picks,
// DOKill, and the shortcuts called: DOAnchorPos, DOScale and DOPunchScale.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Only four of DOTween's eases are kept, at DOTween's own numbers (Linear 1, InOutSine 4,
    /// OutQuad 6); DOTween defines many more, and any other value cast to Ease here eases as
    /// OutQuad in Tween.Eased.
    /// </summary>
    public enum Ease
    {
        Unset = 0,
        Linear = 1,
        InOutSine = 4,
        OutQuad = 6,
    }

    public abstract class Tween
    {
        internal object target;
        internal float duration, elapsed;
        internal bool unscaled, started, killed;
        internal Ease ease = Ease.OutQuad;

        /// <summary>Captures the start value on the first update.</summary>
        internal abstract void Begin();
        internal abstract void Apply(float t, float linear);

        internal float Eased(float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Math.PI * t) - 1f);
                // OutQuad, DOTween's default ease
                default: return 1f - (1f - t) * (1f - t);
            }
        }

        /// <summary>Advances by dt; returns false when the tween is over.</summary>
        internal bool Step(float dt)
        {
            if (killed) return false;
            if (target is UnityEngine.Object o && o == null) return false;
            if (!started) { started = true; Begin(); }
            elapsed += dt;
            float t = duration <= 0 ? 1f : Mathf.Clamp01(elapsed / duration);
            Apply(Eased(t), t);
            return t < 1f;
        }
    }

    public class Tweener : Tween
    {
        readonly Func<Vector3> getter;
        readonly Action<Vector3> setter;
        readonly Func<Vector3, float, Vector3> value;
        Vector3 from;

        internal Tweener(object target, Func<Vector3> getter, Action<Vector3> setter, float duration,
            Func<Vector3, float, Vector3> value)
        {
            this.target = target;
            this.getter = getter;
            this.setter = setter;
            this.duration = duration;
            this.value = value;
            DOTween.Add(this);
        }

        internal override void Begin() { from = getter(); }

        internal override void Apply(float t, float linear) { setter(value(from, ease == Ease.Unset ? linear : t)); }
    }

    public static class DOTween
    {
        static readonly List<Tween> running = new List<Tween>();
        static GameObject host;

        internal static void Add(Tween t)
        {
            if (host == null)
            {
                host = new GameObject("[DOTween]");
                host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<DOTweenComponent>();
            }
            running.Add(t);
        }

        internal static void Update(float dt, float unscaledDt)
        {
            foreach (var t in running.ToArray())
                if (!t.Step(t.unscaled ? unscaledDt : dt)) running.Remove(t);
        }

        /// <summary>Stops every tween on the target (completing it first when asked); returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in running.ToArray())
            {
                if (!Equals(t.target, targetOrId)) continue;
                if (complete) { if (!t.started) { t.started = true; t.Begin(); } t.Apply(1f, 1f); }
                t.killed = true;
                running.Remove(t);
                n++;
            }
            return n;
        }
    }

    /// <summary>The hidden component whose Update drives the tweens.</summary>
    public class DOTweenComponent : MonoBehaviour
    {
        void Update() { DOTween.Update(Time.deltaTime, Time.unscaledDeltaTime); }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.unscaled = isIndependentUpdate; return t; }
    }

    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) { return DOTween.Kill(target, complete); }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return new Tweener(target, () => target.localScale, v => target.localScale = v, duration,
                (from, t) => Vector3.LerpUnclamped(from, endValue, t));
        }

        /// <summary>Shakes the scale by punch and back, vibrato swings over the duration, dying away.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            var tw = new Tweener(target, () => target.localScale, v => target.localScale = v, duration,
                (from, t) => t >= 1f ? from : from + punch * ((float)Math.Sin(t * Math.PI * Math.Max(1, vibrato)) * (1f - t)
                    * (t * Math.Max(1, vibrato) % 2 < 1 ? 1f : Mathf.Clamp01(elasticity))));
            tw.ease = Ease.Unset;
            return tw;
        }

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return new Tweener(target, () => target.anchoredPosition, v => target.anchoredPosition = new Vector2(v.x, v.y), duration,
                (from, t) =>
                {
                    Vector3 p = Vector3.LerpUnclamped(from, endValue, t);
                    return snapping ? new Vector3(Mathf.Round(p.x), Mathf.Round(p.y), 0) : p;
                });
        }
    }
}

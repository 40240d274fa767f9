// A small working replacement for DOTween (DG.Tweening), written from the game's calls: tweens of floats, vectors
// and colours with eases, curves, delays, loops and callbacks, ticked by the stand-in engine's frame. The start
// value is read when a tween starts, after its delay; a tween whose target was destroyed is dropped.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum LoopType { Restart, Yoyo }

    public enum Ease { Linear, OutQuad, OutCubic, InQuart, OutQuart, OutQuint, InOutQuint, InExpo, InOutExpo, InOutCirc, OutElastic, InOutFlash }

    public class Tween
    {
        internal object target;
        internal float duration, delay, elapsed, waited;
        internal int loops = 1, loopsDone;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal AnimationCurve curve;
        internal TweenCallback onComplete;
        internal bool started, paused, killed;

        internal virtual void Begin() { }
        internal virtual void Apply(float position) { }

        internal float Eval(float t) => curve != null ? curve.Evaluate(t) : DOTween.EaseValue(ease, t);

        internal void Tick(float dt)
        {
            if (killed || paused) return;
            if (target is UnityEngine.Object o && !o) { killed = true; return; }
            if (!started)
            {
                waited += dt;
                if (waited < delay) return;
                started = true;
                Begin();
            }
            elapsed += dt;
            if (elapsed >= duration)
            {
                loopsDone++;
                if (loops >= 0 && loopsDone >= loops) { Complete(); return; }
                elapsed = duration > 0 ? elapsed % duration : 0;
            }
            bool backwards = loopType == LoopType.Yoyo && loopsDone % 2 == 1;
            float t = duration > 0 ? elapsed / duration : 1;
            Apply(Eval(backwards ? 1 - t : t));
        }

        internal void Complete()
        {
            if (!started) { started = true; Begin(); }
            bool backwards = loopType == LoopType.Yoyo && loops > 0 && loops % 2 == 0;
            Apply(Eval(backwards ? 0 : 1));
            killed = true;
            onComplete?.Invoke();
        }
    }

    public class Tweener : Tween
    {
        public virtual Tweener ChangeStartValue(object newStartValue) => this;
    }

    sealed class TweenerCore<T> : Tweener
    {
        internal Func<T> getter;
        internal Action<T> setter;
        internal T start, end;
        internal Func<T, T, float, T> lerp;

        internal override void Begin() => start = getter();
        internal override void Apply(float position) => setter(lerp(start, end, position));

        public override Tweener ChangeStartValue(object newStartValue)
        {
            start = (T)newStartValue;
            started = true;
            elapsed = 0;
            return this;
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> tweens = new List<Tween>();

        public static Tweener To(Func<float> getter, Action<float> setter, float endValue, float duration)
            => Add(null, getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);

        public static Tweener To(Func<Vector3> getter, Action<Vector3> setter, Vector3 endValue, float duration)
            => Add(null, getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);

        internal static Tweener Add<T>(object target, Func<T> getter, Action<T> setter, T end, float duration, Func<T, T, float, T> lerp)
        {
            var tween = new TweenerCore<T> { target = target, getter = getter, setter = setter, end = end, duration = duration, lerp = lerp };
            tweens.Add(tween);
            return tween;
        }

        internal static Tween Add(Tween tween)
        {
            tweens.Add(tween);
            return tween;
        }

        internal static void Tick(float dt)
        {
            foreach (Tween tween in tweens.ToArray())
            {
                try { tween.Tick(dt); }
                catch (Exception e) { tween.killed = true; Engine.Report(e); }
            }
            tweens.RemoveAll(t => t.killed);
        }

        internal static void Kill(object target, bool complete)
        {
            foreach (Tween tween in tweens.Where(t => t.target == target && !t.killed).ToArray())
                if (complete) tween.Complete();
                else tween.killed = true;
        }

        internal static float EaseValue(Ease ease, float t)
        {
            double x = t;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.OutQuad: return (float)(1 - Math.Pow(1 - x, 2));
                case Ease.OutCubic: return (float)(1 - Math.Pow(1 - x, 3));
                case Ease.InQuart: return (float)Math.Pow(x, 4);
                case Ease.OutQuart: return (float)(1 - Math.Pow(1 - x, 4));
                case Ease.OutQuint: return (float)(1 - Math.Pow(1 - x, 5));
                case Ease.InOutQuint: return (float)(x < .5 ? 16 * Math.Pow(x, 5) : 1 - Math.Pow(2 - 2 * x, 5) / 2);
                case Ease.InExpo: return x <= 0 ? 0 : (float)Math.Pow(2, 10 * x - 10);
                case Ease.InOutExpo:
                    if (x <= 0 || x >= 1) return t;
                    return (float)(x < .5 ? Math.Pow(2, 20 * x - 10) / 2 : (2 - Math.Pow(2, 10 - 20 * x)) / 2);
                case Ease.InOutCirc:
                    return (float)(x < .5 ? (1 - Math.Sqrt(1 - 4 * x * x)) / 2 : (Math.Sqrt(1 - Math.Pow(2 - 2 * x, 2)) + 1) / 2);
                case Ease.OutElastic:
                    if (x <= 0 || x >= 1) return t;
                    return (float)(Math.Pow(2, -10 * x) * Math.Sin((x * 10 - .75) * 2 * Math.PI / 3) + 1);
                case Ease.InOutFlash: return (float)(1 - Math.Cos(2 * Math.PI * x)) / 2;   // there and back once
                default: return t;
            }
        }
    }

    public static class DOVirtual
    {
        /// <summary>
        /// ignoreTimeScale is ignored here; in DOTween, where it defaults to true, it makes the
        /// delay run on unscaled time.
        /// </summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
            => DOTween.Add(new Tween { duration = delay, onComplete = callback });
    }

    public static class TweenExtensions
    {
        public static T SetEase<T>(this T tween, Ease ease) where T : Tween { tween.ease = ease; tween.curve = null; return tween; }
        public static T SetEase<T>(this T tween, AnimationCurve curve) where T : Tween { tween.curve = curve; return tween; }
        public static T SetDelay<T>(this T tween, float delay) where T : Tween { tween.delay = delay; return tween; }
        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween { tween.onComplete = action; return tween; }

        public static T SetLoops<T>(this T tween, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            tween.loops = loops;
            tween.loopType = loopType;
            return tween;
        }

        public static void Kill(this Tween tween, bool complete = false)
        {
            if (tween == null || tween.killed) return;
            if (complete) tween.Complete();
            else tween.killed = true;
        }

        public static void Pause(this Tween tween) { if (tween != null) tween.paused = true; }
        public static void Play(this Tween tween) { if (tween != null) tween.paused = false; }
        public static bool IsActive(this Tween tween) => tween != null && !tween.killed;

        /// <summary>
        /// This resets elapsed time and loops but not the delay, so an unstarted tween keeps its
        /// wait so far; DOTween's Restart replays the delay by default.
        /// </summary>
        public static void Restart(this Tween tween)
        {
            if (!tween.IsActive()) return;
            tween.elapsed = 0;
            tween.loopsDone = 0;
            tween.paused = false;
            if (tween.started) tween.Apply(tween.Eval(0));
        }
    }

    public static class ShortcutExtensions
    {
        static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Returns nothing here; DOTween's DOKill returns how many tweens it killed.
        /// </summary>
        public static void DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tweener DOScale(this Transform t, float end, float duration)
            => DOTween.Add(t, () => t.localScale, v => t.localScale = v, new Vector3(end, end, end), duration, Lerp);

        public static Tweener DOMoveY(this Transform t, float end, float duration)
            => DOTween.Add(t, () => t.position.y, v => t.position = new Vector3(t.position.x, v, t.position.z), end, duration, Lerp);

        public static Tweener DOLocalMove(this Transform t, Vector3 end, float duration)
            => DOTween.Add(t, () => t.localPosition, v => t.localPosition = v, end, duration, Lerp);

        public static Tweener DOAnchorPos(this RectTransform t, Vector2 end, float duration)
            => DOTween.Add<Vector3>(t, () => t.anchoredPosition, v => t.anchoredPosition = v, end, duration, Lerp);

        public static Tweener DOAnchorPosX(this RectTransform t, float end, float duration)
            => DOTween.Add(t, () => t.anchoredPosition.x, v => t.anchoredPosition = new Vector2(v, t.anchoredPosition.y), end, duration, Lerp);

        public static Tweener DOSizeDelta(this RectTransform t, Vector2 end, float duration)
            => DOTween.Add<Vector3>(t, () => t.sizeDelta, v => t.sizeDelta = v, end, duration, Lerp);

        public static Tweener DOFade(this CanvasGroup g, float end, float duration)
            => DOTween.Add(g, () => g.alpha, v => g.alpha = v, end, duration, Lerp);

        public static Tweener DOFade(this SpriteRenderer r, float end, float duration)
            => DOTween.Add(r, () => r.color.a, v => r.color = new Color(r.color.r, r.color.g, r.color.b, v), end, duration, Lerp);

        public static Tweener DOFade(this Graphic g, float end, float duration)
            => DOTween.Add(g, () => g.color.a, v => g.color = new Color(g.color.r, g.color.g, g.color.b, v), end, duration, Lerp);

        public static Tweener DOColor(this SpriteRenderer r, Color end, float duration)
            => DOTween.Add<Color>(r, () => r.color, v => r.color = v, end, duration, Color.LerpUnclamped);

        public static Tweener DOColor(this Graphic g, Color end, float duration)
            => DOTween.Add<Color>(g, () => g.color, v => g.color = v, end, duration, Color.LerpUnclamped);
    }
}

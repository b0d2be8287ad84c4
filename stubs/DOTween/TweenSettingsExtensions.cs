// Stand-in for DOTween's TweenSettingsExtensions: the chained setters, callbacks and sequence building.
using System.Collections;
using UnityEngine;

namespace DG.Tweening
{
    public static partial class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            t.customEase = null;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }

        public static T SetId<T>(this T t, object id) where T : Tween
        {
            t.id = id;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }

        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween
        {
            t.isRelative = isRelative;
            return t;
        }

        /// <summary>With <paramref name="isIndependentUpdate"/> the tween runs on unscaled time.</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        /// <summary>The duration becomes a speed (units per second) when the tween starts.</summary>
        public static T SetSpeedBased<T>(this T t, bool isSpeedBased = true) where T : Tween
        {
            t.isSpeedBased = isSpeedBased;
            return t;
        }

        /// <summary>The tween is killed when <paramref name="gameObject"/> is destroyed.</summary>
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            t.link = gameObject;
            t.hasLink = true;
            return t;
        }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onStart = action;
            return t;
        }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onUpdate = action;
            return t;
        }

        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onStepComplete = action;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            s.Append(t);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            s.AppendInterval(interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            s.AppendCallback(callback);
            return s;
        }

        /// <summary>The tween starts from <paramref name="fromValue"/> and goes to its end value.</summary>
        public static Tweener From(this Tweener t, Vector3 fromValue, bool setImmediately = true)
        {
            t.SetFrom(fromValue, setImmediately);
            return t;
        }

        /// <summary>A float start: for a Vector3 tween every axis starts from it.</summary>
        public static Tweener From(this Tweener t, float fromValue, bool setImmediately = true)
        {
            t.SetFrom(fromValue, setImmediately);
            return t;
        }

        public static Tweener From(this Tweener t, Color fromValue, bool setImmediately = true)
        {
            t.SetFrom(fromValue, setImmediately);
            return t;
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (complete) t.CompleteNow();
            t.Kill();
        }

        /// <summary>For coroutines: waits until the tween is complete or killed.</summary>
        public static YieldInstruction WaitForCompletion(this Tween t) => new WaitForTween(t);

        /// <summary>A yield instruction that the frame loop steps as a nested routine, once a frame, while the tween runs.</summary>
        sealed class WaitForTween : YieldInstruction, IEnumerator
        {
            readonly Tween _tween;

            internal WaitForTween(Tween tween) => _tween = tween;

            public object Current => null;

            public bool MoveNext() => _tween.active && !_tween.isComplete;

            public void Reset() { }
        }
    }
}

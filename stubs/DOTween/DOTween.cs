// Stand-in for DOTween's static DOTween class: creating tweens and sequences, killing by target or id; tweens advance in the frame loop.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Sequence Sequence() => TweenManager.Add(new Sequence());

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            TweenManager.Add(new ValueTweener<float>(getter, setter, endValue, duration, Plugs.Float));

        public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration) =>
            TweenManager.Add(new ValueTweener<int>(getter, setter, endValue, duration, Plugs.Int));

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            TweenManager.Add(new ValueTweener<Vector2>(getter, setter, endValue, duration, Plugs.Vector2));

        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            TweenManager.Add(new ValueTweener<Vector3>(getter, setter, endValue, duration, Plugs.Vector3));

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) =>
            TweenManager.Add(new ValueTweener<Color>(getter, setter, endValue, duration, Plugs.Color));

        /// <summary>Tweens only the alpha of a color reached through a getter and a setter.</summary>
        public static Tweener ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration) =>
            To(() => getter().a, alpha =>
            {
                Color color = getter();
                color.a = alpha;
                setter(color);
            }, endValue, duration);

        /// <summary>Kills the tweens whose id or target is <paramref name="targetOrId"/>; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false) =>
            TweenManager.Kill(t => TweenManager.Matches(t, targetOrId), complete);

        public static int KillAll(bool complete = false) => TweenManager.Kill(t => true, complete);

        /// <summary>Kills every tween without firing any callback.</summary>
        public static void Clear() => TweenManager.Clear();

        /// <summary>Pools are not kept here: the capacities are only remembered.</summary>
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity)
        {
            TweenManager.tweenersCapacity = tweenersCapacity;
            TweenManager.sequencesCapacity = sequencesCapacity;
        }
    }

    /// <summary>The running top-level tweens; nested ones are driven by their sequence.</summary>
    internal static class TweenManager
    {
        static readonly List<Tween> _tweens = new List<Tween>();
        internal static int tweenersCapacity = 200;
        internal static int sequencesCapacity = 50;

        static TweenManager()
        {
            EngineHost.afterUpdate += Update;
            EngineHost.onReset += Clear;
        }

        internal static T Add<T>(T tween) where T : Tween
        {
            _tweens.Add(tween);
            return tween;
        }

        internal static void Remove(Tween tween) => _tweens.Remove(tween);

        /// <summary>
        /// Every top-level tween advances once in this single hook. DOTween can also run tweens in
        /// LateUpdate, in FixedUpdate or by manual update when their update type asks for it, and
        /// this stub has no way to do that.
        /// </summary>
        static void Update()
        {
            float scaled = Time.deltaTime;
            float unscaled = Time.unscaledDeltaTime;
            foreach (Tween tween in _tweens.ToArray()) tween.Advance(scaled, unscaled);
        }

        internal static bool Matches(Tween tween, object targetOrId) => Same(tween.id, targetOrId) || Same(tween.target, targetOrId);

        static bool Same(object a, object b)
        {
            if (a == null || b == null) return false;
            if (a is UnityEngine.Object || b is UnityEngine.Object) return ReferenceEquals(a, b);
            return a.Equals(b);
        }

        internal static int Kill(Func<Tween, bool> match, bool complete)
        {
            int killed = 0;
            foreach (Tween tween in _tweens.ToArray())
            {
                if (!tween.active || !match(tween)) continue;
                if (complete) tween.CompleteNow();
                tween.Kill();
                killed++;
            }
            return killed;
        }

        /// <summary>
        /// Here the remembered tweener and sequence capacities are left as they are. DOTween's
        /// Clear also resets the max Tweeners and Sequences capacities to their default values.
        /// </summary>
        internal static void Clear()
        {
            foreach (Tween tween in _tweens) tween.active = false;
            _tweens.Clear();
        }
    }
}

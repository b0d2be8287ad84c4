// Stand-in for DOTween's Tween, Tweener and TweenCallback: a timeline with delay, loops, ease and callbacks, advanced each frame.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal object id;
        internal object target;
        internal GameObject link;
        internal bool hasLink;
        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.OutQuad;
        internal Func<float, float> customEase;
        internal float overshootOrAmplitude = 1.70158f;
        internal float period;
        internal bool isIndependentUpdate;
        internal bool isRelative;
        internal bool isSpeedBased;
        internal bool isSequenced;
        internal bool isPlaying = true;
        internal bool active = true;
        internal bool startupDone;
        internal bool isComplete;
        internal TweenCallback onStart;
        internal TweenCallback onUpdate;
        internal TweenCallback onStepComplete;
        public TweenCallback onComplete;

        float _position;
        int _completedLoops;
        bool _started;
        float _delayElapsed;
        bool _delayDone;

        internal float FullDuration => duration <= 0f ? 0f : loops < 0 ? float.PositiveInfinity : duration * loops;

        internal float Evaluate(float t) =>
            customEase != null ? customEase(t) : EaseCurves.Evaluate(ease, t, overshootOrAmplitude, period);

        /// <summary>Captures what the tween needs when it first plays (start values, relative ends, speed-based duration).</summary>
        internal abstract void Startup();

        /// <summary>Sets the tweened value for a position inside one loop.</summary>
        internal abstract void ApplyAt(int loop, float position);

        internal bool TargetDestroyed => target is UnityEngine.Object o && o == null;

        /// <summary>One frame of a top-level tween: delay, then the timeline; a completed tween is killed.</summary>
        internal void Advance(float scaledDelta, float unscaledDelta)
        {
            if (!active || !isPlaying) return;
            // A link here only kills the tween once the linked GameObject is destroyed. There is
            // no field for DOTween's other LinkBehaviour choices, such as pausing or rewinding
            // when the object is disabled.
            if ((hasLink && link == null) || TargetDestroyed)
            {
                Kill();
                return;
            }
            float delta = isIndependentUpdate ? unscaledDelta : scaledDelta;
            if (!_delayDone)
            {
                _delayElapsed += delta;
                if (_delayElapsed < delay) return;
                delta = _delayElapsed - delay;
                _delayDone = true;
            }
            try
            {
                Goto(_position + delta);
            }
            catch (Exception e)
            {
                // DOTween's safe mode: a tween whose target or setter fails is killed with a warning.
                Debug.LogWarning($"DOTween: a tween was killed because its update failed: {e.Message}");
                Kill();
                return;
            }
            // A completed top-level tween is always killed here. DOTween kills it only while
            // auto-kill is on, which is its default, and SetAutoKill(false) keeps a finished tween
            // alive for reuse.
            if (active && isComplete) Kill();
        }

        /// <summary>Moves the timeline to a position (all loops counted), firing start, update, step and complete callbacks as it passes them.</summary>
        internal void Goto(float to)
        {
            if (!active || TargetDestroyed) return;
            if (!_started)
            {
                _started = true;
                if (!startupDone)
                {
                    startupDone = true;
                    Startup();
                }
                Fire(onStart);
                if (!active) return;
            }
            float full = FullDuration;
            if (to > full - 0.00001f) to = full;
            if (to < 0f) to = 0f;
            bool forward = to >= _position;
            _position = to;

            int loopIndex;
            float loopPosition;
            int completed;
            if (duration <= 0f)
            {
                loopIndex = loops > 0 ? loops - 1 : 0;
                loopPosition = 0f;
                completed = loops > 0 ? loops : 1;
            }
            else
            {
                loopIndex = (int)Math.Floor(to / duration);
                loopPosition = to - loopIndex * duration;
                completed = loopIndex;
                if (loops > 0 && loopIndex >= loops)
                {
                    loopIndex = loops - 1;
                    loopPosition = duration;
                    completed = loops;
                }
            }

            if (forward)
            {
                for (int k = _completedLoops; k < completed && k < loopIndex; k++)
                {
                    ApplyAt(k, duration);
                    _completedLoops = k + 1;
                    Fire(onStepComplete);
                    if (!active) return;
                }
            }
            ApplyAt(loopIndex, loopPosition);
            Fire(onUpdate);
            if (!active) return;
            if (forward && completed > _completedLoops)
            {
                _completedLoops = completed;
                Fire(onStepComplete);
                if (!active) return;
            }
            _completedLoops = completed;
            bool atEnd = !float.IsInfinity(full) && to >= full;
            if (atEnd && !isComplete)
            {
                isComplete = true;
                Fire(onComplete);
            }
            else if (!atEnd)
            {
                isComplete = false;
            }
        }

        /// <summary>Back to the start of the timeline; values go back to their start if the tween has played.</summary>
        internal void Rewind()
        {
            _position = 0f;
            _completedLoops = 0;
            isComplete = false;
            RewindValues();
        }

        internal virtual void RewindValues()
        {
            if (startupDone) ApplyAt(0, 0f);
        }

        internal void CompleteNow()
        {
            if (!active || loops < 0) return;
            _delayDone = true;
            Goto(FullDuration);
        }

        internal void Kill()
        {
            if (!active || isSequenced) return;
            active = false;
            TweenManager.Remove(this);
            OnKilled();
        }

        internal virtual void OnKilled() { }

        internal static void Fire(TweenCallback callback)
        {
            if (callback == null) return;
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public abstract class Tweener : Tween
    {
        internal Tweener() { }

        /// <summary>Makes the tween start from <paramref name="fromValue"/> (converted to the tweened type) instead of the current value.</summary>
        internal abstract void SetFrom(object fromValue, bool setImmediately);
    }

    /// <summary>The operations a tweened value type needs.</summary>
    internal sealed class Plug<T>
    {
        internal readonly Func<T, T, float, T> lerpUnclamped;
        internal readonly Func<T, T, T> add;
        internal readonly Func<T, T, float> distance;

        internal Plug(Func<T, T, float, T> lerpUnclamped, Func<T, T, T> add, Func<T, T, float> distance)
        {
            this.lerpUnclamped = lerpUnclamped;
            this.add = add;
            this.distance = distance;
        }
    }

    internal static class Plugs
    {
        internal static readonly Plug<float> Float = new Plug<float>((a, b, t) => a + (b - a) * t, (a, b) => a + b, (a, b) => Math.Abs(b - a));
        internal static readonly Plug<int> Int = new Plug<int>((a, b, t) => (int)Math.Round(a + (b - a) * (double)t), (a, b) => a + b, (a, b) => Math.Abs(b - a));
        internal static readonly Plug<Vector2> Vector2 = new Plug<Vector2>(UnityEngine.Vector2.LerpUnclamped, (a, b) => a + b, UnityEngine.Vector2.Distance);
        internal static readonly Plug<Vector3> Vector3 = new Plug<Vector3>(UnityEngine.Vector3.LerpUnclamped, (a, b) => a + b, UnityEngine.Vector3.Distance);
        internal static readonly Plug<Color> Color = new Plug<Color>(UnityEngine.Color.LerpUnclamped, (a, b) => a + b, (a, b) => (float)Math.Sqrt((b.r - a.r) * (b.r - a.r) + (b.g - a.g) * (b.g - a.g) + (b.b - a.b) * (b.b - a.b) + (b.a - a.a) * (b.a - a.a)));
    }

    /// <summary>A tweener of one value reached through a getter and a setter.</summary>
    internal sealed class ValueTweener<T> : Tweener
    {
        readonly Core.DOGetter<T> _getter;
        readonly Core.DOSetter<T> _setter;
        readonly Plug<T> _plug;
        readonly T _endValue;
        T _start;
        T _end;
        bool _hasFrom;
        T _from;

        /// <summary>Runs at startup before the start value is read (shortcuts capture their own state here).</summary>
        internal Action onStartup;

        /// <summary>Rewrites the end value at startup from (start, end), e.g. the shortest rotation.</summary>
        internal Func<T, T, T> adjustEnd;

        internal ValueTweener(Core.DOGetter<T> getter, Core.DOSetter<T> setter, T endValue, float duration, Plug<T> plug)
        {
            _getter = getter;
            _setter = setter;
            _endValue = endValue;
            _plug = plug;
            this.duration = duration;
        }

        internal override void SetFrom(object fromValue, bool setImmediately)
        {
            _hasFrom = true;
            _from = Convert(fromValue);
            if (setImmediately) _setter(_from);
        }

        static T Convert(object value)
        {
            if (value is float f && typeof(T) == typeof(Vector3)) return (T)(object)new Vector3(f, f, f);
            return (T)value;
        }

        internal override void Startup()
        {
            onStartup?.Invoke();
            T current = _getter();
            _start = _hasFrom ? _from : current;
            _end = isRelative ? _plug.add(_start, _endValue) : _endValue;
            if (adjustEnd != null) _end = adjustEnd(_start, _end);
            if (isSpeedBased && !isSequenced)
            {
                // Speed-based: the duration given is units per second.
                float distance = _plug.distance(_start, _end);
                duration = duration > 0f ? distance / duration : 0f;
            }
        }

        internal override void ApplyAt(int loop, float position)
        {
            float t = duration > 0f ? position / duration : 1f;
            bool backwards = loopType == LoopType.Yoyo && (loop & 1) == 1;
            float eased = Evaluate(backwards ? 1f - t : t);
            if (loopType == LoopType.Incremental) eased += loop;
            _setter(_plug.lerpUnclamped(_start, _end, eased));
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);
}

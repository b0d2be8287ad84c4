// Stand-in for DOTween's ShortcutExtensions: the Transform tweens (move, scale, rotate, jump, shake, blendable) and DOKill.
using System;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static partial class ShortcutExtensions
    {
        internal static Tweener Shortcut<T>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Plug<T> plug) =>
            TweenManager.Add(new ValueTweener<T>(getter, setter, endValue, duration, plug) { target = target });

        internal static Tweener Shortcut(object target, DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration, bool snapping) =>
            Shortcut(target, getter, snapping ? v => setter(Mathf.Round(v)) : setter, endValue, duration, Plugs.Float);

        internal static Tweener Shortcut(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration, bool snapping) =>
            Shortcut(target, getter, snapping ? v => setter(Round(v)) : setter, endValue, duration, Plugs.Vector3);

        static Vector3 Round(Vector3 v) => new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z));

        // ---- Move ----

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Shortcut(target, () => target.position, v => target.position = v, endValue, duration, snapping);

        public static Tweener DOMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            Shortcut(target, () => target.position.x, v => { Vector3 p = target.position; p.x = v; target.position = p; }, endValue, duration, snapping);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Shortcut(target, () => target.position.y, v => { Vector3 p = target.position; p.y = v; target.position = p; }, endValue, duration, snapping);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Shortcut(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, snapping);

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            Shortcut(target, () => target.localPosition.x, v => { Vector3 p = target.localPosition; p.x = v; target.localPosition = p; }, endValue, duration, snapping);

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Shortcut(target, () => target.localPosition.y, v => { Vector3 p = target.localPosition; p.y = v; target.localPosition = p; }, endValue, duration, snapping);

        /// <summary>Moves by <paramref name="byValue"/>, adding each frame's change so that other tweens on the same object blend in.</summary>
        public static Tweener DOBlendableMoveBy(this Transform target, Vector3 byValue, float duration, bool snapping = false)
        {
            Vector3 applied = Vector3.zero;
            return Shortcut(target, () => Vector3.zero, v =>
            {
                target.position += v - applied;
                applied = v;
            }, byValue, duration, snapping);
        }

        // ---- Scale ----

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            Shortcut(target, () => target.localScale, v => target.localScale = v, endValue, duration, false);

        public static Tweener DOScale(this Transform target, float endValue, float duration) =>
            DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleX(this Transform target, float endValue, float duration) =>
            Shortcut(target, () => target.localScale.x, v => { Vector3 s = target.localScale; s.x = v; target.localScale = s; }, endValue, duration, false);

        public static Tweener DOScaleY(this Transform target, float endValue, float duration) =>
            Shortcut(target, () => target.localScale.y, v => { Vector3 s = target.localScale; s.y = v; target.localScale = s; }, endValue, duration, false);

        public static Tweener DOScaleZ(this Transform target, float endValue, float duration) =>
            Shortcut(target, () => target.localScale.z, v => { Vector3 s = target.localScale; s.z = v; target.localScale = s; }, endValue, duration, false);

        // ---- Rotate ----

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Rotate(target, () => target.rotation, q => target.rotation = q, endValue, duration, mode);

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Rotate(target, () => target.localRotation, q => target.localRotation = q, endValue, duration, mode);

        /// <summary>
        /// Euler angles are tweened. Fast takes the shortest way to the end angles (unless relative); FastBeyond360 goes the
        /// whole way; the AxisAdd modes turn by the given angles from the start rotation, in world or local axes.
        /// </summary>
        static Tweener Rotate(Transform target, Func<Quaternion> get, Action<Quaternion> set, Vector3 endValue, float duration, RotateMode mode)
        {
            if (mode == RotateMode.WorldAxisAdd || mode == RotateMode.LocalAxisAdd)
            {
                Quaternion startRotation = Quaternion.identity;
                var add = new ValueTweener<Vector3>(() => Vector3.zero,
                    v => set(mode == RotateMode.LocalAxisAdd ? startRotation * Quaternion.Euler(v) : Quaternion.Euler(v) * startRotation),
                    endValue, duration, Plugs.Vector3) { target = target };
                add.onStartup = () => startRotation = get();
                return TweenManager.Add(add);
            }
            var tweener = new ValueTweener<Vector3>(() => get().eulerAngles, v => set(Quaternion.Euler(v)), endValue, duration, Plugs.Vector3) { target = target };
            if (mode == RotateMode.Fast)
            {
                tweener.adjustEnd = (start, end) => tweener.isRelative ? end : new Vector3(
                    start.x + Mathf.DeltaAngle(start.x, end.x),
                    start.y + Mathf.DeltaAngle(start.y, end.y),
                    start.z + Mathf.DeltaAngle(start.z, end.z));
            }
            return TweenManager.Add(tweener);
        }

        /// <summary>Turns by <paramref name="byValue"/> (Euler angles), composing each frame's change with the current rotation.</summary>
        public static Tweener DOBlendableRotateBy(this Transform target, Vector3 byValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            // The mode argument is never read in this stub, so every RotateMode turns the same
            // way. DOTween applies the given mode to the blendable rotation.
            Vector3 applied = Vector3.zero;
            return Shortcut(target, () => Vector3.zero, v =>
            {
                target.rotation = target.rotation * Quaternion.Inverse(Quaternion.Euler(applied)) * Quaternion.Euler(v);
                applied = v;
            }, byValue, duration, false);
        }

        // ---- Jump ----

        /// <summary>
        /// A sequence that moves to <paramref name="endValue"/> while hopping <paramref name="numJumps"/> times: each hop is a
        /// parabola that rises <paramref name="jumpPower"/> above the straight path.
        /// </summary>
        public static Sequence DOJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            if (numJumps < 1) numJumps = 1;
            Vector3 start = Vector3.zero;
            // Here one linear tween draws every hop as an exact parabola over a straight-line
            // move. For example, with numJumps 2 at p 0.25, hop is 0.5 and y rises by the full
            // jumpPower. DOTween builds the jump instead from a move tween plus a relative Y tween
            // with OutQuad ease that loops as a yoyo, so the arc's shape differs somewhat.
            var hops = new ValueTweener<float>(() => 0f, p =>
            {
                float hop = p * numJumps;
                hop -= Mathf.Floor(hop);
                if (p >= 1f) hop = 0f;
                Vector3 position = Vector3.LerpUnclamped(start, endValue, p);
                position.y += jumpPower * 4f * hop * (1f - hop);
                target.position = snapping ? Round(position) : position;
            }, 1f, duration, Plugs.Float) { target = target, ease = Ease.Linear };
            hops.onStartup = () => start = target.position;
            Sequence sequence = DOTween.Sequence();
            sequence.target = target;
            sequence.Append(hops);
            return sequence;
        }

        // ---- Shake ----

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            Vector3 start = Vector3.zero;
            Vector3[] offsets = null;
            var shake = new ValueTweener<float>(() => 0f, p =>
            {
                Vector3 position = start + ShakeOffset(offsets, p);
                target.position = snapping ? Round(position) : position;
            }, 1f, duration, Plugs.Float) { target = target, ease = Ease.Linear };
            shake.onStartup = () =>
            {
                start = target.position;
                offsets = ShakeOffsets(duration, strength, vibrato, randomness, fadeOut);
            };
            return TweenManager.Add(shake);
        }

        public static Tweener DOShakeRotation(this Transform target, float duration, float strength = 90f, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        {
            Quaternion start = Quaternion.identity;
            Vector3[] offsets = null;
            var shake = new ValueTweener<float>(() => 0f, p => target.rotation = start * Quaternion.Euler(ShakeOffset(offsets, p)),
                1f, duration, Plugs.Float) { target = target, ease = Ease.Linear };
            shake.onStartup = () =>
            {
                start = target.rotation;
                offsets = ShakeOffsets(duration, strength, vibrato, randomness, fadeOut);
            };
            return TweenManager.Add(shake);
        }

        /// <summary>
        /// The shake's way points: <paramref name="vibrato"/> per second, each turned from the previous direction by up to
        /// <paramref name="randomness"/> degrees, shrinking to nothing if <paramref name="fadeOut"/>; the last is back at rest.
        /// </summary>
        static Vector3[] ShakeOffsets(float duration, float strength, int vibrato, float randomness, bool fadeOut)
        {
            int count = Math.Max(2, (int)Math.Round(vibrato * duration));
            var offsets = new Vector3[count + 1];
            float angle = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < count; i++)
            {
                float size = fadeOut ? strength * (count - i) / count : strength;
                angle += 180f + UnityEngine.Random.Range(-randomness, randomness);
                float tilt = UnityEngine.Random.Range(-randomness, randomness) * 0.5f;
                offsets[i] = Quaternion.Euler(tilt, 0f, angle) * new Vector3(size, 0f, 0f);
            }
            offsets[count] = Vector3.zero;
            return offsets;
        }

        static Vector3 ShakeOffset(Vector3[] offsets, float progress)
        {
            // From rest to the first way point, then from one way point to the next.
            float scaled = Mathf.Clamp01(progress) * (offsets.Length);
            int index = Math.Min((int)scaled, offsets.Length - 1);
            Vector3 from = index == 0 ? Vector3.zero : offsets[index - 1];
            return Vector3.LerpUnclamped(from, offsets[index], scaled - index);
        }

        // ---- Kill ----

        /// <summary>Kills the tweens whose target or id is this component; returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}

// Stand-in for DOTween's SetEase(AnimationCurve): the curve, read over its own time span, gives the progress.
using UnityEngine;

namespace DG.Tweening
{
    public static partial class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, AnimationCurve animCurve) where T : Tween
        {
            Keyframe[] keys = animCurve.keys;
            float span = keys.Length > 0 && keys[keys.Length - 1].time > 0f ? keys[keys.Length - 1].time : 1f;
            t.customEase = time => animCurve.Evaluate(time * span);
            return t;
        }
    }
}

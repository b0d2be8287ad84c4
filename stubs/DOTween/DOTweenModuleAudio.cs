// Stand-in for DOTween's audio module (DOTweenModuleAudio): volume and pitch tweens on an AudioSource.
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTweenModuleAudio
    {
        /// <summary>Tweens the volume (kept between 0 and 1).</summary>
        public static Tweener DOFade(this AudioSource target, float endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.volume, v => target.volume = v, Mathf.Clamp01(endValue), duration, false);

        public static Tweener DOPitch(this AudioSource target, float endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.pitch, p => target.pitch = p, endValue, duration, false);
    }
}

// Stand-in for DOTween's UI module (DOTweenModuleUI): fade tweens on a CanvasGroup and an Image.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.alpha, a => target.alpha = a, endValue, duration, false);

        /// <summary>Tweens the alpha only.</summary>
        public static Tweener DOFade(this Image target, float endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, endValue, duration, false);
    }
}

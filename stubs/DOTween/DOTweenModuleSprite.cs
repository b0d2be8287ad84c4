// Stand-in for DOTween's sprite module (DOTweenModuleSprite): color and fade tweens on a SpriteRenderer.
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTweenModuleSprite
    {
        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.color, c => target.color = c, endValue, duration, Plugs.Color);

        /// <summary>Tweens the alpha only.</summary>
        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, endValue, duration, false);
    }
}

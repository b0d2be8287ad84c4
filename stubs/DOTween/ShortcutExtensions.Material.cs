// Stand-in for DOTween's Material shortcuts: the main color and the main texture offset.
using UnityEngine;

namespace DG.Tweening
{
    public static partial class ShortcutExtensions
    {
        public static Tweener DOColor(this Material target, Color endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.color, c => target.color = c, endValue, duration, Plugs.Color);

        public static Tweener DOOffset(this Material target, Vector2 endValue, float duration) =>
            ShortcutExtensions.Shortcut(target, () => target.mainTextureOffset, o => target.mainTextureOffset = o, endValue, duration, Plugs.Vector2);
    }
}

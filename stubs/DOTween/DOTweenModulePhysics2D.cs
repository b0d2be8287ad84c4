// Stand-in for DOTween's 2D physics module (DOTweenModulePhysics2D): moving a Rigidbody2D.
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTweenModulePhysics2D
    {
        /// <summary>Moves the body with MovePosition each frame.</summary>
        public static Tweener DOMove(this Rigidbody2D target, Vector2 endValue, float duration, bool snapping = false) =>
            ShortcutExtensions.Shortcut(target, () => target.position,
                p => target.MovePosition(snapping ? new Vector2(Mathf.Round(p.x), Mathf.Round(p.y)) : p), endValue, duration, Plugs.Vector2);
    }
}

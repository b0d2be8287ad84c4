using System;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Movement helpers for cutscene characters and thrown objects: arcs, hop-walks and runs to an x
/// position. Callable as plain statics or as Transform extensions.
/// </summary>
public static class ShinobiUtility
{
    // How high a character rises on each hop of a hop-walk.
    private const float HopHeight = 0.25f;

    /// <summary>
    /// Moves the object to target in duration seconds along an arc that rises height above the
    /// straight line at its middle; curve eases the progress along the arc.
    /// </summary>
    public static Tween JumpObjectInArc(this Transform transform, Vector3 target, float height, float duration, AnimationCurve curve, Action onComplete = null)
    {
        Vector3 start = transform.position;
        float progress = 0f;
        return DOTween.To(() => progress, value =>
            {
                progress = value;
                // 4p(1 - p) is 0 at both ends and 1 halfway.
                transform.position = Vector3.LerpUnclamped(start, target, progress) + Vector3.up * (height * 4f * progress * (1f - progress));
            }, 1f, duration)
            .SetEase(curve)
            .SetLink(transform.gameObject)
            .OnComplete(() => onComplete?.Invoke());
    }

    /// <summary>
    /// Walks the character to targetX at speed, in hops of about hopTime each, facing the way it
    /// goes (the other way with reverseDir). Returns the walk and the hop tweens; onHop runs as
    /// each hop starts, onComplete when the walk ends.
    /// </summary>
    public static (Tween, Tween) HopWalkSpeedBased(this Transform transform, Renderer renderer, float targetX, bool reverseDir, float speed, float hopTime, Ease ease, Action onComplete = null, Action onHop = null)
    {
        float duration = Mathf.Abs(targetX - transform.position.x) / speed;
        if (renderer is SpriteRenderer spriteRenderer)
        {
            spriteRenderer.flipX = IsFacingLeft(transform.position.x, targetX, reverseDir);
        }

        Tween walk = transform.DOMoveX(targetX, duration)
            .SetEase(ease)
            .SetLink(transform.gameObject)
            .OnComplete(() => onComplete?.Invoke());

        // The hops share the walk's time evenly, so the last one lands as the walk ends.
        int hops = Mathf.Max(1, Mathf.RoundToInt(duration / hopTime));
        float groundY = transform.position.y;
        float hopsDone = 0f;
        int lastHop = -1;
        Tween hop = DOTween.To(() => hopsDone, value =>
            {
                hopsDone = value;
                int currentHop = Mathf.Min((int)value, hops - 1);
                if (currentHop != lastHop)
                {
                    lastHop = currentHop;
                    onHop?.Invoke();
                }

                float phase = value - currentHop;
                Vector3 position = transform.position;
                transform.position = new Vector3(position.x, groundY + HopHeight * 4f * phase * (1f - phase), position.z);
            }, hops, duration)
            .SetEase(Ease.Linear)
            .SetLink(transform.gameObject);

        return (walk, hop);
    }

    /// <summary>
    /// RunCharacterToTimeBased at speed units per second.
    /// </summary>
    public static YieldInstruction RunCharacterToSpeedBased(this Transform character, SpriteRenderer mainSpriteRenderer, float position, bool reverseDir, float speed = 5f, string runAnimation = "run", string backOriginalAnim = "stand", Ease runEase = Ease.Linear, Action onComplete = null)
    {
        float time = Mathf.Abs(position - character.position.x) / speed;
        return RunCharacterToTimeBased(character, mainSpriteRenderer, position, reverseDir, time, runAnimation, backOriginalAnim, runEase, onComplete);
    }

    /// <summary>
    /// Runs the character to the x position in time seconds with runAnimation, facing the way it
    /// goes (the other way with reverseDir), and plays backOriginalAnim on arrival. A player's
    /// controller is held off during the run and restored after; its DirectionComponent is turned
    /// to face the run. Yield on the result to wait for the arrival.
    /// </summary>
    public static YieldInstruction RunCharacterToTimeBased(this Transform character, SpriteRenderer mainSpriteRenderer, float position, bool reverseDir, float time, string runAnimation = "run", string backOriginalAnim = "stand", Ease runEase = Ease.InOutSine, Action onComplete = null)
    {
        AnimationSystem animSystem = character.GetComponent<AnimationSystem>();
        bool facingLeft = IsFacingLeft(character.position.x, position, reverseDir);
        mainSpriteRenderer.flipX = facingLeft;

        Tween runTween = character.DOMoveX(position, time)
            .SetEase(runEase)
            .SetLink(character.gameObject)
            .OnComplete(() =>
            {
                animSystem?.SetAnimationByName(backOriginalAnim);
                onComplete?.Invoke();
            });
        animSystem?.SetAnimationByName(runAnimation);

        PlayerInputController player = character.GetComponent<PlayerInputController>();
        if (player)
        {
            bool canSetAnimations = player.canSetAnimations;
            bool playerEnabled = player.enabled;
            player.canSetAnimations = false;
            player.enabled = false;
            runTween.OnComplete(() =>
            {
                animSystem?.SetAnimationByName(backOriginalAnim);
                player.enabled = playerEnabled;
                player.canSetAnimations = canSetAnimations;
                onComplete?.Invoke();
            });
            player.entity.properties.GetObjectOfType<DirectionComponent>().direction = new Vector2(facingLeft ? -1 : 1, 0);
        }

        return runTween.WaitForCompletion();
    }

    public static Transform GetRootTransform(this Transform transform)
    {
        return transform.root;
    }

    // True when the target lies to the left; reverseDir is for a sprite drawn facing the other way.
    private static bool IsFacingLeft(float fromX, float toX, bool reverseDir)
    {
        return (fromX > toX) != reverseDir;
    }
}

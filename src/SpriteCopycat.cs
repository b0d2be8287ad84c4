/*
 * Keeps a sprite renderer showing the same sprite and flip as a reference renderer, refreshed
 * every frame in Update. The run methods only change which renderer is copied. The minion variants
 * take the first sprite renderer of the AnimationSystem in the origin or target entity's
 * properties.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class SpriteCopycat : MonoBehaviour
{
    [SerializeField] SpriteRenderer _selfSpriteRenderer;
    [SerializeField] SpriteRenderer _referenceSpriteRenderer;

    public SpriteRenderer referenceSpriteRenderer
    {
        get =>  _referenceSpriteRenderer;
        set => _referenceSpriteRenderer = value;
    }
    public void RunEffect()
    {
        RunEffectForSprite(_referenceSpriteRenderer);
    }

    public void RunEffectForOrigintMinion(Entity originEntity, Entity targetEntity)
    {
        RunEffectForSprite(originEntity.properties.GetObjectOfType<AnimationSystem>().spriteRenderers[0]);
    }
    public void RunEffectForTargetMinion(Entity originEntity, Entity targetEntity)
    {
        RunEffectForSprite(targetEntity.properties.GetObjectOfType<AnimationSystem>().spriteRenderers[0]);
    }
    public void RunEffectForSprite(SpriteRenderer spriteRenderer)
    {
        // Copies at once so the change shows in the same frame instead of waiting for Update.
        _referenceSpriteRenderer = spriteRenderer;
        UpdateSelfSprite();
    }

    void Update()
    {
        UpdateSelfSprite();
    }

    void UpdateSelfSprite()
    {
        _selfSpriteRenderer.sprite = _referenceSpriteRenderer.sprite;
        _selfSpriteRenderer.flipX = _referenceSpriteRenderer.flipX;
    }
}

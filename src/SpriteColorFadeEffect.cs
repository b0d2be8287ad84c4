/*
 * Mirrors a reference sprite and its flip every frame, and when run tweens the copy's color to
 * _effectColor and back in yoyo loops. The loop count sets the final color: 2 loops go to the
 * effect color and back, while 1 or any odd count ends on the effect color.
 */
using DG.Tweening;
using UnityEngine;
using static DG.Tweening.DOTweenModuleSprite;

public class SpriteColorFadeEffect : MonoBehaviour
{
    [SerializeField] SpriteRenderer _selfSpriteRenderer;
    [SerializeField] SpriteRenderer _referenceSpriteRenderer;
    [SerializeField] Color _effectColor;
    [SerializeField] float effectTime;
    [SerializeField] int _timesToFade;

    public SpriteRenderer referenceSpriteRenderer
    {
        get =>  _referenceSpriteRenderer;
        set => _referenceSpriteRenderer = value;
    }

    public int timesToFade
    {
        get => _timesToFade;
        set => _timesToFade = value;
    }

    public void RunEffect()
    {
        RunEffectForSprite(_referenceSpriteRenderer);
    }

    public void RunEffectForSprite(SpriteRenderer spriteRenderer)
    {
        _referenceSpriteRenderer = spriteRenderer;
        UpdateSelfSprite();
        _selfSpriteRenderer.DOColor(_effectColor, effectTime)
            .SetLoops(_timesToFade, LoopType.Yoyo);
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

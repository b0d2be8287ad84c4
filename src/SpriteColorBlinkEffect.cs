/*
 * Shows a copy of a reference sprite in a flat effect color, blinking numberOfTimesToRun times and
 * then invoking onComplete. Each pass restarts at full effect color, can fade its alpha to zero
 * over effectTime, and waits effectTime before the next pass. Update keeps the copy's sprite and
 * flip in step with the reference throughout.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SpriteColorBlinkEffect : MonoBehaviour
{
    [SerializeField] SpriteRenderer _selfSpriteRenderer;
    [SerializeField] SpriteRenderer _referenceSpriteRenderer;
    [SerializeField] Color _effectColor = Color.white;
    [SerializeField] float effectTime;
    [SerializeField] bool fadeToZeroAfterEffect;
    public int numberOfTimesToRun = 1;
    public bool isTimeIndependant;
    
    public UnityEvent onComplete;

    public SpriteRenderer referenceSpriteRenderer
    {
        get =>  _referenceSpriteRenderer;
        set => _referenceSpriteRenderer = value;
    }
    
    public void RunEffect()
    {
        RunEffectForSprite(_referenceSpriteRenderer);
    }

    public void RunEffectForSprite(SpriteRenderer spriteRenderer)
    {
        StartCoroutine(_Run(spriteRenderer));
    }

    IEnumerator _Run(SpriteRenderer spriteRenderer)
    {
        // With numberOfTimesToRun at 0 no pass runs, and onComplete fires during the
        // StartCoroutine call.
        for (int i = 0; i < numberOfTimesToRun; i++)
        {
            // Storing the passed renderer makes Update mirror it for the rest of the effect.
            _referenceSpriteRenderer = spriteRenderer;
            UpdateSelfSprite();
            _selfSpriteRenderer.color = _effectColor;

            // Matching draw mode and size keeps sliced or tiled sprites the same shape as the
            // reference.
            _selfSpriteRenderer.drawMode = spriteRenderer.drawMode;
            _selfSpriteRenderer.size = spriteRenderer.size;

            if (fadeToZeroAfterEffect)
            {
                // Only alpha is tweened. SetUpdate uses the same time-independence flag as the
                // wait below, so both follow or ignore time scale together.
                _selfSpriteRenderer.DOColor(
                        new Color(_selfSpriteRenderer.color.r, _selfSpriteRenderer.color.g, _selfSpriteRenderer.color.b, 0), effectTime)
                    .SetLink(_selfSpriteRenderer.gameObject)
                    .SetUpdate(isTimeIndependant)
                .SetEase(Ease.OutSine);
            }

            if (isTimeIndependant)
                yield return new WaitForSecondsRealtime(effectTime);
            else
                yield return new WaitForSeconds(effectTime);
        }
        
        onComplete.Invoke();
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

/*
 * Scrolls a credits RectTransform upward with DOTween at a set speed, then fades the canvas group
 * out, snaps the content back to zero, fades in and scrolls again, forever. The looping tweens
 * carry this component as their id, so one Kill call stops the whole chain.
 */
using DG.Tweening;
using UnityEngine;

public class CreditsScreen : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] float scrollSpeedPerSecond;
    public bool enableItemsOnScroll;

    [Header("References")]
    [SerializeField] RectTransform scrollableContent;
    [SerializeField] CanvasGroup canvasGroup;

    public void SurpriseCredditsScrollUp()
    {
        // Moves the content 600 units up over 5 seconds. It has no id, so DOTween.Kill(this) does
        // not stop it.
        scrollableContent.DOLocalMoveY(600, 5f).SetRelative().SetEase(Ease.Linear);
    }

    public void ResetThenStartScrollAndLoop()
    {
        scrollableContent.anchoredPosition = Vector2.zero;
        canvasGroup.alpha = 1f;
        // Killing the old chain first stops its OnComplete from starting a second loop alongside
        // the new one.
        DOTween.Kill(this);
        ScrollAndLoop();
    }

    [ContextMenu("Scroll and loop")]
    public void ScrollAndLoop()
    {
        // The distance equals the content height, so a height of 1200 at speed 100 scrolls for 12
        // seconds.
        float duration = scrollableContent.sizeDelta.y / scrollSpeedPerSecond;
        scrollableContent.DOLocalMoveY(scrollableContent.sizeDelta.y, duration).SetRelative().SetEase(Ease.Linear).SetId(this).OnComplete(() =>
        {
            Sequence fadeoutAndReset = DOTween.Sequence();
            fadeoutAndReset.SetId(this);
            fadeoutAndReset.Append(canvasGroup.DOFade(0f, 0.75f).SetId(this));
            fadeoutAndReset.AppendCallback(() =>
            {
                scrollableContent.anchoredPosition = Vector2.zero;
                // This fade-in is not appended to the sequence, so it runs alongside the new
                // scroll.
                canvasGroup.DOFade(1f, 0.75f).SetId(this);
                ScrollAndLoop();
            });
        });
    }
}

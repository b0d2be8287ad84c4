using DG.Tweening;
using UnityEngine;

/// <summary>
/// Shows and hides a UI panel by fading its CanvasGroup. A hidden panel takes no clicks or
/// selection. Fades run on unscaled time, so they also finish while the game is paused.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class UIFadeable : MonoBehaviour
{
    private CanvasGroup _canvasGroup;
    private bool? _isVisible;

    public CanvasGroup canvasGroup => _canvasGroup != null ? _canvasGroup : (_canvasGroup = GetComponent<CanvasGroup>());

    /// <summary>
    /// Where the last Show or Hide is heading, even while its fade runs. Before either is called,
    /// whether the panel's alpha is above 0.
    /// </summary>
    public bool isVisible => _isVisible ?? canvasGroup.alpha > 0f;

    public void Show(float time = 0.3f)
    {
        _isVisible = true;
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;
        FadeTo(1f, time);
    }

    public void Hide(float time = 0.3f)
    {
        _isVisible = false;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        FadeTo(0f, time);
    }

    /// <summary>
    /// Replaces a fade still running. A time of 0 or less sets the alpha at once.
    /// </summary>
    private void FadeTo(float alpha, float time)
    {
        canvasGroup.DOKill();
        if (time <= 0f)
        {
            canvasGroup.alpha = alpha;
            return;
        }
        canvasGroup.DOFade(alpha, time).SetUpdate(true);
    }
}

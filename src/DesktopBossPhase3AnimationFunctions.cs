/*
 * Animator helpers for the end of phase 3: ZoomOut shrinks this object to 1/16 scale, moves it to
 * local y 0 and enlarges the background pattern from 1 to 8 over 3 s; TransitionToPhase4 swaps the
 * phase 3 object for phase 4 and starts its cutscene.
 */
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Represents functions for animator.
/// </summary>
public class DesktopBossPhase3AnimationFunctions : MonoBehaviour
{
    [SerializeField]
    private SpriteRenderer _background;

    [SerializeField]
    private GameObject phase3;

    [SerializeField]
    private DesktopBossPhase4 phase4;

    public void ZoomOut()
    {
        // zoom
        transform.DOScale(Vector2.one / 16f, 3f).SetLink(gameObject);
        transform.DOLocalMoveY(0f, 3f).SetLink(gameObject);

        // background zoom
        _background.sharedMaterial = new Material(_background.sharedMaterial);
        DOTween.To(() => 1f, val => _background.sharedMaterial.SetFloat("_Size", val), 8f, 3f).SetLink(_background.gameObject);
    }

    public void TransitionToPhase4()
    {
        phase3.SetActive(false);
        phase4.gameObject.SetActive(true);
        phase4.StartCutscene();
    }
}

/*
 * Calls GetHit on any DesktopBossPhase3Cursor that enters its trigger, and has paired show and
 * hide routines that tween its scale or sprite alpha. Each show routine enables the Collider2D
 * only when its animation ends, and each hide routine disables it before animating, so the cursor
 * can only be hit while the object is fully shown.
 */
using DG.Tweening;
using UnityEngine;

public class CursorHitter : MonoBehaviour
{
    private void OnTriggerEnter2D(Collider2D collision)
    {
        var cursor = collision.GetComponent<DesktopBossPhase3Cursor>();

        if(cursor != null)
        {
            cursor.GetHit();
        }
    }

    public void AnimatedShow()
    {
        gameObject.SetActive(true);
        // Tweens from the current scale, which is zero after AnimatedDestroy.
        transform.DOScale(Vector2.one, 0.5f)
            .SetEase(Ease.InElastic).SetLink(gameObject).OnComplete(() =>
            {
                GetComponent<Collider2D>().enabled = true;
            });
    }

    public void AnimatedDestroy()
    {
        GetComponent<Collider2D>().enabled = false;

        transform.DOScale(Vector2.zero, 0.5f)
            .SetEase(Ease.InElastic).SetLink(gameObject).OnComplete(() =>
            {
                gameObject.SetActive(false);
            });
    }

    public void FadeShow()
    {
        var spriteRenderer = GetComponent<SpriteRenderer>();
        spriteRenderer.enabled = true;

        // A blink lasting 2.25 seconds: fade to half alpha over 0.5 s, hold for 1 s, then
        // alternate full and half alpha with gaps shrinking from 0.25 to 0.125 s. The collider
        // turns on with the final full-alpha step.
        var sequence = DOTween.Sequence();
        sequence.SetLink(gameObject);
        sequence.Append(spriteRenderer.DOFade(0.5f, 0.5f).SetLink(gameObject));
        sequence.AppendInterval(1f);
        sequence.AppendCallback(()=> spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, 1f));
        sequence.AppendInterval(0.25f);
        sequence.AppendCallback(() => spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, 0.5f));
        sequence.AppendInterval(0.25f);
        sequence.AppendCallback(() => spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, 1f));
        sequence.AppendInterval(0.125f);
        sequence.AppendCallback(() => spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, 0.5f));
        sequence.AppendInterval(0.125f);
        sequence.AppendCallback(() => { spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, 1f); GetComponent<Collider2D>().enabled = true; });
    }

    public void FadeHide()
    {
        GetComponent<Collider2D>().enabled = false;

        // Only alpha goes to zero and the renderer stays enabled; FadeShow re-enables it in any
        // case.
        GetComponent<SpriteRenderer>().DOFade(0f, 0.5f).SetLink(gameObject);
    }
}

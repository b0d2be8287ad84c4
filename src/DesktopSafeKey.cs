/*
 * Grows a sprite from zero to full size with an elastic tween on Initialize, and on Destroy
 * shrinks it back over the given time before destroying the whole GameObject.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class DesktopSafeKey : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
    public DesktopCharacter desktopCharacter;
    public CharacterMovementController movementController;

    public void Initialize()
    {
        spriteRenderer.transform.localScale = Vector3.zero;
        spriteRenderer.transform.DOScale(Vector3.one, 0.75f).SetLink(gameObject).SetEase(Ease.OutElastic);
    }

    public void Destroy(float time)
    {
        StartCoroutine(_Destroy(time));
    }

    private IEnumerator _Destroy(float time)
    {
        spriteRenderer.transform.DOScale(Vector3.zero, time).SetLink(gameObject).SetEase(Ease.InBack);
        // Waiting the tween's own duration lets the shrink finish before the object is removed.
        yield return new WaitForSeconds(time);
        Destroy(gameObject);
    }
}

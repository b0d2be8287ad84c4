/*
 * Makes a sprite wobble when hit by driving its material's "_Offset" float along a decaying sine
 * wave. One tween lowers the strength to zero over totalWobbleTime. Meanwhile numberOfWobbles
 * tweens run one after another, each tracing one full sine period scaled by that strength.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;

public class Jelly : MonoBehaviour
{
    public float wobbleStrength;
    public int numberOfWobbles = 3;
    public float totalWobbleTime = 1;

    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private StretchAndSquasher stretchAndSquasher;

    #region MonoBehaviour

    private void Awake()
    {
        //create a new instance so it doesn't affect other sprite renderes that are using the same material
        spriteRenderer.material = new Material(spriteRenderer.sharedMaterial);
    }

    private void OnDestroy()
    {
        DOTween.Kill(this);
    }

    public void OnHit()
    {
        StartCoroutine(UVWobble());
    }
    #endregion

    IEnumerator UVWobble()
    {
        float currentWobbleStrength = wobbleStrength;
        float wobbleProgress = 0;

        // This tween is not awaited, so it runs alongside the loop and each later wobble is weaker
        // than the one before.
        DOTween.To(() => currentWobbleStrength, value => currentWobbleStrength = value, 0, totalWobbleTime);

        for (int i = 0; i < numberOfWobbles; i++)
        {
            // wobbleProgress stays 0, so every pass tweens from 0 to 1. value*360*Deg2Rad is one
            // full period, 2π. For example, with 3 wobbles and 1 s total, each pass lasts about
            // 0.333 s.
            yield return DOTween.To(() => wobbleProgress, value =>
            {
                float offset = Mathf.Sin(value * 360 * Mathf.Deg2Rad) * currentWobbleStrength;
                spriteRenderer.material.SetFloat("_Offset", offset);
            }, wobbleProgress + 1f, totalWobbleTime / numberOfWobbles).SetEase(Ease.Linear).SetId(this).WaitForCompletion();
        }
    }
}

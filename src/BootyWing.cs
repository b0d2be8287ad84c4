/*
 * A wing that starts flat with x scale 0; Appear stretches it to 2 by 0.5 over 0.5 s, then settles
 * it to 1 by 1 over 0.3 s using the two curves, and turns on its particles.
 */
using DG.Tweening;
using UnityEngine;

public class BootyWing : MonoBehaviour {

    [SerializeField] SpriteRenderer _spriteRenderer;
    [SerializeField] AnimationCurve stretchCurve;
    [SerializeField] AnimationCurve afterStretchCurve;
    [SerializeField] private new ParticleSystem particleSystem;
    
    void Awake() {
        transform.localScale = new Vector3(0,1 ,1);
    }

    [ContextMenu("Appear")]
    public void Appear() {
        transform.DOScaleX(2, 0.5f).SetEase(stretchCurve);
        transform.DOScaleY(0.5f, 0.5f).SetEase(stretchCurve).OnComplete(delegate
        {
            transform.DOScaleX(1, 0.3f).SetEase(afterStretchCurve);
            transform.DOScaleY(1, 0.3f).SetEase(afterStretchCurve);
        });
		particleSystem.gameObject.SetActive(true);
    }
}

/*
 * Grows a background ball from zero scale and pulses its cube in a loop until Explode is called.
 * Explode stops that loop, then over 3 s speeds up the child Rotator, adds and strengthens a
 * Vibrator, and enlarges the ball while shifting the cube's color. When the color tween ends it
 * flashes the screen red, deactivates the ball and raises onExlosionFade.
 */
using System.Collections;
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;
using Zenject;

public class BootyMimaBackgroundBall : MonoBehaviour 
{
    [SerializeField] private SpriteRenderer _ball = null;
    [SerializeField] private MeshRenderer _cube = null;
    [SerializeField] private Color _explosionColor;
    public UnityEvent onExlosionFade = null;
    [Inject] private ScreenEffectsManager _screenEffectsManager;

    private void Awake()
    {
        transform.localScale = Vector3.zero;
    }

    private void Start()
    {
        StartCoroutine(_Run());

    }

    private IEnumerator _Run()
    {
        var animationTime = 2;
        var wait = new WaitForSeconds(animationTime);
        // The material is copied so that the color tween in Explode changes only this cube and not
        // the shared asset.
        _cube.sharedMaterial = new Material(_cube.sharedMaterial);

        // The ball reaches full size in 5 s, then keeps slowly growing to 1.5 over 30 s.
        transform.DOScale(1, 5).OnComplete(() => 
        {
            transform.DOScale(1.5f, 30);
        });

        while(true) 
        {
            _cube.transform.DOScale(3.5f, animationTime);
            yield return wait;
            // Each 2 s cycle shrinks the cube toward 3.5 and then snaps it back to 5.5, which
            // makes the pulse.
            _cube.transform.localScale = new Vector3(5.5f, 5.5f, 5.5f);
        }
    }

    [ContextMenu("Explode")]
    public void Explode()
    {
        // Stopping coroutines ends the pulse loop, so it cannot reset the cube's scale during the
        // explosion.
        StopAllCoroutines();
        var explosionTime = 3;
        var rotator = GetComponentInChildren<Rotator>();
        DOTween.To(() => rotator.rotationPerFrame, (Vector3 newValue) => rotator.rotationPerFrame = newValue, new Vector3(0,10,0), explosionTime);
        
        var vibrator = gameObject.AddComponent<Vibrator>();
        DOTween.To(() => vibrator.vibrationStrengh, (Vector2 newValue) => vibrator.vibrationStrengh = newValue, new Vector2(0.25f,0.25f), explosionTime);
        
        _cube.transform.DOScale(5.5f, explosionTime);
        transform.DOScale(2.3f, explosionTime);
        _cube.sharedMaterial.DOColor(_explosionColor, explosionTime).OnComplete(() => 
        {
            _screenEffectsManager.FlashScreen(Color.red, 1f, 0.5f);
            gameObject.SetActive(false);
            onExlosionFade.Invoke();
        });
    }
}

using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Represents brick in desktop firewall.
/// </summary>
public class FirewallBrick : MonoBehaviour
{
    /// <summary>
    /// How many times cursor should hit brick in order to destroy it.
    /// </summary>
    public int health = 6;

    [SerializeField]
    private SpriteRenderer _spriteRenderer;

    [SerializeField]
    private SpriteRenderer _glow;

    public UnityEvent onDestroyed;

    /// <summary>
    /// If brick is destroyed.
    /// </summary>
    public bool isDestroyed { get; private set; }

    /// <summary>
    /// If brick can be hit this frame and will register Hit event.
    /// </summary>
    public bool canBeHitThisFrame { get; private set; } = true;

    /// <summary>
    /// Initializes brick.
    /// </summary>
    public void Initialize()
    {
        // Reading .material makes a per-brick copy, so the random offset and hit flash affect only
        // this brick.
        _spriteRenderer.sharedMaterial = _spriteRenderer.material;
        _spriteRenderer.sharedMaterial.SetVector("_Offset", new Vector4(Random.Range(0f, 1f), Random.Range(0f, 1f), 0f, 0f));

        transform.localScale = Vector2.zero;
        // One delay for scale and glow so they appear together, staggered 0 to 0.35 s per brick.
        float delay = Random.Range(0f, 0.35f);
        transform.DOScale(Vector2.one, Random.Range(0.3f, 0.4f)).SetEase(Ease.InOutBounce).SetLink(gameObject).SetDelay(delay);

        _glow.DOFade(0.5f, 0.3f).SetLink(gameObject).SetDelay(delay);
    }

    /// <summary>
    /// Destroys brick.
    /// </summary>
    public void Destroy()
    {
        // Unity destroys the object at end of frame, so the flag and event below still run. The
        // cursor reads isDestroyed right after Hit.
        Destroy(gameObject);
        isDestroyed = true;
        onDestroyed.Invoke();
    }

    /// <summary>
    /// Destroys brick with animation.
    /// </summary>
    public void AnimatedDestroy()
    {
        // Sets no isDestroyed and fires no onDestroyed, so generator counts are untouched.
        transform.DOScale(Vector2.zero, 0.5f).SetEase(Ease.InElastic).SetDelay(Random.Range(0f, 0.25f)).SetLink(gameObject).OnComplete(() => Destroy(gameObject));
    }

    public void Hit()
    {
        // At most one hit per frame: GetHit blocks further hits until the next frame. A brick with
        // health 1 is destroyed at once.
        if (!canBeHitThisFrame || isDestroyed)
            return;

        health--;

        // Kills the earlier shake, which has this gameObject as id, and resets rotation so shakes
        // don't add up.
        DOTween.Kill(gameObject);
        transform.localEulerAngles = Vector3.zero;
        transform.DOShakeRotation(0.25f, 90f, 10, 90f).SetEase(Ease.InOutElastic).SetLink(gameObject).SetId(gameObject);

        if (health > 0)
        {
            StartCoroutine(GetHit());
        }
        else
        {
            Destroy();
        }
    }

    private IEnumerator GetHit()
    {
        canBeHitThisFrame = false;
        // Grey flash for one frame.
        _spriteRenderer.sharedMaterial.SetColor("_Color", new Color(0.7f, 0.7f, 0.7f, 0f));

        yield return null;
        canBeHitThisFrame = true;
        _spriteRenderer.sharedMaterial.SetColor("_Color", new Color(0f, 0f, 0f, 0f));
    }
}

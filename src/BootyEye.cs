/*
 * Animates an eye piece that opens, closes and finally drops away as a physics body. Start loops
 * the neck-lace pulsing, and Open and Close swap between the hittable iris (collider on) and the
 * passable iris by tweening the hittable iris's Y scale between _closedScale and _originalScale.
 * FallOff detaches the eye, disables its colliders and adds a Rigidbody2D, then a collider after a
 * delay. The first collision after that plays a sound, gives a seeded sideways bounce and destroys
 * the eye four seconds later.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

public class BootyEye : MonoBehaviour
{
    public EntityVisualEffectFactory moveBlinkFactory;
    [SerializeField] private SpriteRenderer _hittableIris = null;
    [SerializeField] private SpriteRenderer _passableIris = null;
    [SerializeField] private SpriteRenderer[] _neckLaces = null;
    [SerializeField] private PlaySoundMonoCommand hitGroundSound = null;
    [SerializeField] private float _originalScale;
    [SerializeField] private float _closedScale;
    private Tween _closeTween;
    private State _state = State.open;
    private int _randomSeed = 0;

    private enum State 
    {open, closed, fallingApart};

    /// <summary>
    /// Each lace starts its endless yoyo after i/Length seconds, so with 4 laces the delays are 0,
    /// 0.25, 0.5 and 0.75. SetLink ties the tweens to this object's lifetime.
    /// </summary>
    private void Start() 
    {
        for (int i = 0; i < _neckLaces.Length; i++)
        {
            _neckLaces[i].transform.DOScale(0.6f, 0.5f).SetEase(Ease.InOutSine).SetDelay(i* (1f/_neckLaces.Length))
            .SetLoops(-1,LoopType.Yoyo).SetLink(gameObject);
        }
    }

    public void Open()
    {
        // A pending close tween is killed so it cannot keep shrinking the iris while the open
        // tween grows it.
        if (_closeTween != null)
        {
            _closeTween.Kill();
            _closeTween = null;
        }
        _hittableIris.gameObject.SetActive(true);
        _hittableIris.GetComponent<Collider2D>().enabled = true;
        // The Y scale is snapped to the closed value first, so opening always grows from
        // _closedScale.
        _hittableIris.transform.localScale = new Vector3(_hittableIris.transform.localScale.x, _closedScale, _hittableIris.transform.localScale.z);
        _hittableIris.transform.DOScaleY(_originalScale, 0.5f);
        _passableIris.gameObject.SetActive(false);
        _state = State.open;
    }

    public void Close()
    {
        // The collider goes off at once, even though the shrink takes 0.5 s.
        _hittableIris.GetComponent<Collider2D>().enabled = false;
        _closeTween = _hittableIris.transform.DOScaleY(_closedScale, 0.5f);
        _passableIris.gameObject.SetActive(true);
        _state = State.closed;
    }

    [ContextMenu("Falloff")]
    public void FallOffNoSeed() 
    {
        FallOff(0);
    }
    
    public void FallOff(int randomSeed)
    {
        _randomSeed = randomSeed;
        // The eye is detached and MoveOnLine is removed so the new Rigidbody2D alone drives its
        // motion. Only the Z rotation is kept.
        transform.SetParent(null);
        transform.localEulerAngles = new Vector3(0,0,transform.localEulerAngles.z);
        Destroy(GetComponent<MoveOnLine>());
        foreach (var collider in GetComponentsInChildren<Collider2D>())
        {
            collider.enabled = false;
        }
        _passableIris.transform.DOScaleY(0, 0.5f);
        gameObject.AddComponent<Rigidbody2D>().gravityScale = 1.5f;
        StartCoroutine(AddColliderDelay());
        _state = State.fallingApart;
    }

    /// <summary>
    /// The eye falls for 35 end-of-frame yields with no collider, so it cannot register a collision
    /// until the CircleCollider2D is added.
    /// </summary>
    IEnumerator AddColliderDelay()
    {
        WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();

        for (int i = 0; i < 35; i++)
        {
            yield return waitFrame;
        }
        gameObject.AddComponent<CircleCollider2D>();
    }

    private void OnCollisionEnter2D(Collision2D collision) 
    {
        if (_state != State.fallingApart) return;

        hitGroundSound.PlaySound();
        var rigidbody = GetComponent<Rigidbody2D>();
        var newVelocity = collision.relativeVelocity;
        // Reseeding before the roll gives the same push for a given seed. The int Range(-5,5)
        // yields -5 to 4, so x is between -15 and 12.
        Random.InitState(_randomSeed);
        newVelocity.y *= 0.75f;
        newVelocity.x = 3f * Random.Range(-5,5);
        rigidbody.velocity = newVelocity;
        StartCoroutine(_DestroyDelay());
    }

    private IEnumerator _DestroyDelay() 
    {
        // Removing the collider stops further collisions, so the bounce happens once before the
        // object is destroyed.
        Destroy(GetComponent<Collider2D>());
        yield return new WaitForSeconds(4);
        Destroy(gameObject);
    }
}

/*
 * Plays the space player's death as one coroutine. It makes the damageable invincible, sets
 * isDying, plays the death animation and holds the camera on a temporary object at the camera
 * group's current position while the body is tweened along an arc and drops away. It then respawns
 * the entity if health is above zero, or raises the no-lives event if not. In both cases it resets
 * the star and blinks the sprite for two seconds before clearing invincibility. The temporary
 * camera target is created in Start, so a death before Start has run finds no target object.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class SpacePlayerDeathSequence : PlayerDeathSequenceBase
{
    public Entity entity;

    public Damageable damageable;

    public SpaceCharacterMovementController characterMovementController;

    public SpaceCharacterRenderer characterRenderer;

    public UnityEvent onSequenceStart;

    public UnityEvent onBeforeRespawnHasLivesLeft;

    public UnityEvent onSequenceEndAndHasLivesLeft;

    public UnityEvent onSequenceEndNoLivesLeft;

    private WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();

    private GameObject _tempCamTarget;

    void Start()
    {
        _tempCamTarget = new GameObject();
    }

    public void ResetState()
    {
        isDying = false;
    }

    public void PlayDeathSequence(Damageable damageable, DamageData damageData)
    {
        StartCoroutine(_PlayDeathSequence(damageable, damageData));
    }

    IEnumerator _PlayDeathSequence(Damageable damageable, DamageData damageData)
    {
        // Invincibility is set first so that hits during the animation cannot start the sequence
        // again.
        damageable.isInvincible = true;

        isDying = true;

        onSequenceStart.Invoke();

        characterRenderer.animationSystem.SetAnimationByName("death");
        characterRenderer.spriteRotationObject.eulerAngles = Vector2.zero;

        characterRenderer.trailRendererController.enabled = false;
        characterRenderer.trailRendererController.trailRenderer.emitting = false;

        CameraController _cameraController = Camera.main.GetComponent<CameraController>();

        // The temporary target sits where the camera group already is, so the camera stays still
        // instead of following the falling body.
        _tempCamTarget.transform.position = _cameraController.followTargetGroup.transform.position;
        _cameraController.RemoveCameraTarget(entity.transform);
        _cameraController.AddCameraTarget(_tempCamTarget.transform);

        yield return _PlayDeathAnimation(damageData.direction);
        // Health above zero is treated as having lives left.
        if (damageable.healthStat.finalValue > 0)
        {
            onBeforeRespawnHasLivesLeft.Invoke();

            entity.properties.GetObjectOfType<Despawner>().Respawn();

            characterRenderer.trailRendererController.enabled = true;
            characterRenderer.trailRendererController.trailRenderer.emitting = true;
            characterRenderer.trailRendererController.trailRenderer.Clear();

            // The entity is added back before the temporary target is removed, so the camera group
            // always holds at least one target.
            _cameraController.AddCameraTarget(entity.transform);
            _cameraController.RemoveCameraTarget(_tempCamTarget.transform);

            isDying = false;

            onSequenceEndAndHasLivesLeft.Invoke();
        }
        else
        {
            // On this path isDying stays true and the camera keeps the temporary target.
            onSequenceEndNoLivesLeft.Invoke();
        }

        characterRenderer._shadowStarAbility.RetrieveStar();
        characterRenderer._shadowStarAbility.ResetNumberofUses(false);

        Coroutine invincibilityAnimationCoroutine = StartCoroutine(PlayInvincibilityAnimation());

        // The blink runs for two seconds after either branch and is then stopped.
        yield return new WaitForSeconds(2);

        StopCoroutine(invincibilityAnimationCoroutine);

        // The blink can be stopped while the sprite is at 0.15 alpha, so full opacity is restored
        // explicitly.
        SetSpriteRenderesOpacity(1);

        damageable.isInvincible = false;
    }

    private IEnumerator PlayInvincibilityAnimation()
    {
        WaitForSeconds delay = new WaitForSeconds(0.1f);
        // This alternates 0.15 and full alpha every 0.1 seconds, which gives five blinks per
        // second. It never ends by itself; the caller stops it.
        while(true)
        {
            SetSpriteRenderesOpacity(0.15f);
            yield return delay;
            SetSpriteRenderesOpacity(1);
            yield return delay;
        }
    }

    private void SetSpriteRenderesOpacity(float opacity)
    {
        SpaceCharacterRenderer _spaceCharRenderer = entity.properties.GetObjectOfType<SpaceCharacterRenderer>();
        SpriteRenderer _spriteRenderer = _spaceCharRenderer.mainSpriteRenderer;

        // Only the alpha is replaced. The RGB tint is kept.
        _spriteRenderer.color = new Color(_spriteRenderer.color.r, _spriteRenderer.color.g, _spriteRenderer.color.b, opacity);
    }

    IEnumerator _PlayDeathAnimation(Vector2 hitDirection)
    {
        bool playingDeathAnimation = true;

        Vector2 ownerPosition = entity.gameObject.transform.position;

        float animationTime = 1.5f;

        Rigidbody2D rigidbody = entity.properties.GetObjectOfType<Rigidbody2D>();

        // Physics is switched off so the rigidbody cannot fight the tweened position.
        rigidbody.simulated = false;

        // The body is pushed 5 units in the sign of the hit's x over 1.5 seconds. Mathf.Sign(0)
        // returns 1, so a hit with no horizontal direction sends it right.
        DOTween.To(() => ownerPosition.x, newValue => ownerPosition.x = newValue, entity.gameObject.transform.position.x + Mathf.Sign(hitDirection.x) * 5, animationTime);

        DOTween
            .To(() => ownerPosition.y, newValue => ownerPosition.y = newValue, entity.gameObject.transform.position.y + 2, animationTime * 0.3f)
            .SetEase(Ease.OutSine).OnComplete(() =>
            {
                // The fall target is read when the rise completes, so it lies 25 below the raised
                // position. Starting at y 10, the body rises to 12 in 0.45 seconds, then falls to
                // -13 over 1.5 seconds, so the whole arc takes about 1.95 seconds.
                DOTween.To(() => ownerPosition.y, newValue => ownerPosition.y = newValue, entity.gameObject.transform.position.y - 25, animationTime)
                    .SetEase(Ease.InCirc)
                    .OnComplete(() =>
                    {
                        playingDeathAnimation = false;
                    });
            });

        while (playingDeathAnimation)
        {
            // The tweens change only the local ownerPosition, and this loop copies it to the
            // transform at the end of each frame until the fall's OnComplete clears the flag.
            entity.gameObject.transform.position = ownerPosition;
            yield return waitFrame;
        }

        rigidbody.simulated = true;

        yield return null;
    }
}

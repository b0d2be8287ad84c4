/*
 * Plays the player's death. The player is made invincible and flung off screen by a tween while
 * the camera holds still. Then the player is either respawned or, with no health left, handed to
 * the out-of-lives event. In both cases the player blinks for two seconds before invincibility
 * ends. The camera holds still by following an empty object placed where the camera group was;
 * respawning swaps the player back in.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Cinemachine;
using DG.Tweening;
using UnityEngine.Events;

public class PlayerDeathSequence : PlayerDeathSequenceBase
{
    public Entity entity;
    public Damageable damageable;
    public CharacterMovementController characterMovementController;
    public CharacterRenderer characterRenderer;

    public UnityEvent onSequenceStart;
    public UnityEvent onSequenceEndAndHasLivesLeft;
    public UnityEvent onSequenceEndNoLivesLeft;

    /// <summary>
    /// Empty object the camera follows while the player is flung away; it is created once in Start
    /// and reused.
    /// </summary>
    private GameObject _tempCamTarget;
    private WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();

    private void Start()
    {
        _tempCamTarget = new GameObject();
    }

    public void PlayDeathSequence(Damageable damageable, DamageData damageData)
    {
        StartCoroutine(_PlayDeathSequence(damageable, damageData));
    }
    
    private IEnumerator _PlayDeathSequence(Damageable damageable, DamageData damageData)
    {
        // Invincibility covers the whole sequence, until the end of the two-second blink.
        damageable.isInvincible = true;
        isDying = true;

        if (Cursor.lockState == CursorLockMode.Locked)
            Cursor.lockState = CursorLockMode.None;
        
        onSequenceStart.Invoke();
        characterRenderer.animationSystem.ForceSetAnimation("deathMovingDown");

        // //Since player bounces downwards, reset rotation to make it projectile upwards
        characterRenderer.spriteRotationObject.eulerAngles = Vector2.zero;

        characterRenderer.trailRendererController.enabled = false;
        characterRenderer.trailRendererController.trailRenderer.emitting = false;

        CameraController cameraController = Camera.main.GetComponent<CameraController>();
        // Putting the empty object where the camera group currently is, and swapping it in for the
        // player, keeps the camera from following the falling body.
        _tempCamTarget.transform.position = cameraController.followTargetGroup.transform.position;
        cameraController.RemoveCameraTarget(entity.transform);
        cameraController.AddCameraTarget(_tempCamTarget.transform);

        characterMovementController.canProcessCollision = false;
        yield return _PlayDeathAnimation(damageData.direction);
        yield return new WaitForSeconds(1);
        characterMovementController.canProcessCollision = true;
        
        // Health above zero means a life remains. Otherwise isDying stays true and the camera
        // keeps following the empty object.
        if (damageable.healthStat.finalValue > 0)
        {
            entity.properties.GetObjectOfType<Despawner>().Respawn();
            characterRenderer.trailRendererController.enabled = true;
            characterRenderer.trailRendererController.trailRenderer.emitting = true;
            // Clearing drops trail points left at the death position, so no streak is drawn to the
            // respawn point.
            characterRenderer.trailRendererController.trailRenderer.Clear();
            cameraController.AddCameraTarget(entity.transform);
            cameraController.RemoveCameraTarget(_tempCamTarget.transform);
            isDying = false;
            onSequenceEndAndHasLivesLeft.Invoke();
        }
        else
        {
            onSequenceEndNoLivesLeft.Invoke();
        }

        // Blinks every 0.1 seconds between alpha 0.15 and 1 for two seconds, about ten blinks.
        // Full opacity is then forced, because stopping can land on the faded step.
        Coroutine invincibilityAnimationCoroutine = StartCoroutine(PlayInvincibilityAnimation());

        yield return new WaitForSeconds(2);

        StopCoroutine(invincibilityAnimationCoroutine);
        SetSpriteRenderesOpacity(1);
        damageable.isInvincible = false;
    }

    private IEnumerator<WaitForSeconds> PlayInvincibilityAnimation()
    {
        WaitForSeconds delay = new WaitForSeconds(0.1f);
        while (true)
        {
            SetSpriteRenderesOpacity(0.15f);
            yield return delay;
            SetSpriteRenderesOpacity(1f);
            yield return delay;
        }
    }

    private void SetSpriteRenderesOpacity(float opacity)
    {
        foreach (SpriteRenderer renderer in entity.properties.GetObjectOfType<CharacterRenderer>().spriteRenderers)
        {
            renderer.color = new Color(renderer.color.r, renderer.color.g, renderer.color.b, opacity);
        }
    }

    private IEnumerator<WaitForEndOfFrame> _PlayDeathAnimation(Vector2 hitDirection)
    {
        bool playingDeathAnimation = true;
        Vector2 ownerPosition = entity.transform.position;
        float animationTime = 1.5f;

        Rigidbody2D rigidbody = entity.properties.GetObjectOfType<Rigidbody2D>();
        rigidbody.simulated = false;
        
        // The tweens move a local copy of the position, which the loop below writes to the
        // transform every frame. The rigidbody is not simulated meanwhile, so physics does not
        // fight those writes. Horizontally the player moves 5 units over 1.5 seconds in the sign
        // of the hit direction; Mathf.Sign gives +1 for a zero x.
        DOTween.To(() => ownerPosition.x, newValue => ownerPosition.x = newValue, entity.transform.position.x + Mathf.Sign(hitDirection.x) * 5, animationTime);
        // Vertically the player rises 2 units in 0.45 seconds. It then falls to 14 units below the
        // height reached, about 12 below the start, over 1.05 seconds, so both axes finish
        // together at 1.5 seconds.
        DOTween.To(() => ownerPosition.y, newValue => ownerPosition.y = newValue, entity.transform.position.y + 2, animationTime * 0.3f).SetEase(Ease.OutSine).OnComplete(() =>
        {
            DOTween.To(() => ownerPosition.y, newValue => ownerPosition.y = newValue, entity.transform.position.y - 14, animationTime * 0.7f).SetEase(Ease.InCirc).OnComplete(() => playingDeathAnimation = false);
        });

        while(playingDeathAnimation)
        {
            entity.transform.position = ownerPosition;
            yield return waitFrame;
        }
        rigidbody.simulated = true;

        yield return null;
    }
}

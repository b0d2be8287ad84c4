/*
 * Handles the player's side of a hit. When this object touches a Hittable that can be hit,
 * HitHittable does one of two things. If the dash button is pressed and the input aims at the
 * hittable, it turns the contact into a dash. Otherwise, if the surface arc allows, it attacks or
 * hits the hittable and bounces the player's rigidbody. Attacks also play a slash animation and
 * effect, may pause time and raise events.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class Hitter : MonoBehaviour
{
    [SerializeField]
    private PlayerInputController _player;

    [SerializeField]
    private Dasher dasher;

    [SerializeField]
    private GameObject slashEffectPrefab;

    public UnityEvent onAttack;

    public UnityEvent onHitNonAttackable;

    public UnityEvent onHitAny;

    [Inject]
    private TimeManager _timeManager;

    [Inject]
    private AudioManager _audioManager;

    [SerializeField]
    private PlaySoundMonoCommand playSoundCommand;

    [SerializeField]
    private CharacterRenderer _characterRenderer;

    private Vector2 _currentFrameNormal;

    private float _angle;

    private void OnTriggerEnter2D(Collider2D collider)
    {
        // Enter is forwarded to Stay so first contact is handled the same way; the hittable's
        // canBeHit limits repeats.
        OnTriggerStay2D(collider);
    }

    private void OnTriggerStay2D(Collider2D collider)
    {
        Hittable hittable = collider.GetComponent<Hittable>();
        // Only trigger colliders count here. No reflect normal is passed, so Reflect bounces away
        // from the hittable's center.
        if (hittable != null && hittable.canBeHit && collider.isTrigger)
        {
            HitHittable(hittable, transform.position);
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        OnCollisionStay2D(collision);
    }

    private void OnCollisionStay2D(Collision2D collision)
    {
        Hittable hittable = collision.collider.GetComponent<Hittable>();
        if (hittable != null && hittable.canBeHit)
        {
            Vector2 reflectNormal;
            // The hittable's bounceDirection picks the normal. Zero means bounce away from its
            // center and also skips the platform arc check.
            switch (hittable.bounceDirection)
            {
                case Hittable.BounceDirection.awayFromSurfaceNormal:
                    reflectNormal = collision.contacts[0].normal;
                    break;
                case Hittable.BounceDirection.awayFromCenter:
                    reflectNormal = Vector2.zero;
                    break;
                case Hittable.BounceDirection.constantVector:
                    reflectNormal = hittable.constantVector.normalized;
                    break;
                default:
                    reflectNormal = Vector2.zero;
                    break;
            }
            HitHittable(hittable, transform.position, reflectNormal: reflectNormal);
        }
    }

    public void HitHittable(Hittable hittable, Vector2 hitterPosition, bool shouldReflect = true, Vector2 reflectNormal = default(Vector2))
    {
        if (!hittable.canBeHit || !hittable.touchHittable || (_player != null && _player.playerDeathSequence.isDying))
        {
            return;
        }

        // Pass-through hittables accept a held dash button; others need it pressed this frame.
        bool dashButtonPressed = hittable.passThroughDashHandler ? _player.dashButtonPressed : _player.dashButtonPressedThisFrame;
        if (!dasher.isDashing && dashButtonPressed && IsPlayerAimingAtHittable(hittable, hitterPosition))
        {
            dasher.Dash(_player.characterMovementController.inputDirection);
            return;
        }

        var effector = hittable.GetComponent<PlatformEffector2D>();
        bool canReflect = true;
        if (effector != null && reflectNormal != Vector2.zero)
        {
            // The surface's forward is the hittable's up rotated by the effector's
            // rotationalOffset. The hit counts only within half the surfaceArc of it, so with an
            // arc of 180 the normal must be within 90 degrees.
            float surfaceForwardSignedAngleDif = Vector2.Angle(((Vector2)hittable.transform.up).Rotate(effector.rotationalOffset), reflectNormal);
            canReflect = surfaceForwardSignedAngleDif < effector.surfaceArc * 0.5f;
        }

        if (canReflect)
        {
            if (hittable.attackable)
            {
                hittable.GetAttacked();
                _player.characterRenderer.animationSystem.SetAnimationByName("slash");
                _player.characterRenderer.animationSystem.lockCurrentAnimation = true;
                StartCoroutine(UnlockAnimation(0.2f));
                if (hittable.playAttackSoundOnAttack)
                {
                    playSoundCommand.PlaySound();
                }
                _player.canStopJumping = false;
                // Only in the air is the sprite turned to the signed angle from left to the
                // direction from the hittable to the hitter. On the ground, _angle keeps its last
                // value, which the slash effect below also uses.
                if (!_player.characterMovementController.platformAttachable.isOnGround)
                {
                    _currentFrameNormal = hitterPosition - (Vector2)hittable.transform.position;
                    _currentFrameNormal.Normalize();
                    _angle = Vector2.SignedAngle(Vector2.left, _currentFrameNormal);
                    _characterRenderer.spriteRotationObject.transform.eulerAngles = new Vector3(0f, 0f, _angle);
                }
                GameObject gameObject = Instantiate(slashEffectPrefab);
                gameObject.transform.position = transform.position;
                gameObject.transform.localEulerAngles = new Vector3(0f, 0f, _angle);
                // With a hit-stop, the jump animation is set and onHitComplete fires when the
                // pause ends; without one, the animation lock is released at once.
                if (hittable.timeStopOnHit > 0f)
                {
                    _timeManager.PauseTimeForDuration(hittable.timeStopOnHit, delegate
                    {
                        _characterRenderer.animationSystem.SetAnimationByName("jump");
                        hittable.InvokeHitComplete();
                    });
                }
                else
                {
                    _characterRenderer.animationSystem.lockCurrentAnimation = false;
                }
                onAttack.Invoke();
            }
            else
            {
                hittable.GetHit();
                onHitNonAttackable.Invoke();
            }
            if (hittable.onHitSound != null)
            {
                _audioManager.PlaySoundOneShot(hittable.onHitSound, 0.7f);
            }
            if (shouldReflect)
            {
                Reflect(hittable, hitterPosition, reflectNormal);
            }
            else
            {
                // Keeps the current direction of travel, rotated by the offset, and sets the speed
                // to bounceMultiplier.
                _player.characterMovementController.rigidbody.velocity = _player.characterMovementController.rigidbody.velocity.normalized.Rotate(hittable.BounceAngleOffset) * hittable.bounceMultiplier;
            }
            onHitAny.Invoke();
        }
    }

    private IEnumerator UnlockAnimation(float delay)
    {
        yield return new WaitForSeconds(delay);
        _characterRenderer.animationSystem.lockCurrentAnimation = false;
    }

    private void Reflect(Hittable hittable, Vector2 hitterPosition, Vector2 reflectNormal)
    {
        Vector2 awayFromHittable = (hitterPosition - (Vector2)hittable.transform.position).normalized;
        Vector2 bounceDirection = ((reflectNormal != Vector2.zero) ? reflectNormal : awayFromHittable);
        // Downward bounces keep only a tenth of their vertical part and are not renormalized. With
        // a normal of (0, -1) and bounceMultiplier 15, the velocity becomes 1.5 downward.
        if (bounceDirection.y < 0f)
        {
            bounceDirection.y *= 0.1f;
        }
        _player.characterMovementController.rigidbody.velocity = bounceDirection.Rotate(hittable.BounceAngleOffset) * hittable.bounceMultiplier;
    }

    private bool IsPlayerAimingAtHittable(Hittable hittable, Vector2 hitterPosition)
    {
        Vector2 awayFromHittable = (hitterPosition - (Vector2)hittable.transform.position).normalized;
        // An angle above 90 degrees between the input and the direction away from the hittable
        // means the input points toward it.
        return Vector2.Angle(_player.characterMovementController.inputDirection.normalized, awayFromHittable) > 90f;
    }
}

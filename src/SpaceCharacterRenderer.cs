/*
 * Drives how the player character looks in space. Each frame it flips the main and nose sprites to
 * match horizontal input and picks a flight animation from velocity, unless the character is dying
 * or preparing a star shot. On Awake it starts an endless tween that swings the ghost clones'
 * vertical drift back and forth. Public methods let other components toggle the dash-ready
 * particles and the star's visibility, or force the lose and spin animations.
 */
using DG.Tweening;
using UnityEngine;

public class SpaceCharacterRenderer : MonoBehaviour
{
    public SpaceCharacterMovementController characterMovementController;

    public ParticleSystem dashReadyParticleSystem;

    public SpaceShadowStarAbility _shadowStarAbility;

    public SpriteRenderer mainSpriteRenderer;

    public SpriteRenderer clownNoseRenderer;

    public GhostClonesEffect ghostClonesEffect;

    public DashTrailRenderer trailRendererController;

    public AnimationSystem animationSystem;

    public Transform spriteRotationObject;

    public SpacePlayerDeathSequence _deathSequence;

    public float standingStillThreshold = 15;

    private void Awake()
    {
        // The two half-second tweens run -0.05 to -0.1 and back, and SetLoops(-1) repeats them
        // forever. Each getter returns a constant, so every pass starts from the same fixed value
        // whatever the current velocity is. SetLink kills the tweens when this object or the
        // clones object is destroyed.
        Sequence seq = DOTween.Sequence()
            .SetLink(gameObject)
            .SetLoops(-1)
            .Append(DOTween
                .To(() => -0.05f,
                    value => ghostClonesEffect.velocityPerUpdate = new Vector2(0, value), -0.1f,
                    0.5f).SetLink(ghostClonesEffect.gameObject).SetEase(Ease.InOutSine))
            .Append(DOTween
                .To(() => -0.1f,
                    value => ghostClonesEffect.velocityPerUpdate = new Vector2(0, value), -0.05f,
                    0.5f).SetLink(ghostClonesEffect.gameObject).SetEase(Ease.InOutSine));
    }

    private void Update()
    {
        // When x is exactly 0 neither branch runs, so the sprites keep their last facing.
        if(characterMovementController.inputDirection.x > 0)
        {
            mainSpriteRenderer.flipX = false;
            clownNoseRenderer.flipX = false;
        }
        else if(characterMovementController.inputDirection.x < 0)
        {
            mainSpriteRenderer.flipX = true;
            clownNoseRenderer.flipX = true;
        }

        // The death animation and the shot-preparation pose are set elsewhere, so the flight
        // animation must not overwrite them here.
        if(!_deathSequence.isDying && _shadowStarAbility.abilityState != SpaceShadowStarAbility.AbilityState.preparingShot)
        {
            SetAnimation_SpaceNormal();
        }
       
    }

    public void StartDashReadyEffect()
    {
        dashReadyParticleSystem.Play();

        // The dash-ready particle system must have a ParticleSystem on its first child, and both
        // are played together.
        dashReadyParticleSystem.transform.GetChild(0).GetComponent<ParticleSystem>().Play();
    }

    public void StopDashReadyEffect()
    {
        dashReadyParticleSystem.Stop();

        dashReadyParticleSystem.transform.GetChild(0).GetComponent<ParticleSystem>().Stop();
    }

    public void StartStarReadyEffect()
    {
        // The null check lets this renderer work on characters without a shadow star ability.
        if(_shadowStarAbility != null)
        {
            _shadowStarAbility.ToggleStarVisible(true, false);
        }
    }

    public void StopStarReadyEffect()
    {
        if(_shadowStarAbility != null)
        {
            // This hides the star, stops it from being shown again, cancels any shot preparation
            // and retrieves the star, in that order.
            _shadowStarAbility.ToggleStarVisible(false, false);
            _shadowStarAbility.allowStarToBeVisible = false;
            _shadowStarAbility.CancelPrepration(true);
            _shadowStarAbility.RetrieveStar();
        }
       
    }

    public void SetAnimation_SpaceNormal()
    {
        // The threshold is compared with the squared speed, so 15 means a speed under about 3.87.
        // Velocity (1, 2) gives flightNormal because y 2 is greater than |x| 1. Velocity (5, 1)
        // gives flightSide because its squared speed is 26. Velocity (-3, -1) gives flightNormal
        // because its squared speed is 10.
        if(characterMovementController.velocity.y > Mathf.Abs(characterMovementController.velocity.x) || characterMovementController.velocity.sqrMagnitude < standingStillThreshold)
        {
            animationSystem.SetAnimationByName("flightNormal");
        }
        else
        {
            animationSystem.SetAnimationByName("flightSide");
        }
    }

    public void SetAnimation_Dash()
    {

    }

    public void SetAnimation_PrepareStar()
    {

    }

    public void SetAnimation_Lose()
    {
        animationSystem.SetAnimationByName("lose");
    }

    public void SetAnimation_Spin()
    {
        animationSystem.SetAnimationByName("spin");
    }
}

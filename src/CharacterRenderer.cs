/*
 * Drives the character's look from the movement controller. Each Update sets sprite facing from
 * horizontal input, spins the rotation object and picks jump or fall animations while airborne,
 * and switches between run and idle on ground. The remaining public methods are hooks for landing,
 * impact, dash, drag and ability events, adding squash, dust, dash sprites and particle effects.
 * Animation changes go through SetAnimation, which canSetAnimations can block, while
 * ForceSetAnimation always applies. The facing, rotation and animation steps in Update are all
 * skipped while the death sequence reports dying.
 */
using UnityEngine;

public class CharacterRenderer : MonoBehaviour
{
    public Dasher dasher;
    public AnimationSystem animationSystem;
    public SpriteRenderer[] spriteRenderers;
    public ParticleSystem[] dashReadyParticleSystems;
    public Transform spriteRotationObject;
    public ParticleSystem dashReadyParticleSystem;
    public CharacterMovementController characterMovementController;
    public StretchAndSquasher stretchAndSquatcher;

    public ShadowStarAbility _shadowStarAbility;

    [Header("Animation")]
    public float downVelocityNeededToEnterFallAnimation = 5;

    public string runAnimationName = "run";
    public string _idleAnimationName = "stand";
    public string dragForwardAnimationName = "dragForward";
    public string dragBackwardAnimationName = "dragBackwards";
    public string dragForwardDizzyAnimationName = "dragForwardDizzy";
    public string dragBackwardDizzyAnimationName = "dragBackwardsDizzy";

    [SerializeField] private GameObject[] _floorDustEffectPrefabs;

    public string idleAnimationName
    {
        get
        {
            return _idleAnimationName;
        }
        set
        {
            // If idle is playing when the name changes, the new idle starts at once rather than
            // waiting for the next switch to idle.
            bool isIdleAnimation = animationSystem.currentAnimation == _idleAnimationName;
            _idleAnimationName = value;

            if(isIdleAnimation)
            {
                SetAnimation(_idleAnimationName);
            }
        }
    }

    public Sprite _groundDashSprite;
    public Sprite _airDashSprite;
    
    [SerializeField] private PlayerDeathSequence _playerDeathSequence;
    [SerializeField] private DashTrailRenderer _trailRenderer;

    public string jumpEndAnimationName;
    public string jumpAnimationName;

    public bool canSetAnimations { get; set; } = true;
    public bool allowDashEffect { get; set; } = true;
    public bool flipXFromInputDirection { get; set; } = true;

    /// <summary>
    /// Element 0 of spriteRenderers, so that array must not be empty.
    /// </summary>
    public SpriteRenderer mainSpriteRenderer
    {
        get
        {
            return spriteRenderers[0];
        }
    }

    [SerializeField] private bool _rotateFromVelocity = true;
    public bool rotateFromVelocity
    {
        get
        {
            return _rotateFromVelocity;
        }
        set
        {
            _rotateFromVelocity = value;
        }
    }

    public DashTrailRenderer trailRendererController
    {
        get { return _trailRenderer; }
    }

    [SerializeField] private Sprite airDashSprite;

    private bool _isDying;
    private float _previousRotation;

    void Awake()
    {
        if(dasher != null)
        {
            // Called once at start so the dash-ready effect shows from the beginning, subject to
            // allowDashEffect and enabled.
            OnCanDash();

            dasher.onDash.AddListener(
                ()=>
                {

                });
        }
    }

    void Update()
    {
        _isDying = _playerDeathSequence != null && _playerDeathSequence.isDying;

        if (flipXFromInputDirection && !_isDying)
        {
            // Starts from the current facing so zero horizontal input keeps the last direction.
            bool flip = animationSystem.spriteRenderers[0].flipX;

            if (characterMovementController.inputDirection.x > 0)
            {
                flip = false;
            }
            else if (characterMovementController.inputDirection.x < 0)
            {
                flip = true;
            }

            Flip(flip);
        }

        if(!characterMovementController.platformAttachable.isOnGround)
        {
            if (rotateFromVelocity && characterMovementController.rigidbody.velocity.x != 0 && !_isDying)
            {
                // Rotation is in degrees per frame, opposite to horizontal velocity: rotateSpeed 2
                // and velocity 3 give −6, a clockwise turn when moving right. Multiplying by
                // timeScale stops the spin while time is paused.
                float rotateSpeed = characterMovementController.settings.rotateSpeed * -characterMovementController.rigidbody.velocity.x * Time.timeScale;

                spriteRotationObject.transform.Rotate(new Vector3(0, 0, rotateSpeed));
            }

            // Near the top of a jump (rising slower than 5) the jump animation gives way to
            // jumpEndAnimationName and the tilt is cleared; an empty name turns this off.
            if (!string.IsNullOrEmpty(jumpEndAnimationName) && characterMovementController.rigidbody.velocity.y > 0 && characterMovementController.rigidbody.velocity.y < 5 && animationSystem.currentAnimation == jumpAnimationName && !_isDying)
            {
                SetAnimation(jumpEndAnimationName);
                spriteRotationObject.transform.eulerAngles = Vector3.zero;
            }

            // Falling faster than downVelocityNeededToEnterFallAnimation, whose sign is ignored,
            // switches back to the jump animation: with the default 5, falling at 6 does.
            if (characterMovementController.rigidbody.velocity.y < 0 && characterMovementController.rigidbody.velocity.y < -Mathf.Abs(downVelocityNeededToEnterFallAnimation) && !_isDying)
            {
                SetAnimation(jumpAnimationName);
            }
        }
        else
        {
            if (!_isDying)
            {
                if (characterMovementController.inputDirection.x != 0)
                {
                    SetAnimation(runAnimationName);
                }
                else if (characterMovementController.inputDirection.x == 0)
                {
                    // Without input only the run animation is replaced by idle, so other ground
                    // animations keep playing.
                    if (animationSystem.currentAnimation == runAnimationName)
                    {
                        SetAnimation(idleAnimationName);
                    }
                }
            }
        }
    }

    public void Flip(bool flip)
    {
        foreach (var spriteRenderer in animationSystem.spriteRenderers)
        {
            spriteRenderer.flipX = flip;
        }
    }

    public void SetRenderAboveTransparentMasks(bool toggle)
    {
        foreach(var spriteRenderer in spriteRenderers)
        {
            // NameToLayer looks layers up by name, so both layer names must exist in the project's
            // layer settings.
            spriteRenderer.gameObject.layer = LayerMask.NameToLayer(toggle ? "RenderAboveTransparentMasks" : "Player");
        }

        if(dashReadyParticleSystem != null)
        {
            foreach (var dashReadyParticleSystem in dashReadyParticleSystems)
            {
                dashReadyParticleSystem.gameObject.layer = LayerMask.NameToLayer(toggle ? "RenderAboveTransparentMasks" : "Player");
            }
        }
    }

    public void ResetRotationObject()
    {
        spriteRotationObject.transform.eulerAngles = Vector3.zero;
    }

    public void SetAnimation(string animationname)
    {
        if (canSetAnimations)
        {
            animationSystem.SetAnimationByName(animationname);
        }
    }

    public void ForceSetAnimation(string animationname)
    {
        animationSystem.SetAnimationByName(animationname);
    }

    public void SetIdleAnimation()
    {
        SetAnimation(idleAnimationName);
    }

    public void OnDesktopCharacterDragUpdate(DesktopCharacter character, float deltaRotation)
    {
        var backwardAnimationName = character.isDizzy ? dragBackwardDizzyAnimationName : dragBackwardAnimationName;
        var forwardAnimationName = character.isDizzy ? dragForwardDizzyAnimationName : dragForwardAnimationName;

        // Drag direction depends on facing: unflipped, positive deltaRotation plays forward;
        // flipped, it plays backward. Dizzy characters get the dizzy variants, and
        // ForceSetAnimation ignores canSetAnimations.
        if (mainSpriteRenderer.flipX)
        {
            ForceSetAnimation(deltaRotation > 0 ? backwardAnimationName : forwardAnimationName);
        }
        else
        {
            ForceSetAnimation(deltaRotation > 0 ? forwardAnimationName : backwardAnimationName);
        }
    }

    public void OnSmallImpact(Collision2D collision)
    {

        // Small and big landings share the same multipliers and differ only in the dust prefab;
        // wall impacts double the relative velocity, use full stretch and make no dust.
        OnImpact(collision, 1, 0.5f, CreateSmallDust);
    }

    public void OnBigImpact(Collision2D collision)
    {
        OnImpact(collision, 1, 0.5f, CreateBigDust);
    }

    public void OnWallImpact(Collision2D collision)
    {
        OnImpact(collision, 2, 1, null);
    }

    private void OnImpact(Collision2D collision, float velocityMultiplier, float stretchMultiplier, System.Action dustCallback)
    {
        dustCallback?.Invoke();

        stretchAndSquatcher.SquashAnimation(collision.relativeVelocity * velocityMultiplier, stretchMultiplier);
    }

    public void CreateBigDust()
    {
        // Index 1 is the big dust and index 0 the small, so _floorDustEffectPrefabs needs at least
        // two entries.
        CreateDust(_floorDustEffectPrefabs[1]);
    }

    public void CreateSmallDust()
    {
        CreateDust(_floorDustEffectPrefabs[0]);
    }

    public void CreateDust(GameObject prefab)
    {
        // Spawned at the character's position without a parent, so it stays where it was created.
        GameObject obj = Instantiate(prefab);
        obj.transform.position = transform.position;
    }

    public void OnLand(Collision2D collision)
    {
        SetAnimation(idleAnimationName);

        spriteRotationObject.transform.localEulerAngles = Vector3.zero;
    }

    public void OnDashCompleteInAir()
    {
        // Only idle or run are replaced, so a jump or other airborne animation already playing is
        // left alone.
        if (animationSystem.currentAnimation == idleAnimationName || animationSystem.currentAnimation == runAnimationName)
        {
            SetAnimation(jumpAnimationName);
        }

        if (characterMovementController.inputDirection.x == 0)
        {
            spriteRotationObject.eulerAngles = Vector3.zero;
        }
    }

    public void OnCanDash()
    {
        if (allowDashEffect && enabled)
        {
            StartDashReadyEffect();
        }
    }

    public void OnPreDashCallback(Dasher dasher, Vector3 previousPos, Vector3 currentPos)
    {
        // An unchanged height, compared exactly, counts as a ground dash.
        dasher.spriteOnDash = previousPos.y == currentPos.y ? _groundDashSprite : _airDashSprite;

        var dashDirection = (Vector2)(currentPos - previousPos);
        // The tilt is the signed angle from the facing direction to the dash: facing right and
        // dashing toward (1,1) gives 45°, facing left and dashing toward (−1,1) gives −45°.
        var angleDiff = Vector2.SignedAngle(mainSpriteRenderer.flipX ? Vector2.left : Vector2.right, dashDirection);

        spriteRotationObject.eulerAngles = new Vector3(0, 0, angleDiff);
    }

    public void OnCantDash()
    {
        StopDashReadyEffect();
    }

    public void OnDashComplete()
    {
        // In the air the tilt is kept; OnLand clears it later.
        if (characterMovementController.platformAttachable.isOnGround)
        {
            ResetRotationObject();
        }
    }

    public void StartDashReadyEffect()
    {
        dashReadyParticleSystem.Play();
        // The first child must carry a ParticleSystem, which plays and stops together with the
        // main one.
        dashReadyParticleSystem.transform.GetChild(0).GetComponent<ParticleSystem>().Play();
    }

    public void StopDashReadyEffect()
    {
        dashReadyParticleSystem.Stop();
        dashReadyParticleSystem.transform.GetChild(0).GetComponent<ParticleSystem>().Stop();
    }

    public void StartStarReadyEffect()
    {
        _shadowStarAbility?.ToggleStarVisible(true);
    }

    public void StopStarReadyEffect()
    {
        _shadowStarAbility?.ToggleStarVisible(false);

        // Besides hiding the star, stopping also keeps it from becoming visible, cancels any
        // preparation and retrieves it.
        if (_shadowStarAbility != null)
        {
            _shadowStarAbility.allowStarToBeVisible = false;
            _shadowStarAbility.CancelPrepration(true);
            _shadowStarAbility.RetrieveStar();
        }
    }
}

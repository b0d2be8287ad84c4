/*
 * Runs a throw-and-recall star ability with a single input through a ready, preparing and
 * after-shot cycle. A press while ready starts a coroutine that spends a use, weakens gravity,
 * freezes movement and redraws an aimed trajectory line every frame. The next press launches the
 * main star and any extra stars in a fan and knocks the player back. Stars come back through
 * RetrieveStar, which is called from star events, a cancel press, the star leaving the camera
 * view, or a StarTarget hit. A StarTarget hit also tweens the player onto the target. CreateStar
 * must run before the rest does anything, since several methods return early while no star exists.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class ShadowStarAbility : MonoBehaviour
{
    /// <summary>
    /// When true, the shot recoil is the exact opposite of the aim; when false, only the horizontal
    /// part is reversed and the vertical speed is a fixed 10.
    /// </summary>
    [SerializeField] private bool _throwPlayerInOppositeDirOnShoot;
    [SerializeField] private bool _forceNormalizeStarDirection;
    /// <summary>
    /// When true, main and extra stars are recalled on their first hit with a hittable or any
    /// collider.
    /// </summary>
    [SerializeField] private bool _restoreStarOnHittableHit;
    public bool aimAtCursor;

    [SerializeField] private ShadowStar _shadowStarPrefab;
    [SerializeField] private CharacterMovementControllerBase _characterMovementController;
    [SerializeField] private CharacterRenderer _characterRenderer;
    [SerializeField] private Damageable _damageable;
    [SerializeField] private Transform _rotatingRoot;
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private LineRenderer _pathLineRenderer;
    [SerializeField] private GhostClonesEffect _ghostCloneEffect;
    [SerializeField] private Transform _objectToResetRotationOnPrepare;
    [SerializeField] private Dasher _dasher;
    [SerializeField] private UpdateRotator _starRotator;

    [SerializeField] private float _speedWhileTeleportingToTarget = 10.0f;
    [SerializeField] private float _speedAfterTargetTeleport = 10.0f;
    [SerializeField] private float _timeInAirWhilePreparing = 2;

    [SerializeField] private float _starAimLerpValue = 0.1f;
    /// <summary>
    /// Counts the main star, so one fewer extra star is created; a value of 1 creates none.
    /// </summary>
    [SerializeField] private int _numberOfStarsToShoot = 1;
    [SerializeField] private float _spreadAngle = 25f;
    [SerializeField] private bool _allowCanceling = true;
    /// <summary>
    /// When false, a star that leaves the view keeps flying, and only the uses are refilled.
    /// </summary>
    [SerializeField] private bool _retrieveWhenStarsLeaveTheScreen = true;

    [SerializeField] private bool _snapVerticalAim = true;

	[SerializeField] private float _cursorMaxDistance = 2f;
	[SerializeField] private float _cursorMoveMultiplier = 0.25f;
    public float cursorMoveSettingsMultiplier = 0.5f;
    
    [SerializeField] private GameObject _retrieveEffectPrefab;

    [SerializeField] private AudioClip _prepareSFX;
    [SerializeField] private AudioClip _shootSFX;
    [SerializeField] private AudioClip _returnSFX;
    [SerializeField] private AudioClip _hitTargetSFX;
    [SerializeField] private AudioClip _hitColliderSFX;

    public UnityEvent onPrepare;
    public UnityEvent onPrepareDoneOrCanceled;
    public UnityEvent onShoot;
    public UnityEvent<StarTarget> onHitStarTarget;
    public UnityEvent<StarTarget> onReachedStarTarget;

    [Inject] private AudioManager _audioManager;
    [Inject] private DiContainer _diContainer;
    
    /// <summary>
    /// ResetNumberofUses shows the star again only while this is true.
    /// </summary>
    private bool _allowStarToBeVisible = true;
    
    private ShadowStar _shadowStar;
    /// <summary>
    /// Shoot and retrieve loops index this list up to _numberOfStarsToShoot - 1, which is the count
    /// it was filled with.
    /// </summary>
    private List<ShadowStar> _extraStars;
    
    public AbilityState abilityState { get; private set; }
    public bool isLowGravity {get; private set;}
    /// <summary>
    /// A negative count works as unlimited: _PrepareShot only decrements positive counts,
    /// UseAbility only blocks at 0, and MoveToTarget skips -1.
    /// </summary>
    public int numberOfUsesLeft { get; set; }
    /// <summary>
    /// Blocks MoveToTarget from running twice at once.
    /// </summary>
    public bool isFlyingToTarget { get; private set; }

    /// <summary>
    /// The coroutine handles are kept so CancelPrepration can stop both.
    /// </summary>
    private Coroutine _prepareCoroutine;
    private Coroutine _restoreGravityOnPrepareCoroutine;

    public bool allowStarToBeVisible
    {
        get => _allowStarToBeVisible;
        set => _allowStarToBeVisible = value;
    }

    public Vector2 currentStarDirection { get; set; }

    [field: SerializeField]
    public int maximumNumberOfUses { get; set; }

    public bool snapVerticalAim
    {
        get => _snapVerticalAim;
        set => _snapVerticalAim = value;
    }
    
    public float starAimLerpValue
    {
        // Cursor aiming uses a lerp of 1, so the direction snaps to the cursor with no smoothing.
        get => aimAtCursor ? 1.0f : _starAimLerpValue;
        set => _starAimLerpValue = value;
    }
    
    /// <summary>
    /// An offset from the player that is clamped by MoveCursorBy. Only its direction is used for
    /// aiming, and zero is treated as unset.
    /// </summary>
    private Vector2 _targetCursorLocalPos;
    
    /// <summary>
    /// The state moves from ready to preparingShot to afterShot, and RetrieveStar returns it to
    /// ready.
    /// </summary>
    public enum AbilityState
    {
        ready,
        preparingShot,
        afterShot
    }

    private void Update()
    {
        // Runs only while a star is in flight. It also triggers when this object's world scale is
        // zero.
        if(_shadowStar != null && abilityState == AbilityState.afterShot)
        {
            bool isStarWithinCameraFrustum = Camera.main.GetComponent<CameraController>()
                .IsWorldPositionWithinCameraFrustumNotIncludingTop(_shadowStar.transform.position);
            if (!isStarWithinCameraFrustum || transform.lossyScale == Vector3.zero)
            {
                if (_retrieveWhenStarsLeaveTheScreen)
                    RetrieveStar();
                else
                    ResetNumberofUses(false);
            }        
        }
    }

    private void OnDestroy()
	{
		// Undoes the lock set in _PrepareShot.
		if (Cursor.lockState == CursorLockMode.Locked)
            Cursor.lockState = CursorLockMode.None;
	}

    public void MoveCursorBy(Vector2 delta)
	{
		// Works out to _cursorMoveMultiplier * (0.5 + settings). With 0.25 and 0.5 the result is
		// 0.25; a settings value of 1 gives 0.375.
		float multiplier = _cursorMoveMultiplier - _cursorMoveMultiplier*0.5f + _cursorMoveMultiplier*cursorMoveSettingsMultiplier;
        // Keeps the target inside a circle of radius _cursorMaxDistance (2 by default).
        _targetCursorLocalPos = Vector2.ClampMagnitude(_targetCursorLocalPos + delta*multiplier, _cursorMaxDistance);
	}
	
	public void MoveCursorTo(Vector2 localPos)
	{
		// Not clamped, unlike MoveCursorBy.
		_targetCursorLocalPos = localPos;
	}
		
	public void CreateStar()
    {
        // Returns at once after the first call, so listeners are never added twice.
        if (_shadowStar)
            return;
        
        _CreateAndInitializeStar();

        _CreateExtraStars();

        // Landing refills the uses but leaves the star where it is.
        if (_characterMovementController.platformAttachable != null)
        {
            _characterMovementController.platformAttachable.onLand.AddListener(() =>
            {
                ResetNumberofUses(false);
            });
        }

        if (_dasher != null)
        {
            // Dash recovery refills the uses only while standing on the ground.
            _dasher.onCanDash.AddListener(()=>
            {
                if (_characterMovementController.platformAttachable != null 
                    && _characterMovementController.platformAttachable.isOnGround)
                {
                    ResetNumberofUses(false);
                }
            });
        }

        // Extra stars start kinematic and inactive. They forward only target hits and, optionally,
        // hittable and collider hits, with no fail or pickup handling.
        void _CreateExtraStars()
        {
            _extraStars = new List<ShadowStar>();
            for (int i = 0; i < _numberOfStarsToShoot - 1; i++)
            {
                ShadowStar shadowStar = _diContainer.InstantiatePrefabForComponent<ShadowStar>(_shadowStarPrefab);
                shadowStar.rigidbody.isKinematic = true;
                shadowStar.onStarTargetHit.AddListener(target => { StartCoroutine(MoveToTarget(target)); });
                if (_restoreStarOnHittableHit)
                {
                    shadowStar.onStartHitHittable.AddListener(hittable => { RetrieveStar(); });
                    shadowStar.onStartHitCollider.AddListener(collider => { RetrieveStar(); });
                }

                shadowStar.gameObject.SetActive(false);
                _extraStars.Add(shadowStar);
            }
        }

        void _CreateAndInitializeStar()
        {
            _shadowStar = _diContainer.InstantiatePrefabForComponent<ShadowStar>(_shadowStarPrefab);
            _shadowStar.rigidbody.isKinematic = true;
            
            _shadowStar.onStarTargetHit.AddListener(target => { StartCoroutine(MoveToTarget(target)); });
            _shadowStar.onFailToShoot.AddListener(() => { RetrieveStar(); });
            _shadowStar.onPlayerPickupStar.AddListener(() => { RetrieveStar(); });
            if (_restoreStarOnHittableHit)
            {
                _shadowStar.onStartHitHittable.AddListener(hittable => { RetrieveStar(); });
                _shadowStar.onStartHitCollider.AddListener(collider => { RetrieveStar(); });
            }
        }
        
        // Runs after both local functions: it fills the uses and parents the main star to the
        // rotating root.
        ResetNumberofUses(true);
    }

    public void ToggleStarVisible(bool visible, bool playSFX = false)
    {
        if (_shadowStar == null)
            return;
        
        // The return sound plays only when a hidden star is made visible.
        if (playSFX && visible && !_shadowStar.isVisible)
            _audioManager.PlaySoundOneShot(_returnSFX, 0.7f);
        
        _shadowStar.ToggleStarVisible(visible);
        
        return;
    }

    public void ResetNumberofUses(bool attachStarToRoot)
    {
        numberOfUsesLeft = maximumNumberOfUses;
        
        if (_shadowStar != null && allowStarToBeVisible)
            _shadowStar.ToggleStarVisible(true);

        if (attachStarToRoot)
            AttachStarToRoot();
    }
    
    public void UseAbility()
    {
        // With no uses left, only a press while preparing gets through, so a shot that is already
        // aimed can still fire.
        if (abilityState != AbilityState.preparingShot && numberOfUsesLeft == 0)
            return;

        switch (abilityState)
        {
            case AbilityState.ready:
                PrepareShot();
                break;
            case AbilityState.preparingShot:
                ShootStar();
                break;
            case AbilityState.afterShot:
                if (_allowCanceling)
                {
                    // The cancel path recalls the star and, if uses remain, starts aiming again
                    // straight away.
                    RetrieveStar();
                    
                    if (numberOfUsesLeft != 0)
                        PrepareShot();
                }
                break;
        }
    }

    /// <summary>
    /// ShootStar passes false to tear down the aiming but keep the state and the star. True goes
    /// back to ready and hides the star, and the use spent in _PrepareShot is not given back.
    /// </summary>
    public void CancelPrepration(bool resetState)
    {
        if(_shadowStar == null || abilityState != AbilityState.preparingShot)
            return;
        
        if (_prepareCoroutine != null)
            StopCoroutine(_prepareCoroutine);
        
        if (_restoreGravityOnPrepareCoroutine != null)
            StopCoroutine(_restoreGravityOnPrepareCoroutine);

        _prepareCoroutine = null;
        _restoreGravityOnPrepareCoroutine = null;
        
        RestoreGravity();
        _pathLineRenderer.gameObject.SetActive(false);
        _characterMovementController.speedMultiplier = Vector2.one;
        // Puts back the rotation speed that _PrepareShot doubled to -1080.
        _starRotator.rotationPerSecond = new Vector3(0, 0, -540);
        
        if(resetState)
        {
            abilityState = AbilityState.ready;
            _shadowStar.ToggleStarVisible(false);
        }
        
        onPrepareDoneOrCanceled.Invoke();
        
        return;
    }

    public void ForceStarToCollideWithPlayerIfStarIsInTheAir()
    {
        _shadowStar?.ForceStarToCollideWithPlayerIfStarIsInTheAir();
    }

    private void PrepareShot()
    {
        _prepareCoroutine = StartCoroutine(_PrepareShot());
    }

    private IEnumerator _PrepareShot()
    {
        if(_shadowStar == null)
            yield break;
        
        if(numberOfUsesLeft > 0)
            numberOfUsesLeft--;
            
        abilityState = AbilityState.preparingShot;
        
        // Without cursor aiming, or when the cursor is unset, it is placed one unit toward the
        // facing side, so flipX true gives (-1, 0).
        if(!aimAtCursor || _targetCursorLocalPos == Vector2.zero)
        {
            MoveCursorTo(new Vector2(_characterRenderer.mainSpriteRenderer.flipX ? -1f : 1f, 0f));
        }
        
        Cursor.lockState = CursorLockMode.Locked;
        // Seeds the smoothed direction so the first lerp does not start from a stale value.
        currentStarDirection = GetStarDirection();
        
        _characterMovementController.velocity = Vector2.zero;
        _characterMovementController.SetGravityAsWeak();

        // The CharacterMovementController subtype keeps full vertical speed, while other
        // controllers are frozen on both axes.
        if (_characterMovementController is CharacterMovementController)
        {
            _characterMovementController.speedMultiplier = new Vector2(0.0f, 1.0f);
        }
        else
        {
            _characterMovementController.speedMultiplier = Vector2.zero;
        }
        
        isLowGravity = true;
        
        _starRotator.rotationPerSecond = new Vector3(0, 0, -1080);
        _shadowStar.SetStarSpin(true);
        
        _shadowStar.gameObject.SetActive(true);
        _pathLineRenderer.gameObject.SetActive(true);
        
        _objectToResetRotationOnPrepare.eulerAngles = Vector3.zero;
        
        _audioManager.PlaySoundOneShot(_prepareSFX, 0.7f);
        
        // Gravity comes back after _timeInAirWhilePreparing seconds even if aiming goes on.
        _restoreGravityOnPrepareCoroutine = StartCoroutine(RestoreGravityAfterPrepare());
        
        onPrepare.Invoke();

        // Each frame the aim moves a fraction of the remaining gap toward the target direction.
        // With 0.1, going from (1,0) to (0,1) gives (0.9,0.1) after one frame, which is not unit
        // length and is why normalizing is optional at shot time.
        do
        {
            currentStarDirection = Vector2.Lerp(currentStarDirection, GetStarDirection(), starAimLerpValue); 
            
            // The 0.55 offset matches the star's resting local position set in AttachStarToRoot.
            Vector3 local_offset = new Vector3(currentStarDirection.x * 0.55f, currentStarDirection.y * 0.55f, 0);
            var linePositions = _shadowStar.CalculateTrajectoyPath(_rotatingRoot.position + local_offset, currentStarDirection);
            _pathLineRenderer.positionCount = linePositions.Count;
            _pathLineRenderer.SetPositions(linePositions.ToArray());
            
            yield return null;

        } while (abilityState == AbilityState.preparingShot);
    }

    private IEnumerator RestoreGravityAfterPrepare()
    {
        yield return new WaitForSeconds(_timeInAirWhilePreparing);

        RestoreGravity();
    }
    
    private void RestoreGravity()
    {
        _characterMovementController.SetGravityAsNormal();
        isLowGravity = false;
    }

    private void ShootStar()
    {
        // Stops both coroutines and hides the line; the state stays preparingShot until it is set
        // further down.
        CancelPrepration(false);
        _characterMovementController.speedMultiplier = Vector2.one;
        
        if(Cursor.lockState == CursorLockMode.Locked)
            Cursor.lockState = CursorLockMode.None;

        _shadowStar.weightComponent.enabled = true;

        // Unparented so the star flies in world space.
        _shadowStar.transform.parent = null;

        if (_forceNormalizeStarDirection)
        {
            currentStarDirection = currentStarDirection.normalized;
        }

        Vector3 local_offset = new Vector3(currentStarDirection.x * 0.55f, currentStarDirection.y * 0.55f, 0);
        _shadowStar.transform.position = _rotatingRoot.position + local_offset;

        for (int i = 0; i < _numberOfStarsToShoot - 1; i++)
        {
            Component extraStar = _extraStars[i];
            extraStar.gameObject.SetActive(true);
            extraStar.transform.position = _shadowStar.transform.position;
        }

        // One very short manual physics step lets the physics engine register the moved star
        // positions before they are launched, then simulation goes back to fixed update.
        Physics2D.simulationMode = SimulationMode2D.Script;
        Physics2D.Simulate(0.0001f);
        Physics2D.simulationMode = SimulationMode2D.FixedUpdate;
        
        _shadowStar.Shoot(currentStarDirection);
        _audioManager.PlaySoundOneShot(_shootSFX, 0.7f);
        
        for (var i = 0; i < _numberOfStarsToShoot - 1; i++)
        {
            var star = _extraStars[i];
            if (star.isActiveAndEnabled)
            {
                // For 3 stars and 25 degrees the step is 8.33, so the extra stars get -4.17 and
                // +4.17 and the main star gets 0. For 2 stars the only extra star gets 0, the same
                // as the main star.
                var angleFragment = _spreadAngle / _numberOfStarsToShoot;
                var direction = currentStarDirection;
                var shootDirection = Vector2Extension.Rotate(direction, -_spreadAngle * 0.5f + (i + 1) * angleFragment);
                star.Shoot(shootDirection);
            }
        }
        
        if (_throwPlayerInOppositeDirOnShoot)
        {
            _characterMovementController.velocity = new Vector2(-currentStarDirection.x * 15, -currentStarDirection.y * 15);
        }
        else
        {
            _characterMovementController.velocity = new Vector2(-currentStarDirection.x * 15, 10);
        }
        // Setting the rigidbody velocity directly applies the recoil at once.
        _characterMovementController.rigidbody.velocity = _characterMovementController.velocity;

        abilityState = AbilityState.afterShot;
        
        onShoot.Invoke();
    }

    public void RetrieveStar()
    {
        if (_shadowStar == null)
            return;

        // The effect and sound play only when the star is visible and its state is not the default
        // value.
        if (_shadowStar.isVisible && _shadowStar.state != default)
        {
            var starRetrieveEffect = Instantiate(_retrieveEffectPrefab);
            starRetrieveEffect.transform.position = _shadowStar.transform.position;
            
            _audioManager.PlaySoundOneShot(_returnSFX, 0.7f);
        }

        _shadowStar.StopMovement(false);
        _shadowStar.TurnOffSparks();

        for (int i = 0; i < _numberOfStarsToShoot - 1; i++)
        {
            var extraStar = _extraStars[i];
            extraStar.StopMovement(false);
            extraStar.TurnOffSparks();

            // Extra stars are unparented and deactivated until the next shot.
            extraStar.transform.parent = null;
            extraStar.gameObject.SetActive(false);
        }

        _shadowStar.weightComponent.enabled = false;
        // Cleared here, so MoveToTarget sets it again after calling this method.
        isFlyingToTarget = false;

        abilityState = AbilityState.ready;
        
        AttachStarToRoot();

        // The sound flag has no effect when hiding, so the spent star disappears silently.
        if (numberOfUsesLeft == 0)
            ToggleStarVisible(false, true);
    }
    
    /// <summary>
    /// Parents the star to the rotating root at a local offset of 0.55, stops its spin and marks it
    /// retrieved.
    /// </summary>
    private void AttachStarToRoot()
    {
        if(_shadowStar == null)
            return;
        
        _shadowStar.transform.parent = _rotatingRoot; 
        _shadowStar.transform.localPosition = new Vector3(0.55f, 0, 0);
        _shadowStar.transform.localScale = Vector3.one;
        _shadowStar.gameObject.SetActive(true);
        
        _shadowStar.SetStarSpin(false);
        _shadowStar.SetAsRetrieved();
    }

    public Vector2 GetStarDirection()
    {
        if(aimAtCursor)
        {
            // Only the direction of the clamped cursor offset counts, not its distance.
            return _targetCursorLocalPos.normalized;
        }
        
        if (!_snapVerticalAim)
            return _characterMovementController.inputDirection.normalized;
        
        // Pure vertical input gives x = 0; otherwise x is the facing sign. Input (0.3,0.8) while
        // facing right becomes (1,0.8), which normalizes to about (0.78,0.62); no input gives
        // (±1,0).
        return new Vector2(_characterMovementController.inputDirection.y != 0 && _characterMovementController.inputDirection.x == 0 ? 0 : _spriteRenderer.flipX ? -1 : 1, 
                        _characterMovementController.inputDirection.y).normalized;
    }

    /// <summary>
    /// Both main and extra stars route here. The guard lets only the first target hit move the
    /// player.
    /// </summary>
    private IEnumerator MoveToTarget(StarTarget target)
    {
        if(isFlyingToTarget)
        {
            yield break;
        }

        onHitStarTarget.Invoke(target);
        
        if (_characterMovementController.platformAttachable)
        {
            _characterMovementController.platformAttachable.DeattachPlatform();
        }

        // A target hit gives a use back, except in the -1 unlimited case.
        if (numberOfUsesLeft != -1)
            numberOfUsesLeft++;

        RetrieveStar();
        // Set after the recall, which clears it.
        isFlyingToTarget = true;
        target.GetHitByStar(_characterMovementController.platformAttachable);

        _ghostCloneEffect.CreateClones(_spriteRenderer);

        // Disabling the controller and making the body kinematic leaves the tween in sole control
        // of the position.
        _characterMovementController.enabled = false;
        _characterMovementController.rigidbody.isKinematic = true;
        _characterMovementController.rigidbody.velocity = Vector2.zero;
        // Taken before the move and used later as the exit direction.
        Vector2 direction = ((Vector2)target.transform.position - _characterMovementController.rigidbody.position).normalized;
        
        // A speed-based linear tween moves at _speedWhileTeleportingToTarget units per second and
        // is linked to the character object.
        YieldInstruction yield = _characterMovementController.rigidbody.transform.DOMove(target.transform.position, _speedWhileTeleportingToTarget, false)
            .SetEase(Ease.Linear).SetSpeedBased(true).SetLink(_characterMovementController.gameObject).WaitForCompletion();

        // The player cannot be damaged while flying to the target.
        if (_damageable != null)
            _damageable.isInvincible = true;

        if (_characterMovementController.platformAttachable)
        {
            // Waits one frame, then forces the jump animation and detaches from the platform
            // again.
            yield return null;
            _characterRenderer.ForceSetAnimation(_characterRenderer.jumpAnimationName);
            _characterMovementController.platformAttachable.DeattachPlatform();
        }
       
        yield return yield;
        
        if (_damageable != null)
            _damageable.isInvincible = false;
        
        target.NotifyPlayerReached();
        // Hands control back and launches the player onward along the original direction at
        // _speedAfterTargetTeleport.
        _characterMovementController.enabled = true;
        _characterMovementController.rigidbody.isKinematic = false;
        _characterMovementController.rigidbody.velocity = direction * _speedAfterTargetTeleport;
        _ghostCloneEffect.StopClones();

        isFlyingToTarget = false;
        
        onReachedStarTarget.Invoke(target);
    }
}

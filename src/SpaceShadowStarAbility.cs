/*
 * Runs a throwable star ability that cycles through aiming, shooting and recalling, driven by
 * repeated UseAbility calls. CreateStar must run first. It builds the flying star, a separate held
 * star on the rotating root and any extra spread stars, and wires their events back here. While
 * aiming, a coroutine puts the character on weak gravity and redraws the predicted path each frame
 * from an eased aim direction. Landing, a star going off screen or a hit can refill uses, and
 * hitting a StarTarget tweens the character to it before control is handed back.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class SpaceShadowStarAbility : MonoBehaviour
{
    /// <summary>
    /// The state goes ready, then preparingShot, then afterShot, and RetrieveStar sets it back to
    /// ready; CancelPrepration with resetState true also sends preparingShot straight back to
    /// ready.
    /// </summary>
    public enum AbilityState
    {
        ready, preparingShot, afterShot
    }

    [SerializeField] float _speedWhileTeleportingToTarget = 10;
    [SerializeField] float _speedAfterTargetTeleport = 10;
    [SerializeField] float _timeInAirWhilePreparing = 2;
    [SerializeField] float _starAimLerpValue = 0.1f;
    [SerializeField] int _numberOfStarsToShoot = 1;
    [SerializeField] float _spreadAngle = 25;
    [SerializeField] bool _throwPlayerInOppositeDirOnShoot;
    [SerializeField] bool _forceNormalizeStarDirection;
    [SerializeField] bool _restoreStarOnHittableHit;
    [SerializeField] ShadowStar _shadowStarPrefab;
    [SerializeField] CharacterMovementControllerBase _characterMovementController;
    [SerializeField] SpaceCharacterRenderer _characterRenderer;
    [SerializeField] Damageable _damageable;
    [SerializeField] Transform _rotatingRoot;
    [SerializeField] SpriteRenderer _spriteRenderer;
    [SerializeField] LineRenderer _pathLineRenderer;
    [SerializeField] GhostClonesEffect _ghostCloneEffect;
    [SerializeField] Transform _objectToResetRotationOnPrepare;
    [SerializeField] Dasher _dasher;
    [SerializeField] UpdateRotator _starRotator;
    [SerializeField] GameObject _starRetrieveEffectPrefab;
    [SerializeField] float _cursorMaxDistance = 2;
    [SerializeField] float _cursorMoveMultiplier = 0.25f;
    public float cursorMoveSettingsMultiplier = 0.5f;
    public bool aimAtCursor;
    /// <summary>
    /// True from the start of preparation until RestoreGravity runs, either after
    /// _timeInAirWhilePreparing seconds or when preparation is cancelled or shot.
    /// </summary>
    public bool isLowGravity { get; private set; }
    public AbilityState abilityState { get; private set; }
    /// <summary>
    /// A count of -1 is never decremented or incremented by this class, so it never reaches zero
    /// and never blocks UseAbility.
    /// </summary>
    public int numberOfUsesLeft { get; set; }
    [field: SerializeField] public int maximumNumberOfUses { get; set; }
    /// <summary>
    /// True while the character is being tweened to a StarTarget; MoveToTarget ignores further hits
    /// while it is set.
    /// </summary>
    public bool isFlyingToTarget { get; private set; }
    /// <summary>
    /// Only gates whether ResetNumberofUses shows the star again; ToggleStarVisible does not check
    /// it.
    /// </summary>
    public bool allowStarToBeVisible
    {
        get => _allowStarToBeVisible;
        set
        {
            _allowStarToBeVisible = value;
        }
    }
    bool _allowStarToBeVisible = true;
    /// <summary>
    /// Aim shared by the path preview and the shot. It is eased toward GetStarDirection each aiming
    /// frame, so its length can be below one.
    /// </summary>
    public Vector2 currentStarDirection { get; private set; }

    [SerializeField] AudioClip _prepareSFX;
    [SerializeField] AudioClip _shootSFX;
    [SerializeField] AudioClip _returnSFX;
    [SerializeField] AudioClip _hitTargetSFX;
    [SerializeField] AudioClip _hitColliderSFX;

    public UnityEvent onPrepare;
    public UnityEvent onPrepareDoneOrCanceled;
    public UnityEvent onShoot;
    public UnityEvent<StarTarget> onHitStarTarget;
    public UnityEvent<StarTarget> onReachedStarTarget;

    [Inject] AudioManager _audioManager;
    [Inject] DiContainer _diContainer;

    /// <summary>
    /// The star that is actually fired; _rootStar is a separate instance that is only shown held at
    /// the rotating root.
    /// </summary>
    ShadowStar _shadowStar;
    ShadowStar _rootStar;
    /// <summary>
    /// Holds _numberOfStarsToShoot minus one stars, kept inactive until a shot places them at the
    /// main star and fires them at spread angles.
    /// </summary>
    List<ShadowStar> _extraStars;
    Coroutine _prepareCoroutine;
    Coroutine _restoreGravityOnPrepareCoroutine;

    /// <summary>
    /// Aim point relative to the character; MoveCursorBy keeps it within _cursorMaxDistance, while
    /// MoveCursorTo stores the value without clamping.
    /// </summary>
    Vector2 _targetCursorLocalPos;

    void Update()
    {
        // Only while a shot is out: if the star leaves the camera view (top edge excluded) or the
        // character is scaled to zero, uses are refilled so the next UseAbility can recall and aim
        // again.
        if (_shadowStar != null && abilityState == AbilityState.afterShot)
        {
            bool isStarInScreen = Camera.main.GetComponent<CameraController>().IsWorldPositionWithinCameraFrustumNotIncludingTop(_shadowStar.transform.position);

            if (!isStarInScreen ||transform.lossyScale == Vector3.zero)
            {
                ResetNumberofUses(false);
            }
        }
    }

    void OnDestroy()
    {
        // Aiming locks the cursor, so it is released here if this component is destroyed mid-aim.
        if (Cursor.lockState == CursorLockMode.Locked)
        {
            Cursor.lockState = CursorLockMode.None;
        }
    }

    public void MoveCursorBy(Vector2 delta)
    {
        // Equals _cursorMoveMultiplier * (0.5 + cursorMoveSettingsMultiplier); with the defaults
        // 0.25 * (0.5 + 0.5) = 0.25, and a settings value of 1 gives 0.375.
        float multiplier =
            _cursorMoveMultiplier - _cursorMoveMultiplier * 0.5f +
            _cursorMoveMultiplier * cursorMoveSettingsMultiplier;
        // The new point is clamped to a circle of radius _cursorMaxDistance, e.g. (3, 0) with the
        // default 2 becomes (2, 0).
        _targetCursorLocalPos =
            Vector2.ClampMagnitude(
                _targetCursorLocalPos + delta * multiplier,
                _cursorMaxDistance);
    }

    public void MoveCursorTo(Vector2 localPos)
    {
        _targetCursorLocalPos = localPos;
    }

    public void CreateStar()
    {
        // Setup runs once; later calls return here because the main star exists, so listeners are
        // never added twice.
        if (_shadowStar)
        {
            return;
        }

        _CreateAndInitializeStar();
        // The held star gets no event hooks; AttachStarToRoot only positions and shows it.
        _rootStar = _diContainer.InstantiatePrefabForComponent<ShadowStar>(_shadowStarPrefab);
        _CreateExtraStars();

        // Landing refills uses without moving the star back to the root.
        if (_characterMovementController.platformAttachable != null)
        {
            _characterMovementController.platformAttachable.onLand
                .AddListener(() => { ResetNumberofUses(false); });
        }
        if (_dasher != null)
        {
            // When the dasher can dash again, uses are refilled only if the character is also on
            // the ground.
            _dasher.onCanDash.AddListener(() =>
            {
                if (_characterMovementController.platformAttachable != null && _characterMovementController.platformAttachable.isOnGround)
                {
                    ResetNumberofUses(false);
                }
            });
        }


        void _CreateExtraStars()
        {
            _extraStars = new List<ShadowStar>();
            // With the default of one star this loop never runs and the list stays empty.
            for (int i = 0; i < _numberOfStarsToShoot - 1; i++)
            {
                ShadowStar extraStar = _diContainer.InstantiatePrefabForComponent<ShadowStar>(_shadowStarPrefab);
                extraStar.rigidbody.isKinematic = true;
                // A target hit by an extra star also pulls the character; MoveToTarget's
                // isFlyingToTarget check stops a second pull while one is running.
                extraStar.onStarTargetHit.AddListener((StarTarget target) =>
                {
                    StartCoroutine(MoveToTarget(target));
                });
                
                if (_restoreStarOnHittableHit)
                {
                    extraStar.onStartHitHittable.AddListener((Hittable hittable) =>
                    {
                        ResetNumberofUses(false);
                    });
                    extraStar.onStartHitCollider.AddListener((Collider2D collider) =>
                    {
                        OnStarHitCollider(collider, extraStar);
                    });
                }

                extraStar.gameObject.SetActive(false);
                _extraStars.Add(extraStar);
            }
        }

        void _CreateAndInitializeStar()
        {
            _shadowStar = _diContainer.InstantiatePrefabForComponent<ShadowStar>(_shadowStarPrefab);
            // Kinematic and inactive until ShootStar fires it; a failed shot is turned into an
            // immediate recall.
            _shadowStar.rigidbody.isKinematic = true;
            _shadowStar.onStarTargetHit.AddListener((StarTarget target) => { StartCoroutine(MoveToTarget(target)); });
            _shadowStar.onFailToShoot.AddListener(() => { RetrieveStar(); });
            _shadowStar.gameObject.SetActive(false);

            if (_restoreStarOnHittableHit)
            {
                _shadowStar.onStartHitHittable.AddListener((Hittable hittable) =>
                {
                    ResetNumberofUses(false);
                });

                _shadowStar.onStartHitCollider.AddListener((Collider2D collider) =>
                {
                    OnStarHitCollider(collider, _shadowStar);
                });
            }
        }


        // Fills the uses and attaches the held star, so a freshly created star starts ready.
        ResetNumberofUses(true);
    }

    void OnStarHitCollider(Collider2D collider, ShadowStar star)
    {
        // Reached only when _restoreStarOnHittableHit is set. A collider with a
        // HardSurfaceDashCollisionHandler stops and hides the star where it hit; any collider
        // refills uses either way.
        HardSurfaceDashCollisionHandler hardSurface = collider.GetComponent<HardSurfaceDashCollisionHandler>();
        if (hardSurface != null)
        {
            star.StopMovement(false);
            star.TurnOffSparks();
            star.gameObject.SetActive(false);
        }
        
        ResetNumberofUses(false);
    }

    public void ToggleStarVisible(bool visible, bool playSFX)
    {
        if (_shadowStar == null)
        {
            return;
        }

        // The return sound plays only when the star goes from hidden to shown.
        if (playSFX && visible && !_shadowStar.isVisible)
        {
            _audioManager.PlaySoundOneShot(_returnSFX, 0.7f);
        }

        _shadowStar.ToggleStarVisible(visible);
    }

    public void ResetNumberofUses(bool attachStarToRoot)
    {
        numberOfUsesLeft = maximumNumberOfUses;

        // With allowStarToBeVisible false, uses still refill but the star's visibility is left
        // unchanged.
        if (_shadowStar != null && allowStarToBeVisible)
        {
            _shadowStar.ToggleStarVisible(true);
        }

        if (attachStarToRoot)
        {
            AttachStarToRoot();
        }
    }

    public void UseAbility()
    {
        // With no uses left, only a shot already being aimed may still fire; in ready or afterShot
        // the call does nothing.
        if (abilityState != AbilityState.preparingShot &&
            numberOfUsesLeft == 0)
        {
            return;
        }

        switch (abilityState)
        {
            case AbilityState.ready:
                PrepareShot();
                break;

            case AbilityState.preparingShot:
                ShootStar();
                break;

            // A press while the star is out recalls it and, if uses remain, starts aiming again at
            // once. With two uses: the first aim leaves 1, recall-and-aim leaves 0, and later
            // presses in afterShot do nothing until uses are refilled.
            case AbilityState.afterShot:
                RetrieveStar();
                if (numberOfUsesLeft != 0)
                {
                    PrepareShot();
                }

                break;
        }
    }

    public void CancelPrepration(bool resetState)
    {
        if (_shadowStar == null ||
            abilityState != AbilityState.preparingShot)
        {
            return;
        }

        // Both coroutines are stopped so the aim loop stops redrawing and the delayed gravity
        // restore cannot fire later; gravity is restored directly instead.
        if (_prepareCoroutine != null)
        {
            StopCoroutine(_prepareCoroutine);
        }

        if (_restoreGravityOnPrepareCoroutine != null)
        {
            StopCoroutine(_restoreGravityOnPrepareCoroutine);
        }

        _prepareCoroutine = null;
        _restoreGravityOnPrepareCoroutine = null;

        RestoreGravity();


        _pathLineRenderer.gameObject.SetActive(false);
        _characterMovementController.speedMultiplier = Vector2.one;
        // Returns the held star's spin to its rate outside aiming, undoing the faster spin set by
        // _PrepareShot.
        _starRotator.rotationPerSecond = new Vector3(0, 0, -540);

        // ShootStar passes false so the state stays preparingShot until it switches to afterShot.
        // True returns to ready and hides the star without giving back the use taken when aiming
        // began.
        if (resetState)
        {
            abilityState = AbilityState.ready;
            _shadowStar.ToggleStarVisible(false);
        }

        onPrepareDoneOrCanceled.Invoke();
    }

    public void ForceStarToCollideWithPlayerIfStarIsInTheAir()
    {
        _shadowStar?.ForceStarToCollideWithPlayerIfStarIsInTheAir();
    }
    
    void PrepareShot()
    {
        // The handle is kept so CancelPrepration can stop the aim loop.
        _prepareCoroutine = StartCoroutine(_PrepareShot());
    }

    IEnumerator _PrepareShot()
    {
        if (_shadowStar == null)
        {
            yield break;
        }

        // Only positive counts are decremented, so -1 stays -1.
        if (numberOfUsesLeft > 0)
        {
            numberOfUsesLeft--;
        }

        abilityState = AbilityState.preparingShot;
        // Released by ShootStar or in OnDestroy.
        Cursor.lockState = CursorLockMode.Locked;

        currentStarDirection = GetStarDirection();
        _characterMovementController.velocity = Vector2.zero;
        _characterMovementController.SetGravityAsWeak();

        // The concrete CharacterMovementController is stopped horizontally but keeps vertical
        // movement. Any other controller type is stopped on both axes.
        if (_characterMovementController is CharacterMovementController)
        {
            _characterMovementController.speedMultiplier = new Vector2(0, 1);
        }
        else
        {
            _characterMovementController.speedMultiplier = Vector2.zero;
        }

        isLowGravity = true;
        _starRotator.rotationPerSecond = new Vector3(0, 0, -1080);
        _shadowStar.SetStarSpin(true);

        _rootStar.gameObject.SetActive(true);
        _pathLineRenderer.gameObject.SetActive(true);
        _objectToResetRotationOnPrepare.eulerAngles = Vector3.zero;

        _audioManager.PlaySoundOneShot(_prepareSFX, 0.7f);
        // Weak gravity lasts only _timeInAirWhilePreparing seconds, even if aiming continues
        // longer.
        _restoreGravityOnPrepareCoroutine = StartCoroutine(RestoreGravityAfterPrepare());

        onPrepare.Invoke();
        do
        {
            // Each frame the aim moves part of the way toward the input. With 0.1, going from (1,
            // 0) toward (0, 1) gives (0.9, 0.1); cursor aiming uses 1 and snaps.
            currentStarDirection = Vector2.Lerp(currentStarDirection, GetStarDirection(), aimAtCursor?1: _starAimLerpValue);
            // 0.55 matches the held star's local offset and the shot's spawn point, so the preview
            // starts where the star will appear.
            Vector3 starOffset =
                new Vector3(currentStarDirection.x * 0.55f, currentStarDirection.y * 0.55f, 0);
            List<Vector3> positions =
                _shadowStar.CalculateTrajectoyPath(_rotatingRoot.position + starOffset, currentStarDirection);
            _pathLineRenderer.positionCount = positions.Count;
            _pathLineRenderer.SetPositions(positions.ToArray());
            yield return null;
        } while (abilityState == AbilityState.preparingShot);
    }

    IEnumerator RestoreGravityAfterPrepare()
    {
        yield return new WaitForSeconds(_timeInAirWhilePreparing);
        RestoreGravity();
    }

    void RestoreGravity()
    {
        _characterMovementController.SetGravityAsNormal();
        isLowGravity = false;
    }

    void ShootStar()
    {
        // Tears down the aiming setup while the state stays preparingShot; the state changes at
        // the end of this method.
        CancelPrepration(false);
        _characterMovementController.speedMultiplier = Vector2.one;

        if (Cursor.lockState == CursorLockMode.Locked)
        {
            Cursor.lockState = CursorLockMode.None;
        }

        // The star gets its weight back and is detached so it flies in world space, while the held
        // copy is hidden.
        _shadowStar.weightComponent.enabled = true;
        _shadowStar.transform.parent = null;
        _rootStar.gameObject.SetActive(false);

        // Eased aim can be shorter than one unit. Halfway between (1, 0) and (0, 1) it is (0.5,
        // 0.5), length about 0.71; normalizing brings it back to 1.
        if (_forceNormalizeStarDirection)
        {
            currentStarDirection = currentStarDirection.normalized;
        }

        Vector3 starOffset = new Vector3(currentStarDirection.x * 0.55f, currentStarDirection.y * 0.55f, 0);
        _shadowStar.transform.position = _rotatingRoot.position + starOffset;

        // Extra stars are activated at the main star's spawn point before the physics step below.
        for (int i = 0; i < _numberOfStarsToShoot - 1; i++)
        {
            Component star = _extraStars[i];
            star.gameObject.SetActive(true);
            star.transform.position = _shadowStar.transform.position;
        }

        // Runs one 0.0001 s physics step by script, which also brings the moved transforms into
        // the 2D physics world. Stepping then goes back to FixedUpdate before any star is shot.
        Physics2D.simulationMode = SimulationMode2D.Script;
        Physics2D.Simulate(0.0001f);
        Physics2D.simulationMode = SimulationMode2D.FixedUpdate;
        _shadowStar.Shoot(currentStarDirection);
        _audioManager.PlaySoundOneShot(_shootSFX, 0.7f);

        for (int i = 0; i < _numberOfStarsToShoot - 1; i++)
        {
            ShadowStar extraStar = _extraStars[i];
            // Only extra stars still active after that step are fired.
            if (extraStar.isActiveAndEnabled)
            {
                // Star i gets -spread/2 + (i + 1) * spread / count. With 3 stars and 25 degrees
                // the extras get about -4.17 and +4.17, on either side of the main star at 0.
                float anglePerStar = _spreadAngle / _numberOfStarsToShoot;
                Vector2 extraDir =
                    Vector2Extension.Rotate(currentStarDirection, -1 * _spreadAngle * 0.5f + (i + 1) * anglePerStar);
                extraStar.Shoot(extraDir);
            }
        }

        // Recoil either goes straight back along the aim at 15, or 15 back horizontally with a
        // fixed 10 upward; aim (1, 0) gives (-15, 0) or (-15, 10).
        if (_throwPlayerInOppositeDirOnShoot)
        {
            _characterMovementController.velocity = new Vector2(-1 * currentStarDirection.x * 15, -1 * currentStarDirection.y * 15);
        }
        else
        {
            _characterMovementController.velocity = new Vector2(-1 * currentStarDirection.x * 15, 10);
        }

        // Also written to the rigidbody so the recoil applies at once.
        _characterMovementController.rigidbody.velocity = _characterMovementController.velocity;

        abilityState = AbilityState.afterShot;
        onShoot.Invoke();
    }

    public void RetrieveStar()
    {
        if (_shadowStar == null)
        {
            return;
        }

        // Effects are spawned before the stars are deactivated, because CreateRetrieveEffect only
        // fires for stars that are still active.
        CreateRetrieveEffect(_shadowStar);
        _shadowStar.StopMovement(false);
        _shadowStar.TurnOffSparks();
        _shadowStar.gameObject.SetActive(false);

        for (int i = 0; i < _numberOfStarsToShoot - 1; i++)
        {
            ShadowStar extraStar = _extraStars[i];
            CreateRetrieveEffect(extraStar);
            extraStar.StopMovement(false);
            extraStar.TurnOffSparks();
            extraStar.transform.parent = null;
            extraStar.gameObject.SetActive(false);
        }

        _shadowStar.weightComponent.enabled = false;
        isFlyingToTarget = false;
        abilityState = AbilityState.ready;
        // Puts the held star back on the root and shows it.
        AttachStarToRoot();

        if (_shadowStar.isVisible)
        {
            _audioManager.PlaySoundOneShot(_returnSFX, 0.7f);
        }

        // Out of uses: the star is hidden, and ToggleStarVisible plays no sound when hiding.
        if (numberOfUsesLeft == 0)
        {
            ToggleStarVisible(false, true);
        }

        void CreateRetrieveEffect(ShadowStar star)
        {
            if (star.isActiveAndEnabled)
            {
                Instantiate(_starRetrieveEffectPrefab).transform.position = star.transform.position;
            }
        }
    }

    void AttachStarToRoot()
    {
        if (_rootStar == null)
        {
            return;
        }

        // The held star is parented to the rotating root 0.55 units along local x, the same
        // distance as the aim offset, so it turns with the root.
        _rootStar.transform.parent = _rotatingRoot;
        _rootStar.transform.localPosition = new Vector3(0.55f, 0, 0);
        _rootStar.transform.localScale = Vector3.one;
        _rootStar.gameObject.SetActive(true);
        _rootStar.SetStarSpin(false);
        _rootStar.SetAsRetrieved();
    }

    public Vector2 GetStarDirection()
    {
        if (aimAtCursor)
        {
            // Only the cursor point's direction counts, not its distance; a cursor at the origin
            // gives a zero vector.
            return _targetCursorLocalPos.normalized;
        }

        // X is 0 for purely vertical input, otherwise ±1 from the sprite's flipX; y is the input's
        // y. Input (0, 1) gives (0, 1), input (1, 1) with flipX false gives about (0.71, 0.71),
        // and no input gives (1, 0) or (-1, 0).
        return new Vector2(
                _characterMovementController.inputDirection.y != 0 && _characterMovementController.inputDirection.x == 0
                    ? 0
                    : _spriteRenderer.flipX
                        ? -1
                        : 1,
                _characterMovementController.inputDirection.y)
            .normalized;
    }

    IEnumerator MoveToTarget(StarTarget target)
    {
        // Targets hit while a pull is already running are ignored.
        if (isFlyingToTarget)
        {
            yield break;
        }

        onHitStarTarget.Invoke(target);

        if (_characterMovementController.platformAttachable)
        {
            _characterMovementController.platformAttachable.DeattachPlatform();
        }

        // Hitting a target gives a use back, unless the count is -1.
        if (numberOfUsesLeft != -1)
        {
            numberOfUsesLeft++;
        }

        RetrieveStar();
        // Set after the recall, which clears it.
        isFlyingToTarget = true;
        target.GetHitByStar(_characterMovementController.platformAttachable);
        _ghostCloneEffect.CreateClones(_spriteRenderer);

        // The controller and physics are switched off so only the tween moves the body.
        _characterMovementController.enabled = false;
        _characterMovementController.rigidbody.isKinematic = true;
        _characterMovementController.rigidbody.velocity = Vector2.zero;

        // The approach direction is taken before moving and reused on arrival to launch the
        // character onward.
        Vector2 direction = ((Vector2)target.transform.position - _characterMovementController.rigidbody.position).normalized;

        // With SetSpeedBased the second argument is units per second, not a duration; SetLink
        // kills the tween if the controller's object is destroyed.
        YieldInstruction moveToTarget = _characterMovementController.rigidbody.transform.DOMove(
                target.transform.position, _speedWhileTeleportingToTarget)
            .SetEase(Ease.Linear)
            .SetSpeedBased()
            .SetLink(_characterMovementController.gameObject)
            .WaitForCompletion();

        // Invincible only for the duration of the flight.
        if (_damageable != null)
        {
            _damageable.isInvincible = true;
        }

        yield return moveToTarget;

        if (_damageable != null)
        {
            _damageable.isInvincible = false;
        }

        target.NotifyPlayerReached();
        _characterMovementController.enabled = true;
        _characterMovementController.rigidbody.isKinematic = false;
        // Leaves the target at _speedAfterTargetTeleport along the approach direction.
        _characterMovementController.rigidbody.velocity = direction * _speedAfterTargetTeleport;
        _ghostCloneEffect.StopClones();
        isFlyingToTarget = false;
        onReachedStarTarget.Invoke(target);
    }
}

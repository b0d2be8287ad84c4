/*
 * Moves a thrown star along a simple ballistic path and resolves what it touches. Shoot first
 * checks that the star is not overlapping solid geometry. It then starts in flight, and
 * FixedUpdate moves it each physics step with the same step function CalculateTrajectoyPath uses
 * to preview the arc. Collisions hit Hittables once per throw, stick the star to solid colliders,
 * report StarTargets or give the star back to the player. For its first 0.75 seconds the star sits
 * on the "Player" layer, and a coroutine then switches it to "Default".
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using UnityEngine.Events;
using System.Collections;

public class ShadowStar : MonoBehaviour
{
    public enum State { inactive, shooting, collided }
    /// <summary>
    /// This Rigidbody2D is moved by MovePosition while shooting. It needs to be assigned, because
    /// StopMovement writes to its velocity.
    /// </summary>
    [field: SerializeField] public new Rigidbody2D rigidbody { get; set; }
    public Vector2 velocity { get; private set; }
    public State state { get; private set; } = State.inactive;
    public bool isVisible => _spriteRenderer.enabled;

    [Header("Settings")]
    public float gravity;
    public Vector2 shootingPower;
    public LayerMask pathCollisionLayerMask;
    public GhostClonesEffect _clonesEffect;
    public ParticleSystem _sparks;
    [SerializeField] ParticleSystem _onHitEffectPrefab;
    [SerializeField] SpriteRenderer _spriteRenderer;

    [Header("References")]
    [SerializeField] UpdateRotator _updateRotator;
    public Weight weightComponent;


    [Inject] AudioManager _audioManager;
    /// <summary>
    /// Each Hittable is recorded here and skipped for the rest of the throw, so OnTriggerStay2D
    /// does not hit it every frame. The set is cleared on each Shoot.
    /// </summary>
    HashSet<Hittable> _hittablesHitSinceShoot = new();
    Coroutine _ignorePlayerCollisionCoroutine;
    /// <summary>
    /// Overlap results buffer. Shoot inspects no more than 16 overlapping colliders.
    /// </summary>
    private Collider2D[] _starCollisions = new Collider2D[16];

    public UnityEvent<StarTarget> onStarTargetHit;
    public UnityEvent<Collider2D> onStartHitCollider;
    public UnityEvent<Hittable> onStartHitHittable;
    public UnityEvent onFailToShoot;
    public UnityEvent onPlayerPickupStar;

    private void OnDisable()
    {
        _clonesEffect.ClearClones();
    }

    /// <summary>
    /// Aborts with onFailToShoot if the star's collider overlaps any non-trigger collider that is
    /// off the Player layer and has no StarIgnorer. In that case no state changes.
    /// </summary>
    public void Shoot(Vector2 direction)
    {

        var collider = GetComponentInChildren<Collider2D>(true);
        ContactFilter2D collisionContactFilter2d = new ContactFilter2D();
        collisionContactFilter2d = collisionContactFilter2d.NoFilter();


        var collisionCount = Physics2D.OverlapCollider(collider, collisionContactFilter2d, _starCollisions);

        for (int i = 0; i < collisionCount; i++)
        {

            if (!_starCollisions[i].isTrigger && _starCollisions[i].gameObject.layer != LayerMask.NameToLayer("Player") && _starCollisions[i].GetComponent<StarIgnorer>() == null)
            {
                onFailToShoot.Invoke();
                return;
            }
        }

        // Any earlier cooldown is stopped so that an older timer cannot switch the layer back
        // early on this new throw.
        if (_ignorePlayerCollisionCoroutine != null)
        {
            StopCoroutine(_ignorePlayerCollisionCoroutine);
        }

        SetLayerRecrusively(this.gameObject, "Player");

        gameObject.SetActive(true);
        _ignorePlayerCollisionCoroutine = StartCoroutine(IgnorePlayerCollisionCooldown());
        state = State.shooting;
        _hittablesHitSinceShoot.Clear();
        velocity = GetInitialVelocity(direction);

        _clonesEffect.CreateClones();
    }

    /// <summary>
    /// With setAsCollided the clones are stopped but kept. Otherwise the state is inactive and the
    /// clones are also cleared. In both cases the layer returns to "Player" and the cooldown
    /// coroutine is dropped.
    /// </summary>
    public void StopMovement(bool setAsCollided)
    {
        state = setAsCollided ? State.collided : State.inactive;
        velocity = Vector2.zero;
        rigidbody.velocity = Vector2.zero;

        _clonesEffect.StopClones();

        if (state == State.inactive)
        {
            _clonesEffect.ClearClones();
        }

        StopIgnorePlayerCollisionCoroutine();

        SetLayerRecrusively(this.gameObject, "Player");
    }
    public void ToggleStarVisible(bool visible)
    {
        _spriteRenderer.enabled = visible;
    }

    /// <summary>
    /// Velocity is changed by a fixed amount per physics step, not scaled by deltaTime. Gravity and
    /// speed values are therefore per-step units.
    /// </summary>
    void FixedUpdate()
    {
        if (state == State.shooting)
        {
            var (position, resultingVelocity) = CalculateNextPositionAndVelocity(rigidbody.position, velocity);
            velocity = resultingVelocity;
            rigidbody.MovePosition(position);
        }
    }

    void Update()
    {
        // The zero check prevents a division by zero in the inverse-scale step below.
        if (transform.lossyScale == Vector3.zero)
        {
            return;
        }
        // Resets the local scale first so lossyScale shows only the parents' scale. The local
        // scale is then set to its inverse, keeping the world scale at one. For example, a parent
        // scale of 2 gives a local scale of 0.5.
        transform.localScale = Vector3.one;
        transform.localScale = new Vector3(1 / transform.lossyScale.x, 1 / transform.lossyScale.y, 1 / transform.lossyScale.z);

        transform.eulerAngles = Vector3.one;
    }
    void OnTriggerEnter2D(Collider2D collider)
    {
        HandleCollision(collider);
    }
    void OnTriggerStay2D(Collider2D collider)
    {
        HandleCollision(collider);
    }

    /// <summary>
    /// Trigger enter and stay both call this, so contact that has already begun is still handled
    /// after a state change.
    /// </summary>
    void HandleCollision(Collider2D collider)
    {
        switch (state)
        {
            case State.shooting:
                Hittable hittable = collider.GetComponent<Hittable>();
                if (hittable != null && !_hittablesHitSinceShoot.Contains(hittable) && hittable.canBeHit)
                {
                    if (hittable.attackable)
                    {

                        hittable.GetAttacked();
                    }
                    else
                    {
                        hittable.GetHit();
                    }
                    if (hittable.onHitSound != null)
                    {
                        _audioManager.PlaySoundOneShot(hittable.onHitSound, .7f);
                    }
                    var particleInstance = Instantiate(_onHitEffectPrefab);
                    particleInstance.transform.position = transform.position;

                    _hittablesHitSinceShoot.Add(hittable);

                    onStartHitHittable.Invoke(hittable);
                }
                {
                    if (!collider.isTrigger && collider.GetComponent<StarIgnorer>() == null && collider.GetComponentInParent<PlayerInputController>() == null)
                    {
                        // Parents the star to the collider it hit, so it follows that object while
                        // stuck.
                        transform.parent = collider.transform;
                        StopMovement(true);
                        SetLayerRecrusively(this.gameObject, "Default");
                        onStartHitCollider.Invoke(collider);
                        if (!_sparks.isPlaying)
                        {
                            _sparks.Play();
                        }

                    }
                    else
                    {
                        var target = collider.GetComponent<StarTarget>();
                        if ((bool)target && target.isTargetable)
                        {
                            onStarTargetHit.Invoke(target);
                        }
                        else
                        {
                            // Any collider under a PlayerInputController that is not a StarTarget
                            // restores the player's ShadowStarAbility uses and reports a pickup.
                            var player = collider.GetComponentInParent<PlayerInputController>();
                            if (player != null)
                            {
                                player.entity.properties.GetObjectOfType<ShadowStarAbility>().ResetNumberofUses(true);
                                onPlayerPickupStar.Invoke();
                                _clonesEffect.StopClones();
                                if (state == State.inactive)
                                {
                                    _clonesEffect.ClearClones();
                                }
                            }
                        }
                    }
                }
                break;
            case State.collided:
                // While stuck, only trigger contacts count. One carrying PlayerHittable counts as
                // the player picking the star up.
                if (collider.isTrigger)
                {
                    StopIgnorePlayerCollisionCoroutine();
                    if (collider.GetComponent<PlayerHittable>() != null)
                    {
                        onPlayerPickupStar.Invoke();
                    }
                }
                break;
        }
    }

    void StopIgnorePlayerCollisionCoroutine()
    {
        if (_ignorePlayerCollisionCoroutine != null)
        {
            StopCoroutine(_ignorePlayerCollisionCoroutine);
            _ignorePlayerCollisionCoroutine = null;
        }
    }

    IEnumerator IgnorePlayerCollisionCooldown()
    {
        yield return new WaitForSeconds(.75f);
        SetLayerRecrusively(gameObject, "Default");
    }

    /// <summary>
    /// Acts only while the cooldown is still running. It ends the cooldown early by switching to
    /// "Default" now.
    /// </summary>
    public void ForceStarToCollideWithPlayerIfStarIsInTheAir()
    {
        if (_ignorePlayerCollisionCoroutine != null)
        {
            StopCoroutine(_ignorePlayerCollisionCoroutine);
            SetLayerRecrusively(this.gameObject, "Default");
            _ignorePlayerCollisionCoroutine = null;
        }
    }

    /// <summary>
    /// Applies the named layer to this object and all of its descendants, depth first.
    /// </summary>
    public void SetLayerRecrusively(GameObject gameObject, string layerName)
    {
        gameObject.layer = LayerMask.NameToLayer(layerName);
        for (int i = 0; i < gameObject.transform.childCount; i++)
        {
            SetLayerRecrusively(gameObject.transform.GetChild(i).gameObject, layerName);
        }
    }

    public void SetAsRetrieved()
    {
        state = State.inactive;
    }

    /// <summary>
    /// Simulates at most 100 steps, storing the start point and each step. When a raycast along a
    /// step hits a solid collider without StarIgnorer, it stores the hit point and stops. Only
    /// layers in pathCollisionLayerMask are tested.
    /// </summary>
    public List<Vector3> CalculateTrajectoyPath(Vector2 position, Vector2 initialDirection)
    {
        List<Vector3> pathData = new();
        (Vector2 currentPosition, Vector2 currentVelocity) = (position, GetInitialVelocity(initialDirection));
        pathData.Add(currentPosition);
        for (int i = 0; i < 100; i++)
        {
            var (nextPosition, nextVelocity) = CalculateNextPositionAndVelocity(currentPosition, currentVelocity);
            var delta = nextPosition - currentPosition;
            var hit = Physics2D.Raycast(currentPosition, delta.normalized, delta.magnitude, pathCollisionLayerMask);
            if (hit.collider != null && !hit.collider.isTrigger && hit.collider.GetComponent<StarIgnorer>() == null)
            {
                pathData.Add(hit.point);
                break;
            }
            (currentPosition, currentVelocity) = (nextPosition, nextVelocity);
            pathData.Add(currentPosition);
        }
        return pathData;
    }

    (Vector2, Vector2) CalculateNextPositionAndVelocity(Vector2 position, Vector2 velocity)
    {
        // One step with gravity 0.05 and velocity (0.4, 0.3) gives velocity (0.4, 0.25). The
        // position then moves by (0.4, 0.25).
        velocity.y -= gravity;
        return (position + velocity, velocity);
    }

    public void SetStarSpin(bool spin)
    {
        // Spin sets a rotation of -720 about z, and no spin sets zero. The local angles are reset
        // in both cases, so the sprite restarts unrotated.
        _updateRotator.rotationPerSecond = new Vector3(0, 0, spin ? -720 : 0);
        _updateRotator.transform.localEulerAngles = Vector3.zero;
    }
    public Vector2 GetInitialVelocity(Vector2 direction)
    {
        // Multiplies the direction by shootingPower component by component. Direction (1, 0.5)
        // with power (0.4, 0.6) gives (0.4, 0.3).
        return direction * shootingPower;
    }

    public void TurnOffSparks()
    {
        _sparks.Stop();
    }
}

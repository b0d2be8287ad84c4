/*
 * Moves a 2D character through its Rigidbody2D. Each physics step sets the gravity scale from
 * vertical speed and, unless the Dasher is dashing, accelerates toward the horizontal input or
 * brakes when there is none, then writes the velocity back scaled by speedMultiplier. The
 * collision callbacks sort contacts into floor and wall hits, kept in per-frame flags that Update
 * clears. They also attach the character to a Platform on landing through PlatformAttachable and
 * raise the land and impact events. A platform touched from below while rising can be stored in
 * OnCollisionEnter2D and landed on when OnCollisionExit2D reports leaving it.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class CharacterMovementController : CharacterMovementControllerBase
{
    [System.Serializable]
    public class Settings
    {
        [Header("Memory Movement")]
        public float movementAcceleration;
        public float groundMovementDeacceleration;
        public float airMovementDeacceleration;
        public float movementSpeed;
        public float minimumSpeedForFrictionThreshold;

        [Header("Desktop Movement")]
        public float desktopGroundMovementDeacceleration;
        public float desktopAirMovementDeacceleration;
        
        [Header("Misc")]
        public float jumpSpeed;
        public float rotateSpeed;

        [Header("Gravity")]
        public float minGravity = 0.75f;
        public float maxDownwardsGravity = 3.5f;
        public float maxUpwardsGravity = 3.5f;
        public bool allowPlatformSnapping = true;
    }

    [Header("Settings")]
    public Settings settings;
    [SerializeField] private Dasher _dasher;
    [SerializeField] private PhysicsMaterial2D _bouncyPhysicsMaterial;
    
    [Inject] private VirtualDesktopManager _virtualDesktopManager;

    public UnityEvent onJump;
    public UnityEvent<Collision2D> onHitNonGround;
    public UnityEvent<Collision2D> onLand;
    public UnityEvent<Collision2D> onLandSmallImpact;
    public UnityEvent<Collision2D> onLandBigImpact;
    public UnityEvent onDashCompleteOnAir;

    private float _downGravityScale = 1;
    private float _maxGravityScale = 1;
    private Vector2 _inputDirection;
    private Collider2D _colliderToSnapToOnCollisionExit;    
    /// <summary>
    /// Reused buffer for Collision2D.GetContacts; it holds at most 12 contacts, and
    /// HandlePlatformSnapping reads whatever the last AnalyzeCollisionContacts call left in it.
    /// </summary>
    private ContactPoint2D[] _collisionContacts = new ContactPoint2D[12];

    public override Vector2 inputDirection
    {
        get
        {
            return _inputDirection;
        }
        set
        {
            _inputDirection = value;
        }
    }

    public bool isJumping { get; set; }
    
    public bool didCollideWithFloorThisFrame { get; private set; }
    public bool didCollideWithFlatFloorThisFrame { get; private set; }
    public bool didCollideWithWallThisFrame { get; private set; }

    public bool canProcessCollision { get; set; } = true;

    void Awake()
    {
        if(_dasher != null)
        {
            // A dash that can't complete is given back with GrantDash when the character stands on
            // ground; in the air no dash is granted and onDashCompleteOnAir is raised instead.
            _dasher.onCantComplete.AddListener(
                () =>
                {
                    if (platformAttachable.isOnGround)
                    {
                        _dasher.GrantDash();
                    }
                    else
                    {
                        onDashCompleteOnAir.Invoke();
                    }
                });
        }
    }

    void Update()
    {
        // Clearing in Update means the flags hold the collisions reported since this component's
        // previous Update, which can span several physics steps.
        didCollideWithFloorThisFrame = false;
        didCollideWithFlatFloorThisFrame = false;
        didCollideWithWallThisFrame = false;
    }

    void FixedUpdate()
    {
        // Gravity scale grows with vertical speed: at normal scales, falling at 4 gives 4 × 0.75 =
        // 3, inside the 0.75 to 3.5 range. Only the upward cap is multiplied by _maxGravityScale,
        // so with strong gravity (scale 5) a fall at 2 gives 7.5, clamped to the unscaled 3.5.
        float normalizedGravity = Mathf.Abs(rigidbody.velocity.y * 0.75f);

        float gravityAdjusting = rigidbody.velocity.y > 0 ? settings.maxUpwardsGravity * _maxGravityScale : settings.maxDownwardsGravity;

        // When the upward cap drops below minGravity, as with weak gravity (3.5 × 0.05 = 0.175),
        // Mathf.Clamp returns minGravity for values under it and the cap for values at or above
        // it.
        rigidbody.gravityScale = Mathf.Clamp(normalizedGravity * _downGravityScale, settings.minGravity, gravityAdjusting);
        
        // Gravity is updated before this return, so it keeps adapting during a dash while
        // horizontal control is skipped.
        if(_dasher != null && _dasher.isDashing)
        {
            return;
        }

        // Reading the body's speed with speedMultiplier divided out keeps the final multiplication
        // from compounding the multiplier on every step.
        velocity = GetUnscaledBodyVelocity();

        float impulse = 0;

        if(inputDirection.x != 0)
        {
            if (inputDirection.x > 0)
            {
                // Acceleration applies only below movementSpeed and is not clamped, so the last
                // step can overshoot: with speed 10, acceleration 50 and a 0.02 step, 9.5 becomes
                // 10.5. Speed already above the limit, for example from a push, is kept while
                // input is held.
                if(velocity.x < settings.movementSpeed)
                {
                    impulse += settings.movementAcceleration;
                }
            }
            else if(inputDirection.x < 0)
            {
                if (velocity.x > -settings.movementSpeed)
                {
                    impulse -= settings.movementAcceleration;
                }
            }

            velocity.x += impulse * Time.fixedDeltaTime;
        }
        else
        {
            // Any input whose x is 0, including ForceInputDirectionUp and ForceInputDirectionDown,
            // takes this braking branch.
            if(velocity.x != 0)
            {
                float signal = Mathf.Sign(velocity.x);

                float impulseAdjust;

                // Braking subtracts a fixed amount per physics step, not scaled by fixedDeltaTime,
                // chosen by desktop mode and by whether the character is on ground.
                if (_virtualDesktopManager.isDesktopModeActive)
                {
                    impulseAdjust = signal *
                        (platformAttachable.isOnGround ? settings.desktopGroundMovementDeacceleration : settings.desktopAirMovementDeacceleration);
                }
                else
                {
                    impulseAdjust = signal *
                        (platformAttachable.isOnGround ? settings.groundMovementDeacceleration : settings.airMovementDeacceleration);
                }
                
                // If subtracting would cross zero the speed becomes 0 instead of reversing: with
                // speed 0.3 and deceleration 0.5, 0.3 − 0.5 has the opposite sign, so the result
                // is 0.
                if (Mathf.Sign(velocity.x - impulseAdjust) == signal)
                {
                    velocity.x -= impulseAdjust;
                }
                else
                {
                    velocity.x = 0;
                }

                if(Mathf.Abs(velocity.x) < 0.01f)
                {
                    velocity.x = 0;
                }
            }
        }

        rigidbody.velocity = velocity * speedMultiplier;
    }
    
    void OnCollisionEnter2D(Collision2D collision)
    {
        if(!canProcessCollision)
        {
            return;
        }

        // The earlier flags are saved and cleared so AnalyzeCollisionContacts reports this
        // collision alone in isFloorHit and isWallHit; ORing the saved values back keeps the
        // frame-wide flags cumulative.
        bool wasFloor = didCollideWithFloorThisFrame, wasWall = didCollideWithWallThisFrame;
        didCollideWithFloorThisFrame = didCollideWithWallThisFrame = false;
        AnalyzeCollisionContacts(collision);
        bool isFloorHit = didCollideWithFloorThisFrame, isWallHit = didCollideWithWallThisFrame;
        didCollideWithFloorThisFrame |= wasFloor;
        didCollideWithWallThisFrame |= wasWall;

        // Runs after AnalyzeCollisionContacts because snapping reads the contacts that call stored
        // in _collisionContacts.
        if (collision.otherRigidbody.velocity.y > 0)
        {
            HandlePlatformSnapping(collision);
        }

        // A floor hit while moving up during a dash skips both the landing and the wall handling.
        if (isFloorHit && collision.otherRigidbody.velocity.y > 0 && _dasher != null && _dasher.isDashing)
        {
            return;
        }

        if (isFloorHit)
        {
            HandlePlatformLand(collision);
        }
        else
        {
            if (_dasher == null || !_dasher.isDashing)
            {
                // A wall counts only when the other collider has neither a PlatformEffector2D nor
                // a Hittable; the velocity field then takes the collision's relative x velocity
                // before onHitNonGround fires.
                if (isWallHit && collision.collider.GetComponent<PlatformEffector2D>() == null && collision.collider.GetComponent<Hittable>() == null)
                {
                    velocity.x = collision.relativeVelocity.x;

                    onHitNonGround.Invoke(collision);
                }
            }
        }
    }

    private void HandlePlatformSnapping(Collision2D collision)
    {
        // Cleared first so a collision that doesn't qualify drops any earlier snap target.
        _colliderToSnapToOnCollisionExit = null;
        if (!_virtualDesktopManager.isDesktopModeActive && settings.allowPlatformSnapping)
        {
            Platform collider1PlatformComponent = collision.collider.GetComponent<Platform>();
            if (collider1PlatformComponent != null)
            {
                if (collider1PlatformComponent.allowSnapping)
                {
                    for (int i = 0; i < Mathf.Min(collision.contactCount, _collisionContacts.Length); i++)
                    {
                        // A normal pointing mostly down with little sideways part is the reverse
                        // of the floor test in AnalyzeCollisionContacts, a surface above the
                        // character; the first such contact marks the collider.
                        if (_collisionContacts[i].normal.y < -0.1f  && Mathf.Abs(_collisionContacts[i].normal.x) < 0.1f)
                        {
                            _colliderToSnapToOnCollisionExit = collision.collider;

                            break;
                        }
                    }
                }
            }
        }
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        if (!canProcessCollision)
        {
            return;
        }
        
        // Stay events are only processed while no platform is attached; once attached, nothing is
        // done here.
        if (platformAttachable.parentPlatform == null)
        {
            AnalyzeCollisionContacts(collision);

            // Lands only while not moving upward, so a character still rising along a surface is
            // not attached to it.
            if (didCollideWithFloorThisFrame && rigidbody.velocity.y <= 0)
            {
                HandlePlatformLand(collision);
            }
        }
    }

    void OnCollisionExit2D(Collision2D collision)
    {
        Platform platform = collision.collider.GetComponent<Platform>();

        if (platform != null)
        {
            // Leaving the attached platform detaches from it, but only while this component is
            // active and enabled.
            if (platform == platformAttachable.parentPlatform)
            {
                if (isActiveAndEnabled)
                {
                    platformAttachable.DeattachPlatform();
                }
            }
        }

        // Leaving the stored collider while still rising attaches the character to it through
        // HandlePlatformLand and removes the upward speed, so it stops on that platform instead of
        // continuing up.
        if (_colliderToSnapToOnCollisionExit == collision.collider && rigidbody.velocity.y > 0) //if the standing collider is this
        {
            _colliderToSnapToOnCollisionExit = null;
            HandlePlatformLand(collision);

            if (rigidbody.velocity.y > 0)
            {
                rigidbody.velocity = new Vector2(rigidbody.velocity.x, 0);
            }
        }
    }

    public void SetCharacterAsBouncy(bool isBouncy)
    {
        // Null removes the material override from the collider.
        collider.sharedMaterial = isBouncy ? _bouncyPhysicsMaterial : null;
    }

    public override void SetGravityAsWeak()
    {
        _downGravityScale = 0.05f;
        _maxGravityScale = 0.05f;
    }

    public override void SetGravityAsNormal()
    {
        _downGravityScale = 1f;
        _maxGravityScale = 1f;
    }

    public override void SetGravityAsStrong()
    {
        // Strong gravity scales fall speed by 5 but the upward cap only by 4 (3.5 × 4 = 14); the
        // downward cap stays 3.5.
        _downGravityScale = 5f;
        _maxGravityScale = 4f;
    }

    public void Jump(float speed)
    {
        isJumping = true;

        // Only the vertical component changes; velocity.x is the value left by the last
        // FixedUpdate, and isJumping stays true until HandlePlatformLand runs on a Platform.
        velocity.y = speed;

        rigidbody.velocity = velocity;

        platformAttachable.DeattachPlatform();

        onJump.Invoke();
    }

    private void AnalyzeCollisionContacts(Collision2D collision)
    {        
        // GetContacts fills at most the 12 buffer slots and returns how many it wrote, which
        // bounds the loop.
        int contactCount = collision.GetContacts(_collisionContacts);

        PlatformEffector2D platformEffector = collision.collider.GetComponent<PlatformEffector2D>();
        
        for(int i = 0; i < contactCount; i++)
        {
            // With a PlatformEffector2D on the other collider, a contact counts only if its
            // separation is above −0.02, so contacts sunk deeper into that platform are ignored.
            bool isRemotePlatformEffector = platformEffector == null || collision.contacts[i].separation > -0.02f;
            // Flags here are only ever set, never cleared; callers reset them.
            if (collision.contacts[i].normal.y > 0.00001f && isRemotePlatformEffector)
            {
                didCollideWithFloorThisFrame = true;

                // Unity compares Vector2 values approximately, so only a normal almost exactly
                // straight up counts as flat floor; walls likewise need a normal almost exactly
                // left or right.
                if(_collisionContacts[i].normal == Vector2.up)
                {
                    didCollideWithFlatFloorThisFrame = true;
                }           
            }

            if (collision.contacts[i].normal == Vector2.left || collision.contacts[i].normal == Vector2.right)
            {
                didCollideWithWallThisFrame = true;
            }
        }
    }

    private void HandlePlatformLand(Collision2D collision)
    {
        Platform platform = collision.collider.GetComponent<Platform>();
        
        if(platform != null)
        {
            // Read before SetPlatform so onLand fires only when the character was not already on
            // ground.
            bool isLanding = !platformAttachable.isOnGround;

            SetPlatform(platform);

            AnalyzeCollisionContacts(collision);

            // Relative vertical speed picks the impact event: 4 raises none, 12 the small one, 25
            // the big one.
            if (didCollideWithFloorThisFrame && collision.relativeVelocity.y > 5)
            {
                if (collision.relativeVelocity.y > 20)
                {
                    onLandBigImpact.Invoke(collision);
                }
                else
                {
                    onLandSmallImpact.Invoke(collision);
                }                
            }

            if (isLanding)
            {
                onLand.Invoke(collision);
            }

            if (isJumping)
            {
                isJumping = false;
            }
        }
    }

    public void SetPlatform(Platform platform)
    {
        platformAttachable.AttachToPlatform(platform);
    }

    private float GetFrictionMultiplier(float xVelocity)
    {
        // Returns 1 up to movementSpeed, then falls linearly to the 0.05 floor: with speed 10 and
        // threshold 20, a speed of 15 gives 1 − 5/10 = 0.5. The two settings must differ or the
        // division is by zero.
        return Mathf.Clamp(1 - ((Mathf.Abs(xVelocity) - settings.movementSpeed) / (settings.minimumSpeedForFrictionThreshold - settings.movementSpeed)), 0.05f, 1);
    }

    public void ForceInputDirectionRight()
    {
        inputDirection = Vector2.right;
    }

    public void ForceInputDirectionLeft()
    {
        inputDirection = Vector2.left;
    }

    public void ForceInputDirectionUp()
    {
        inputDirection = Vector2.up;
    }

    public void ForceInputDirectionDown()
    {
        inputDirection = Vector2.down;
    }

    public void ForceInputDirectionNone()
    {
        inputDirection = Vector2.zero;
    }
}

using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The free-flying control of the final phase: SpacePlayerInputController over
/// SpaceCharacterMovementController, SpaceShadowStarAbility, SpaceCharacterRenderer and SpacePlayerDeathSequence,
/// built as the space player's prefab would be and spawned through the container.</summary>
public class SpaceShooterTests : EngineTestBase
{
    sealed class SpaceRig
    {
        public PlayerRig services;
        public SpacePlayerInputController player;
        public LivesUICounter lives;
        public T Part<T>() => player.entity.properties.GetObjectOfType<T>();
    }

    static SpaceRig Spawn(int lives = 2)
    {
        var rig = new SpaceRig();
        rig.lives = Wiring.Add<LivesUICounter>("Lives").Set("_text", Wiring.Add<TMPro.TextMeshProUGUI>("Lives text"));
        rig.services = PlayerRig.Spawn(bind: r => r.container.Bind<LivesUICounter>().FromInstance(rig.lives), routeInput: false);
        rig.services.player.gameObject.SetActive(false);
        var actions = rig.services.actions;
        GameObject prefab = EngineHost.CreatePrefab("Space player", root => Build(root, actions, lives));
        rig.player = rig.services.container.InstantiatePrefabForComponent<SpacePlayerInputController>(prefab);
        rig.Part<Despawner>().spawnPoint = rig.services.spawnPoint;
        rig.Part<Damageable>().onDamaageReceived.AddListener((d, data) => rig.player.OnDeath());
        rig.services.cameraController.AddCameraTarget(rig.player.transform);
        void Route(InputAction action, System.Action<InputAction.CallbackContext> handler)
        {
            action.started += handler;
            action.performed += handler;
            action.canceled += handler;
        }
        Route(rig.services.move, rig.player.HandleMoveInput);
        Route(rig.services.dash, rig.player.HandleDashInput);
        Route(rig.services.star, rig.player.HandleStarAbilityInput);
        EngineHost.Step();
        return rig;
    }

    static void Build(GameObject root, InputActionAsset actions, int lives)
    {
        var entity = root.AddComponent<Entity>();
        var input = root.AddComponent<SpacePlayerInputController>();
        var playerInput = root.AddComponent<PlayerInput>();
        playerInput.actions = actions;
        playerInput.defaultActionMap = "Player";
        var body = root.AddComponent<Rigidbody2D>();
        var collider = root.AddComponent<CircleCollider2D>();
        var dasher = root.AddComponent<Dasher>();
        dasher.rigidbodyToMove = body;
        dasher.activeCollider = collider;
        var movement = root.AddComponent<SpaceCharacterMovementController>();
        movement.rigidbody = body;
        movement.collider = collider;
        movement.settings = new SpaceCharacterMovementController.Settings
        {
            movementAcceleration = 50f, movementDeacceleration = 0.5f, movementDeaccelerationAfterMaximum = 2f, maximumMovementSpeed = 10f
        };
        movement.Set("_dasher", dasher);
        var health = PlayerRig.Child<Stat>(root, "Health");
        health.baseValue = lives;
        var damageable = root.AddComponent<Damageable>();
        damageable.entity = entity;
        damageable.healthStat = health;
        root.AddComponent<Despawner>().entity = entity;

        var renderer = PlayerRig.Child<SpaceCharacterRenderer>(root, "Renderer");
        var animator = renderer.gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController("Space Lumi", new[] { "flightNormal", "flightSide", "death" });
        var animationSystem = renderer.gameObject.AddComponent<AnimationSystem>();
        var sprite = PlayerRig.Child<SpriteRenderer>(renderer.gameObject, "Sprite");
        var nose = PlayerRig.Child<SpriteRenderer>(sprite.gameObject, "ClownNose");
        animationSystem.Set("_animator", animator).Set("_spriteRenderers", new[] { sprite, nose });
        var dashReady = PlayerRig.Child<ParticleSystem>(renderer.gameObject, "DashReady");
        PlayerRig.Child<ParticleSystem>(dashReady.gameObject, "DashReadyInner");
        var trail = PlayerRig.Child<DashTrailRenderer>(root, "Trail");
        trail.gameObject.AddComponent<TrailRenderer>();
        renderer.characterMovementController = movement;
        renderer.dashReadyParticleSystem = dashReady;
        renderer.mainSpriteRenderer = sprite;
        renderer.clownNoseRenderer = nose;
        renderer.ghostClonesEffect = PlayerRig.Clones(PlayerRig.Child<GhostClonesEffect>(root, "Clones"));
        renderer.trailRendererController = trail;
        renderer.animationSystem = animationSystem;
        renderer.spriteRotationObject = sprite.transform;

        var death = root.AddComponent<SpacePlayerDeathSequence>();
        death.entity = entity;
        death.damageable = damageable;
        death.characterMovementController = movement;
        death.characterRenderer = renderer;
        renderer._deathSequence = death;
        damageable.onHealthReachedZero.AddListener(death.PlayDeathSequence);

        var starRoot = PlayerRig.Child<UpdateRotator>(root, "StarRoot");
        var ability = starRoot.gameObject.AddComponent<SpaceShadowStarAbility>();
        var path = PlayerRig.Child<LineRenderer>(starRoot.gameObject, "Path");
        ability.maximumNumberOfUses = 1;
        ability.Set("_shadowStarPrefab", PlayerRig.StarPrefab()).Set("_characterMovementController", movement)
            .Set("_characterRenderer", renderer).Set("_damageable", damageable).Set("_rotatingRoot", starRoot.transform)
            .Set("_spriteRenderer", sprite).Set("_pathLineRenderer", path)
            .Set("_ghostCloneEffect", PlayerRig.Clones(PlayerRig.Child<GhostClonesEffect>(root, "StarClones")))
            .Set("_objectToResetRotationOnPrepare", sprite.transform).Set("_dasher", dasher).Set("_starRotator", starRoot)
            .Set("_starRetrieveEffectPrefab", EngineHost.CreatePrefab("Star retrieve effect"));
        renderer._shadowStarAbility = ability;

        input._movementController = movement;
        input._shadowStarAbility = ability;
        input._dasher = dasher;
        input.characterRenderer = renderer;
        input.entity = entity;
        input.deathSEquence = death;
    }

    [Fact]
    public void FlyDashAndThrowTheStarInTheSpacePhase()
    {
        var rig = Spawn();
        var body = rig.Part<Rigidbody2D>();
        var dasher = rig.Part<Dasher>();
        var ability = rig.Part<SpaceShadowStarAbility>();

        // Each axis with input accelerates on its own up to the maximum; an axis without input brakes.
        rig.services.move.Trigger(new Vector2(-0.3f, 1f).normalized);
        EngineHost.Run(30);
        Assert.Equal(new Vector2(-10f, 10f), body.velocity);
        rig.services.move.Trigger(Vector2.up);
        EngineHost.Run(30);
        Assert.Equal(new Vector2(0f, 10f), body.velocity);
        Assert.True(rig.Part<SpaceCharacterRenderer>().mainSpriteRenderer.flipX);
        Assert.Equal("flightNormal", rig.Part<AnimationSystem>().currentAnimation);

        rig.services.move.Trigger(Vector2.left);
        EngineHost.Run(30);
        Assert.Equal(new Vector2(-10f, 0f), body.velocity);
        Assert.Equal("flightSide", rig.Part<AnimationSystem>().currentAnimation);

        float startX = rig.player.transform.position.x;
        PlayerRig.Press(rig.services.dash);
        Assert.True(dasher.isDashing);
        EngineHost.Run(30, () => !dasher.isDashing);
        Assert.Equal(startX - dasher.settings.dashDistance, rig.player.transform.position.x, 3);

        PlayerRig.Press(rig.services.star);
        Assert.Equal(SpaceShadowStarAbility.AbilityState.preparingShot, ability.abilityState);
        Assert.Equal(Vector2.zero, rig.player._movementController.speedMultiplier);
        PlayerRig.Press(rig.services.star, false);
        PlayerRig.Press(rig.services.star);
        Assert.Equal(SpaceShadowStarAbility.AbilityState.afterShot, ability.abilityState);
        Assert.Equal(Vector2.one, rig.player._movementController.speedMultiplier);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void SpeedOverTheMaximumDecaysAndReleasedInputBrakesToAStop()
    {
        var rig = Spawn();
        var body = rig.Part<Rigidbody2D>();
        body.velocity = new Vector2(15f, -0.3f);
        rig.services.move.Trigger(Vector2.right);
        EngineHost.Run(2, () => body.velocity.x < 15f);
        Assert.Equal(13f, body.velocity.x, 3);
        Assert.Equal(0f, body.velocity.y);

        rig.services.move.Trigger(Vector2.zero);
        EngineHost.Run(60);
        Assert.Equal(Vector2.zero, body.velocity);
    }

    [Fact]
    public void NoDashWithoutADirectionNorWhileInputIsOffWhichKeepsTheHeldDirection()
    {
        var rig = Spawn();
        var dasher = rig.Part<Dasher>();
        PlayerRig.Press(rig.services.dash);
        Assert.False(dasher.isDashing);

        rig.player.inputEnabled = false;
        rig.services.move.Trigger(Vector2.up);
        PlayerRig.Press(rig.services.dash, false);
        PlayerRig.Press(rig.services.dash);
        Assert.False(dasher.isDashing);
        Assert.Equal(Vector2.zero, rig.player._movementController.inputDirection);
        rig.player.inputEnabled = true;
        Assert.Equal(Vector2.up, rig.player._movementController.inputDirection);
    }

    [Fact]
    public void AHitLowersTheLivesCounterAndTheLastLifeFallsOffWithoutARespawn()
    {
        var rig = Spawn(lives: 2);
        rig.lives.lives = 2;
        var damageable = rig.Part<Damageable>();
        var death = rig.Part<SpacePlayerDeathSequence>();
        bool gameOver = false;
        death.onSequenceEndNoLivesLeft.AddListener(() => gameOver = true);

        damageable.ReceiveDamage(new DamageData { direction = Vector2.right });
        Assert.Equal(1, rig.lives.lives);
        Assert.False(death.isDying);

        damageable.ForceDeath();
        Assert.Equal(0, rig.lives.lives);
        Assert.True(death.isDying);
        rig.services.move.Trigger(Vector2.up);
        EngineHost.Step();
        Assert.Equal(Vector2.zero, rig.player._movementController.inputDirection);
        EngineHost.Run(60 * 4, () => gameOver);
        Assert.True(gameOver);
        Assert.True(death.isDying);
        Assert.Equal(SpaceShadowStarAbility.AbilityState.ready, rig.Part<SpaceShadowStarAbility>().abilityState);
    }
}

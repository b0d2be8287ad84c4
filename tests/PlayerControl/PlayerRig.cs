using System;
using System.Collections.Generic;
using Cinemachine;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

/// <summary>
/// The player as its prefab carries it (Entity parts, renderer, dasher, star, interactor, hurtbox, hitter),
/// spawned through a container as a stage spawns it, with the services it is injected with and the main
/// camera it reports to. The PlayerInput events are bound to the controller's handlers as in the prefab.
/// </summary>
sealed class PlayerRig
{
    public readonly DiContainer container = new DiContainer();
    public readonly InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
    public TimeManager timeManager;
    public AudioManager audioManager;
    public CameraController cameraController;
    public PlayerInputController player;
    public Transform spawnPoint;

    public InputAction move => actions.FindAction("Player/Move");
    public InputAction jump => actions.FindAction("Player/Jump");
    public InputAction dash => actions.FindAction("Player/Dash");
    public InputAction star => actions.FindAction("Player/Star");
    public InputAction interact => actions.FindAction("Player/Interact");
    public InputAction look => actions.FindAction("Player/Look");

    public T Part<T>() => player.entity.properties.GetObjectOfType<T>();
    public Stat health => player.entity.properties.GetObjectOfTypeWithTag<Stat>("healthStat");

    /// <summary>The services, camera and player; <paramref name="bind"/> adds bindings before the spawn.</summary>
    public static PlayerRig Spawn(int lives = 3, bool withStar = false, Action<PlayerRig> bind = null, bool routeInput = true)
    {
        var rig = new PlayerRig();
        rig.BuildActions();
        rig.timeManager = Wiring.Add<TimeManager>("TimeManager");
        rig.audioManager = Wiring.Add<AudioManager>("AudioManager");
        rig.container.Bind<TimeManager>().FromInstance(rig.timeManager);
        rig.container.Bind<AudioManager>().FromInstance(rig.audioManager);
        rig.container.Bind<VirtualDesktopManager>().FromInstance(Wiring.Add<VirtualDesktopManager>("VirtualDesktopManager"));
        bind?.Invoke(rig);

        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        var group = Wiring.Add<CinemachineTargetGroup>("Target group");
        rig.cameraController = cameraObject.AddComponent<CameraController>().Set("targetGroup", group);

        GameObject prefab = EngineHost.CreatePrefab("Player", root => rig.BuildPlayer(root, lives, withStar));
        rig.player = rig.container.InstantiatePrefabForComponent<PlayerInputController>(prefab);
        rig.container.Bind<PlayerInputController>().WithId(0).FromInstance(rig.player);
        rig.container.Bind<PlayerInputController>().FromInstance(rig.player);
        rig.container.Inject(rig.cameraController);
        rig.cameraController.AddCameraTarget(rig.player.transform);
        if (routeInput) rig.BindPlayerInput();

        rig.spawnPoint = new GameObject("Spawn point").transform;
        rig.spawnPoint.position = new Vector3(-3f, 1f, 0f);
        rig.Part<Despawner>().spawnPoint = rig.spawnPoint;
        EngineHost.Step();
        return rig;
    }

    void BuildActions()
    {
        InputActionMap map = actions.AddActionMap("Player");
        map.AddAction("Move").AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
            .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
        map.AddAction("Jump", InputActionType.Button, "<Keyboard>/c");
        map.AddAction("Dash", InputActionType.Button, "<Keyboard>/x");
        map.AddAction("Star", InputActionType.Button, "<Keyboard>/z");
        map.AddAction("Interact", InputActionType.Button, "<Keyboard>/upArrow");
        map.AddAction("Look", InputActionType.PassThrough, "<Mouse>/delta");
        InputActionMap ui = actions.AddActionMap("UI");
        ui.AddAction("Confirm", InputActionType.Button, "<Keyboard>/enter");
    }

    /// <summary>PlayerInput raises an action's events for started, performed and canceled alike.</summary>
    void BindPlayerInput()
    {
        void Route(InputAction action, Action<InputAction.CallbackContext> handler)
        {
            action.started += handler;
            action.performed += handler;
            action.canceled += handler;
        }

        Route(move, player.HandleMoveInput);
        Route(jump, player.HandleJumpInput);
        Route(dash, player.HandleDashInput);
        Route(star, player.HandleStarAbilityInput);
        Route(interact, player.HandleInteractInput);
        Route(look, player.HandleMouseMove);
    }

    void BuildPlayer(GameObject root, int lives, bool withStar)
    {
        var entity = root.AddComponent<Entity>();
        root.AddComponent<EntityTag>().key = "player";
        var playerInput = root.AddComponent<PlayerInput>();
        playerInput.actions = actions;
        playerInput.defaultActionMap = "Player";
        var controller = root.AddComponent<PlayerInputController>();
        var body = root.AddComponent<Rigidbody2D>();
        var collider = root.AddComponent<BoxCollider2D>();

        var health = Child<Stat>(root, "Health");
        health.baseValue = lives;
        health.gameObject.AddComponent<EntityTag>().key = "healthStat";

        var platformAttachable = root.AddComponent<PlatformAttachable>();
        var dasher = root.AddComponent<Dasher>();
        dasher.rigidbodyToMove = body;
        dasher.activeCollider = collider;
        var movement = root.AddComponent<CharacterMovementController>();
        movement.rigidbody = body;
        movement.collider = collider;
        movement.platformAttachable = platformAttachable;
        movement.settings = new CharacterMovementController.Settings
        {
            movementAcceleration = 60f, groundMovementDeacceleration = 0.5f, airMovementDeacceleration = 0.25f,
            movementSpeed = 8f, jumpSpeed = 12f, rotateSpeed = 1f
        };
        movement.Set("_dasher", dasher);

        // Renderer: rotation object > main sprite > clown nose (off unless the DLC is owned).
        var characterRenderer = Child<CharacterRenderer>(root, "Renderer");
        var animationSystem = characterRenderer.gameObject.AddComponent<AnimationSystem>();
        var animator = characterRenderer.gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController("Lumi",
            new[] { "stand", "run", "jump", "jumpEnd", "slash", "deathMovingDown" });
        var rotation = new GameObject("Rotation").transform;
        rotation.SetParent(characterRenderer.transform, false);
        var sprite = Child<SpriteRenderer>(rotation.gameObject, "Sprite");
        var nose = Child<SpriteRenderer>(sprite.gameObject, "ClownNose");
        nose.gameObject.AddComponent<Animator>();
        nose.gameObject.SetActive(false);
        animationSystem.Set("_animator", animator).Set("_spriteRenderers", new[] { sprite, nose });
        var dashReady = Child<ParticleSystem>(characterRenderer.gameObject, "DashReady");
        Child<ParticleSystem>(dashReady.gameObject, "DashReadyInner");
        var trail = Child<DashTrailRenderer>(root, "Trail");
        trail.gameObject.AddComponent<TrailRenderer>();
        var squash = Child<StretchAndSquasher>(rotation.gameObject, "Squash");
        characterRenderer.dasher = dasher;
        characterRenderer.animationSystem = animationSystem;
        characterRenderer.spriteRenderers = new[] { sprite };
        characterRenderer.spriteRotationObject = rotation;
        characterRenderer.dashReadyParticleSystem = dashReady;
        characterRenderer.dashReadyParticleSystems = new[] { dashReady };
        characterRenderer.characterMovementController = movement;
        characterRenderer.stretchAndSquatcher = squash;
        characterRenderer.jumpAnimationName = "jump";
        characterRenderer.jumpEndAnimationName = "jumpEnd";
        characterRenderer.Set("_trailRenderer", trail);
        // Inspector wiring of the prefab: landing gives the dash back; the renderer follows the dasher and the landings.
        platformAttachable.onLand.AddListener(dasher.GrantDash);
        dasher.onDash.AddListener(characterRenderer.OnCantDash);
        dasher.onCanDash.AddListener(characterRenderer.OnCanDash);
        dasher.onPreDash.AddListener(characterRenderer.OnPreDashCallback);
        movement.onLand.AddListener(characterRenderer.OnLand);
        movement.onDashCompleteOnAir.AddListener(characterRenderer.OnDashCompleteInAir);
        platformAttachable.transformToAttach = root.transform;
        platformAttachable.spriteRotationObject = rotation;

        var damageable = root.AddComponent<Damageable>();
        damageable.entity = entity;
        damageable.healthStat = health;
        var death = root.AddComponent<PlayerDeathSequence>();
        death.entity = entity;
        death.damageable = damageable;
        death.characterMovementController = movement;
        death.characterRenderer = characterRenderer;
        damageable.onHealthReachedZero.AddListener(death.PlayDeathSequence);
        root.AddComponent<Despawner>().entity = entity;
        characterRenderer.Set("_playerDeathSequence", death);
        animationSystem.Set("_deathSequence", death);

        var hurtbox = Child<BoxCollider2D>(root, "Hurtbox");
        hurtbox.isTrigger = true;
        hurtbox.gameObject.AddComponent<PlayerHittable>().deathSequence = death;

        var interactor = Child<Interactor>(root, "Interactor");
        interactor.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
        interactor.Set("_characterSpriteRenderer", sprite).Set("_interactableMarker", Child<SpriteRenderer>(interactor.gameObject, "Marker"));

        var hitter = Child<Hitter>(root, "Hitter");
        hitter.Set("_player", controller)
            .Set("dasher", dasher).Set("_characterRenderer", characterRenderer)
            .Set("slashEffectPrefab", EngineHost.CreatePrefab("Slash"))
            .Set("playSoundCommand", hitter.gameObject.AddComponent<PlaySoundMonoCommand>());
        hitter.gameObject.AddComponent<DashAmmoCollector>().dasher = dasher;

        var ability = BuildStarAbility(root, movement, characterRenderer, damageable, dasher, sprite);
        characterRenderer._shadowStarAbility = ability;

        controller.entity = entity;
        controller.characterMovementController = movement;
        controller.characterRenderer = characterRenderer;
        controller.playerDeathSequence = death;
        controller.platformAttachable = platformAttachable;
        controller.hasStarAbility = withStar;
        controller.Set("_dasher", dasher).Set("_shadowStarAbility", ability).Set("_interactor", interactor);
    }

    ShadowStarAbility BuildStarAbility(GameObject root, CharacterMovementController movement, CharacterRenderer characterRenderer,
        Damageable damageable, Dasher dasher, SpriteRenderer sprite)
    {
        var rotatingRoot = Child<UpdateRotator>(root, "StarRoot");
        var ability = rotatingRoot.gameObject.AddComponent<ShadowStarAbility>();
        var path = Child<LineRenderer>(rotatingRoot.gameObject, "Path");
        path.gameObject.SetActive(false);
        ability.maximumNumberOfUses = 1;
        ability.Set("_shadowStarPrefab", StarPrefab()).Set("_characterMovementController", movement)
            .Set("_characterRenderer", characterRenderer).Set("_damageable", damageable).Set("_rotatingRoot", rotatingRoot.transform)
            .Set("_spriteRenderer", sprite).Set("_pathLineRenderer", path)
            .Set("_ghostCloneEffect", Clones(Child<GhostClonesEffect>(root, "StarClones")))
            .Set("_objectToResetRotationOnPrepare", characterRenderer.spriteRotationObject).Set("_dasher", dasher)
            .Set("_starRotator", rotatingRoot).Set("_retrieveEffectPrefab", EngineHost.CreatePrefab("Star retrieve effect"));
        return ability;
    }

    internal static ShadowStar StarPrefab()
    {
        ShadowStar star = null;
        EngineHost.CreatePrefab("Shadow star", root =>
        {
            star = root.AddComponent<ShadowStar>();
            star.rigidbody = root.AddComponent<Rigidbody2D>();
            star.weightComponent = root.AddComponent<Weight>();
            star._clonesEffect = Clones(root.AddComponent<GhostClonesEffect>());
            star._sparks = Child<ParticleSystem>(root, "Sparks");
            star.shootingPower = new Vector2(0.3f, 0.3f);
            star.gravity = 0.01f;
            var spriteRenderer = Child<SpriteRenderer>(root, "Sprite");
            star._clonesEffect.Set("_referenceSpriteRenderer", spriteRenderer);
            star.Set("_spriteRenderer", spriteRenderer).Set("_updateRotator", spriteRenderer.gameObject.AddComponent<UpdateRotator>())
                .Set("_onHitEffectPrefab", EngineHost.CreatePrefab("Star hit effect", o => o.AddComponent<ParticleSystem>()).GetComponent<ParticleSystem>());
            Child<CircleCollider2D>(root, "Collider").isTrigger = true;
        });
        return star;
    }

    internal static GhostClonesEffect Clones(GhostClonesEffect effect)
    {
        effect.framesDelay = 2;
        effect.clonesInfo = new List<GhostClonesEffect.CloneInfo> { new GhostClonesEffect.CloneInfo { color = Color.white } };
        return effect;
    }

    internal static T Child<T>(GameObject parent, string name) where T : Component => Wiring.Add<T>(name, parent.transform);

    // ---- What the physics engine hands the scripts ----

    /// <summary>Raises OnTriggerEnter2D on the scripts of <paramref name="on"/>, as when <paramref name="other"/> enters its trigger.</summary>
    public static void Enter(Component on, Collider2D other) => EngineHost.SendMessage(on.gameObject, "OnTriggerEnter2D", other);

    public static void Exit(Component on, Collider2D other) => EngineHost.SendMessage(on.gameObject, "OnTriggerExit2D", other);

    /// <summary>A contact between the body of <paramref name="self"/> and <paramref name="other"/>, normal pointing at self.</summary>
    public static Collision2D Contact(Collider2D self, Collider2D other, Vector2 normal, Vector2 relativeVelocity) => new Collision2D
    {
        collider = other,
        otherCollider = self,
        relativeVelocity = relativeVelocity,
        contactPoints = new[] { new ContactPoint2D { normal = normal, collider = other, otherCollider = self, point = other.transform.position } }
    };

    public static void Collide(Component on, Collision2D collision) => EngineHost.SendMessage(on.gameObject, "OnCollisionEnter2D", collision);

    /// <summary>A ground platform under the player (a solid box with a Platform).</summary>
    public static BoxCollider2D Ground(Vector2 position)
    {
        var ground = Wiring.Add<BoxCollider2D>("Ground");
        ground.transform.position = position;
        ground.size = new Vector2(20f, 1f);
        ground.gameObject.AddComponent<Platform>();
        return ground;
    }

    /// <summary>Lands the player on a platform as the collision callback from the floor does.</summary>
    public void Land(BoxCollider2D ground, float fallSpeed = 3f)
    {
        var movement = player.characterMovementController;
        movement.rigidbody.velocity = new Vector2(movement.rigidbody.velocity.x, -fallSpeed);
        Collide(movement, Contact(movement.collider, ground, Vector2.up, new Vector2(0f, fallSpeed)));
    }

    /// <summary>Presses or releases a button: the value is applied at the start of the next frame.</summary>
    public static void Press(InputAction action, bool down = true)
    {
        action.Trigger(down ? 1f : 0f);
        EngineHost.Step();
    }

    public static List<string> Errors() => new List<string>(EngineHost.errors);
}

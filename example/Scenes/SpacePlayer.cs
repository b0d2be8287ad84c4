/*
 * Builds the flying Lumi object under the given parent and returns its input controller, through
 * which the caller reaches the rest. The root holds the entity, the "player" tag, one Rigidbody2D
 * and CircleCollider2D shared by the dasher and the movement controller, a health stat with its
 * damageable, a despawner and the death sequence. Child objects carry the renderer with its
 * sprite, clown nose, animation, particles, trail and ghosts, then the trigger hurtbox and the
 * star ability on a rotating root. Each object is created before the references that need it, and
 * the PlayerInput events are wired last, once every handler's target exists.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// Lumi in the final boss's last phase, a scene object of stage 10 (phase 5 takes her under itself): she flies
    /// with her own movement, dasher, star ability, renderer and death sequence, and her player input is wired to her
    /// handlers as its events are. She waits in the scene, far below it, until phase 5 brings her in (the pause and the
    /// debug menu's god mode look her up on this stage).
    /// </summary>
    internal static class SpacePlayer
    {
        public static SpacePlayerInputController Create(Transform parent)
        {
            var root = Ui.Node("SpaceLumi", parent);
            // The position is set in world space after parenting, so she sits at y = -100 whatever
            // the parent's own position is.
            root.transform.position = new Vector3(0f, -100f, 0f);
            var entity = root.AddComponent<Entity>();
            root.AddComponent<EntityTag>().key = "player";
            var input = root.AddComponent<SpacePlayerInputController>();
            var body = root.AddComponent<Rigidbody2D>();
            var collider = root.AddComponent<CircleCollider2D>();
            // The dasher and the movement controller get the same body and collider, so a dash
            // moves the body that normal flight drives.
            var dasher = root.AddComponent<Dasher>().Set("rigidbodyToMove", body).Set("activeCollider", collider);
            var movement = root.AddComponent<SpaceCharacterMovementController>().Set("_dasher", dasher);
            movement.rigidbody = body;
            movement.collider = collider;
            movement.settings = new SpaceCharacterMovementController.Settings
            {
                movementAcceleration = 50f, movementDeacceleration = 0.5f, movementDeaccelerationAfterMaximum = 2f, maximumMovementSpeed = 10f
            };
            // Health is a Stat on its own child; the damageable gets it as its health stat rather
            // than keeping a value of its own.
            var health = Wiring.Add<Stat>("Health", root.transform);
            var damageable = root.AddComponent<Damageable>().Set("entity", entity).Set("healthStat", health);
            root.AddComponent<Despawner>().entity = entity;

            var renderer = Wiring.Add<SpaceCharacterRenderer>("Renderer", root.transform);
            var sprite = Wiring.Add<SpriteRenderer>("Sprite", renderer.transform);
            var nose = Wiring.Add<SpriteRenderer>("ClownNose", sprite.transform);
            // The animator is built with the five named states, and the animation system drives
            // the main sprite and the clown nose together so both switch frames at once.
            var animation = renderer.gameObject.AddComponent<AnimationSystem>()
                .Set("_animator", Desktop4Boss.Animated(renderer.gameObject, "SpaceLumi", "flightNormal", "flightSide", "death", "spin", "lose"))
                .Set("_spriteRenderers", new[] { sprite, nose });
            var dashReady = Wiring.Add<ParticleSystem>("DashReady", renderer.transform);
            Wiring.Add<ParticleSystem>("DashReadyInner", dashReady.transform);
            var trail = Ui.Node("Trail", root.transform, typeof(TrailRenderer)).AddComponent<DashTrailRenderer>();
            renderer.characterMovementController = movement;
            renderer.dashReadyParticleSystem = dashReady;
            renderer.mainSpriteRenderer = sprite;
            renderer.clownNoseRenderer = nose;
            // The renderer's ghost effect is built here; the star ability later gets a second,
            // separate one from another Ghosts call.
            renderer.ghostClonesEffect = PlayerPrefab.Ghosts(root.transform, sprite);
            renderer.trailRendererController = trail;
            renderer.animationSystem = animation;
            renderer.spriteRotationObject = sprite.transform;

            var death = root.AddComponent<SpacePlayerDeathSequence>();
            death.entity = entity;
            death.damageable = damageable;
            death.characterMovementController = movement;
            death.characterRenderer = renderer;
            // The renderer and the death sequence reference each other, so neither is complete
            // until this line runs.
            renderer._deathSequence = death;
            // Every hit plays the death sequence, which respawns her while a life is left; the hurtbox is what hazards hit.
            damageable.onDamaageReceived.AddListener(death.PlayDeathSequence);
            // The hurtbox is a separate trigger on its own child, apart from the solid collider
            // that the movement and the dasher use.
            var hurtbox = Wiring.Add<CircleCollider2D>("Hurtbox", root.transform);
            hurtbox.isTrigger = true;
            hurtbox.gameObject.AddComponent<PlayerHittable>().deathSequence = death;

            var starRoot = Wiring.Add<UpdateRotator>("StarRoot", root.transform);
            var ability = starRoot.gameObject.AddComponent<SpaceShadowStarAbility>();
            ability.maximumNumberOfUses = 1;
            // FillUnset runs on the ability after the Set chain and returns it. It fills only
            // slots still null or empty with a silent one-second clip, a sound command or a music
            // command, so the references set here are left as they are.
            Clips.FillUnset(ability.Set("_shadowStarPrefab", PlayerPrefab.CreateStarPrefab()).Set("_characterMovementController", movement)
                .Set("_characterRenderer", renderer).Set("_damageable", damageable).Set("_rotatingRoot", starRoot.transform)
                .Set("_spriteRenderer", sprite).Set("_pathLineRenderer", Wiring.Add<LineRenderer>("Path", starRoot.transform))
                .Set("_ghostCloneEffect", PlayerPrefab.Ghosts(root.transform, sprite))
                .Set("_objectToResetRotationOnPrepare", sprite.transform).Set("_dasher", dasher).Set("_starRotator", starRoot)
                .Set("_starRetrieveEffectPrefab", IdleChapterScene.Effect("StarRetrieveEffect", typeof(ParticleSystem))));
            // The renderer is given the ability back, closing the link between the two.
            renderer._shadowStarAbility = ability;

            // The input controller gets every part it commands, including the death sequence under
            // the field name "deathSEquence".
            input.Set("_movementController", movement).Set("_shadowStarAbility", ability).Set("_dasher", dasher)
                .Set("characterRenderer", renderer).Set("entity", entity).Set("deathSEquence", death);

            // Her player input's events: each action calls her handler for it.
            var playerInput = root.AddComponent<PlayerInput>();
            // The default map "Player" has to name a map in this asset for the actions below to be
            // found.
            playerInput.actions = PlayerActions.Create();
            playerInput.defaultActionMap = "Player";
            // Each pair becomes a PlayerInput.ActionEvent named after its action; for example,
            // "Dash" is routed to HandleDashInput. A name that matches no action in the asset
            // leaves its handler unwired.
            foreach (var (action, handler) in new (string, UnityEngine.Events.UnityAction<InputAction.CallbackContext>)[]
                { ("Move", input.HandleMoveInput), ("Dash", input.HandleDashInput), ("StarAbility", input.HandleStarAbilityInput), ("MouseMove", input.HandleMouseMove) })
            {
                var actionEvent = new PlayerInput.ActionEvent(action);
                actionEvent.AddListener(handler);
                playerInput.actionEvents.Add(actionEvent);
            }
            return input;
        }
    }
}

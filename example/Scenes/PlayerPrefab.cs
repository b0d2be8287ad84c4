using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

namespace Example
{
    /// <summary>
    /// The player prefab: Lumi's body with its entity parts, a renderer with the clown nose as the main sprite's
    /// first child, the star ability with its star prefab, the dialogue character Lumi speaks as, the desktop character
    /// (shown on desktop stages), the strike and the parry, and the player input wired to the controller's handlers (and
    /// the parrier) as the prefab's PlayerInput events are.
    /// </summary>
    public static class PlayerPrefab
    {
        /// <summary>The animations the game plays on Lumi by name.</summary>
        internal static readonly string[] AnimationStates =
        {
            "idle", "stand", "run", "walk", "jump", "fall", "dash", "spin", "float", "float fall", "floatInVoid",
            "gatherEnergy", "standSerious", "standEyeShadow", "sleep", "hurt", "dead", "death", "land", "ohGod",
            "useKey", "smolLumi", "sad2", "serious", "serious2", "horror", "eyesClosed", "openEyes", "kneelLost",
            "kneelDepressed", "kneelDepressed2", "kneelDepressedLookUp", "corrupted", "wake up", "wakeUp",
            "waveAtPlayer", "dragForward", "dragBackwards", "dragForwardDizzy", "dragBackwardsDizzy", "facePlant",
            "getUpFromFaceplant", "get up from faceplant", "lookAtPhoto", "pickupPhoto", "throwPhoto",
            "throwPhotoPrepare", "prepareThrowStar", "throwStar", "happy", "hands up happy", "excited2", "surprised",
            "surprised2", "curious", "comfort", "nod", "pet", "reversePet", "readBook", "sit", "sit3", "sit4",
            "depressedCry", "depressedSit", "despairJump", "foundEnergy", "lookForEnergy", "lose", "runSerious",
            "transform1", "transform3", "transformForBoss", "whimper", "grin", "laugh", "electrocute", "runHappy",
            "standHappy", "runEyesShadow", "run_eyesShadow", "jumpEyeShadow", "jumpSerious", "bark", "barkSingle",
            "death2", "deathMovingDown", "exhausted", "flightNormal", "flightSide", "fly", "flyLeft", "flyRight",
            "flying", "idleMonster", "idle_normalSword", "invisible", "laugh_fly", "mrTutorialStand", "mrTutorialWorry",
            "normal", "ofeliaComfort", "ofeliaStand", "ofeliaStandSmile", "punch_overshoot", "run_normalSword",
            "shootLaser", "slash", "tailBlinking"
        };

        public static PlayerInputController Create(InputActionAsset actions)
        {
            PlayerInputController controller = null;
            EngineHost.CreatePrefab("Lumi", root =>
            {
                root.tag = "Player";
                var entity = root.AddComponent<Entity>();
                // The tag a hazard looks up above the collider it touches; on a desktop stage a click on Lumi's colliders
                // is not let through to the desktop.
                root.AddComponent<EntityTag>().key = "player";
                root.AddComponent<BlockDesktopClickthrough>();
                var rigidbody = root.AddComponent<Rigidbody2D>();
                var collider = root.AddComponent<BoxCollider2D>();
                root.AddComponent<DirectionComponent>();

                Transform spriteRotation = Ui.Node("SpriteRotation", root.transform).transform;
                var mainSprite = Ui.Node("Sprite", spriteRotation, typeof(SpriteRenderer), typeof(Animator)).GetComponent<SpriteRenderer>();
                var clownNose = Ui.Node("ClownNose", mainSprite.transform, typeof(SpriteRenderer), typeof(Animator)).GetComponent<SpriteRenderer>();
                // Lumi's animations are a controller each, which the animation system looks up by the animation's name.
                var references = System.Array.ConvertAll(AnimationStates, state =>
                    new AnimationSystem.AnimationReference { key = state, animatorController = new RuntimeAnimatorController(state, new[] { state }) });
                mainSprite.GetComponent<Animator>().runtimeAnimatorController = references[0].animatorController;
                clownNose.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("ClownNose", AnimationStates);
                clownNose.gameObject.SetActive(false);

                var platformAttachable = root.AddComponent<PlatformAttachable>()
                    .Set("transformToAttach", root.transform).Set("spriteRotationObject", spriteRotation);
                var dasher = root.AddComponent<Dasher>().Set("rigidbodyToMove", rigidbody).Set("activeCollider", collider);
                var movement = root.AddComponent<CharacterMovementController>()
                    .Set("_dasher", dasher).Set("rigidbody", rigidbody).Set("collider", collider).Set("platformAttachable", platformAttachable);
                movement.settings = new CharacterMovementController.Settings
                {
                    movementAcceleration = 60f, groundMovementDeacceleration = 0.5f, airMovementDeacceleration = 0.25f, movementSpeed = 8f,
                    desktopGroundMovementDeacceleration = 0.5f, desktopAirMovementDeacceleration = 0.05f, jumpSpeed = 12f, rotateSpeed = 1f
                };

                var animation = root.AddComponent<AnimationSystem>()
                    .Set("renderers", new Renderer[] { mainSprite, clownNose })
                    .Set("directionComponent", root.GetComponent<DirectionComponent>())
                    .Set("_animator", mainSprite.GetComponent<Animator>())
                    .Set("_spriteRenderers", new[] { mainSprite, clownNose })
                    .Set("_clownNoseAnimator", clownNose.GetComponent<Animator>())
                    .Set("_headAnchor", mainSprite.transform)
                    .Set("_animationReferences", references);

                var stat = Ui.Node("Health", root.transform).AddComponent<Stat>();
                stat.gameObject.AddComponent<EntityTag>().key = "healthStat";
                var damageable = root.AddComponent<Damageable>().Set("entity", entity).Set("healthStat", stat);

                var dashReady = Ui.Node("DashReady", root.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
                Ui.Node("Sparkles", dashReady.transform, typeof(ParticleSystem));
                var trail = Ui.Node("Trail", root.transform, typeof(TrailRenderer)).AddComponent<DashTrailRenderer>();
                var squasher = Ui.Node("Squash", spriteRotation).AddComponent<StretchAndSquasher>();

                var renderer = root.AddComponent<CharacterRenderer>()
                    .Set("dasher", dasher).Set("animationSystem", animation)
                    .Set("spriteRenderers", new[] { mainSprite, clownNose })
                    .Set("dashReadyParticleSystems", new[] { dashReady })
                    .Set("spriteRotationObject", spriteRotation)
                    .Set("dashReadyParticleSystem", dashReady)
                    .Set("characterMovementController", movement)
                    .Set("stretchAndSquatcher", squasher)
                    .Set("_trailRenderer", trail)
                    .Set("_floorDustEffectPrefabs", new[] { Effect("SmallDust"), Effect("BigDust") });
                renderer.jumpAnimationName = "jump";
                renderer.jumpEndAnimationName = "fall";
                root.AddComponent<CollisionEventer>();

                var death = root.AddComponent<PlayerDeathSequence>()
                    .Set("entity", entity).Set("damageable", damageable).Set("characterMovementController", movement).Set("characterRenderer", renderer);

                // The prefab's event wiring: landing gives the dash back, the dash drives the renderer's effects, and
                // every hit plays the death sequence (which respawns her while a life is left, and ends the game otherwise).
                platformAttachable.onLand.AddListener(dasher.GrantDash);
                dasher.onDash.AddListener(renderer.OnCantDash);
                dasher.onCanDash.AddListener(renderer.OnCanDash);
                dasher.onPreDash.AddListener(renderer.OnPreDashCallback);
                movement.onLand.AddListener(renderer.OnLand);
                movement.onDashCompleteOnAir.AddListener(renderer.OnDashCompleteInAir);
                damageable.onDamaageReceived.AddListener(death.PlayDeathSequence);
                animation.Set("_deathSequence", death);
                renderer.Set("_playerDeathSequence", death);
                // The hurtbox: the trigger that hazards hit and the stuck star is picked up by.
                var hurtbox = Ui.Node("Hurtbox", root.transform).AddComponent<BoxCollider2D>();
                hurtbox.isTrigger = true;
                hurtbox.gameObject.AddComponent<PlayerHittable>().Set("deathSequence", death);
                root.AddComponent<Despawner>().Set("entity", entity);

                var star = CreateStarPrefab();
                var starRoot = Ui.Node("StarRoot", root.transform).transform;
                var pathLine = Ui.Node("StarPath", root.transform, typeof(LineRenderer)).GetComponent<LineRenderer>();
                var ghosts = Ghosts(root.transform, mainSprite);
                var starAbility = root.AddComponent<ShadowStarAbility>()
                    .Set("_shadowStarPrefab", star)
                    .Set("_characterMovementController", movement)
                    .Set("_characterRenderer", renderer)
                    .Set("_damageable", damageable)
                    .Set("_rotatingRoot", starRoot)
                    .Set("_spriteRenderer", mainSprite)
                    .Set("_pathLineRenderer", pathLine)
                    .Set("_ghostCloneEffect", ghosts)
                    .Set("_objectToResetRotationOnPrepare", spriteRotation)
                    .Set("_dasher", dasher)
                    .Set("_starRotator", starRoot.gameObject.AddComponent<UpdateRotator>())
                    .Set("_retrieveEffectPrefab", Effect("StarRetrieveEffect"));
                starAbility.maximumNumberOfUses = 1;
                Clips.FillUnset(starAbility);
                renderer.Set("_shadowStarAbility", starAbility);

                var character = root.AddComponent<DialogueCharacter>();
                character.setName = "Lumi";
                character.spritesData = new DialogueCharacter.DialogueCharacterData[0];
                character.characterAnimationSystem = animation;
                character.directionComponent = root.GetComponent<DirectionComponent>();

                var marker = Ui.Node("InteractMarker", root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                var interactor = root.AddComponent<Interactor>().Set("_characterSpriteRenderer", mainSprite).Set("_interactableMarker", marker);

                var desktop = Ui.Node("DesktopCharacter", root.transform, typeof(SpriteRenderer), typeof(BoxCollider2D));
                desktop.AddComponent<DesktopCharacter>()
                    .Set("_characterRootTransform", root.transform)
                    .Set("_renderer", mainSprite)
                    .Set("_animationSystem", animation)
                    .Set("_rigidbody", rigidbody)
                    .Set("_spriteRenderer", mainSprite)
                    .Set("_platformAttachable", platformAttachable)
                    .Set("_characterMovementController", movement)
                    .Set("_normalColliders", new Collider2D[] { collider })
                    .Set("feetTrigger", desktop.GetComponent<BoxCollider2D>());
                desktop.SetActive(false);

                var playerInput = root.AddComponent<PlayerInput>();
                playerInput.actions = actions;
                playerInput.defaultActionMap = "Player";
                var invoker = root.AddComponent<InputEventInvoker>();

                controller = root.AddComponent<PlayerInputController>()
                    .Set("entity", entity)
                    .Set("characterMovementController", movement)
                    .Set("characterRenderer", renderer)
                    .Set("playerDeathSequence", death)
                    .Set("_dasher", dasher)
                    .Set("_shadowStarAbility", starAbility)
                    .Set("_interactor", interactor)
                    .Set("dashInputAction", actions.FindAction("Dash"))
                    .Set("platformAttachable", platformAttachable);

                character.playerController = controller;

                // The main collider's strike on hittables, and the dash refills it collects.
                root.AddComponent<Hitter>()
                    .Set("_player", controller).Set("dasher", dasher).Set("_characterRenderer", renderer)
                    .Set("slashEffectPrefab", Effect("SlashEffect"))
                    .Set("playSoundCommand", Clips.FillUnset(root.AddComponent<PlaySoundMonoCommand>()));
                root.AddComponent<DashAmmoCollector>().dasher = dasher;

                // The PlayerInput's events: each gameplay action calls the controller's handler, and the menu actions
                // reach the menus through the InputEventInvoker.
                void On(string action, UnityEngine.Events.UnityAction<InputAction.CallbackContext> handler)
                {
                    var actionEvent = new PlayerInput.ActionEvent(action);
                    actionEvent.AddListener(handler);
                    playerInput.actionEvents.Add(actionEvent);
                }
                On("Move", controller.HandleMoveInput);
                On("Jump", controller.HandleJumpInput);
                On("Dash", controller.HandleDashInput);
                On("StarAbility", controller.HandleStarAbilityInput);
                On("Interact", controller.HandleInteractInput);
                On("MouseMove", controller.HandleMouseMove);
                // The parry takes the press only (Parry itself does not check whether a parry may start).
                var parrier = root.AddComponent<Parrier>();
                On("Parry", context => { if (context.performed && parrier.canParry) parrier.Parry(); });
                On("Proceed", invoker.InvokeUI_Proceed);
                On("MoveUp", invoker.InvokeUI_MoveUp);
                On("MoveDown", invoker.InvokeUI_MoveDown);
                On("MoveLeft", invoker.InvokeUI_MoveLeft);
                On("MoveRight", invoker.InvokeUI_MoveRight);
            });
            return controller;
        }

        /// <summary>The trail of ghost clones that follows a sprite: one clone, two frames behind.</summary>
        static GhostClonesEffect Ghosts(Transform parent, SpriteRenderer reference)
        {
            var ghosts = Ui.Node("Ghosts", parent).AddComponent<GhostClonesEffect>().Set("_referenceSpriteRenderer", reference);
            ghosts.framesDelay = 2;
            ghosts.clonesInfo = new System.Collections.Generic.List<GhostClonesEffect.CloneInfo> { new GhostClonesEffect.CloneInfo { color = Color.white } };
            return ghosts;
        }

        /// <summary>A particle effect prefab (dust, slash, the star's hit and return).</summary>
        static GameObject Effect(string name) => EngineHost.CreatePrefab(name, root => root.AddComponent<ParticleSystem>());

        static ShadowStar CreateStarPrefab()
        {
            ShadowStar star = null;
            EngineHost.CreatePrefab("ShadowStar", root =>
            {
                var body = root.AddComponent<Rigidbody2D>();
                root.AddComponent<CircleCollider2D>();
                var sprite = root.AddComponent<SpriteRenderer>();
                star = root.AddComponent<ShadowStar>()
                    .Set("_clonesEffect", Ghosts(root.transform, sprite))
                    .Set("_sparks", Ui.Node("Sparks", root.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>())
                    .Set("_spriteRenderer", sprite)
                    .Set("_updateRotator", root.AddComponent<UpdateRotator>())
                    .Set("weightComponent", root.AddComponent<Weight>())
                    .Set("_onHitEffectPrefab", Effect("StarHitEffect").GetComponent<ParticleSystem>());
                star.rigidbody = body;
                star.shootingPower = new Vector2(0.3f, 0.3f);
                star.gravity = 0.01f;
            });
            return star;
        }
    }
}

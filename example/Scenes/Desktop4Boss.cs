/*
 * Builds the final boss's phases two to five as objects under the boss transform, and fills each
 * component's fields by name through Set, in most cases finishing with Clips.FillUnset. Build
 * creates the phases backwards: five, then four, then three, then two. Each phase is handed the
 * phase after it when it is built, so only phase two comes back to the caller and the others are
 * reached through it. Phase three's turrets and phase five's core run their attacks through
 * MonoStateRunner children made with StageNodes.State, and both hook those runners to events of
 * the objects built beside them. The helpers at the end are internal, and Blank also serves the
 * icon minigames.
 */
using System;
using System.Reflection;
using Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using static Example.StageNodes;

namespace Example
{
    /// <summary>
    /// The final boss after its first phase, each phase handing over to the next as the game's do: phase 2 (big Lumi,
    /// the lasers and the defender windows of its two attacks, the hammer and the desktop it breaks), phase 3 (the
    /// cursor against two firewall walls, each with its turret, the game-over screen's retry and give-up buttons, and
    /// the end's transition, an animation whose last event starts phase 4: a timeline of its length here), phase 4 (the
    /// cliff) and phase 5 (the core with its own camera, its attacks' warning, bullets and ring, and the space player).
    /// Phase 5's AI runs the core's rounds of attacks one after another, a star hit on the core ending the round
    /// running; after the last the core is defeated.
    /// </summary>
    internal static class Desktop4Boss
    {
        /// <summary>
        /// Returns phase two with the later phases already linked; desktopCamera reaches only phase
        /// five, and functions reaches phases three, four and five but not two.
        /// </summary>
        public static DesktopBossPhaseTwo Build(Transform boss, Desktop4 functions, StartDialogue dialogue, Camera desktopCamera)
        {
            // Phase five comes first because phase four takes it as an argument, and phase5 must
            // be declared before it is used.
            var phase5 = PhaseFive(boss, functions, dialogue, desktopCamera);
            var phase4 = PhaseFour(boss, functions, dialogue, phase5);
            // PhaseThree runs inside the argument list, so it is built after phase four and before
            // phase two.
            return PhaseTwo(boss, dialogue, PhaseThree(boss, functions, phase4));
        }

        /// <summary>
        /// Builds big Lumi, her two laser attacks, the hammer and the desktop breaker, and gives
        /// phase two the phase three it leads to.
        /// </summary>
        static DesktopBossPhaseTwo PhaseTwo(Transform boss, StartDialogue dialogue, DesktopBossPhase3 phase3)
        {
            var phase = Off("PhaseTwo", boss).AddComponent<DesktopBossPhaseTwo>();
            Transform p = phase.transform;
            // One breaker is given to big Lumi, the hammer and the phase below, so all three share
            // this instance and its count of 20; the crack and broken-piece arrays each hold one
            // prefab.
            var breaker = Wiring.Add<DesktopBreakManager>("DesktopBreakManager", p)
                .Set("_crackPrefabs", new[] { EngineHost.CreatePrefab("Crack", go => go.AddComponent<SpriteRenderer>()).GetComponent<SpriteRenderer>() })
                .Set("_breakMaskPrefabs", new[] { EngineHost.CreatePrefab("BrokenPiece", go => go.AddComponent<SpriteMask>()).GetComponent<SpriteMask>() })
                .Set("_breakParticleSystemPrefab", IdleChapterScene.Effect("BreakParticles", typeof(ParticleSystem)));
            breaker.pointsToBreakDuringThisSubphase = 20;

            // Ui.Node adds the listed component types, which is why GetComponent<Vibrator>()
            // further down finds one on this object.
            var bigLumi = Ui.Node("BigLumi", p, typeof(Vibrator)).AddComponent<DesktopBigLumi>();
            var lumiSprite = bigLumi.gameObject.AddComponent<SpriteRenderer>();
            // Animated, at the end of this class, builds a controller from these state names.
            Animator lumiAnimator = Animated(bigLumi.gameObject, "BigLumi", "Lumi enters screen", "Hold energy", "Prepare attack", "Smash taskbar",
                "Smash to hold", "Final attack", "defeated");
            var lumiBody = bigLumi.gameObject.AddComponent<Rigidbody2D>();
            // Kinematic, so gravity and forces leave big Lumi where code puts her.
            lumiBody.isKinematic = true;
            // The same sprite renderer fills both _renderer and _spriteRenderer, and the empty
            // array gives the character no normal colliders.
            bigLumi.gameObject.AddComponent<DesktopCharacter>().Set("_characterRootTransform", bigLumi.transform)
                .Set("_renderer", lumiSprite).Set("_spriteRenderer", lumiSprite).Set("_rigidbody", lumiBody).Set("_normalColliders", new Collider2D[0]);
            bigLumi.Set("_spriteAnimator", lumiAnimator).Set("_spriteRenderer", lumiSprite).Set("_desktopBreakManager", breaker)
                .Set("_vibrator", bigLumi.GetComponent<Vibrator>()).Set("_finalAttackFlares", new[] { Wiring.Add<ParticleSystem>("FinalFlare", p) });

            // Two attacks: a laser from off screen at big Lumi's energy, and the defender window that can block it.
            Transform attacks = Ui.Node("Attacks", p).transform;
            // The two attacks mirror each other: for i = 0 the laser runs from (0, -1) to (10, 6)
            // and the window sits at (4, 2); for i = 1 these become (-10, 6) and (-4, 2).
            for (int i = 0; i < 2; i++)
            {
                Transform attack = Off("Attack" + (i + 1), attacks).transform;
                var laser = Wiring.Add<DesktopPhase2Laser>("Laser", attack);
                laser.lineRenderer = laser.gameObject.AddComponent<LineRenderer>();
                // Two points, so the indices 0 and 1 set below exist.
                laser.lineRenderer.positionCount = 2;
                laser.lineRenderer.SetPosition(0, new Vector3(0f, -1f, 0f));
                laser.lineRenderer.SetPosition(1, new Vector3(i == 0 ? 10f : -10f, 6f, 0f));
                // The marker gets two points as well, but no positions here.
                laser.marker = Wiring.Add<LineRenderer>("Marker", laser.transform);
                laser.marker.positionCount = 2;
                laser.Set("_hitEffect", Wiring.Add<ParticleSystem>("HitEffect", laser.transform));
                // The window is scaled to 3 by 2 and placed on its laser's side.
                var window = Ui.Node("DefenderWindow", attack, typeof(SpriteRenderer)).AddComponent<LumiDefenderPopupController>();
                window.transform.position = new Vector3(i == 0 ? 4f : -4f, 2f, 0f);
                window.transform.localScale = new Vector3(3f, 2f, 1f);
            }

            var hammer = Off("Hammer", p).AddComponent<DesktopHammer>();
            // The hammer's animator goes on this sprite child, not on the hammer object.
            var hammerSprite = Wiring.Add<SpriteRenderer>("Sprite", hammer.transform);
            Clips.FillUnset(hammer.Set("_spriteRenderer", hammerSprite).Set("_spriteAnimator", Animated(hammerSprite.gameObject, "Hammer", "HammerHit"))
                .Set("_desktopBreakManager", breaker).Set("_breakParticlesPrefab", IdleChapterScene.Effect("HammerBreak", typeof(ParticleSystem))));
            GameObject masked = Ui.Node("MaskedScene", p);
            Clips.FillUnset(bigLumi, breaker);
            // Phase two keeps the attacks' root rather than the two lasers, and receives phase
            // three as the phase it hands over to.
            return Clips.FillUnset(phase.Set("_bigLumi", bigLumi).Set("_attacksRoot", attacks).Set("_filledHealthImage", Ui.Image("Health", p))
                .Set("_dialogueStarter", dialogue).Set("_desktopHammer", hammer).Set("_energyBall", Ui.Node("EnergyBall", p, typeof(SpriteRenderer)))
                .Set("_desktopBreakManager", breaker).Set("_maskedScene", masked).Set("_maskedSpriteRenderer", Wiring.Add<SpriteRenderer>("Masked", masked.transform))
                .Set("_phase3", phase3).Set("laserMaterial", new Material(Shader.Find("Laser"))));
        }

        /// <summary>
        /// Builds the cursor fight: the game-over buttons, the cursor with its bullet destroyer,
        /// the two firewall walls and the transition that starts phase four.
        /// </summary>
        static DesktopBossPhase3 PhaseThree(Transform boss, Desktop4 functions, DesktopBossPhase4 phase4)
        {
            var phase = Off("PhaseThree", boss).AddComponent<DesktopBossPhase3>();
            Transform p = phase.transform;
            // The game-over screen's two buttons, which a click finds under the mouse before the cursor that follows it.
            GameObject gameOver = Off("GameOver", p);
            Ui.Text("GameOverText", gameOver.transform);
            var retry = Ui.Node("Retry", gameOver.transform, typeof(BoxCollider2D)).AddComponent<Phase3LoseButtons>();
            retry.transform.localPosition = new Vector3(-2f, -1f, 0f);
            // Retry calls the phase's RestartBattle and give-up calls its GiveUpBattle; the two
            // sit 2 units left and right of the game-over object's origin, 1 unit below it.
            retry.onClick.AddListener(phase.RestartBattle);
            var giveUp = Ui.Node("GiveUp", gameOver.transform, typeof(BoxCollider2D)).AddComponent<Phase3LoseButtons>();
            giveUp.transform.localPosition = new Vector3(2f, -1f, 0f);
            giveUp.onClick.AddListener(phase.GiveUpBattle);
            // The glow and the bullet destroyer are children of the cursor, so they move with it.
            var cursor = Ui.Node("Cursor", p, typeof(CircleCollider2D)).AddComponent<DesktopBossPhase3Cursor>();
            var glow = Ui.Node("CursorGlow", cursor.transform, typeof(ParticleSystemRenderer)).AddComponent<ParticleSystem>();
            var shield = Ui.Node("BulletDestroyer", cursor.transform, typeof(CircleCollider2D)).AddComponent<DesktopPhase3BulletDestroyer>();
            Clips.FillUnset(cursor.Set("_mainParticles", new[] { glow }).Set("_deathExplosionParticles", new[] { Wiring.Add<ParticleSystem>("Explosion", cursor.transform) })
                .Set("_hitBrickParticles", Wiring.Add<ParticleSystem>("BrickDust", p)).Set("_smallBlobPrefab", IdleChapterScene.Effect("Blob", typeof(SpriteRenderer)))
                .Set("_bulletDestroyer", shield));

            // The walls, each a subphase with its bricks, a beam on a rotator that fades in as the wall starts and out as
            // it stops, and a turret that pops in, follows the cursor and spins its shots at it until the wall stops.
            var brick = EngineHost.CreatePrefab("Brick", go => go.AddComponent<FirewallBrick>().Set("_spriteRenderer", Sprite("Sprite", go.transform))
                .Set("_glow", Wiring.Add<SpriteRenderer>("Glow", go.transform)).health = 3).GetComponent<FirewallBrick>();
            // One bullet prefab, which hurts through CursorHitter, serves both turrets.
            ProjectileObject shot = Bullet<CursorHitter>("TurretBullet");
            GameObject walls = Ui.Node("Subphases", p);
            // Everything declared in the loop body is new on each pass, so each wall's lambdas
            // below capture that wall's own rotator, turret and AI.
            for (int i = 0; i < 2; i++)
            {
                GameObject wall = Off("Wall" + (i + 1), walls.transform);
                var subphase = wall.AddComponent<FirewallSubphase>().Set("_decorationSpriteRenderers", new SpriteRenderer[0]);
                // A 3 by 2 rectangle of bricks; the same brick prefab, with health 3, fills both
                // the full and the half brick fields.
                Clips.FillUnset(Wiring.Add<FirewallGenerator>("Bricks", wall.transform).Set("_rectSize", new Vector2Int(3, 2)).Set("_brickPrefab", brick).Set("_halfBrickPrefab", brick));
                var rotator = Wiring.Add<Rotator>("Rotator", wall.transform);
                // Turns only about z, 0.5 each frame.
                rotator.rotationPerFrame = new Vector3(0f, 0f, 0.5f);
                var beam = Ui.Node("Beam", rotator.transform, typeof(SpriteRenderer), typeof(BoxCollider2D)).AddComponent<CursorHitter>();
                // The beam starts clear and with its collider off, so before its wall starts it
                // neither shows nor hits.
                beam.GetComponent<SpriteRenderer>().color = Color.clear;
                beam.GetComponent<BoxCollider2D>().enabled = false;

                var turret = Wiring.Add<FirewallTurret>("Turret", wall.transform);
                // The turret sits 4 units above the wall's origin.
                turret.transform.localPosition = new Vector3(0f, 4f, 0f);
                var spawner = turret.gameObject.AddComponent<ProjectileSpawner>();
                spawner.projectilePrefab = shot;
                // One shot pattern, aimed at the cursor's transform at speed 6.
                spawner.internalData = new[] { new ProjectileSpawner.Data { shootMode = ProjectileSpawner.ShootMode.shootAtTarget, speed = 6f, target = cursor.transform } };
                Clips.FillUnset(turret.Set("_projectileSpawner", spawner).Set("_playerCursor", cursor));
                var turretAi = Wiring.Add<MonoStateRunner>("TurretAI", turret.transform);
                turretAi.gameObject.AddComponent<MonoState>();
                // The turret AI follows the cursor along x for 1, then spins for
                // spinAttackData.rotateTime; that value is read here at build time, so changing it
                // later does not change this state's length.
                State("Follow", turretAi.transform, 1f, () => turret.FollowPlayerXAxis(1f));
                State("Spin", turretAi.transform, turret.spinAttackData.rotateTime, turret.RunSpinAttack);

                // The start listeners are added in this order: reset the rotator, fade in the
                // hitters, spawn the turret, run its AI.
                subphase.onPhaseStart.AddListener(() => subphase.ResetRotator(rotator.transform));
                subphase.onPhaseStart.AddListener(subphase.FadeShowPlayerHitters);
                subphase.onPhaseStart.AddListener(turret.Spawn);
                subphase.onPhaseStart.AddListener(turretAi.Run);
                // On stop, the AI's Stop is added before the turret's Despawn.
                subphase.onStop.AddListener(subphase.FadeHidePlayerHitters);
                subphase.onStop.AddListener(turretAi.Stop);
                subphase.onStop.AddListener(turret.Despawn);
            }

            // The transition object carries both the hand-over functions and the timeline that
            // triggers them.
            GameObject transition = Off("Transition", p);
            var handOver = transition.AddComponent<DesktopBossPhase3AnimationFunctions>().Set("_background", Sprite("Background", transition.transform))
                .Set("phase3", phase.gameObject).Set("phase4", phase4);
            var timeline = transition.AddComponent<UnityEngine.Playables.PlayableDirector>();
            timeline.playableAsset = Timelines.Placeholder("Phase3End", 6);
            // PlayableDirector.stopped fires whenever playback stops, at the end or through an
            // explicit Stop, and each time it calls the hand-over to phase four.
            timeline.stopped += _ => handOver.TransitionToPhase4();

            // The circuit controller's sprite is created directly under the phase, not under the
            // Circuit node.
            var background = Ui.Node("Circuit", p).AddComponent<CircuitShaderController>().Set("_spriteRenderer", Sprite("Sprite", p));
            return Clips.FillUnset(phase.Set("_glitchBackground", Sprite("GlitchBackground", p)).Set("_cursor", cursor)
                .Set("_phaseAnimator", Animated(phase.gameObject, "Phase3", "Phase 3 start")).Set("_subphasesParent", walls)
                .Set("_backgroundController", background).Set("_gameOverGameObject", gameOver).Set("_transitionGameObject", transition)
                .Set("_desktop4", functions).Set("_transitionScreenColor", Color.black).Set("_blueScreenBackground", Ui.Node("BlueScreen", p).transform)
                .Set("_fractal3Glitch", Sprite("FractalGlitch", p).gameObject.AddComponent<Fractal_3>()));
        }

        /// <summary>The cliff Lumi kneels on, which slides up from below, and the two points of her jump down.</summary>
        static DesktopBossPhase4 PhaseFour(Transform boss, Desktop4 functions, StartDialogue dialogue, DesktopBossPhase5 phase5)
        {
            // The whole phase sits 6 units below the boss's origin, and the cliff and the jump
            // points are its children, so they move with it.
            var phase = Off("PhaseFour", boss).AddComponent<DesktopBossPhase4>();
            phase.transform.localPosition = new Vector3(0f, -6f, 0f);
            // The cliff's spawn command points at its own child, CliffTop.
            phase.spawnPoint = Wiring.Add<SetSpawnPointCommand>("Cliff", phase.transform);
            phase.spawnPoint.spawnPoint = Point("CliffTop", phase.spawnPoint.transform, 0f, 3f);
            phase._dialogueStarter = dialogue;
            phase.jumpDownPoints = new[] { Point("Edge", phase.transform, 4f, 3f), Point("Below", phase.transform, 6f, -2f) };
            // Eases from 0 to 1 over the time 0 to 1, slow at both ends.
            phase.jumpDownAnimationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            phase.desktop4 = functions;
            phase.fadeoutColor = Color.black;
            // Phase four gets phase five, which Build created first.
            phase.phase5 = phase5;
            return Clips.FillUnset(phase);
        }

        /// <summary>
        /// Builds the space fight: its own camera, the core and its icon, the win effect, the space
        /// spawn, the space player and the AI.
        /// </summary>
        static DesktopBossPhase5 PhaseFive(Transform boss, Desktop4 functions, StartDialogue dialogue, Camera desktopCamera)
        {
            var phase = Off("PhaseFive", boss).AddComponent<DesktopBossPhase5>();
            Transform p = phase.transform;
            CameraController camera = StageScene.Camera(p, "SpaceCamera");
            // The camera's target group is read by field name and cast; the core's follower joins
            // it with weight 1 and radius 4.
            var group = (CinemachineTargetGroup)camera.Get("targetGroup");
            var follower = Ui.Node("CoreCameraFollower", p).transform;
            group.AddMember(follower, 1f, 4f);

            // The core: what the star hits, its shake and its look, the dash clones and the mines' warning.
            var core = Ui.Node("Core", p, typeof(Vibrator)).AddComponent<OutcoreController>();
            // The core starts 5 units above the phase's origin.
            core.transform.localPosition = new Vector3(0f, 5f, 0f);
            // A trigger collider, so what touches the core is reported as a trigger and does not
            // stop against it.
            core.gameObject.AddComponent<CircleCollider2D>().isTrigger = true;
            // Ai hooks both the phase's damage handler and every round's stop to this Hittable's
            // hit event.
            var hittable = core.gameObject.AddComponent<Hittable>();
            var graphic = Sprite("Graphic", core.transform);
            // CriticalShake has its own Vibrator, separate from the core's own, which becomes
            // _vibrator.
            var critical = Off("CriticalShake", core.transform).AddComponent<Vibrator>();
            // The follower given to the core is the one in the camera's target group, and the dash
            // clones copy from the core's graphic.
            Clips.FillUnset(core.Set("_vibrator", core.GetComponent<Vibrator>()).Set("_phase5", phase).Set("_coreCameraFollower", follower)
                .Set("_dashClones", Ui.Node("DashClones", p).AddComponent<GhostClonesEffect>().Set("_referenceSpriteRenderer", graphic))
                .Set("_ringParents", new[] { Rings(core.transform) }).Set("_shields", new[] { Off("Shield", core.transform) })
                .Set("_bulletPrefab", Bullet<PlayerHitter>("CoreBullet")).Set("_dashTrigger", Wiring.Add<CircleCollider2D>("DashTrigger", core.transform))
                .Set("_minesWarningParticleSystem", Wiring.Add<ParticleSystem>("MinesWarning", core.transform)).Set("_criticalModeVibrator", critical)
                .Set("_warningPrefabs", new[] { DashWarning() }));

            // The icon uses the space camera, 40 by 40 margins and 2 by 2 core bounds.
            var icon = Ui.Node("CoreIcon", p).AddComponent<CoreIcon>().Set("_graphics", Ui.Image("Marker", p).rectTransform)
                .Set("_coreController", core).Set("_camera", camera).Set("_margins", new Vector2(40f, 40f)).Set("_coreBounds", new Vector2(2f, 2f));
            // The icon starts disabled.
            icon.enabled = false;
            GameObject win = Off("WinEffect", p);
            // Three flash sprites, Flash0 to Flash2.
            for (int i = 0; i < 3; i++) Off("Flash" + i, win.transform).AddComponent<SpriteRenderer>();
            var spawn = Wiring.Add<SetSpawnPointCommand>("SpaceSpawn", p);
            // The space spawn point is the command's own transform.
            spawn.spawnPoint = spawn.transform;
            // The space player is created under the boss, not under phase five.
            SpacePlayerInputController player = SpacePlayer.Create(boss);

            // Ai is built inside this Set chain and gets the same Hittable that is on the core.
            Clips.FillUnset(phase.Set("_dialogueStarter", dialogue).Set("_player", player).Set("_targetGroup", group).Set("_ai", Ai(p, phase, core, hittable))
                .Set("_outcore", core).Set("_spawnPoint", spawn).Set("_glitchScreen", Off("GlitchScreen", p)).Set("_screnFadeColor", Color.white)
                .Set("_desktop4", functions).Set("_desktopCamera", desktopCamera).Set("_winEffect", win).Set("_mainGraphic", graphic)
                .Set("_objectsToAdjustSizeToScreen", new Transform[0]).Set("_coreIcon", icon)
                .Set("_rainParticleSystem", Wiring.Add<ParticleSystem>("Rain", p)).Set("_ribbonsParticleSystem", Wiring.Add<ParticleSystem>("Ribbons", p))
                .Set("_backgroundCoreRaysParticleSystem", Wiring.Add<ParticleSystem>("CoreRays", p))
                .Set("_alertSpriteRenderer", Off("Alert", p).AddComponent<SpriteRenderer>())
                .Set("_hyperDistortedVolume", Wiring.Add<Volume>("HyperDistorted", p)).Set("_colorDistortedVolume", Wiring.Add<Volume>("ColorDistorted", p)));
            return phase;
        }

        /// <summary>
        /// Phase 5's AI: its rounds in order, each looping its attacks until a star hit on the core ends it, and ending
        /// what the core has running, its rings and its shield; the last round is the pinch, and when it ends the core is
        /// defeated.
        /// </summary>
        static MonoStateRunner Ai(Transform parent, DesktopBossPhase5 phase, OutcoreController core, Hittable hittable)
        {
            var ai = Wiring.Add<MonoStateRunner>("CoreAI", parent);
            ai.gameObject.AddComponent<MonoState>().loop = false;
            // This is added before any round's listener, so the phase's damage handler is the
            // first listener on the hit event.
            hittable.onHit.AddListener(phase.OnCoreTakeDamage);
            // Every round adds its StopCommand to the same hit event, so one hit calls StopCommand
            // on all three rounds, whether each is running or not.
            MonoState Round(string name)
            {
                var round = Wiring.Add<MonoState>(name, ai.transform);
                hittable.onHit.AddListener(round.StopCommand);
                // Whenever a round stops, by a hit or otherwise, the core's attacks stop and its
                // rings and shields are turned off.
                round.onStop.AddListener(core.StopAllAttacks);
                round.onStop.AddListener(core.TurnOffAllRings);
                round.onStop.AddListener(core.TurnOffAllShields);
                return round;
            }

            Transform round1 = Round("Round1").transform;
            // Round one runs an S curve for 3, a dash for 3 and a dash with bullets for 4, 10 in
            // all for each pass.
            State("SCurve", round1, 3f, () => core.SCurveAttack(1));
            State("Dash", round1, 3f, () => core.DashAtPlayer(0));
            State("DashWithBullets", round1, 4f, () => core.DashAtPlayerWithBullets(0));
            Transform round2 = Round("Round2").transform;
            // Round two opens by turning on the shields, with a duration of 0, before the missing
            // S curve and the dash with bullets.
            State("Shield", round2, 0f, () => core.TurnOnShields(0));
            State("SCurveMiss", round2, 3f, () => core.SCurveAttackMiss(1));
            State("DashWithBullets", round2, 4f, () => core.DashAtPlayerWithBullets(0));
            // The pinch keeps the round wiring and adds pinch mode, critical mode and the intense
            // shake on start; the shake is turned off again on stop.
            MonoState pinch = Round("Pinch");
            pinch.onStart.AddListener(phase.TurnOnPinchMode);
            pinch.onStart.AddListener(core.TurnOnCriticalMode);
            pinch.onStart.AddListener(() => core.ToggleIntenseVibrator(true));
            pinch.onStop.AddListener(() => core.ToggleIntenseVibrator(false));
            State("Turn", pinch.transform, 1f, () => core.RotateTo(0f));
            // Danmaku is the only state here given a stop action, StopDanmakuAttack.
            State("Danmaku", pinch.transform, 12f, () => core.DanmakuAttack(4), core.StopDanmakuAttack);
            State("DashWithBullets", pinch.transform, 4f, () => core.DashAtPlayerWithBullets(0));
            // Defeated is not made by Round, so no hit stops it; its start calls FinishBattle.
            Wiring.Add<MonoState>("Defeated", ai.transform).onStart.AddListener(phase.FinishBattle);
            return ai;
        }

        /// <summary>A bullet prefab: a trigger projectile that despawns, hurting what its hitter of type T hits.</summary>
        static ProjectileObject Bullet<T>(string name) where T : Component => EngineHost.CreatePrefab(name, go =>
        {
            // Every bullet is a trigger with a rigidbody; T decides what it hurts: CursorHitter
            // for the turrets' shots, PlayerHitter for the core's.
            go.AddComponent<Rigidbody2D>();
            go.AddComponent<CircleCollider2D>().isTrigger = true;
            go.AddComponent<T>();
            go.AddComponent<Despawner>();
            go.AddComponent<ProjectileObject>();
        }).GetComponent<ProjectileObject>();

        /// <summary>The core's ring: shown by its S curve, a particle ring that hurts the space player it meets.</summary>
        static GameObject Rings(Transform core)
        {
            // The ring is a child of the core, so it moves with it.
            GameObject rings = Off("Rings", core);
            rings.AddComponent<ParticleSystem>();
            rings.AddComponent<CircleCollider2D>().isTrigger = true;
            rings.AddComponent<PlayerHitter>();
            return rings;
        }

        /// <summary>The strip that shows where the core will dash: its zone, overlay and timing ring.</summary>
        static WarningIndicator DashWarning()
        {
            // The callback sets warning, and the method returns whatever the callback has assigned
            // by the time CreatePrefab returns.
            WarningIndicator warning = null;
            EngineHost.CreatePrefab("DashWarning", root =>
            {
                SpriteRenderer Strip(string name) => Wiring.Add<SpriteRenderer>(name, root.transform);
                warning = root.AddComponent<WarningIndicator>().Set("_warningZone", Strip("WarningZone")).Set("_overWarningZone", Strip("OverWarningZone"))
                    .Set("_timingRing", Strip("TimingRing")).Set("_warningRingCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
                // The warning enters over 0.5 and waits 0.25 before the ring appears, and the ring
                // warns for 0.5; the ring curve is linear from 0 to 1.
                warning.warningEnterTime = 0.5f;
                warning.waitTimeBeforeRingAppears = 0.25f;
                warning.ringWarningTime = 0.5f;
                warning.warningRingXSize = 1f;
            });
            return warning;
        }

        /// <summary>An animator with a controller of these states.</summary>
        internal static Animator Animated(GameObject go, string name, params string[] states)
        {
            var animator = go.AddComponent<Animator>();
            // Each call makes a new controller from the name and the state names.
            animator.runtimeAnimatorController = new RuntimeAnimatorController(name, states);
            return animator;
        }

        /// <summary>A sprite renderer with its material, as a renderer in a scene has one.</summary>
        internal static SpriteRenderer Sprite(string name, Transform parent)
        {
            var sprite = Wiring.Add<SpriteRenderer>(name, parent);
            // Each call makes its own material from Unity's built-in Sprites/Default shader.
            sprite.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            return sprite;
        }

        /// <summary>A blank sprite (the art is not here).</summary>
        internal static UnityEngine.Sprite Blank() => UnityEngine.Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
    }
}

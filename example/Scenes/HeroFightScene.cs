using UnityEngine;
using UnityEngine.Events;

namespace Example
{
    /// <summary>
    /// Stage 2's hero fight: the Captain as the fight needs him (a body the player strikes, his middle, his orbs'
    /// rotator with a star on each orb, upright while he hangs from the rope), his attacks with their prefabs, the rope
    /// and its controller, the buildings, the pinch glow and the post-fight dialogue, and his AI. The AI runs its phases
    /// in order, each looping its attacks (every attack's state ends when the attack reports it is done), and each
    /// strike on the Captain ends the phase running, cancelling its attacks: orbs, laser and dash; three orbs spread
    /// on their chains, laser and dash; the rope lift, then star spears thrown from the swinging rope; pinch mode with
    /// more spears; the finish.
    /// </summary>
    public static class HeroFightScene
    {
        public static CaptainTutorialFight Build(CaptainTutorialFight fight, CaptainTutorialStageFunctions functions, Transform captain,
            Transform ruins, StartDialogue postFightDialogue)
        {
            Transform f = fight.transform;
            var look = captain.GetComponent<AnimationSystem>();
            SpriteRenderer sprite = look.spriteRenderers[0];
            sprite.sprite = Placeholder(128);
            var squash = sprite.gameObject.AddComponent<StretchAndSquasher>();
            var body = captain.Find("Body").gameObject.AddComponent<Hittable>();
            body.spriteRenderers = new[] { sprite };
            captain.gameObject.AddComponent<LookAtPlayerDirection>().Set("direction", captain.gameObject.AddComponent<DirectionComponent>());
            var upright = captain.gameObject.AddComponent<ForceTransform>();
            upright.forcePosition = upright.forceScale = false;
            upright.enabled = false;
            Transform middle = StageNodes.Point("Middle", captain, 0f, 1f);
            var pinchGlow = Ui.Node("PinchGlow", captain, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            pinchGlow.color = new Color(1f, 0f, 0f, 0f);

            // The orbs' rotator around his middle: each orb a slot that turns, an offset the thrown star returns to,
            // and the star (kept upright, shaking before it returns, its sparks the second child).
            var rotator = Ui.Node("OrbsRotator", middle).AddComponent<Rotator>();
            rotator.rotationPerFrame = new Vector3(0f, 0f, fight.defaultOrbsRotateSpeed);
            for (int i = 0; i < 3; i++)
            {
                Transform offset = Ui.Node("Offset", StageNodes.Off("Orb" + i, rotator.transform).transform).transform;
                var star = Ui.Node("Star", offset, typeof(SpriteRenderer), typeof(CircleCollider2D)).AddComponent<PlayerHitter>();
                star.GetComponent<CircleCollider2D>().isTrigger = true;
                star.gameObject.AddComponent<Vibrator>().vibrationStrengh = new Vector2(0.05f, 0.05f);
                star.GetComponent<Vibrator>().enabled = false;
                var keepUpright = star.gameObject.AddComponent<ForceTransform>();
                keepUpright.forcePosition = keepUpright.forceScale = false;
                Ui.Node("Glow", star.transform, typeof(SpriteRenderer));
                Ui.Node("Sparks", star.transform, typeof(ParticleSystem));
            }

            Transform ground = StageNodes.Point("Ground", f, 0f, 0f);
            WarningIndicator warning = Warning();
            var curve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

            var orbs = Ui.Node("OrbAttack", f).AddComponent<CaptainTutorialOrbAttack>().Set("captainTutorial", captain).Set("orbsRotator", rotator)
                .Set("orbFlyCurve", curve).Set("_warningPrefab", warning).Set("_groundPoint", ground).Set("_captainTutorialFight", fight);
            var rotatingOrbs = Ui.Node("RotatingOrbsAttack", f).AddComponent<CaptainTutorialRotatingOrbsAttack>().Set("_catainTutorial", captain)
                .Set("_catainTutorialMiddlePos", middle).Set("_groundPoint", ground).Set("orbRotator", rotator).Set("captainTutorialFight", fight);

            var laser = Ui.Node("LaserAttack", f).AddComponent<CaptainTutorialLaserAttack>();
            laser._laserStartPoints = new[] { StageNodes.Point("LaserEye", captain, 0.3f, 1.5f) };
            laser.Set("_laserPreperationSprites", new[] { Beam("LaserWarning", f, false) }).Set("_laserSpriteRenderers", new[] { Beam("Laser", f, true) })
                .Set("_firePrefab", Hazard("Fire", go => go.AddComponent<Despawner>())).Set("_explosionPrefab", Hazard("Explosion", null))
                .Set("_groundPoint", ground);

            var dashHitter = Ui.Node("DashHitter", f, typeof(BoxCollider2D), typeof(PlayerHitter)).GetComponent<BoxCollider2D>();
            dashHitter.isTrigger = true;
            var dash = Ui.Node("DashAttack", f).AddComponent<CaptainTutorialDashAttack>().Set("_warningIndicator", warning)
                .Set("_leftAttackPoint", StageNodes.Point("DashLeft", f, -7f, 0f)).Set("_rightAttackPoint", StageNodes.Point("DashRight", f, 7f, 0f))
                .Set("captainTutorial", captain).Set("captainTutorialMiddlePoint", middle).Set("captainTutorialDashTrigger", dashHitter)
                .Set("debrisEffect", EngineHost.CreatePrefab("Debris", go => go.AddComponent<ParticleSystem>()))
                .Set("leftBuilding", Building("LeftBuilding", f, -9f)).Set("rightBuilding", Building("RightBuilding", f, 9f))
                .Set("captainTutorialAnimationSystem", look).Set("punchOvershootSprite", Placeholder(128));

            // The rope he is lifted on: its hook comes down to him on the ground.
            Transform rope = StageNodes.Point("Rope", f, 0f, 12f);
            rope.gameObject.AddComponent<Animator>().enabled = false;
            var ropeController = Ui.Node("RopeController", f).AddComponent<CaptainTutorialRopeController>().Set("_rope", rope)
                .Set("_hook", StageNodes.Point("Hook", rope, 0f, -1.5f)).Set("_captainTutorial", captain)
                .Set("_captainTutorialAnimationSystem", look).Set("_captainTutorialStretchher", squash);
            var spears = Ui.Node("StarSpearAttack", f).AddComponent<CaptainTutorialStarSpearAttack>().Set("_groundPoint", ground)
                .Set("_captainTutorial", captain).Set("_captainTutorialAnimationSystem", look).Set("_captainTutorialFight", fight)
                .Set("_ropeController", ropeController).Set("_warningIndicatorPrefab", warning);

            fight.Set("captainTutorialMiddlePos", middle).Set("groundPosition", ground).Set("jumpCurve", curve).Set("rope", rope)
                .Set("orbChainUnitPrefab", EngineHost.CreatePrefab("ChainLink", go => go.AddComponent<SpriteRenderer>()).transform)
                .Set("orbChainUnitDisappearPrefab", EngineHost.CreatePrefab("ChainLinkVanish", go => go.AddComponent<ParticleSystem>()).transform)
                .Set("passableDashGranterPrefab", EngineHost.CreatePrefab("DashGranter", go => go.AddComponent<CircleCollider2D>().isTrigger = true)
                    .GetComponent<CircleCollider2D>().gameObject.AddComponent<DashAmmoPowerup>())
                .Set("laserAttack", laser).Set("_postFightDialogue", postFightDialogue)
                .Set("_ruins", ruins.gameObject.AddComponent<CaptainTutorialBuilding>()).Set("captainTutorialAnimationSystem", look)
                .Set("burningPeople", new GameObject[0]).Set("_ropeController", ropeController).Set("pinchGlow", pinchGlow);
            foreach (Component part in new Component[] { fight, orbs, laser, dash, ropeController, spears }) Clips.FillUnset(part);
            // A fight started from its beginning may earn the master achievement (the pause menu's reset and skip take it away).
            fight.onFightStarted.AddListener(() => functions.GetComponentInParent<Stage>().isEligibleForMasterAchievement = true);

            var ai = Ui.Node("CaptainAI", f).AddComponent<MonoStateRunner>();
            ai.gameObject.AddComponent<MonoState>().loop = false;
            MonoState orbPhase = Phase(ai.transform, "OrbsPhase", true);
            Step(orbPhase, "TwoOrbs", () => fight.TurnOnOrbs(2));
            Step(orbPhase, "Orbs", orbs.RunAttack, orbs.onAttackComplete);
            Step(orbPhase, "Laser", laser.RunAttack, laser.onAttackComplete);
            Step(orbPhase, "Dash", dash.RunAttack, dash.onAttackCompleted);
            orbPhase.onStop.AddListener(() => orbs.ForceResetOrbs(true));
            MonoState chainPhase = Phase(ai.transform, "ChainsPhase", true);
            Step(chainPhase, "ThreeOrbs", () => fight.TurnOnOrbs(3));
            Step(chainPhase, "RotatingOrbs", rotatingOrbs.RunAttack, rotatingOrbs.onAttackComplete);
            Step(chainPhase, "Laser", laser.RunAttack, laser.onAttackComplete);
            Step(chainPhase, "Dash", dash.RunAttack, dash.onAttackCompleted);
            chainPhase.onStop.AddListener(rotatingOrbs.CancelAttack);
            foreach (MonoState phase in new[] { orbPhase, chainPhase })
            {
                phase.onStop.AddListener(laser.CancelAttack);
                phase.onStop.AddListener(dash.ForceCancelDash);
            }
            MonoState ropePhase = Phase(ai.transform, "RopePhase", false);
            Step(ropePhase, "Lift", fight.StartRopeSequence, fight.onRopeSequenceDone);
            MonoState pinchPhase = Phase(ai.transform, "PinchPhase", false);
            Step(pinchPhase, "Pinch", fight.EnterPinchMode);
            foreach (MonoState phase in new[] { ropePhase, pinchPhase })
            {
                MonoState throws = Phase(phase.transform, "Spears", true);
                Step(throws, "Swing", ropeController.StartSwingingLoop);
                Step(throws, "Spear", spears.RunAttack, spears.onComplete);
                phase.onStop.AddListener(spears.CleanUpAttack);
                phase.onStop.AddListener(ropeController.StopLooping);
            }
            Step(Phase(ai.transform, "Finish", false), "FinishFight", fight.FinishFight);
            foreach (MonoState phase in new[] { orbPhase, chainPhase, ropePhase, pinchPhase }) body.onHit.AddListener(phase.StopCommand);

            var spawn = Ui.Node("BattleSpawnPoint", f).AddComponent<SetSpawnPointCommand>();
            spawn.spawnPoint = spawn.transform;
            return fight.Set("_aiRunner", ai)
                .Set("battleSpawnPoint", spawn)
                .Set("orbsRotator", rotator)
                .Set("captainTutorial", captain)
                .Set("stageFunctions", functions);
        }

        static MonoState Phase(Transform parent, string name, bool loop)
        {
            var phase = Ui.Node(name, parent).AddComponent<MonoState>();
            phase.loop = loop;
            return phase;
        }

        /// <summary>A state of the phase that starts something; with <paramref name="done"/>, it lasts until that reports.</summary>
        static void Step(MonoState phase, string name, UnityAction onStart, UnityEvent done = null)
        {
            var step = Ui.Node(name, phase.transform).AddComponent<MonoState>();
            step.onStart.AddListener(onStart);
            if (done == null) return;
            step.duration = float.MaxValue;
            done.AddListener(step.StopCommand);
        }

        /// <summary>A blank placeholder sprite of size x size pixels.</summary>
        static Sprite Placeholder(int size) => Sprite.Create(new Texture2D(size, size), new Rect(0, 0, size, size), new Vector2(0.5f, 0f));

        static SpriteRenderer Beam(string name, Transform parent, bool hits)
        {
            var beam = Ui.Node(name, parent, typeof(SpriteRenderer));
            if (hits)
            {
                beam.AddComponent<BoxCollider2D>().isTrigger = true;
                beam.AddComponent<PlayerHitter>();
            }
            return beam.GetComponent<SpriteRenderer>();
        }

        /// <summary>What a laser leaves where it lands: particles that hurt the player.</summary>
        static GameObject Hazard(string name, System.Action<GameObject> more) => EngineHost.CreatePrefab(name, go =>
        {
            go.AddComponent<ParticleSystem>();
            go.AddComponent<CircleCollider2D>().isTrigger = true;
            go.AddComponent<PlayerHitter>();
            more?.Invoke(go);
        });

        /// <summary>A building with its sprite and the two people the dash knocks off it.</summary>
        static CaptainTutorialBuilding Building(string name, Transform parent, float x)
        {
            Transform building = StageNodes.Point(name, parent, x, 0f);
            var people = new[] { StageNodes.Point("Person0", building, 0f, 4f), StageNodes.Point("Person1", building, 0f, 6f) };
            return building.gameObject.AddComponent<CaptainTutorialBuilding>().Set("_people", people)
                .Set("_spriteRenderer", building.gameObject.AddComponent<SpriteRenderer>()).Set("_destroyedSprite", Placeholder(64));
        }

        /// <summary>
        /// The warning the Captain's dash and spears show: a zone growing from the origin, then a ring closing on it,
        /// and the hitter it holds for a frame once it completes.
        /// </summary>
        static WarningIndicator Warning()
        {
            WarningIndicator warning = null;
            EngineHost.CreatePrefab("WarningIndicator", root =>
            {
                SpriteRenderer Strip(string name) => Ui.Node(name, root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                GameObject hitter = StageNodes.Off("Hitter", root.transform);
                var box = hitter.AddComponent<BoxCollider2D>();
                box.isTrigger = true;
                hitter.AddComponent<PlayerHitter>();
                warning = root.AddComponent<WarningIndicator>().Set("_warningZone", Strip("WarningZone")).Set("_overWarningZone", Strip("OverWarningZone"))
                    .Set("_timingRing", Strip("TimingRing")).Set("_warningRingCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f)).Set("_playerHitterCollider", box);
                warning.warningEnterTime = 0.5f;
                warning.waitTimeBeforeRingAppears = 0.25f;
                warning.ringWarningTime = 0.5f;
                warning.warningRingXSize = 1f;
            });
            return warning;
        }
    }
}

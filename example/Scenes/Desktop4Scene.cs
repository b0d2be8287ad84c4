/*
 * Builds the fourth desktop stage in code. Build makes the stage root and its Desktop4 component,
 * a dialogue starter, and the texts, effects, sounds and music as child nodes, then hands each one
 * to that component through one chain of Set calls keyed by field name. Boss then builds the boss
 * and its first phase under the same root, and links the boss, the phase and the stage component
 * to each other. Sound, Music and BlackLumi are shared helpers that EndingStageScene also calls,
 * so any change to them reaches both stages.
 */
using System;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Stage 10, the fourth desktop chapter: the stage functions with the dog, Lumi's breakdown texts, the glitch
    /// ball, her black outfit, the effects, sounds and music the chapter plays, the sonar, and the final boss: its first
    /// phase with the antivirus popups and the icon minigames, and its later phases (Desktop4Boss).
    /// </summary>
    public static class Desktop4Scene
    {
        public const string Name = "Desktop 4";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<Desktop4>("Desktop4", true);
            // The Desktop4 component sits one level below the stage root, and every node built
            // here is parented to that root rather than to the component itself.
            Transform root = functions.transform.parent;
            // Besides providing the stage camera, this controller's "_camera" field is read at the
            // end of Build for the boss.
            CameraController camera = StageScene.Camera(root);

            var dialogue = Ui.Node("Desktop4Dialogue", root).AddComponent<StartDialogue>();
            // Lists the chapter's dialogue node names, from the chapter start through the boss
            // phases and the minigame tutorials.
            dialogue.yarnProgram = DialogueData.Placeholder("Desktop 4", "Chapter4Start", "Desktop4_Free1", "Desktop4_FreeMenu1",
                "StoryMode_LookingForLumiMenu", "FreeModeMenu", "LumiFound", "AskQuestionsSavePoint", "LumiTalksAboutHerPlan",
                "GiveUpPhase3", "GiveUpPhase4", "GiveUpPhase5", "LosePhase1", "Phase2", "HammerInstructions", "LosePhase2", "Phase4",
                "FinalBossFinalPhase", "LosePhase5", "DiggingGameTutorial", "RecycleBinGameTutorial", "AudioGameTutorial", "ShootingGameTutorial",
                "BrushGameTutorial");
            // Nodes started from code join the dialogue already loaded (the global program's stays).
            dialogue.clearCurrentDialogueProgram = false;

            var breakdown = Ui.Node("Breakdown", root);
            // There are five text slots, named BreakdownText0 to BreakdownText4, and each is
            // created inactive so none shows until the stage turns it on.
            var breakdownTexts = new SuperTextMesh[5];
            for (int i = 0; i < breakdownTexts.Length; i++)
            {
                breakdownTexts[i] = Ui.Node("BreakdownText" + i, breakdown.transform).AddComponent<SuperTextMesh>();
                breakdownTexts[i].gameObject.SetActive(false);
            }
            // The particle child is added before the ball is deactivated, so both stay hidden
            // together.
            var glitchBall = Ui.Node("GlitchBall", root, typeof(SpriteRenderer));
            Ui.Node("Particles", glitchBall.transform, typeof(ParticleSystem));
            glitchBall.SetActive(false);
            var shine = Ui.Node("Shine", root, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            shine.gameObject.SetActive(false);
            var clownNose = Ui.Node("CloneClownNose", root, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();

            // Each Set returns the same Desktop4 component, so the whole chain configures one
            // object. The field names are strings, so the compiler does not check them.
            functions
                .Set("_startDialogue", dialogue)
                .Set("dogPrefab", DogPrefab.Create())
                .Set("_breakdownTexts", breakdownTexts)
                .Set("_glitchBall", glitchBall)
                .Set("_blackLumiAnimationReferences", BlackLumi())
                .Set("_clownNoseAnimatorAsset", new RuntimeAnimatorController("BlackClownNose", PlayerPrefab.AnimationStates))
                .Set("shine", shine)
                .Set("transformParticleSystem", Ui.Node("TransformParticles", root, typeof(ParticleSystem)).GetComponent<ParticleSystem>())
                .Set("_lumiDisappearsParticleSystem", Ui.Node("LumiDisappears", root, typeof(ParticleSystem)).GetComponent<ParticleSystem>())
                .Set("_clownNoseSpriteRenderer", clownNose)
                .Set("_clownNoseMaterial", new Material(Shader.Find("ClownNose")))
                .Set("_sonarGame", Ui.Node("SonarGame", root).AddComponent<SonarGame>())
                .Set("_regularSonarMaterial", new Material(Shader.Find("Sonar")))
                .Set("_greenSonarMaterial", new Material(Shader.Find("SonarGreen")))
                .Set("_sonarParticlePrefab", Desktop3Scene.SonarPulse())
                .Set("_sonarSFXs", new[] { Clips.Silent("SonarFar", 1f), Clips.Silent("SonarNear", 1f), Clips.Silent("SonarOver", 1f) })
                .Set("_barkSFX", Clips.Silent("Bark", 0.3f))
                .Set("_lumiScreamSFX", Clips.Silent("LumiScream", 2f))
                .Set("_glitchBallSFX", Sound("GlitchBallSFX", root, 2f))
                .Set("_dogTailBLinkSFX", Sound("DogTailBlinkSFX", root, 0.2f))
                .Set("_manyLumisSFX", Sound("ManyLumisSFX", root, 1f))
                .Set("_manyLumisDisappearSFX", Sound("ManyLumisDisappearSFX", root, 1f))
                .Set("_jumpEchoSFX", Sound("JumpEchoSFX", root, 1f))
                .Set("_transformationSFX", Sound("TransformationSFX", root, 6f))
                .Set("_transformationCompleteSFX", Sound("TransformationCompleteSFX", root, 1f))
                .Set("_startMusic", Music("Desktop4Music", root))
                .Set("_bitterTruthMusic", Music("BitterTruth", root))
                .Set("_cloneClownNose", Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f)))
                .Set("_jumpSFX", Clips.Silent("Jump", 0.3f))
                .Set("_landSFX", Clips.Silent("Land", 0.3f));
            // Boss runs last because it needs the dialogue and the camera, and it writes the boss
            // and the phase back into functions. The cast throws InvalidCastException if "_camera"
            // holds something other than a Camera.
            Boss(root, functions, dialogue, (Camera)camera.Get("_camera"));
        }

        /// <summary>The final boss and its first phase, which starting the fight moves Lumi into and runs.</summary>
        static void Boss(Transform root, Desktop4 functions, StartDialogue dialogue, Camera camera)
        {
            var boss = Ui.Node("DesktopBoss", root).AddComponent<DesktopBoss>();
            var phase = Ui.Node("FirstPhase", boss.transform).AddComponent<DesktopBossFirstPhase>();
            // The phase is deactivated before its children are added, so its start and orb spawn
            // nodes stay inactive in the hierarchy until the phase is activated.
            phase.gameObject.SetActive(false);
            var start = Ui.Node("LumiStartingPosition", phase.transform).transform;
            // Transform.position is a world position, so Lumi's start lands at (0, 2, 0) whatever
            // the parents' positions are.
            start.position = new Vector3(0f, 2f, 0f);
            var orbSpawn = Ui.Node("OrbSpawnPoint", phase.transform).transform;
            orbSpawn.position = new Vector3(3f, 1f, 0f);
            // orb stays null unless CreatePrefab runs the callback before it returns. The icon
            // games and _energyOrbPrefab below read orb after that call.
            EnergyOrb orb = null;
            EngineHost.CreatePrefab("EnergyOrb", prefab =>
            {
                var sprite = prefab.AddComponent<SpriteRenderer>();
                orb = prefab.AddComponent<EnergyOrb>()
                    .Set("_spriteRenderers", new[] { sprite })
                    .Set("_trailparticle", Ui.Node("Trail", prefab.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>())
                    .Set("_yellowGlowParticles", Ui.Node("Glow", prefab.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>());
                prefab.AddComponent<CircleCollider2D>();
            });
            // The tutorial attack, then two more (each an icon's minigame where a desktop icon matches one, else these):
            // antivirus popups come one after another until enough energy is collected.
            DesktopBossFirstPhase.AttackData Attack(string name, int energy, params (int popup, float delay, float x, float y)[] popups) =>
                new DesktopBossFirstPhase.AttackData
                {
                    name = name,
                    energyRequired = energy,
                    popupsData = Array.ConvertAll(popups, p => new DesktopBossFirstPhase.AttackData.PopupData
                        { popupIndex = p.popup, delay = p.delay, viewportCoordinates = new Vector2(p.x, p.y) })
                };
            // All three attacks need 15 energy and list two popups each. The tutorial is at index
            // 0.
            phase.attacks = new[]
            {
                Attack("Tutorial", 15, (0, 8f, 0.5f, 0.5f), (1, 10f, 0.3f, 0.6f)),
                Attack("Popups", 15, (2, 6f, 0.7f, 0.4f), (3, 6f, 0.4f, 0.7f)),
                Attack("Quiz", 15, (4, 6f, 0.6f, 0.6f), (0, 5f, 0.3f, 0.3f))
            };
            phase
                .Set("_antivirusPopupControllerPrefab", EngineHost.CreatePrefab("AntivirusPopup", go => go.AddComponent<AntivirusPopupController>())
                    .GetComponent<AntivirusPopupController>())
                .Set("_iconAttacks", Desktop4IconGames.Build(phase.transform, phase, orb))
                .Set("_fileMarkerPrefab", Desktop4IconGames.FileMarker())
                .Set("_phaseTwo", Desktop4Boss.Build(boss.transform, functions, dialogue, camera))
                .Set("_desktopBoss", boss)
                .Set("_playerInitialPosition", start)
                .Set("_orbSpawnPoints", new[] { orbSpawn })
                .Set("_energyOrbPrefab", orb)
                .Set("_damageEffectPrefab", IdleChapterScene.Effect("DamageEffect"))
                .Set("_dustPrefab", IdleChapterScene.Effect("Dust"))
                .Set("_dialogueStarter", dialogue)
                .Set("_energyCollectSFX", Sound("EnergyCollectSFX", phase.transform, 0.3f))
                .Set("_energyReachedTargetSFX", Sound("EnergyReachedTargetSFX", phase.transform, 0.3f))
                .Set("_subPhaseChangeSFX", Sound("SubPhaseChangeSFX", phase.transform, 1f))
                .Set("_klevFindsEnergySFX", Sound("KlevFindsEnergySFX", phase.transform, 0.3f))
                .Set("_klevThrowsEnergySFX", Sound("KlevThrowsEnergySFX", phase.transform, 0.3f))
                .Set("_takeDamageSFX", Sound("TakeDamageSFX", phase.transform, 0.5f))
                .Set("_lumiRaises", Sound("LumiRaisesSFX", phase.transform, 3f))
                .Set("_phase1Music", Music("Phase1Music", phase.transform));
            // Boss and stage reference each other. The Desktop4 side gets the boss and the phase
            // only at the end, after the phase is fully configured.
            boss._desktop4 = functions;
            boss.Set("_firstPhase", phase).Set("_klevTransformsSFX", Sound("KlevTransformsSFX", boss.transform, 2f));
            functions.Set("_desktopBoss", boss).Set("_firstPhase", phase);
        }

        /// <summary>Lumi's animations in her black outfit, a controller each, by the same names as her own.</summary>
        internal static AnimationSystem.AnimationReference[] BlackLumi() =>
            Array.ConvertAll(PlayerPrefab.AnimationStates, state =>
                new AnimationSystem.AnimationReference { key = state, animatorController = new RuntimeAnimatorController("Black " + state, new[] { state }) });

        /// <summary>
        /// Each call creates a new node under parent and gives it a clip built from the same name
        /// and seconds, so two calls with one name produce two nodes.
        /// </summary>
        internal static PlaySoundMonoCommand Sound(string name, Transform parent, float seconds)
        {
            var sound = Ui.Node(name, parent).AddComponent<PlaySoundMonoCommand>();
            sound.clip = Clips.Silent(name, seconds);
            return sound;
        }

        internal static ChangeBackgroundMusic Music(string name, Transform parent)
        {
            var music = Ui.Node(name, parent).AddComponent<ChangeBackgroundMusic>();
            // Every music node gets a 120-second clip, whatever the track.
            music.clip = Clips.Silent(name, 120f);
            return music;
        }
    }
}

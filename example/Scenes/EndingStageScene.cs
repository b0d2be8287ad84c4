/*
 * Builds the ending stage in code. Build creates the EndingScene component under a stage root and
 * a dialogue starter, then the cutscene tree, the credits tree and the post-credits desktop
 * objects, storing each in a field of that component. The roots of the cutscene and credits groups
 * are made inactive through Hidden, so they show only when the component activates them. The one
 * link built here between steps is the city timeline's stopped event, which calls OnCityDestroyed.
 * Sounds, music and the black outfit animations come from Desktop4Scene's helpers, and the dog
 * comes from DogPrefab.
 */
using Cinemachine;
using UnityEngine;
using UnityEngine.Playables;

namespace Example
{
    /// <summary>
    /// Stage 11, the ending: the final cutscene (Lumi talking to the world above: the vortex with Laifu, the school,
    /// the city and its timeline), the credits and their scenes, the final shot with its stars, and the desktop
    /// afterwards with the dog, Lumi's move to the internet and the reset waves.
    /// </summary>
    public static class EndingStageScene
    {
        public const string Name = "Ending";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<EndingScene>("Ending", true);
            Transform root = functions.transform.parent;
            Camera desktopCamera = StageScene.Camera(root).GetComponent<Camera>();

            var dialogue = Ui.Node("EndingDialogue", root).AddComponent<StartDialogue>();
            dialogue.yarnProgram = DialogueData.Placeholder("Ending", "CreditsLaifu", "CreditsLaifu2", "PostCredits",
                "Ending_free1", "Ending_free2", "StoryMode_WaitingToSayGoodbye", "AfterLumiLeftMenu", "InternetConnectionLostOnGoodbye");
            // Nodes started from code join the dialogue already loaded (the global program's stays).
            dialogue.clearCurrentDialogueProgram = false;
            functions._dialogueStarter = dialogue;
            functions._desktopCamera = desktopCamera;
            functions.backgroundColor = Color.black;

            // The cutscene: its own camera, and the shots it switches between.
            var sequence = Hidden("EndingSequence", root);
            functions.endingSequenceRoot = sequence;
            var talkCamera = Ui.Node("LumiTalksToPeopleCamera", sequence.transform, typeof(Camera),
                typeof(UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera)).GetComponent<Camera>();
            // Camera.main looks only at enabled cameras tagged MainCamera, so this camera can
            // become Camera.main only while the sequence is active.
            talkCamera.tag = "MainCamera";
            functions._lumiTalksToPeopleCamera = talkCamera;
            functions.lumiTalksToResidentsShot = Hidden("LumiTalksToResidents", sequence.transform);
            functions.vortexScene = Hidden("Vortex", sequence.transform);
            Laifu(functions.vortexScene.transform);
            functions.schoolScene = Hidden("School", sequence.transform);
            functions._schoolVirtualCamera = Ui.Node("SchoolCamera", functions.schoolScene.transform).AddComponent<CinemachineVirtualCamera>();
            functions.cityScene = Hidden("City", sequence.transform);
            functions._cityZoominCamera = Ui.Node("CityZoomIn", functions.cityScene.transform).AddComponent<CinemachineVirtualCamera>();
            functions._cityFullCamera = Ui.Node("CityFull", functions.cityScene.transform).AddComponent<CinemachineVirtualCamera>();
            functions._person1 = Ui.Node("Person1", functions.cityScene.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            functions._person2 = Ui.Node("Person2", functions.cityScene.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            // The CT controller holds only the idle and laugh states.
            functions._ctAnimationSystem = Animated("CT", functions.cityScene.transform, "idle", "laugh");
            var timeline = Ui.Node("LumiTalksToPeopleTimeline", functions.cityScene.transform, typeof(Animator)).AddComponent<PlayableDirector>();
            // Disabling both the Animator and the director keeps the timeline from running while
            // the stage loads, until something enables it.
            timeline.GetComponent<Animator>().enabled = false;
            timeline.enabled = false;
            // Its end destroys the city, which rolls the credits.
            timeline.playableAsset = Timelines.Placeholder("LumiTalksToPeople", 8);
            // The handler ignores the director it is passed. Any stop raises this event, so
            // calling Stop before the end also calls OnCityDestroyed.
            timeline.stopped += _ => functions.OnCityDestroyed();
            functions._lumiTalksToPeopleTimeline = timeline;
            functions._textBackground = Ui.Node("TextBackground", sequence.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();

            // The credits and the scenes behind them.
            functions.creditsCamera = Ui.Node("CreditsCamera", sequence.transform, typeof(Camera)).GetComponent<Camera>();
            // The credits camera is deactivated on its own, so it stays off when the sequence root
            // is activated.
            functions.creditsCamera.gameObject.SetActive(false);
            functions.creditsUI = Hidden("CreditsUI", sequence.transform);
            functions._creditsScrollable = Ui.Node("Credits", functions.creditsUI.transform, typeof(RectTransform)).GetComponent<RectTransform>();
            functions._creditsHider = Ui.Image("CreditsHider", functions.creditsUI.transform);
            functions._creditsWhiteHider = Ui.Image("CreditsWhiteHider", functions.creditsUI.transform);
            functions._thankYouText = Ui.Text("ThankYou", functions.creditsUI.transform);
            functions.creditsScene = Hidden("CreditsScene", sequence.transform);
            functions.schoolBeingDestroyed = Hidden("SchoolBeingDestroyed", functions.creditsScene.transform);
            functions.vortexBeingDestroyed = Hidden("VortexBeingDestroyed", functions.creditsScene.transform);
            functions.vortexVcam = Ui.Node("VortexCamera", functions.vortexBeingDestroyed.transform).AddComponent<CinemachineVirtualCamera>();
            functions.staticToBlack = Hidden("StaticToBlack", functions.creditsScene.transform);
            // The static particles are not kept in a field, so they can be reached only through
            // the staticToBlack node.
            Ui.Node("Static", functions.staticToBlack.transform, typeof(ParticleSystem));
            functions.whiteFlash = Ui.Node("WhiteFlash", functions.creditsScene.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            functions.reverseLandscape = Hidden("ReverseLandscape", functions.creditsScene.transform);
            functions.disigmaMountains = Hidden("DisigmaMountains", functions.creditsScene.transform);
            functions.rainbowVolcanos = Hidden("RainbowVolcanos", functions.creditsScene.transform);
            functions.finalShot = Hidden("FinalShot", sequence.transform);
            functions.finalShotSupernova = Ui.Node("Supernova", functions.finalShot.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            // The three stars, Star0 to Star2, each carry a MonoEvent and are assigned to no
            // field, so they too can be found only under finalShot.
            for (int i = 0; i < 3; i++) Ui.Node("Star" + i, functions.finalShot.transform).AddComponent<MonoEvent>();

            // The desktop afterwards.
            functions.blackLumiAnimationReferences = Desktop4Scene.BlackLumi();
            functions.shine = Ui.Node("Shine", root, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            functions.shine.sharedMaterial = new Material(Shader.Find("Shine"));
            functions.shine.gameObject.SetActive(false);
            functions._lumiDisappearsParticleSystem = Ui.Node("LumiDisappears", root, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            // The reset parent and the static both start hidden, and the reset mask comes from
            // IdleChapterScene's effect builder.
            functions._resetEffectParent = Hidden("ResetEffect", root);
            functions._resetMaskPrefab = IdleChapterScene.Effect("ResetMask");
            functions._resetStatic = Hidden("ResetStatic", root);
            functions.Set("dogPrefab", DogPrefab.Create());

            // This one is a bare clip, unlike the sound fields below, which get command nodes from
            // Desktop4Scene.Sound.
            functions.noInternetConnectionSFX = Clips.Silent("NoInternetConnection", 1f);
            functions.dogBarkSFX = Desktop4Scene.Sound("DogBarkSFX", root, 0.3f);
            functions.textJitterSFX = Desktop4Scene.Sound("TextJitterSFX", root, 1f);
            functions.godLumiTalkSFX = Desktop4Scene.Sound("GodLumiTalkSFX", root, 1f);
            functions.staticSFX = Desktop4Scene.Sound("StaticSFX", root, 1f);
            functions.bigStarShineSFX = Desktop4Scene.Sound("BigStarShineSFX", root, 2f);
            functions.smallStarShineSFX = Desktop4Scene.Sound("SmallStarShineSFX", root, 0.5f);
            functions.transformationSFX = Desktop4Scene.Sound("TransformationSFX", root, 5f);
            functions.transformationCompleteSFX = Desktop4Scene.Sound("TransformationCompleteSFX", root, 1f);
            functions.resetWaveSFX = Desktop4Scene.Sound("ResetWaveSFX", root, 0.5f);
            functions.cameraSFX = Desktop4Scene.Sound("CameraSFX", root, 0.5f);
            // Each music node gets a 120-second clip from Desktop4Scene.Music.
            functions._windLoop = Desktop4Scene.Music("WindLoop", root);
            functions._lumiTalksToEveryoneMusic = Desktop4Scene.Music("LumiTalksToEveryone", root);
            functions._peacefulMusic = Desktop4Scene.Music("Peaceful", root);
            functions.Set("_jumpSFX", Clips.Silent("Jump", 0.3f)).Set("_landSFX", Clips.Silent("Land", 0.3f));
        }

        /// <summary>Laifu in the vortex, who fades in and talks to Lumi.</summary>
        static void Laifu(Transform vortex)
        {
            // Laifu's controller holds only the idle and grin states.
            var animation = Animated("Laifu", vortex, "idle", "grin");
            // The DialogueCharacter sits on the same node as the AnimationSystem it is given.
            var laifu = animation.gameObject.AddComponent<DialogueCharacter>();
            laifu.setName = "Laifu";
            laifu.characterAnimationSystem = animation;
        }

        /// <summary>
        /// Creates one node with a renderer and an Animator, and gives the Animator a controller
        /// named after the node that holds only the listed states. The same renderer goes into both
        /// renderer fields. Callers reach the node through the returned component's gameObject.
        /// </summary>
        static AnimationSystem Animated(string name, Transform parent, params string[] states)
        {
            var character = Ui.Node(name, parent, typeof(SpriteRenderer), typeof(Animator));
            character.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController(name, states);
            return character.AddComponent<AnimationSystem>()
                .Set("_animator", character.GetComponent<Animator>())
                .Set("_spriteRenderers", new[] { character.GetComponent<SpriteRenderer>() })
                .Set("renderers", new Renderer[] { character.GetComponent<SpriteRenderer>() });
        }

        /// <summary>
        /// The node is deactivated right after creation. Children added to it later keep their own
        /// active flag but stay inactive in the hierarchy until it is activated.
        /// </summary>
        static GameObject Hidden(string name, Transform parent)
        {
            var node = Ui.Node(name, parent);
            node.SetActive(false);
            return node;
        }
    }
}

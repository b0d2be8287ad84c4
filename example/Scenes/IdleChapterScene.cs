/*
 * Builds the idle chapter under the root that StageScene.Root makes. It creates a dialogue starter
 * with a placeholder program, then fills the stage functions' fields by name through chained Set
 * calls with the dog prefab, effect and particle prefabs, silent sound clips and the memory-room
 * cutscene. DogMemory builds that room as one subtree under the same root and switches it off only
 * after the cutscene component has every field, including the desktop camera taken from the stage
 * camera. Effect and Particles are internal, so other classes of the assembly may call them too.
 */
using Cinemachine;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Stage 4, the idle-game chapter on the desktop: the stage functions with the dog and its effects (prefabs with
    /// the parts the code reaches for), the chapter's dialogue program, and the hidden dog memory room with its
    /// cameras, door, bed and bones.
    /// </summary>
    public static class IdleChapterScene
    {
        public const string Name = "Idle chapter";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            // The functions component comes from StageScene.Root, and its parent is taken as the
            // stage root, so the dialogue starter and the memory room both hang under that parent.
            var functions = StageScene.Root<IdleStageFunctions>("IdleChapter", true);
            Transform root = functions.transform.parent;
            // The stage camera is fetched here because DogMemory hands its Camera component to the
            // cutscene as the desktop camera, alongside the room's own camera.
            CameraController camera = StageScene.Camera(root);

            var dialogue = Ui.Node("IdleChapterDialogue", root).AddComponent<StartDialogue>();
            // The placeholder program is titled "Idle chapter" and takes each node name as one
            // more argument, eighteen of them here.
            dialogue.yarnProgram = DialogueData.Placeholder("Idle chapter", "IdleStageStart", "Prebooty_Free1",
                "Prebooty_Free1Menu", "Prebooty_Free2Menu", "Prebooty_Free3Menu", "LookForFile3Chosen", "File3Dropped",
                "Stage1", "Stage2", "Stage3", "Stage4", "Stage5", "PlayerChoseToDecryptFile", "DogSpawned",
                "AboutToOpenMemoryLoader2", "WaitingForIdleGameLastStage", "IdleGameClosedUnexpectedly",
                "UnexpectedMemoryLoaderQuit2");
            // Nodes started from code join the dialogue already loaded (the global program's stays).
            dialogue.clearCurrentDialogueProgram = false;

            // Each Set names a serialized field of IdleStageFunctions and returns the component,
            // which is what lets the calls chain. The dog spawn particle is the only Effect given
            // a component, a Vibrator. The decrypt particle and the dog shout use Particles, so
            // their ParticleSystem sits on a child. The memory room is built inside this chain,
            // after the prefabs. Every sound field gets a silent clip, and the dog music takes 60
            // as its second argument.
            functions
                .Set("_startDialogue", dialogue)
                .Set("dogPrefab", DogPrefab.Create())
                .Set("dogSpawnParticlePrefab", Effect("DogSpawnParticle", typeof(Vibrator)))
                .Set("dogSpawnExplosionPrefab", Effect("DogSpawnExplosion"))
                .Set("dogPoopPrefab", Effect("DogPoop"))
                .Set("laserPrefab", Effect("Laser"))
                .Set("laserExplosionPrefab", Effect("LaserExplosion"))
                .Set("decryptParticlePrefab", Particles("DecryptParticle"))
                .Set("dogEyeRingParticlePrefab", Effect("DogEyeRing"))
                .Set("dogDustPrefab", Effect("DogDust"))
                .Set("dogShoutParticle", Particles("DogShout"))
                .Set("dogMemoryScene", DogMemory(root, functions, camera.GetComponent<Camera>()))
                .Set("_jumpSFX", Clips.Silent("Jump", 0.3f))
                .Set("_landSFX", Clips.Silent("Land", 0.3f))
                .Set("_vortexSFX", Clips.Silent("Vortex", 4f))
                .Set("_summonDogLoopSFX", Clips.Silent("SummonDogLoop", 2f))
                .Set("_summonRichochetSFX", Clips.Silent("SummonRicochet", 0.3f))
                .Set("_summonExplosion", Clips.Silent("SummonExplosion", 1f))
                .Set("_decryptParticleSFX", Clips.Silent("DecryptParticle", 0.5f))
                .Set("_laserSFX", Clips.Silent("Laser", 1f))
                .Set("_dogPatLumiSFX", Clips.Silent("DogPatLumi", 0.4f))
                .Set("_dogEyeGlowSFX", Clips.Silent("DogEyeGlow", 1f))
                .Set("_dogMonsterShoutSFX", Clips.Silent("DogMonsterShout", 1.5f))
                .Set("_dogBarkSFX", Clips.Silent("DogBark", 0.3f))
                .Set("_dogBecomesMonsterSFX", Clips.Silent("DogBecomesMonster", 1f))
                .Set("_monsterBecomesDogSFX", Clips.Silent("MonsterBecomesDog", 1f))
                .Set("_dogWhimperSFX", Clips.Silent("DogWhimper", 1f))
                .Set("_fartSFX", Clips.Silent("Fart", 0.5f))
                .Set("_dogMusic", Clips.Silent("DogMusic", 60f));
        }

        /// <summary>The memory room: hidden until the dog is dropped into the memory loader (or entry 12 starts it).</summary>
        static SecretDogMemoryCutscene DogMemory(Transform root, IdleStageFunctions functions, Camera desktopCamera)
        {
            // The room is a plain node under the stage root; everything below is built while it is
            // still active, and it is switched off only at the end.
            var room = Ui.Node("SecretDogMemory", root);
            var door = Ui.Node("Door", room.transform, typeof(Animator)).GetComponent<Animator>();
            // The door's controller is built from a name and a list of two states.
            door.runtimeAnimatorController = new RuntimeAnimatorController("Door", new[] { "doorClosed", "doorOpen" });
            // These are world positions: the door at x 4 and the bed rest point at (-3, -1).
            door.transform.position = new Vector3(4f, 0f, 0f);
            var bed = Ui.Node("BedRestPoint", room.transform).transform;
            bed.position = new Vector3(-3f, -1f, 0f);
            // The room camera carries a PixelPerfectCamera from the experimental URP namespace.
            var roomCamera = Ui.Node("RoomCamera", room.transform, typeof(Camera),
                typeof(UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera)).GetComponent<Camera>();
            // The camera is tagged MainCamera but inactive. Camera.main returns only enabled
            // cameras with that tag, so it cannot pick this one while it is off.
            roomCamera.tag = "MainCamera";
            roomCamera.gameObject.SetActive(false);
            var dialogue = Ui.Node("DogMemoryDialogue", room.transform).AddComponent<StartDialogue>();
            // The memory starter has its own placeholder program with two nodes, and it also
            // leaves clearCurrentDialogueProgram off.
            dialogue.yarnProgram = DialogueData.Placeholder("Dog memory", "K-LevMemory", "K-LevMemoryEnd");
            dialogue.clearCurrentDialogueProgram = false;
            // The bone is captured from inside the prefab callback, so the cutscene gets the
            // prefab's Rigidbody2D, not its GameObject. If CreatePrefab has not run the callback
            // by the time the Set chain reads it, the field is null.
            Rigidbody2D bone = null;
            EngineHost.CreatePrefab("Bone", prefab =>
            {
                prefab.AddComponent<BoxCollider2D>();
                bone = prefab.AddComponent<Rigidbody2D>();
            });

            // Of the three virtual cameras only RegularZoom starts active, so it is the one
            // Cinemachine can make live first. The root's Stage component is read here, so the
            // root must already carry one.
            var cutscene = room.AddComponent<SecretDogMemoryCutscene>()
                .Set("_stageFunctions", functions)
                .Set("_stage", root.GetComponent<Stage>())
                .Set("_bedRestPoint", bed)
                .Set("_dogMemoryDialogue", dialogue)
                .Set("_doorAnimator", door)
                .Set("_zoomInVirtualCamera", VirtualCamera("ZoomIn", room.transform, false))
                .Set("_regularZoomVirtualCamera", VirtualCamera("RegularZoom", room.transform, true))
                .Set("_boneZoomVirtualCamera", VirtualCamera("BoneZoom", room.transform, false))
                .Set("desktopCamera", desktopCamera)
                .Set("roomCamera", roomCamera)
                .Set("_bonePrefab", bone)
                .Set("_doorOpensSFX", Clips.Silent("DoorOpens", 1f))
                .Set("_jumpSFX", Clips.Silent("Jump", 0.3f))
                .Set("_landSFX", Clips.Silent("Land", 0.3f))
                .Set("_wakeUpSFX", Clips.Silent("WakeUp", 1f))
                .Set("_smolLumiVoice", Clips.Silent("SmolLumiVoice", 0.1f))
                .Set("_boneSpawnSFX", Clips.Silent("BoneSpawn", 0.2f))
                .Set("_holyLoopSFX", Clips.Silent("HolyLoop", 4f))
                .Set("_fezAngelicSFX", Clips.Silent("FezAngelic", 2f))
                .Set("_glitchSFX", Clips.Silent("Glitch", 1f))
                .Set("_dogMusic", Clips.Silent("DogMemoryMusic", 60f));
            // Deactivating the room last hides the whole subtree but keeps each child's own active
            // flag, so the room camera and the two inactive virtual cameras stay off when the room
            // is shown again.
            room.SetActive(false);
            return cutscene;
        }

        /// <summary>
        /// Puts a Cinemachine virtual camera on its own node and sets that node's active flag.
        /// </summary>
        static CinemachineVirtualCamera VirtualCamera(string name, Transform parent, bool active)
        {
            var virtualCamera = Ui.Node(name, parent).AddComponent<CinemachineVirtualCamera>();
            virtualCamera.gameObject.SetActive(active);
            return virtualCamera;
        }

        /// <summary>An effect prefab: a bare object with the components the code gets from it.</summary>
        internal static GameObject Effect(string name, params System.Type[] components) =>
            EngineHost.CreatePrefab(name, root =>
            {
                // With no types passed the prefab is a bare object; the types come in as params so
                // callers can list them inline.
                foreach (System.Type component in components) root.AddComponent(component);
            });

        /// <summary>An effect prefab whose particles sit on a child, where the code looks for them.</summary>
        internal static GameObject Particles(string name) =>
            EngineHost.CreatePrefab(name, root => Ui.Node("Particles", root.transform, typeof(ParticleSystem)));
    }
}

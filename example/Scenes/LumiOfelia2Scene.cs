/*
 * Builds stage 7's memory cutscene in code. It makes the cutscene's root and camera, then four
 * child scenes under that root (sneak-out, vortex, Lumi's room, coin field), each with its marker
 * points, props, animators and prefabs. Every object is handed to the LumiOfelia2ndCutscene
 * component through one chain of Set calls keyed by field name, so the cutscene holds its
 * references before anything runs. SetupCutscene is hooked to the Stage's start event only at the
 * end, so that wiring is in place when the stage starts.
 */
using Cinemachine;
using UnityEngine;
using static Example.StageNodes;

namespace Example
{
    /// <summary>
    /// Stage 7, the second Lumi and Ofelia memory: the sneak-out, the vortex jumps, Lumi's room with Mr. Tutorial's
    /// visits, the coin field with the photo. The stage's start event sets the memory up (young Lumi, its commands)
    /// and runs it; its last command loads stage 8.
    /// </summary>
    public static class LumiOfelia2Scene
    {
        public const string Name = "Lumi and Ofelia 2";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var cutscene = StageScene.Root<LumiOfelia2ndCutscene>("LumiOfelia2", false);
            // Everything below hangs under this parent rather than under the cutscene's own
            // object, and the Stage component fetched at the end is looked up on this parent too.
            Transform root = cutscene.transform.parent;
            StageScene.Camera(root);
            YarnProgram program = DialogueData.Placeholder("LumiOfelia2", "LumiOfelia2nd");
            // One ease-in-out curve from (0,0) to (1,1) serves both the vortex jumps and the coin
            // motion, so editing it changes both.
            var curve = AnimationCurve.EaseInOut(0, 0, 1, 1);
            // Both young Lumi controllers get this same state list, so the plain and clown-nose
            // variants share the same state names.
            string[] youngStates = { "stand", "sleep", "Run", "Jump", "depressedSit", "run_eyesShadow", "standEyeShadow", "pickupPhoto", "lookAtPhoto" };

            GameObject sneak = Off("SneakOutScene", root);
            GameObject vortex = Off("VortexScene", root);
            Transform vortexCenter = Point("VortexCenter", vortex.transform, 0f, -2f);
            // Each call makes its destination point under the vortex scene, and every jump gets
            // the same timing: 0.5 seconds in the air, power 1 and a 0.2 second pause afterwards.
            // Lumi's path thus lands at (-4,2) then (-2,0), and Ofelia's only at (-3,2).
            LumiOfelia2ndCutscene.JumpInfo Jump(string name, float x, float y) => new LumiOfelia2ndCutscene.JumpInfo
            {
                destination = Point(name, vortex.transform, x, y), jumpTime = 0.5f, power = 1f, timeToWaitAfterJump = 0.2f
            };

            GameObject room = Off("LumiRoomScene", root);
            var door = Ui.Node("Door", room.transform).AddComponent<Animator>();
            door.runtimeAnimatorController = new RuntimeAnimatorController("Door", new[] { "idle", "doorOpen" });
            Transform mrTutorial = MrTutorial(root, out Animator mrTutorialAnimator);
            var toys = new GameObject[4];
            for (int i = 0; i < toys.Length; i++) toys[i] = Off("Toy" + i, room.transform);
            var fires = new GameObject[2];
            // The assignment inside the call stores each Fire node in the array first, then a
            // Flames child with a particle system is made beneath it.
            for (int i = 0; i < fires.Length; i++) Ui.Node("Flames", (fires[i] = Off("Fire" + i, room.transform)).transform, typeof(ParticleSystem));
            var dog = Ui.Node("Dog", room.transform).AddComponent<Entity>();
            var dogSprite = Ui.Node("DogSprite", dog.transform, typeof(SpriteRenderer), typeof(Animator));
            dogSprite.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("Dog", new[] { "stand", "sleep" });
            // The dog's animation system drives the sprite child's animator and renderer, the same
            // layout MrTutorial builds for him.
            var dogAnimation = dogSprite.AddComponent<AnimationSystem>().Set("_animator", dogSprite.GetComponent<Animator>())
                .Set("_spriteRenderers", new[] { dogSprite.GetComponent<SpriteRenderer>() });

            GameObject coins = Off("CoinCollectionScene", root);
            Transform coinPrefab = EngineHost.CreatePrefab("Coin", go => go.AddComponent<SpriteRenderer>()).transform;
            // Unlike the plain coin, this one also gets a CircleCollider2D; it is the prefab
            // handed over as the coin destroyed on collision.
            Transform fallingCoinPrefab = EngineHost.CreatePrefab("FallingCoin", go =>
            {
                go.AddComponent<SpriteRenderer>();
                go.AddComponent<CircleCollider2D>();
            }).transform;

            // The string keys are the cutscene's field names, so renaming a field there means
            // renaming its key here. The shared curve is set twice, once for jumps and once for
            // coins, and the coin field's four Lumi points step right by three units from (-6,0)
            // to (3,0).
            cutscene
                .Set("_cutsceneDialogue", Dialogue("MemoryDialogue", root, program, "LumiOfelia2nd"))
                .Set("_ofelia", Ofelia(root))
                .Set("_mrTutorial", mrTutorial)
                .Set("_jumpCurve", curve)
                .Set("_youngLumiAnimator", new RuntimeAnimatorController("YoungLumi", youngStates))
                .Set("_youngLumiClownNoseAnimator", new RuntimeAnimatorController("YoungLumiClownNose", youngStates))
                .Set("_youngLumiDialogueSprites", new DialogueCharacter.DialogueCharacterData[0])
                .Set("sneakOutScene", sneak)
                .Set("vortexScene", vortex)
                .Set("lumiRoomScene", room)
                .Set("coinCollectionScene", coins)
                .Set("_sneakLumiSpawnPoint", Point("SneakLumiSpawn", sneak.transform, -4f, 0f))
                .Set("_sneakLumiMovePoint", Point("SneakLumiMove", sneak.transform, 0f, 0f))
                .Set("_sneakOfeliaSpawnPoint", Point("SneakOfeliaSpawn", sneak.transform, -6f, 0f))
                .Set("_sneakOfeliaMovePoint", Point("SneakOfeliaMove", sneak.transform, -1f, 0f))
                .Set("vortexJumpStartPoint", Point("VortexJumpStart", vortex.transform, -6f, 4f))
                .Set("_vortexLumiJumpPath", new[] { Jump("LumiJump0", -4f, 2f), Jump("LumiJump1", -2f, 0f) })
                .Set("_vortexOfeliaJumpPath", new[] { Jump("OfeliaJump0", -3f, 2f) })
                .Set("_vortexCenter", vortexCenter)
                .Set("_lumiRoomVcam", Ui.Node("LumiRoomCamera", room.transform).AddComponent<CinemachineVirtualCamera>())
                .Set("_doorAnimator", door)
                .Set("_pointAboveBed", Point("AboveBed", room.transform, -2f, 0f))
                .Set("_lumiRoomBlack", Ui.Node("RoomBlack", room.transform).AddComponent<SpriteRenderer>())
                .Set("_lumiRoomNight", Off("RoomNight", room.transform).AddComponent<SpriteRenderer>())
                .Set("_roomToys", toys)
                .Set("_fires", fires)
                .Set("_waterStream", Off("WaterStream", room.transform))
                .Set("_mrTutorialAnimator", mrTutorialAnimator)
                .Set("_dogSleepPoint", Point("DogSleep", room.transform, 3f, 0f))
                .Set("_dogAnimationSystem", dogAnimation)
                .Set("_explosion", Off("Explosion", room.transform))
                .Set("_coinSceneLumiPoints", new[]
                {
                    Point("Coin0", coins.transform, -6f, 0f), Point("Coin1", coins.transform, -3f, 0f), Point("Coin2", coins.transform, 0f, 0f),
                    Point("Coin3", coins.transform, 3f, 0f)
                })
                .Set("_rockSpawnerRenderers", new[] { Ui.Node("Rock0", coins.transform).AddComponent<SpriteRenderer>(), Ui.Node("Rock1", coins.transform).AddComponent<SpriteRenderer>() })
                .Set("_rockSpawnerPoints", new[] { Point("RockPoint0", coins.transform, -5f, 2f), Point("RockPoint1", coins.transform, 1f, 2f) })
                .Set("_coinPrefab", coinPrefab)
                .Set("_coinThatGetsDestroyedOnCollisionPrefab", fallingCoinPrefab)
                .Set("_coinAnimationCurve", curve)
                .Set("_coinScenePanCamera", Off("CoinPanCamera", coins.transform).AddComponent<CinemachineVirtualCamera>())
                .Set("_photoOnFloor", Ui.Node("PhotoOnFloor", coins.transform))
                .Set("_undergroundMusic", Clips.Silent("Underground", 120f));

            // The stage's start event: set the memory up, which registers its commands and runs it.
            root.GetComponent<Stage>().onStageStarted.AddListener(cutscene.SetupCutscene);
        }

        /// <summary>Mr. Tutorial at the door: his animation system, and the sprite whose animator plays his costumes.</summary>
        static Transform MrTutorial(Transform parent, out Animator poseAnimator)
        {
            GameObject mrTutorial = Off("MrTutorial", parent);
            mrTutorial.transform.localPosition = new Vector3(4f, 0f, 0f);
            // The sprite child carries both the renderer and the animator; its controller lists
            // the costume states, from the stand and worry poses to the chef, fireman and clown
            // ones.
            var sprite = Ui.Node("Sprite", mrTutorial.transform, typeof(SpriteRenderer), typeof(Animator));
            var animator = sprite.GetComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController("MrTutorial", new[]
            {
                "mrTutorialStand", "mrTutorialWorry", "chefJump", "chefLaugh", "chefFire", "chefFire2", "firemanJump", "fireman", "firemanShoot", "clown"
            });
            // The animation system sits on Mr. Tutorial's root object but is pointed at the sprite
            // child's animator and renderer.
            mrTutorial.AddComponent<AnimationSystem>().Set("_animator", animator).Set("_spriteRenderers", new[] { sprite.GetComponent<SpriteRenderer>() });
            // A separate Pose child gets its own Animator, disabled at build time, and it is
            // returned through the out parameter to become the cutscene's Mr. Tutorial animator.
            poseAnimator = Ui.Node("Pose", mrTutorial.transform).AddComponent<Animator>();
            poseAnimator.enabled = false;
            return mrTutorial.transform;
        }
    }
}

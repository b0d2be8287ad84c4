/*
 * Builds the Truth stage under a Stage root that carries TruthStageFunctions: a camera rig with a
 * 2D confiner and three post-processing volumes, one dialogue program, the coins, food and
 * way-home memory rooms, the maze and world above, the void, three timeline mini loops, the glitch
 * objects and a hidden fake main menu. Build fills the functions' slots first and then lets
 * Clips.FillUnset give silent defaults to any sound slot still empty. HandOvers then subscribes to
 * the functions' events and reads back two of the cameras stored earlier, so it has to run after
 * those slots are set. Last, Build attaches twenty entry events to the Stage.
 */
using Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;

namespace Example
{
    /// <summary>
    /// Stage 9, the truth: the classroom, the mirror room, the memory rooms (coins, food, the way home) with small Lumi
    /// and Ofelia, the maze and the world above, the void, the short looping memories, the glitch Lumi turns into and
    /// the fake main menu. Entry 0 starts in the classroom; entry 19, saved when Lumi has turned into the glitch, opens
    /// the fake main menu. The rooms hand over as the scene joins them (Hand-overs); the short memories are timelines
    /// that hand over to the next one when they end.
    /// </summary>
    public static class TruthScene
    {
        public const string Name = "Truth";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<TruthStageFunctions>("Truth", false);
            Transform root = functions.transform.parent;
            CameraController camera = StageScene.Camera(root);
            ((CinemachineVirtualCamera)camera.Get("_mainShot")).gameObject.AddComponent<CinemachineConfiner2D>();
            // Three volumes under the camera. Only Volume0 starts active; the others stay off
            // until something switches them on.
            camera.volumes = new GameObject[3];
            for (int i = 0; i < camera.volumes.Length; i++)
            {
                camera.volumes[i] = Ui.Node("Volume" + i, camera.transform, typeof(Volume));
                camera.volumes[i].SetActive(i == 0);
            }

            functions.classDialogue = Ui.Node("TruthDialogue", root).AddComponent<StartDialogue>();
            functions.classDialogue.yarnProgram = DialogueData.Placeholder("Truth", "Class_Start", "ReverseFall", "MirrorRoom_1",
                "LumiOfelia_Coins", "LumiOfelia_Food", "LumiOfelia_WalkHome", "TruthReveal");
            // Its nodes start one after another through the stage, so the program stays loaded between them.
            functions.classDialogue.clearCurrentDialogueProgram = false;
            functions.playerCommands = Ui.Node("PlayerCommands", root).AddComponent<PlayerCommands>();
            functions.ofeliaAnimator = Look(Ui.Node("Ofelia", root), "Ofelia", "run");
            functions._smallLumi = SmallLumi(root);
            functions.mirrorRoom = Ui.Node("MirrorRoom", root);

            // The coins room.
            Transform coins = Ui.Node("CoinsRoom", root).transform;
            // Point places each room marker on the room's local x axis, with y and z at zero.
            functions._coinsMiddleSpawn = Point("CoinsMiddle", coins, 0f);
            var lumiPoints = new Transform[5];
            // Five points at local x -4, -2, 0, 2 and 4 (that is, -4 + 2i).
            for (int i = 0; i < lumiPoints.Length; i++) lumiPoints[i] = Point("CoinsLumi" + i, coins, -4f + 2f * i);
            // The fourth point, at x 2, also acts as the coins room's spawn command and targets
            // its own transform. HandOvers uses it when Lumi walks into the coins mirror.
            var coinsSpawn = lumiPoints[3].gameObject.AddComponent<SetSpawnPointCommand>();
            coinsSpawn.spawnPoint = lumiPoints[3];
            var rockRenderers = new SpriteRenderer[2];
            var rockPoints = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                rockRenderers[i] = Ui.Node("RockSpawner" + i, coins, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                // Alpha 0, so the rock spawners start invisible.
                rockRenderers[i].color = new Color(1f, 1f, 1f, 0f);
                // Each rock spawn point is a child of its renderer at local x 0, so it moves with
                // that renderer.
                rockPoints[i] = Point("RockSpawnPoint" + i, rockRenderers[i].transform, 0f);
            }
            functions.Set("_coinSceneLumiPoints", lumiPoints)
                .Set("_rockSpawnerRenderers", rockRenderers)
                .Set("_rockSpawnerPoints", rockPoints)
                .Set("_coinPrefab", EngineHost.CreatePrefab("Coin", go => go.AddComponent<SpriteRenderer>()).transform)
                .Set("_coinAnimationCurve", AnimationCurve.Linear(0, 0, 1, 1))
                .Set("_coinSceneVirtualCamera", Off("CoinsCamera", coins).AddComponent<CinemachineVirtualCamera>())
                .Set("_snowmanRock", Ui.Node("SnowmanRock", coins).transform)
                .Set("_snowmanRockFallAnimationCurve", AnimationCurve.EaseInOut(0, 0, 1, 1));
            // Off creates this camera inactive, like the coins camera. HandOvers switches both on
            // at the coins mirror and off again on each return.
            functions._coinStatueVCam = Off("CoinStatueCamera", coins).AddComponent<CinemachineVirtualCamera>();

            // The food room: twelve people eating at the tables.
            Transform food = Ui.Node("FoodRoom", root).transform;
            var eaters = new Animator[12];
            // One controller asset is shared by all twelve eaters.
            var eating = new RuntimeAnimatorController("Eater", new[] { "sit", "eat1", "eat2", "eat3", "eat4" });
            for (int i = 0; i < eaters.Length; i++)
            {
                eaters[i] = Ui.Node("Eater" + i, food, typeof(Animator)).GetComponent<Animator>();
                eaters[i].runtimeAnimatorController = eating;
                // The eaters stand at x -6 through 5, one unit apart.
                eaters[i].transform.localPosition = new Vector3(-6f + i, 0f, 0f);
            }
            // Small Lumi's seat (-7) and big Lumi's spot (-8) lie left of the first eater at -6.
            functions.Set("_smallLumiPointFood", Point("SmallLumiSeat", food, -7f))
                .Set("_bigLumiPointFood", Point("BigLumiSpot", food, -8f))
                .Set("_eatingPeopleAnimators", eaters)
                .Set("_foodToThrowPrefab", EngineHost.CreatePrefab("Food", go => go.AddComponent<SpriteRenderer>()).transform)
                .Set("_foodThrowAnimationCurve", AnimationCurve.Linear(0, 0, 1, 1))
                .Set("_foodParticleSystemPrefab", EngineHost.CreatePrefab("FoodSplash", go => go.AddComponent<ParticleSystem>()).GetComponent<ParticleSystem>());

            // The way home.
            Transform home = Ui.Node("WayHome", root).transform;
            var people = new SpriteRenderer[2];
            var turning = new RuntimeAnimatorController("Person", new[] { "back", "front" });
            for (int i = 0; i < people.Length; i++)
            {
                people[i] = Ui.Node("UndergroundPerson" + i, home, typeof(SpriteRenderer), typeof(Animator)).GetComponent<SpriteRenderer>();
                // One controller asset is shared by both people.
                people[i].GetComponent<Animator>().runtimeAnimatorController = turning;
            }
            var darkener = Ui.Node("Darkener", home, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            // Black at alpha 0: invisible until its alpha is raised.
            darkener.color = new Color(0f, 0f, 0f, 0f);
            // The bed point hangs from the root at x 20, not from the way-home room.
            functions.Set("_goHomeSmallLumiSpawnPoint", Point("SmallLumiStart", home, -6f))
                .Set("_goHomeWalkPoint", Point("WalkPoint", home, 0f))
                .Set("_goHomeExitPoint", Point("ExitPoint", home, 6f))
                .Set("_goHomeComfortPoint", Point("ComfortPoint", home, 1f))
                .Set("_goHomeUndergroundPeople", people)
                .Set("_shortHugObject", Off("ShortHug", home))
                .Set("_darkener", darkener)
                .Set("_goHomeCenterVcam", Off("HomeCenterCamera", home).AddComponent<CinemachineVirtualCamera>())
                .Set("_static", Off("Static", home))
                .Set("lumiRoomBedPoint", Point("LumiRoomBed", root, 20f));

            // The maze with its dead end, and the world above it.
            functions.mazeSection = Ui.Node("Maze", root);
            // The tilemap sits under the maze section, so it is shown and hidden with it.
            functions.mazeTilemap = Ui.Node("MazeTiles", functions.mazeSection.transform).AddComponent<Tilemap>();
            // A single Tile asset, created with default settings.
            functions.tile = ScriptableObject.CreateInstance<Tile>();
            functions.mazeDarkener = Ui.Node("MazeDarkener", root, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            functions.mazeDarkener.color = new Color(0f, 0f, 0f, 0f);
            // The world above starts hidden, and Laifu is built inside it.
            functions.worldAboveSection = Off("WorldAbove", root);
            var laifu = Ui.Node("Laifu", functions.worldAboveSection.transform).AddComponent<DialogueCharacter>();
            laifu.setName = "Laifu";
            // Laifu gets an empty sprite data array.
            laifu.spritesData = new DialogueCharacter.DialogueCharacterData[0];
            // Look puts an animator with one "grin" state and an AnimationSystem on Laifu's own
            // object.
            laifu.characterAnimationSystem = Look(laifu.gameObject, "Laifu", "grin");
            functions.Set("_worldAboveLaifu", laifu);
            functions.voidParticles = Ui.Node("VoidParticles", root).AddComponent<ParticleSystem>();

            functions.miniLoops = new MonoEvent[3];
            // Each mini loop gets the functions so that its end can start the next section.
            for (int i = 0; i < functions.miniLoops.Length; i++) functions.miniLoops[i] = MiniLoop("MiniLoop" + i, root, functions);
            functions.glitchParticles = new GameObject[5];
            // Five glitch particle objects, all created inactive.
            for (int i = 0; i < functions.glitchParticles.Length; i++) functions.glitchParticles[i] = Off("GlitchParticles" + i, root);
            functions.glitchTransformEffect = Off("GlitchTransform", root);
            functions.finalLumiGlitch = Off("FinalLumiGlitch", root);
            functions.mainMenu = Ui.Fadeable("FakeMainMenu", root);
            // The fake menu starts hidden; entry 19's EnableMainMenu is the listener wired to it.
            functions.mainMenu.gameObject.SetActive(false);

            // Three tracks become ChangeBackgroundMusic children of the root with 60-second silent
            // clips. The void music is a bare clip instead.
            functions.Set("_classroomMusic", Music("ClassroomMusic", root))
                .Set("_schoolMusic", Music("SchoolMusic", root))
                .Set("_bitterTruthMusic", Music("BitterTruth", root))
                .Set("_voidMusic", Clips.Silent("VoidMusic", 60f));
            // Slots filled above are skipped here, because FillUnset passes over non-null objects
            // and non-empty arrays. Only the slots still empty get a silent clip or command.
            Clips.FillUnset(functions);

            // HandOvers reads _coinSceneVirtualCamera and _goHomeCenterVcam back through Get, so
            // the Set calls above must come first.
            HandOvers(functions, root, coinsSpawn);

            // Twenty entry events, indexed by entry. Only 0 and 19 get listeners; every other
            // entry starts with an empty event.
            var entries = new UnityEvent[20];
            for (int i = 0; i < entries.Length; i++) entries[i] = new UnityEvent();
            entries[0].AddListener(functions.EnterToIntroClass);
            entries[19].AddListener(functions.EnableMainMenu);
            root.GetComponent<Stage>().onStageStartedEntryIndex = entries;
        }

        /// <summary>
        /// How the rooms follow one another: the Booty teleport takes Lumi to Booty's battle, whose vortex she falls
        /// into for the reverse fall; its end and each
        /// memory's end bring her back to the mirror room, where a mirror she walks into takes her into the coins,
        /// food or way-home memory; the end of the short memories puts her in her bed and moves the mirror room out;
        /// walking into the maze's dead end locks it and reveals the truth. Each is a trigger her hurtbox enters.
        /// </summary>
        static void HandOvers(TruthStageFunctions functions, Transform root, SetSpawnPointCommand coinsSpawn)
        {
            // A point at local x whose SetSpawnPointCommand targets that same point.
            SetSpawnPointCommand Spawn(string name, Transform parent, float x)
            {
                var spawn = Point(name, parent, x).gameObject.AddComponent<SetSpawnPointCommand>();
                spawn.spawnPoint = spawn.transform;
                return spawn;
            }
            // A trigger box at local x. With invokeOnce set it fires once, and each listener
            // discards the collision argument and runs its action.
            void Zone(string name, Transform parent, float x, params UnityAction[] actions)
            {
                var zone = Ui.Node(name, parent, typeof(BoxCollider2D)).AddComponent<CollisionTriggerWithPlayer>();
                zone.GetComponent<BoxCollider2D>().isTrigger = true;
                zone.transform.localPosition = new Vector3(x, 0f, 0f);
                zone.invokeOnce = true;
                foreach (UnityAction action in actions) zone.onTriggerEnter.AddListener(_ => action());
            }

            // The Booty spawn sits on the root at x -30; the mirror-room spawn sits inside the
            // mirror room at x -6.
            SetSpawnPointCommand booty = Spawn("BootyBattleSpawn", root, -30f), mirrors = Spawn("MirrorRoomSpawn", functions.mirrorRoom.transform, -6f);
            functions.TeleportToBootyBattleEvent.AddListener(booty.PlacePlayerAtSpawn);
            // The vortex trigger shares the Booty spawn's x of -30.
            Zone("VortexFall", root, -30f, functions.SetUpReverseFall);
            functions.ReverseFallEndEvent.AddListener(functions.RevertReverseDialogue);
            // A memory's small Lumi and its cameras go with it.
            GameObject smallLumi = functions._smallLumi.gameObject, statueCamera = functions._coinStatueVCam.gameObject,
                coinsCamera = ((Component)functions.Get("_coinSceneVirtualCamera")).gameObject, homeCamera = ((Component)functions.Get("_goHomeCenterVcam")).gameObject;
            // Each of the four return events gets three listeners, which run in the order added.
            // First the memory pieces are hidden and TogglePhysics(true) is called, then the
            // player is placed at the mirror spawn, then EnterMirrorRoom runs.
            foreach (UnityEvent back in new[] { functions.ReverseFallEndEvent, functions.coinsToMirrorRoom2Event, functions.foodToMirrorRoom3Event, functions.goHomeToMirrors4Event })
            {
                back.AddListener(() =>
                {
                    smallLumi.SetActive(false);
                    statueCamera.SetActive(false);
                    coinsCamera.SetActive(false);
                    homeCamera.SetActive(false);
                    functions.playerCommands.TogglePhysics(true);
                });
                back.AddListener(mirrors.PlacePlayerAtSpawn);
                back.AddListener(functions.EnterMirrorRoom);
            }
            // The coins mirror at x -3 places the player at the fourth coins point, shows small
            // Lumi and both coin cameras, and then calls EnterCoinScene.
            Zone("CoinsMirror", functions.mirrorRoom.transform, -3f, coinsSpawn.PlacePlayerAtSpawn, () =>
            {
                smallLumi.SetActive(true);
                statueCamera.SetActive(true);
                coinsCamera.SetActive(true);
            }, functions.EnterCoinScene);
            // The food mirror (x 0) and way-home mirror (x 3) only call their enter function.
            // Nothing here activates small Lumi or the home camera for them.
            Zone("FoodMirror", functions.mirrorRoom.transform, 0f, functions.EnterFoodRoom);
            Zone("WayHomeMirror", functions.mirrorRoom.transform, 3f, functions.EnterGoHomeScene);
            // When the mini loops are over, the mirror room is moved out first and
            // ThisIsHowTheStoryBegins runs second.
            functions.miniLoopsOverEvent.AddListener(functions.MoveMirrorRoomTheFuckOut);
            functions.miniLoopsOverEvent.AddListener(functions.ThisIsHowTheStoryBegins);
            // The dead-end trigger sits at x 5 inside the maze section, so it is hidden whenever
            // the maze is.
            Zone("DeadEnd", functions.mazeSection.transform, 5f, functions.LockDeadEnd, functions.RevealTruthCutscene);
        }

        static GameObject Off(string name, Transform parent)
        {
            var go = Ui.Node(name, parent);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Local position (x, 0, 0) under the parent.
        /// </summary>
        static Transform Point(string name, Transform parent, float x)
        {
            Transform point = Ui.Node(name, parent).transform;
            point.localPosition = new Vector3(x, 0f, 0f);
            return point;
        }

        /// <summary>
        /// The sprite is a child named Sprite, while the animator and AnimationSystem sit on the
        /// object itself. The returned AnimationSystem holds both the animator and the sprite.
        /// </summary>
        static AnimationSystem Look(GameObject go, string name, params string[] states)
        {
            var sprite = Ui.Node("Sprite", go.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(name, states);
            return go.AddComponent<AnimationSystem>().Set("_animator", animator).Set("_spriteRenderers", new[] { sprite });
        }

        static ChangeBackgroundMusic Music(string name, Transform parent)
        {
            var music = Ui.Node(name, parent).AddComponent<ChangeBackgroundMusic>();
            // Sixty seconds of silence stand in for the track.
            music.clip = Clips.Silent(name, 60f);
            return music;
        }

        /// <summary>Small Lumi: the player's body with its own input, out of the scene until a memory room brings her.</summary>
        static PlayerInputController SmallLumi(Transform root)
        {
            // A player prefab with its own fresh actions is built, then copied under the root. The
            // copy is renamed and hidden until a memory shows it.
            PlayerInputController prefab = PlayerPrefab.Create(PlayerActions.Create());
            PlayerInputController smallLumi = Object.Instantiate(prefab, root);
            smallLumi.name = "SmallLumi";
            smallLumi.gameObject.SetActive(false);
            return smallLumi;
        }

        /// <summary>A short memory: a timeline started by its event that hands over to the next memory when it ends.</summary>
        static MonoEvent MiniLoop(string name, Transform root, TruthStageFunctions functions)
        {
            var section = Ui.Node(name, root).AddComponent<MonoEvent>();
            var timeline = section.gameObject.AddComponent<PlayableDirector>();
            // Only the MonoEvent starts the timeline, because playOnAwake is off.
            timeline.playOnAwake = false;
            // The placeholder timeline lasts 1.5 seconds.
            timeline.playableAsset = Timelines.Placeholder(name, 1.5);
            section.eventToInvoke.AddListener(timeline.Play);
            // When the director stops, the functions run the next mini loop section.
            timeline.stopped += _ => functions.ExecuteNextMiniLoopSection();
            return section;
        }
    }
}

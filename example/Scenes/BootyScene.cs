using Cinemachine;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using static Example.StageNodes;

namespace Example
{
    /// <summary>
    /// Stage 5, chapter 2: the first Lumi and Ofelia memory (set up and run when the stage starts at entry 0), the
    /// floor breaking into the vortex, Booty's two rooms with the score counter, the boss world with its entrance
    /// and battle start, the vertical climb (entry 7, the boss skip) and the car exit. The stage's commands are
    /// added when the stage starts; entry 4 (the boss reset) opens the boss world at its pre-battle talk.
    /// </summary>
    public static class BootyScene
    {
        public const string Name = "Booty";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var events = StageScene.Root<BootyDialogueEvents>("Booty", false);
            Transform root = events.transform.parent;
            var stage = root.GetComponent<Stage>();
            StageScene.Camera(root);

            YarnProgram program = DialogueData.Placeholder("Booty", "LumiOfelia1st", "PostLumiOfelia", "BootyRoom1", "BootyRoom2",
                "BootyPreBattle", "BootyDefeated");
            StartDialogue Dialogue(string name, Transform parent, string node) => StageNodes.Dialogue(name, parent, program, node);

            LumiOfelia1stCutscene cutscene = MemoryCutscene(root, Dialogue("MemoryDialogue", root, "LumiOfelia1st"));

            // The vortex the floor breaks into, and Booty's first room below it.
            GameObject vortex = Off("VortexScene", root);
            Ui.Node("FallCamera", vortex.transform).AddComponent<CinemachineVirtualCamera>();
            var fallTimeline = Ui.Node("FallTimeline", vortex.transform).AddComponent<PlayableDirector>();
            fallTimeline.enabled = false;
            GameObject room1 = Off("Room1", root);
            Ui.Node("Room1Camera", room1.transform).AddComponent<CinemachineVirtualCamera>();
            var room1Exit = Ui.Node("Room1Exit", room1.transform, typeof(BoxCollider2D)).AddComponent<CollisionTriggerWithPlayer>();
            room1Exit.GetComponent<BoxCollider2D>().isTrigger = true;
            room1Exit.onTriggerEnter.AddListener(events.TransitionToRoom2);

            // The second room: small Booty at his counter, who turns into the boss.
            GameObject room2 = Off("Room2", root);
            Transform prebooty = Ui.Node("Prebooty", room2.transform).transform;
            GameObject stateA = Ui.Node("StateA", prebooty);
            GameObject stateB = Off("StateB", prebooty);
            var smallBooty = Ui.Node("SmallBooty", stateA.transform, typeof(SpriteRenderer), typeof(Animator));
            var bootyCharacter = smallBooty.AddComponent<DialogueCharacter>();
            bootyCharacter.setName = "Booty";
            bootyCharacter.spritesData = new DialogueCharacter.DialogueCharacterData[0];
            var shurikens = Off("Shurikens", room2.transform).AddComponent<Animator>();
            shurikens.runtimeAnimatorController = new RuntimeAnimatorController("Shurikens", new[] { "Patron shurikens enter", "Patron shurikens attack" });
            var scoreText = Ui.Node("ScoreText", room2.transform).AddComponent<TextMeshPro>();
            var car = Off("Car", room2.transform).AddComponent<Animator>();
            car.enabled = false;
            PlaySoundMonoCommand Sound(string name, float seconds)
            {
                var sound = Ui.Node(name, room2.transform).AddComponent<PlaySoundMonoCommand>();
                sound.clip = Clips.Silent(name, seconds);
                return sound;
            }

            // The boss world, hidden until the entrance.
            GameObject bossWorld = Off("BossWorld", root);
            GameObject booty = Ui.Node("BootyBoss", bossWorld.transform, typeof(SpriteRenderer));
            var head = Ui.Node("Head", booty.transform).AddComponent<BootyHead>()
                .Set("normalFrames", new[] { Ui.Node("Face0", booty.transform), Off("Face1", booty.transform) })
                .Set("staticFrame", Off("Static", booty.transform))
                .Set("hitFrame", Off("Hit", booty.transform))
                .Set("_headCollider", Ui.Node("HeadCollider", booty.transform).AddComponent<CircleCollider2D>());
            var letters = new[] { Letter("B", bossWorld.transform), Letter("O", bossWorld.transform), Letter("O", bossWorld.transform) };
            var ai = Ui.Node("BootyAI", bossWorld.transform).AddComponent<MonoStateRunner>();
            ai.gameObject.AddComponent<MonoState>();
            Ui.Node("Attack", ai.transform).AddComponent<MonoState>().duration = 3f;
            StartDialogue preBattle = Dialogue("PreBattleDialogue", bossWorld.transform, "BootyPreBattle");

            events
                .Set("_lumiOfelia1stCutscene", cutscene)
                .Set("_vortexScene", vortex)
                .Set("postLumiOfeliaStartDialogue", Dialogue("PostMemoryDialogue", vortex.transform, "PostLumiOfelia"))
                .Set("_crack", Off("Crack", vortex.transform).AddComponent<SpriteRenderer>())
                .Set("_crackGradient", Off("CrackGradient", vortex.transform).AddComponent<SpriteRenderer>())
                .Set("_floorBreakParticleSystem", Off("FloorBreak", vortex.transform).AddComponent<ParticleSystem>())
                .Set("_fallPlayerProxy", Ui.Node("FallProxy", vortex.transform).transform)
                .Set("_fallTimeline", fallTimeline)
                .Set("smallBooty", smallBooty)
                .Set("stateA", stateA)
                .Set("stateB", stateB)
                .Set("roomOneFloorPoint", Point("Room1Floor", room1.transform, 0f, -5.6f))
                .Set("shurikensAnimator", shurikens)
                .Set("bootyRoot", booty)
                .Set("bossWorldRoot", bossWorld)
                .Set("bootyAIRunner", ai)
                .Set("background", Ui.Node("Background", bossWorld.transform).AddComponent<SpriteRenderer>())
                .Set("bootyHead", head)
                .Set("bootyMouths", new[] { Point("MouthL", booty.transform, -1f, 0f), Point("MouthR", booty.transform, 1f, 0f) })
                .Set("scoreText", scoreText)
                .Set("pimpSuit", Off("PimpSuit", smallBooty.transform))
                .Set("car", car.gameObject)
                .Set("normalDialogueCharacter", bootyCharacter)
                .Set("room1", room1)
                .Set("room2", room2)
                .Set("room1StartDialogue", Dialogue("Room1Dialogue", room1.transform, "BootyRoom1"))
                .Set("room2StartDialogue", Dialogue("Room2Dialogue", room2.transform, "BootyRoom2"))
                .Set("bigBootyLetters", letters)
                .Set("longLaugh", Sound("LongLaugh", 3f))
                .Set("carEnterAudioSource", Sound("CarEnter", 1.5f))
                .Set("carEngineLoopAudioSource", Sound("CarEngine", 2f))
                .Set("carExitAudioSource", Sound("CarExit", 2f))
                .Set("windLoopSFX", Clips.Silent("Wind", 10f))
                .Set("bootyRiser", Clips.Silent("BootyRiser", 15f))
                .Set("endScreen", Ui.Fadeable("EndScreen", root))
                .Set("playerCommands", Ui.Node("PlayerCommands", root).AddComponent<PlayerCommands>());
            events.prebattleDialogueEvent.AddListener(preBattle.RunDialogue);

            BootyVerticalPlatformPhase climb = VerticalPhase(root, bossWorld, booty.transform, events, Dialogue);
            events.Set("_verticalBackground", Off("VerticalBackground", root).transform);

            // What the scene's events call: the commands on every start, the memory at entry 0, the battle start
            // (reset and skip offered, the AI run), the boss reset at entry 4 and the climb at entry 7.
            stage.onStageStarted.AddListener(events.AddAllCommands);
            cutscene.onCutsceneComplete.AddListener(events.PostLumiOfeliaCutscene);
            events.startBattleEvent.AddListener(events.OnBossFightBegins);
            events.startBattleEvent.AddListener(ai.Run);
            stage.onStageStartedEntryIndex = Entries(8);
            stage.onStageStartedEntryIndex[0].AddListener(cutscene.SetupCutscene);
            stage.onStageStartedEntryIndex[4].AddListener(() =>
            {
                cutscene.gameObject.SetActive(false);
                bossWorld.SetActive(true);
                preBattle.RunDialogue();
            });
            stage.onStageStartedEntryIndex[7].AddListener(() =>
            {
                cutscene.gameObject.SetActive(false);
                bossWorld.SetActive(true);
                climb.gameObject.SetActive(true);
                events.AttachVerticalBackgroundToCamera();
                climb.Run();
            });
        }

        /// <summary>The memory montage: its scenes, points and characters, and young Lumi's animators.</summary>
        static LumiOfelia1stCutscene MemoryCutscene(Transform root, StartDialogue dialogue)
        {
            var cutscene = Ui.Node("LumiOfelia1stCutscene", root).AddComponent<LumiOfelia1stCutscene>();
            Transform c = cutscene.transform;
            Ui.Node("MemoryCamera", c).AddComponent<CinemachineVirtualCamera>();
            GameObject lumiRoom = Off("LumiRoom", c);
            GameObject coins = Off("Coins", c);
            GameObject food = Off("Food", c);
            Ui.Node("FoodCamera", food.transform).AddComponent<CinemachineVirtualCamera>();
            GameObject goHome = Off("GoHome", c);
            string[] youngStates = { "stand", "sleep", "wake up", "jump", "Run", "sit", "sit3", "sit4", "readBook", "runHappy", "standEyeShadow" };
            var curve = AnimationCurve.EaseInOut(0, 0, 1, 1);
            Transform coinPrefab = EngineHost.CreatePrefab("MemoryCoin", go => go.AddComponent<SpriteRenderer>()).transform;
            var eaters = new Animator[12];
            for (int i = 0; i < eaters.Length; i++)
            {
                eaters[i] = Ui.Node("Eater" + i, food.transform, typeof(SpriteRenderer)).AddComponent<Animator>();
                eaters[i].transform.localPosition = new Vector3(i - 6f, 0f, 0f);
                eaters[i].runtimeAnimatorController = new RuntimeAnimatorController("Eater", new[] { "sit", "eat1", "eat2", "eat3", "eat4" });
            }
            var people = new SpriteRenderer[2];
            for (int i = 0; i < people.Length; i++)
            {
                people[i] = Ui.Node("Person" + i, goHome.transform).AddComponent<SpriteRenderer>();
                people[i].gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("Person", new[] { "back", "front" });
            }
            var darkCamera = Off("DarkCamera", c).AddComponent<CinemachineVirtualCamera>();
            var door = Ui.Node("Door", lumiRoom.transform).AddComponent<Animator>();
            door.runtimeAnimatorController = new RuntimeAnimatorController("Door", new[] { "idle", "doorOpen" });

            return cutscene
                .Set("_cutsceneDialogue", dialogue)
                .Set("_lumiRoomScene", lumiRoom.transform)
                .Set("_coinCollectionScene", coins.transform)
                .Set("_foodScene", food.transform)
                .Set("_onTheWayHomeScene", goHome.transform)
                .Set("_ofelia", StageNodes.Ofelia(c))
                .Set("_jumpCurve", curve)
                .Set("_repeatingLoopsBackgroundDarkener", Ui.Node("LoopsDarkener", c).AddComponent<SpriteRenderer>())
                .Set("_youngLumiAnimator", new RuntimeAnimatorController("YoungLumi", youngStates))
                .Set("_youngLumiClownNoseAnimator", new RuntimeAnimatorController("YoungLumiClownNose", youngStates))
                .Set("_youngLumiDialogueSprites", new DialogueCharacter.DialogueCharacterData[0])
                .Set("_aboveBedPoint", Point("AboveBed", lumiRoom.transform, -2f, 0f))
                .Set("_outOfBedJumpPoint", Point("OutOfBed", lumiRoom.transform, 1f, -1f))
                .Set("_doorAnimator", door)
                .Set("_hugObject", Off("Hug", lumiRoom.transform))
                .Set("homeFullVirtualCamera", Ui.Node("HomeFull", lumiRoom.transform).AddComponent<CinemachineVirtualCamera>())
                .Set("homeZoomVirtualCamera", Off("HomeZoom", lumiRoom.transform).AddComponent<CinemachineVirtualCamera>())
                .Set("lumiRoomDarkener", Ui.Node("RoomDarkener", lumiRoom.transform, typeof(SpriteRenderer)))
                .Set("_coinSceneLumiPoints", new[]
                {
                    Point("Coin0", coins.transform, -6f, 0f), Point("Coin1", coins.transform, -3f, 0f), Point("Coin2", coins.transform, 0f, 0f),
                    Point("Coin3", coins.transform, 3f, 0f), Point("Coin4", coins.transform, 5f, 0f)
                })
                .Set("_rockSpawnerRenderers", new[] { Ui.Node("Rock0", coins.transform).AddComponent<SpriteRenderer>(), Ui.Node("Rock1", coins.transform).AddComponent<SpriteRenderer>() })
                .Set("_rockSpawnerPoints", new[] { Point("RockPoint0", coins.transform, -5f, 2f), Point("RockPoint1", coins.transform, 1f, 2f) })
                .Set("_coinPrefab", coinPrefab)
                .Set("_coinAnimationCurve", curve)
                .Set("_coinSceneVirtualCamera", Ui.Node("CoinCamera", coins.transform).AddComponent<CinemachineVirtualCamera>())
                .Set("_snowmanRock", Ui.Node("SnowmanRock", coins.transform).transform)
                .Set("_snowmanRockFallAnimationCurve", curve)
                .Set("_foodSceneLumiSpawnPoint", Point("FoodLumi", food.transform, -1f, 0f))
                .Set("_foodSceneOfeliaSpawnPoint", Point("FoodOfelia", food.transform, 1f, 0f))
                .Set("_eatingPeopleAnimators", eaters)
                .Set("_foodToThrowPrefab", EngineHost.CreatePrefab("Food", go => go.AddComponent<SpriteRenderer>()).transform)
                .Set("_foodThrowAnimationCurve", curve)
                .Set("_foodParticleSystemPrefab", EngineHost.CreatePrefab("FoodSplash", go => go.AddComponent<ParticleSystem>()).GetComponent<ParticleSystem>())
                .Set("_centerTable", Ui.Node("CenterTable", food.transform).AddComponent<SpriteRenderer>())
                .Set("_goHomeSpawnPoints", new[] { Point("Home0", goHome.transform, -6f, 0f), Point("Home1", goHome.transform, 2f, 0f) })
                .Set("_goHomeUndergroundPeople", people)
                .Set("_shortHugObject", Off("ShortHug", goHome.transform))
                .Set("_darkSceneVirtualCamera", darkCamera)
                .Set("_darkSceneText", Off("DarkText", c))
                .Set("_undergroundMusic", Clips.Silent("Underground", 120f))
                .Set("_ofeliaIntroMusic", Clips.Silent("OfeliaIntro", 10f))
                .Set("_ofeliaLoopMusic", Clips.Silent("OfeliaLoop", 60f));
        }

        /// <summary>The climb: floor sets with their prefabs, the rising boss and what moves with the stage.</summary>
        static BootyVerticalPlatformPhase VerticalPhase(Transform root, GameObject bossWorld, Transform booty, BootyDialogueEvents events,
            System.Func<string, Transform, string, StartDialogue> dialogue)
        {
            var climb = Off("VerticalPhase", root).AddComponent<BootyVerticalPlatformPhase>();
            BootyVerticalPhaseFloor floorPrefab = EngineHost.CreatePrefab("Floor", go =>
            {
                go.AddComponent<SpriteRenderer>();
                go.AddComponent<BoxCollider2D>();
                go.AddComponent<Platform>();
                go.AddComponent<BootyVerticalPhaseFloor>().Set("bounds", new[] { Ui.Node("Left", go.transform).transform, Ui.Node("Right", go.transform).transform });
                go.AddComponent<SetSpawnPointCommand>().spawnPoint = go.transform;
            }).GetComponent<BootyVerticalPhaseFloor>();
            BootyVerticalFloorSet FloorSet(string name, float bootySpeed, float stageSpeed)
            {
                var set = Ui.Node(name, climb.transform).AddComponent<BootyVerticalFloorSet>();
                set.bootyMoveSpeedPerFixedUpdate = bootySpeed;
                set.stageMoveSpeedPerFixedUpdate = stageSpeed;
                set.useRandomDistancing = true;
                set.floorsToSpawn = new[]
                {
                    new BootyVerticalFloorSet.FloorSpawnData { floorPrefab = floorPrefab, heightFromPreviousFloor = 2.5f, width = 4f, maximumXDistanceBetweenFloors = 4f }
                };
                return set;
            }

            GameObject finalCutscene = Off("FinalCutscene", root);
            dialogue("FinalDialogue", finalCutscene.transform, "BootyDefeated");
            var cameraCollider = Ui.Node("CameraCollider", climb.transform).transform;
            var endBattle = Ui.Node("EndBattle", climb.transform).AddComponent<MonoEvent>();
            climb.settings = new BootyVerticalPlatformPhase.SettingsData
            {
                floorSets = new[] { FloorSet("Climb", 0.02f, 0.015f), FloorSet("Faster", 0.03f, 0.02f), FloorSet("Top", 0.03f, 0.02f) }
            };
            return climb
                .Set("_booty", booty)
                .Set("_bottomOfStage", Point("BottomOfStage", climb.transform, 0f, -6f))
                .Set("_objectsToMoveAtStageSpeed", new[] { cameraCollider })
                .Set("_background", Ui.Node("ClimbBackground", climb.transform).AddComponent<SpriteRenderer>())
                .Set("_deathFloor", Ui.Node("DeathFloor", climb.transform).transform)
                .Set("_cameraCollider", cameraCollider)
                .Set("_whiteScreenPrefab", EngineHost.CreatePrefab("WhiteScreen", go => go.AddComponent<SpriteRenderer>()).transform)
                .Set("_finalCutscene", finalCutscene)
                .Set("_playerCommands", events.playerCommands)
                .Set("_endBattleEventInvoker", endBattle)
                .Set("numberOfFloorsBeforeSpawnIsSet", 2);
        }

        static TextMeshPro Letter(string text, Transform parent)
        {
            var letter = Off("Letter" + text, parent).AddComponent<TextMeshPro>();
            letter.text = text;
            letter.gameObject.AddComponent<Vibrator>();
            return letter;
        }
    }
}

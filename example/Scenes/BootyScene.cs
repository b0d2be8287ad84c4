/*
 * Builds the Booty stage in code: one stage root, with the memory cutscene, the vortex, both
 * rooms, the boss world and the climb laid under it, each by its own helper. The parts are handed
 * to the dialogue-events component and to the cutscene, head, climb and other components through
 * chained Set calls. Control then runs through events: the stage's start and entry-index events,
 * the dialogue events, and the fight's damage and death callbacks. The last of these records entry
 * 7 and then runs the same StartClimb that entry 7 runs. So a defeated boss and a restart at entry
 * 7 both lead into the climb.
 */
using Cinemachine;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using static Example.StageNodes;

namespace Example
{
    /// <summary>
    /// Stage 5, chapter 2: the first Lumi and Ofelia memory (set up and run when the stage starts at entry 0), the
    /// floor breaking into the vortex, Booty's two rooms with the score counter, the boss world with its entrance
    /// and the fight, the vertical climb (entry 7: the boss skip, or Booty beaten) and the car exit. The stage's commands are
    /// added when the stage starts; entry 4 (the boss reset) opens the boss world at its pre-battle talk.
    /// </summary>
    public static class BootyScene
    {
        public const string Name = "Booty";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            // The events component sits one level below the stage root, so its parent is the
            // object that carries Stage and the camera.
            var events = StageScene.Root<BootyDialogueEvents>("Booty", false);
            Transform root = events.transform.parent;
            var stage = root.GetComponent<Stage>();
            StageScene.Camera(root);

            // Each node name passed to the Dialogue helper below appears in this list, and every
            // StartDialogue in the stage shares this one program.
            YarnProgram program = DialogueData.Placeholder("Booty", "LumiOfelia1st", "PostLumiOfelia", "BootyRoom1", "BootyRoom2",
                "BootyPreBattle", "BootyDefeated");
            StartDialogue Dialogue(string name, Transform parent, string node) => StageNodes.Dialogue(name, parent, program, node);

            LumiOfelia1stCutscene cutscene = MemoryCutscene(root, Dialogue("MemoryDialogue", root, "LumiOfelia1st"));

            // The vortex the floor breaks into, and Booty's first room below it.
            GameObject vortex = Off("VortexScene", root);
            Ui.Node("FallCamera", vortex.transform).AddComponent<CinemachineVirtualCamera>();
            var fallTimeline = Ui.Node("FallTimeline", vortex.transform).AddComponent<PlayableDirector>();
            // The fall timeline is left disabled at build time; the events component gets it
            // through _fallTimeline.
            fallTimeline.enabled = false;
            GameObject room1 = Off("Room1", root);
            Ui.Node("Room1Camera", room1.transform).AddComponent<CinemachineVirtualCamera>();
            // Ui.Node adds the BoxCollider2D itself, so the next line only fetches it to make it a
            // trigger; entering it calls TransitionToRoom2.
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
            // Small Booty's dialogue character has no sprite data at all, only its name.
            bootyCharacter.spritesData = new DialogueCharacter.DialogueCharacterData[0];
            var shurikens = Off("Shurikens", room2.transform).AddComponent<Animator>();
            // The animator controller is made from its state names alone, the shuriken enter and
            // attack states.
            shurikens.runtimeAnimatorController = new RuntimeAnimatorController("Shurikens", new[] { "Patron shurikens enter", "Patron shurikens attack" });
            var scoreText = Ui.Node("ScoreText", room2.transform).AddComponent<TextMeshPro>();
            var car = Off("Car", room2.transform).AddComponent<Animator>();
            car.enabled = false;
            // Each room-two sound is made by Desktop4Scene.Sound under room2, with its length in
            // seconds.
            PlaySoundMonoCommand Sound(string name, float seconds) => Desktop4Scene.Sound(name, room2.transform, seconds);

            // The boss world, hidden until the entrance.
            GameObject bossWorld = Off("BossWorld", root);
            GameObject booty = Ui.Node("BootyBoss", bossWorld.transform, typeof(SpriteRenderer));
            booty.AddComponent<Entity>();
            // Six lives. Fight halves this base value to choose when phase two begins (6 / 2 = 3
            // lives left).
            Damageable health = Health(booty, 6);
            // The mouths and the bite warning come back through out parameters: the mouths are
            // also handed to the events component, and the warning is passed on to Fight.
            BootyHead head = Head(booty.transform, health, out Transform[] mouths, out WarningIndicator biteWarning);
            // Three letters, B, O and O, each made by Letter.
            var letters = new[] { Letter("B", bossWorld.transform), Letter("O", bossWorld.transform), Letter("O", bossWorld.transform) };
            var ai = Ui.Node("BootyAI", bossWorld.transform).AddComponent<MonoStateRunner>();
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
                .Set("bootyMouths", mouths)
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
            // The events component's pre-battle event runs the same pre-battle dialogue that entry
            // 4 runs.
            events.prebattleDialogueEvent.AddListener(preBattle.RunDialogue);

            // One lace prefab feeds both the fight's spawners and the two spawners on every climb
            // floor.
            Lace lace = LacePrefab();
            BootyVerticalPlatformPhase climb = VerticalPhase(root, bossWorld, booty.transform, events, Dialogue, lace);
            events.Set("_verticalBackground", Off("VerticalBackground", root).transform);
            // Called in two places: from entry 7 at stage start, and three seconds after Booty's
            // health reaches zero. Both leave the cutscene hidden and the boss world and climb
            // shown before the climb runs.
            void StartClimb()
            {
                cutscene.gameObject.SetActive(false);
                bossWorld.SetActive(true);
                climb.gameObject.SetActive(true);
                events.AttachVerticalBackgroundToCamera();
                // Booty is put back at the bottom and comes up out of the rising lava.
                climb.ResetBootyPosition();
                climb.PlayLavaRiseSFX();
                climb.PlayBootyLavaAppearSFX();
                climb.Run();
            }
            // The fight is wired after the climb exists, because its death handler calls
            // StartClimb.
            Fight(ai, booty.transform, head, biteWarning, health, lace, StartClimb);

            // What the scene's events call: the commands on every start, the memory at entry 0, the battle start
            // (reset and skip offered, the AI run, the master achievement in reach, Lumi's spawn point), the boss reset at
            // entry 4 and the climb at entry 7.
            stage.onStageStarted.AddListener(events.AddAllCommands);
            cutscene.onCutsceneComplete.AddListener(events.PostLumiOfeliaCutscene);
            events.startBattleEvent.AddListener(events.OnBossFightBegins);
            // Listeners run in the order they are added: OnBossFightBegins first, then the AI, the
            // achievement flag and Lumi's spawn point.
            events.startBattleEvent.AddListener(ai.Run);
            events.startBattleEvent.AddListener(() => stage.isEligibleForMasterAchievement = true);
            // The spawn point sits at (-6, -4) in the boss world, and its spawnPoint is its own
            // transform.
            var battleSpawn = Point("BattleSpawnPoint", bossWorld.transform, -6f, -4f).gameObject.AddComponent<SetSpawnPointCommand>();
            battleSpawn.spawnPoint = battleSpawn.transform;
            events.startBattleEvent.AddListener(battleSpawn.SetSpawnPoint);
            // Entries(8) is indexed up to 7 below; entries without a listener add nothing at stage
            // start.
            stage.onStageStartedEntryIndex = Entries(8);
            stage.onStageStartedEntryIndex[0].AddListener(cutscene.SetupCutscene);
            // Entry 4 skips the memory, shows the boss world and goes straight to the pre-battle
            // talk.
            stage.onStageStartedEntryIndex[4].AddListener(() =>
            {
                cutscene.gameObject.SetActive(false);
                bossWorld.SetActive(true);
                preBattle.RunDialogue();
            });
            stage.onStageStartedEntryIndex[7].AddListener(StartClimb);
        }

        /// <summary>The memory montage: its scenes, points and characters, and young Lumi's animators.</summary>
        static LumiOfelia1stCutscene MemoryCutscene(Transform root, StartDialogue dialogue)
        {
            // Every scene of the montage is a child of the cutscene's own object.
            var cutscene = Ui.Node("LumiOfelia1stCutscene", root).AddComponent<LumiOfelia1stCutscene>();
            Transform c = cutscene.transform;
            Ui.Node("MemoryCamera", c).AddComponent<CinemachineVirtualCamera>();
            GameObject lumiRoom = Off("LumiRoom", c);
            GameObject coins = Off("Coins", c);
            GameObject food = Off("Food", c);
            Ui.Node("FoodCamera", food.transform).AddComponent<CinemachineVirtualCamera>();
            GameObject goHome = Off("GoHome", c);
            // Both of young Lumi's controllers, with and without the clown nose, are built from
            // this one list of state names.
            string[] youngStates = { "stand", "sleep", "wake up", "jump", "Run", "sit", "sit3", "sit4", "readBook", "runHappy", "standEyeShadow" };
            // This single ease-in-out curve serves the jump, the coins, the snowman rock's fall
            // and the food throw.
            var curve = AnimationCurve.EaseInOut(0, 0, 1, 1);
            Transform coinPrefab = EngineHost.CreatePrefab("MemoryCoin", go => go.AddComponent<SpriteRenderer>()).transform;
            var eaters = new Animator[12];
            for (int i = 0; i < eaters.Length; i++)
            {
                eaters[i] = Ui.Node("Eater" + i, food.transform, typeof(SpriteRenderer)).AddComponent<Animator>();
                // The twelve eaters sit one unit apart: i = 0 puts the first at x = -6 and i = 11
                // puts the last at x = 5.
                eaters[i].transform.localPosition = new Vector3(i - 6f, 0f, 0f);
                eaters[i].runtimeAnimatorController = new RuntimeAnimatorController("Eater", new[] { "sit", "eat1", "eat2", "eat3", "eat4" });
            }
            var people = new SpriteRenderer[2];
            for (int i = 0; i < people.Length; i++)
            {
                people[i] = Ui.Node("Person" + i, goHome.transform).AddComponent<SpriteRenderer>();
                // Each of the two people gets an animator with back and front states.
                people[i].gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("Person", new[] { "back", "front" });
            }
            var darkCamera = Off("DarkCamera", c).AddComponent<CinemachineVirtualCamera>();
            var door = Ui.Node("Door", lumiRoom.transform).AddComponent<Animator>();
            door.runtimeAnimatorController = new RuntimeAnimatorController("Door", new[] { "idle", "doorOpen" });

            // The chained Set calls return the cutscene, so Build receives the configured
            // component.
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

        /// <summary>
        /// The climb: floor sets with their prefabs (each floor with a lace spawner at either side), the rising boss, the
        /// death floor and camera collider that move with the stage, and the triggers that raise the set as Lumi climbs
        /// (below the top, Booty surges ahead and sends a flying minion down at either side). The battle's end kills the
        /// minions left.
        /// </summary>
        static BootyVerticalPlatformPhase VerticalPhase(Transform root, GameObject bossWorld, Transform booty, BootyDialogueEvents events,
            System.Func<string, Transform, string, StartDialogue> dialogue, Lace lace)
        {
            // The climb component is made on its own object under the stage root, apart from the
            // boss world.
            var climb = Off("VerticalPhase", root).AddComponent<BootyVerticalPlatformPhase>();
            // Every floor prefab carries a Platform, Left and Right bounds, one-lace spawners at x
            // = -9 and x = 9, and a spawn-point command aimed at the floor itself.
            BootyVerticalPhaseFloor floorPrefab = EngineHost.CreatePrefab("Floor", go =>
            {
                go.AddComponent<SpriteRenderer>();
                go.AddComponent<BoxCollider2D>();
                go.AddComponent<Platform>();
                go.AddComponent<BootyVerticalPhaseFloor>().Set("bounds", new[] { Ui.Node("Left", go.transform).transform, Ui.Node("Right", go.transform).transform })
                    .Set("laceSpawners", new[] { Laces("LaceSpawnerL", go.transform, -9f, 0f, 1, lace), Laces("LaceSpawnerR", go.transform, 9f, 0f, 1, lace) });
                go.AddComponent<SetSpawnPointCommand>().spawnPoint = go.transform;
            }).GetComponent<BootyVerticalPhaseFloor>();
            // All three sets spawn the same floor, each 2.5 above the last, 4 wide, at most 4
            // apart in x and randomly spaced. They differ only in speeds per fixed update and
            // floors per attack.
            BootyVerticalFloorSet FloorSet(string name, float bootySpeed, float stageSpeed, int floorsPerAttack)
            {
                var set = Ui.Node(name, climb.transform).AddComponent<BootyVerticalFloorSet>();
                set.bootyMoveSpeedPerFixedUpdate = bootySpeed;
                set.stageMoveSpeedPerFixedUpdate = stageSpeed;
                set.floorsPerAttack = floorsPerAttack;
                set.useRandomDistancing = true;
                set.floorsToSpawn = new[]
                {
                    new BootyVerticalFloorSet.FloorSpawnData { floorPrefab = floorPrefab, heightFromPreviousFloor = 2.5f, width = 4f, maximumXDistanceBetweenFloors = 4f }
                };
                return set;
            }

            GameObject finalCutscene = Off("FinalCutscene", root);
            // The defeat dialogue is created under the final cutscene object.
            dialogue("FinalDialogue", finalCutscene.transform, "BootyDefeated");
            var cameraCollider = Ui.Node("CameraCollider", climb.transform).transform;
            var endBattle = Ui.Node("EndBattle", climb.transform).AddComponent<MonoEvent>();
            // Invoking the end-battle event removes every flying minion still alive.
            endBattle.eventToInvoke.AddListener(climb.DestroyAllMinions);
            GameObject flyer = MinionPrefab("BootyFlyingMinion", BootyMinion.Behaviour.flyToTarget);
            Instantiator FlyerSpawn(string name, float x)
            {
                var spawner = Point(name, climb.transform, x, 0f).gameObject.AddComponent<Instantiator>();
                spawner.objectPrefab = flyer;
                return spawner;
            }
            // One flyer prefab is shared by two spawners, at x = -6 and x = 6 on the climb.
            var flyerSpawns = new[] { FlyerSpawn("FlyingMinionSpawnL", -6f), FlyerSpawn("FlyingMinionSpawnR", 6f) };
            // Set 0, Climb: Booty 0.02, stage 0.015, floors per attack 0. Set 1, Faster: 0.03,
            // 0.02 and 3. Set 2, Top: 0.03, 0.02 and 0.
            climb.settings = new BootyVerticalPlatformPhase.SettingsData
            {
                floorSets = new[] { FloorSet("Climb", 0.02f, 0.015f, 0), FloorSet("Faster", 0.03f, 0.02f, 3), FloorSet("Top", 0.03f, 0.02f, 0) }
            };
            // Below the screen: floors leaving it go, minions and Lumi touching it die.
            PlayerHitter deathFloor = Hazard("DeathFloor", climb.transform, null);
            deathFloor.transform.localPosition = new Vector3(0f, -9f, 0f);
            deathFloor.GetComponent<BoxCollider2D>().size = new Vector2(30f, 2f);
            deathFloor.gameObject.AddComponent<BootyDeathfloor>();
            // With three sets the loop makes two triggers, at y = 30 (set 1) and y = 60 (set 2);
            // set 0 is where the climb starts.
            for (int i = 1; i < climb.settings.floorSets.Length; i++)
            {
                // This copy is needed because the lambdas capture variables: they would all share
                // the loop counter i and read 3 after the loop, an index past the last set.
                int set = i;
                var trigger = Point("SetTrigger" + i, climb.transform, 0f, 30f * i).gameObject.AddComponent<CollisionTriggerWithPlayer>();
                var area = trigger.gameObject.AddComponent<BoxCollider2D>();
                area.isTrigger = true;
                area.size = new Vector2(30f, 1f);
                // Firing only once keeps a second crossing from boosting Booty again or spawning
                // more flyers.
                trigger.invokeOnce = true;
                trigger.onTriggerEnter.AddListener(_ => climb.currentSetIndex = set);
                // The top set's trigger only switches the set index, with no boost and no flyers.
                if (set == climb.settings.floorSets.Length - 1) continue;
                trigger.onTriggerEnter.AddListener(_ => climb.BoostBootySpeed());
                foreach (Instantiator spawner in flyerSpawns) trigger.onTriggerEnter.AddListener(_ => climb.SpawnFlyingEnemy(spawner));
            }
            // The camera collider and death floor are moved at stage speed. A floor's spawn point
            // is used only after two floors, as numberOfFloorsBeforeSpawnIsSet is 2.
            return Clips.FillUnset(climb
                .Set("_booty", booty)
                .Set("_bottomOfStage", Point("BottomOfStage", climb.transform, 0f, -6f))
                .Set("_objectsToMoveAtStageSpeed", new[] { cameraCollider, deathFloor.transform })
                .Set("_background", Ui.Node("ClimbBackground", climb.transform).AddComponent<SpriteRenderer>())
                .Set("_deathFloor", deathFloor.transform)
                .Set("_cameraCollider", cameraCollider)
                .Set("_whiteScreenPrefab", EngineHost.CreatePrefab("WhiteScreen", go => go.AddComponent<SpriteRenderer>()).transform)
                .Set("_finalCutscene", finalCutscene)
                .Set("_playerCommands", events.playerCommands)
                .Set("_endBattleEventInvoker", endBattle)
                .Set("numberOfFloorsBeforeSpawnIsSet", 2));
        }

        /// <summary>
        /// Booty's head: faces, jaws and hurtbox on the body that lunges, the bite's damager and its warning. A hit costs
        /// Booty a life before the head turns to static, so the last one leaves the head unhittable.
        /// </summary>
        static BootyHead Head(Transform booty, Damageable health, out Transform[] mouths, out WarningIndicator biteWarning)
        {
            var head = Ui.Node("Head", booty).AddComponent<BootyHead>();
            // MoveOnLine is given a line end one unit along x.
            head.gameObject.AddComponent<MoveOnLine>().lineEnd = new Vector3(1f, 0f, 0f);
            // The main body sits two above the head, and the mouths, bite damager, hurtbox and
            // faces all hang from it.
            Transform body = Point("MainBody", head.transform, 0f, 2f);
            mouths = new[] { Point("MouthL", body, -1f, 0f), Point("MouthR", body, 1f, 0f) };
            // The warning is moved onto the body, and destroyOnComplete is off because the Bite
            // state activates the same indicator on every bite.
            biteWarning = Warning("BiteWarning", head.transform, 0.5f, 0.5f, 1f);
            biteWarning.transform.localPosition = body.localPosition;
            biteWarning.destroyOnComplete = false;
            // The bite damager belongs to Booty's entity and starts inactive.
            PlayerHitter bite = Hazard("Bite", body, health.entity);
            bite.gameObject.SetActive(false);
            var hurtbox = Ui.Node("HeadCollider", body).AddComponent<CircleCollider2D>();
            hurtbox.isTrigger = true;
            var hittable = hurtbox.gameObject.AddComponent<Hittable>();
            // Each hit deals a default DamageData to Booty's health first, then toggles the head.
            hittable.onHit.AddListener(() => health.ReceiveDamage(new DamageData()));
            hittable.onHit.AddListener(head.ToggleUnhittable);
            return head.Set("mouths", mouths).Set("_biteAttackWarningIndicator", biteWarning).Set("biteAnticipationHeadHeight", 3f)
                .Set("mainBody", body).Set("bitePlayerDamager", bite).Set("_headCollider", hurtbox)
                .Set("normalFrames", new[] { Ui.Node("Face0", body), Off("Face1", body) })
                .Set("staticFrame", Off("Static", body))
                .Set("hitFrame", Off("Hit", body));
        }

        /// <summary>
        /// The fight: wings, the eyes on Booty's neck, the boot arm, lace and minion spawners, and the AI whose states use
        /// them. The first phase loops bite, laces and eyes; at half health the wings spread, the boot arm comes out and
        /// minions join; beaten, the AI stops, his eyes and arm fall off, the climb becomes the session's entry and starts.
        /// </summary>
        static void Fight(MonoStateRunner ai, Transform booty, BootyHead head, WarningIndicator biteWarning, Damageable health, Lace lace, System.Action startClimb)
        {
            // The wings sit at x = -4 and x = 4, one unit up.
            var wings = new[] { Wing("WingL", booty, -4f), Wing("WingR", booty, 4f) };
            var neck = Ui.Node("NeckEyes", booty).AddComponent<BootyNeckEyes>();
            neck.onMoveSoundEffect = Clips.Silent("EyeMove", 0.5f);
            // One blink factory is shared by all four eyes.
            EntityVisualEffectFactory blink = Blink("EyeBlink", neck.transform);
            neck.eyes = new BootyEye[4];
            for (int i = 0; i < neck.eyes.Length; i++) neck.eyes[i] = Eye(i, neck.transform, blink);
            var arm = Off("BootArm", booty).AddComponent<BootyBootArm>();
            arm.transform.localPosition = new Vector3(5f, -2f, 0f);
            // The boot arm starts at (5, -2) beside Booty and its rotator turns at 60 degrees per
            // second.
            arm.gameObject.AddComponent<CarousleRotator>().degreesPerSecond = 60f;
            Hazard("Boot", arm.transform, health.entity);
            // The fight's lace spawners sit at (-6, 6) and (6, 6) and fire three laces each,
            // unlike the single lace per climb floor spawner.
            var laces = new[] { Laces("LaceSpawnerL", booty, -6f, 6f, 3, lace), Laces("LaceSpawnerR", booty, 6f, 6f, 3, lace) };
            GameObject minion = MinionPrefab("BootyMinion", BootyMinion.Behaviour.walkToTarget);
            var minions = new[] { Minions("MinionSpawnerL", booty, -8f, minion), Minions("MinionSpawnerR", booty, 8f, minion) };

            // The root state is on the AI object itself. Its currentSequenceStartingPoint is
            // switched to phase two once health reaches half.
            var root = ai.gameObject.AddComponent<MonoState>();
            MonoState phase1 = State("Phase1", ai.transform, 0f, null);
            // Phase two's entry action spreads both wings and brings out the boot arm.
            MonoState phase2 = State("Phase2", ai.transform, 0f, () =>
            {
                foreach (BootyWing wing in wings) wing.Appear();
                arm.gameObject.SetActive(true);
            });
            void Attacks(Transform phase)
            {
                // The bite warning is activated for the same 7 passed to its State.
                State("Bite", phase, 7f, () =>
                {
                    biteWarning.ActivateWarning(7f);
                    head.BiteAttack();
                });
                // Laces, with 4 passed to its State, fires both fight spawners from their local
                // spawn data.
                State("Laces", phase, 4f, () => { foreach (LaceSpawner spawner in laces) spawner.SpawnUsingLocalData(); });
                // Eyes, with 5, has an entry and an exit action: the neck comes to the front with
                // every eye open, then goes back with every eye closed.
                State("Eyes", phase, 5f, () =>
                {
                    neck.GoFront();
                    foreach (BootyEye eye in neck.eyes) eye.Open();
                }, () =>
                {
                    neck.GoBack();
                    foreach (BootyEye eye in neck.eyes) eye.Close();
                });
            }
            Attacks(phase1.transform);
            // Minions is added before the three attacks, so it is phase two's first child; phase
            // one has the attacks alone.
            State("Minions", phase2.transform, 3f, () => { foreach (Instantiator spawner in minions) spawner.InstantiateObject(); });
            Attacks(phase2.transform);

            // Integer division: 6 lives give 3, and 5 would give 2. The check is an equality, so
            // the switch to phase two happens when health lands exactly on this value after a hit.
            int half = health.healthStat.baseValue / 2;
            health.onDamaageReceived.AddListener((_, _) => { if (health.healthStat.finalValue == half) root.currentSequenceStartingPoint = phase2; });
            // The climb-entry setter sits on the AI object with entry index 7, the entry that runs
            // StartClimb.
            var climbEntry = ai.gameObject.AddComponent<SetStageEntryIndexBehavior>();
            climbEntry.entryIndex = 7;
            // On defeat the steps run in order: the AI stops, the head can no longer be hit, each
            // eye falls by its index, the arm falls apart and tracked minions despawn. Entry 7 is
            // then recorded, and the climb starts after a 3-second tween. That tween is linked to
            // the AI object, so DOTween kills it if the object is destroyed first.
            health.onHealthReachedZero.AddListener((_, _) =>
            {
                ai.Stop();
                head.canHeadBeHit = false;
                for (int i = 0; i < neck.eyes.Length; i++) neck.eyes[i].FallOff(i);
                arm.Fallapart(1);
                foreach (Instantiator spawner in minions) spawner.DespawnAllTrackedObjects();
                climbEntry.SetStageEntryIndex();
                DOTween.Sequence().AppendInterval(3f).AppendCallback(() => startClimb()).SetLink(ai.gameObject);
            });
        }

        /// <summary>Lives of Booty or a minion: a Damageable over a Stat, for the Entity already on the object.</summary>
        static Damageable Health(GameObject go, int lives)
        {
            // The health stat is a child node whose base value is the lives count.
            var stat = Ui.Node("Health", go.transform).AddComponent<Stat>();
            stat.baseValue = lives;
            var health = go.AddComponent<Damageable>();
            // The Entity must already be on the object. Booty and the minion prefab both add
            // theirs before calling this.
            health.entity = go.GetComponent<Entity>();
            health.healthStat = stat;
            return health;
        }

        /// <summary>A trigger that hurts Lumi.</summary>
        static PlayerHitter Hazard(string name, Transform parent, Entity entity)
        {
            var area = Ui.Node(name, parent).AddComponent<BoxCollider2D>();
            area.isTrigger = true;
            var hitter = area.gameObject.AddComponent<PlayerHitter>();
            // The entity may be null, as it is for the death floor and the lace's hitter.
            hitter.entity = entity;
            return hitter;
        }

        /// <summary>A warning strip pointing down from its object: its zone, overlay and timing ring.</summary>
        static WarningIndicator Warning(string name, Transform parent, float enter, float wait, float ring)
        {
            var warning = Ui.Node(name, parent).AddComponent<WarningIndicator>();
            warning.warningEnterTime = enter;
            warning.waitTimeBeforeRingAppears = wait;
            warning.ringWarningTime = ring;
            // Every warning has a ring of x size 1 and a linear ring curve; only the three timings
            // vary.
            warning.warningRingXSize = 1f;
            SpriteRenderer Zone(string zone) => Ui.Node(zone, warning.transform).AddComponent<SpriteRenderer>();
            return warning.Set("_warningZone", Zone("Zone")).Set("_overWarningZone", Zone("OverZone")).Set("_timingRing", Zone("TimingRing"))
                .Set("_warningRingCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
        }

        /// <summary>A blink run on an entity's renderers; each blink goes after a second.</summary>
        static EntityVisualEffectFactory Blink(string name, Transform parent)
        {
            var factory = Ui.Node(name, parent).AddComponent<EntityVisualEffectFactory>();
            factory.effectTargets = EntityVisualEffectFactory.EffectTargets.allRenderers;
            // Each blink effect is a prefab carrying SelfDestruct next to the effect itself.
            factory.effectPrefab = EngineHost.CreatePrefab("BlinkEffect", go =>
            {
                go.AddComponent<SelfDestruct>();
                go.AddComponent<EntityVisualEffect>();
            }).GetComponent<EntityVisualEffect>();
            return factory;
        }

        static BootyWing Wing(string name, Transform booty, float x)
        {
            var wing = Point(name, booty, x, 1f).gameObject.AddComponent<BootyWing>();
            // A single ease-in-out curve is used both for the stretch and for after it.
            var curve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            return wing.Set("_spriteRenderer", wing.gameObject.AddComponent<SpriteRenderer>()).Set("stretchCurve", curve).Set("afterStretchCurve", curve)
                .Set("particleSystem", Off("Feathers", wing.transform).AddComponent<ParticleSystem>());
        }

        /// <summary>An eye on Booty's neck, swaying: open, Lumi can strike its iris and bounce off; closed, she passes it.</summary>
        static BootyEye Eye(int index, Transform neck, EntityVisualEffectFactory blink)
        {
            // Eyes alternate sides and step down the neck: eye 0 at (-1, -1), eye 1 at (1, -2),
            // eye 2 at (-1, -3) and eye 3 at (1, -4).
            var eye = Point("Eye" + index, neck, index % 2 == 0 ? -1f : 1f, -1f - index).gameObject.AddComponent<BootyEye>();
            eye.gameObject.AddComponent<Entity>();
            eye.gameObject.AddComponent<MoveOnLine>().lineEnd = new Vector3(0f, 0.3f, 0f);
            var iris = Ui.Node("HittableIris", eye.transform, typeof(SpriteRenderer)).AddComponent<CircleCollider2D>();
            iris.isTrigger = true;
            // The iris is a trigger whose Hittable has attackable set to false.
            iris.gameObject.AddComponent<Hittable>().attackable = false;
            eye.moveBlinkFactory = blink;
            return eye.Set("_hittableIris", iris.GetComponent<SpriteRenderer>())
                .Set("_passableIris", Off("PassableIris", eye.transform).AddComponent<SpriteRenderer>())
                .Set("_neckLaces", new[] { Ui.Node("NeckLace", eye.transform).AddComponent<SpriteRenderer>() })
                .Set("hitGroundSound", Desktop4Scene.Sound("HitGround" + index, eye.transform, 0.5f))
                .Set("_originalScale", 1f)
                .Set("_closedScale", 0.1f);
        }

        /// <summary>The lace: its warning, the lace and its plastic tip (which retract), the trigger that hurts and the hit particles.</summary>
        static Lace LacePrefab() => EngineHost.CreatePrefab("Lace", go =>
        {
            var lace = go.AddComponent<Lace>();
            // Each lace is 0.5 wide, its warning uses 0.3, 0.2 and 0.5 as its timings, and its
            // hitter has no entity.
            lace.xSize = 0.5f;
            Transform body = Ui.Node("LaceBody", go.transform).transform;
            lace.Set("_warningIndicator", Warning("Warning", go.transform, 0.3f, 0.2f, 0.5f))
                .Set("_laceSpriteRenderer", Ui.Node("Lace", body).AddComponent<SpriteRenderer>())
                .Set("_lacePlastic", Ui.Node("Plastic", Ui.Node("PlasticRoot", body).transform).AddComponent<SpriteRenderer>())
                .Set("playerHitterTrigger", Hazard("Hitter", body, null).GetComponent<Collider2D>())
                .Set("hitParticles", Off("HitParticles", go.transform).AddComponent<ParticleSystem>());
        }).GetComponent<Lace>();

        /// <summary>Shoots <paramref name="amount"/> laces at Lumi from about its point.</summary>
        static LaceSpawner Laces(string name, Transform parent, float x, float y, int amount, Lace lace) =>
            Point(name, parent, x, y).gameObject.AddComponent<LaceSpawner>()
                .Set("data", new LaceSpawner.SpawnData { amount = amount, timePerSpawn = 0.3f, spawnRadius = 1f, aimAtPlayer = true })
                .Set("_lacePrefab", lace);

        /// <summary>
        /// A minion hops (or flies) to Lumi and jumps at her; struck, or landed from its jump, it dies and goes. A flyer
        /// heads for three above her, so its jump swoops down through her once it is that close.
        /// </summary>
        static GameObject MinionPrefab(string name, BootyMinion.Behaviour behaviour) => EngineHost.CreatePrefab(name, go =>
        {
            var entity = go.AddComponent<Entity>();
            go.AddComponent<SpriteRenderer>();
            // The minion's own trigger collider both hurts Lumi through its PlayerHitter and
            // carries its Hittable.
            go.AddComponent<BoxCollider2D>().isTrigger = true;
            go.AddComponent<PlayerHitter>().entity = entity;
            Damageable health = Health(go, 1);
            go.AddComponent<Despawner>().entity = entity;
            // The minion has one life. Reaching zero despawns whichever object died, and both a
            // strike and a completed jump force that death.
            health.onHealthReachedZero.AddListener((dead, _) => dead.GetComponent<Despawner>().Despawn());
            go.AddComponent<Hittable>().onHit.AddListener(health.ForceDeath);
            var minion = go.AddComponent<BootyMinion>();
            minion.behaviour = behaviour;
            minion.blinkFactory = Blink("Blink", go.transform);
            minion.damageable = health;
            minion.jumpCurveX = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            // The jump runs linearly in x and peaks at height 1 halfway in y before coming back to
            // 0.
            minion.jumpCurveY = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
            minion.onJumpComplete.AddListener(health.ForceDeath);
            if (behaviour != BootyMinion.Behaviour.flyToTarget) return;
            // Only flyers get a final jump height of -3; walkers return before this line.
            minion.finalJumpHeight = -3f;
        });

        static Instantiator Minions(string name, Transform booty, float x, GameObject minion)
        {
            var spawner = Point(name, booty, x, -4f).gameObject.AddComponent<Instantiator>();
            spawner.objectPrefab = minion;
            // Spawned minions are tracked, which lets the defeat handler despawn every one still
            // alive.
            spawner.useLocalPosition = true;
            spawner.trackNewObjects = true;
            return spawner;
        }

        static TextMeshPro Letter(string text, Transform parent)
        {
            var letter = Off("Letter" + text, parent).AddComponent<TextMeshPro>();
            letter.text = text;
            // Each big letter starts with its text set and a Vibrator attached.
            letter.gameObject.AddComponent<Vibrator>();
            return letter;
        }
    }
}

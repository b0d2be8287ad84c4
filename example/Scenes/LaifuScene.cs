using Cinemachine;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using UnityEngine.Video;
using static Example.StageNodes;

namespace Example
{
    /// <summary>
    /// Stage 8, the Laifu chapter. The stage functions set up the classroom, the treasure and Booty store and the star
    /// tutorial room; the stage's start event sets up the basement, the corridors, the roof, the mastermind room and the
    /// vortex, whose commands exist at every entry. The other rooms start as the scene wires them: the race when its
    /// portal lands, the villains' lair through the roof's cave portal, the mastermind room's cutscene through the
    /// corridors' door, the escape room through its portal from the store. Entry 0 starts the classroom talk, entry 22
    /// (the door password seen) puts Lumi in the corridors, entry 27 (the boss reset) runs the talk before the Laifu
    /// fight, entry 44 (the boss skip) the talk after it. The hero fights and the Laifu battle are wired to start.
    /// </summary>
    public static class LaifuScene
    {
        public const string Name = "Laifu";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<LaifuStageFunctions>("Laifu", false);
            Transform root = functions.transform.parent;
            var stage = root.GetComponent<Stage>();
            var laifu = new LaifuBuild(root, StageScene.Camera(root));

            var classroom = laifu.IntroClassroom();
            functions
                .Set("_introClassroom", classroom)
                .Set("_treasureAndStore", laifu.TreasureAndStore(classroom))
                .Set("_starTutorialRoom", laifu.StarTutorialRoom());
            var basement = laifu.Basement(stage);
            var vortex = laifu.Vortex();
            var mastermind = laifu.MastermindRoom(vortex);
            var corridors = laifu.Corridors(mastermind);
            var villains = laifu.Villains(corridors.gameObject);
            var roof = laifu.Roof(villains);
            laifu.EscapeRoom();

            stage.onStageStarted.AddListener(basement.Initialize);
            stage.onStageStarted.AddListener(corridors.Initialize);
            stage.onStageStarted.AddListener(roof.Initialize);
            stage.onStageStarted.AddListener(mastermind.Initialize);
            stage.onStageStarted.AddListener(vortex.Initialize);
            stage.onStageStartedEntryIndex = Entries(45);
            stage.onStageStartedEntryIndex[0].AddListener(laifu.Dialogue("ClassroomDialogue", classroom.transform, "IntroClassroom").RunDialogue);
            stage.onStageStartedEntryIndex[22].AddListener(() =>
            {
                laifu.corridorsSpawn.SetSpawnPoint();
                laifu.corridorsSpawn.PlacePlayerAtSpawn();
                corridors.PlayCorridorsMusic();
            });
            stage.onStageStartedEntryIndex[27].AddListener(vortex.StartPreLaifuBattleCutscene_2);
            stage.onStageStartedEntryIndex[44].AddListener(() =>
            {
                laifu.vortexScene.SetActive(false);
                laifu.bossScene.SetActive(true);
                laifu.bossSpawn.SetSpawnPoint();
                laifu.bossSpawn.PlacePlayerAtSpawn();
                laifu.afterFight.RunDialogue();
            });
        }
    }

    /// <summary>The Laifu stage's rooms, each built as the scene holds it.</summary>
    class LaifuBuild
    {
        readonly Transform _root;
        readonly YarnProgram _program;
        readonly Transform _canvas;
        readonly PlayerCommands _playerCommands;
        readonly CameraController _camera;
        public SetSpawnPointCommand corridorsSpawn, bossSpawn;
        public GameObject vortexScene, bossScene;
        public StartDialogue afterFight;
        GameObject _basementRoom, _storeRoom;

        public LaifuBuild(Transform root, CameraController camera)
        {
            _root = root;
            _camera = camera;
            _program = DialogueData.Placeholder("Laifu", "IntroClassroom", "EscapeRoom_1", "AfterInsertingCorrectCodeToTheMastermindRoom",
                "MastermindRoom_1", "PostFinalHeroFight", "VillainsRoom", "PreLaifuFight_2", "LaifuBossRoot", "PostLaifuFight",
                "Hero1Won", "Hero2Won", "Hero3Won");
            _canvas = Ui.Node("StageCanvas", root, typeof(RectTransform), typeof(Canvas)).transform;
            _playerCommands = Ui.Node("PlayerCommands", root).AddComponent<PlayerCommands>();
        }

        /// <summary>
        /// A dialogue starter of the stage's program. The rooms start their talks from named nodes, so a starter keeps
        /// the program loaded (the rooms share it; clearing the runner would leave it marked as loaded but gone).
        /// </summary>
        public StartDialogue Dialogue(string name, Transform parent, string node)
        {
            StartDialogue dialogue = StageNodes.Dialogue(name, parent, _program, node);
            dialogue.clearCurrentDialogueProgram = false;
            return dialogue;
        }

        static T Add<T>(string name, Transform parent) where T : Component => Ui.Node(name, parent).AddComponent<T>();

        static Animator Animated(string name, Transform parent, params string[] states)
        {
            var animator = Ui.Node(name, parent, typeof(SpriteRenderer)).AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(name, states);
            return animator;
        }

        /// <summary>A character the dialogue can address: its sprite, animator and animation system.</summary>
        static DialogueCharacter Character(string name, Transform parent, bool active = true, params string[] states)
        {
            GameObject go = active ? Ui.Node(name, parent) : Off(name, parent);
            var sprite = go.AddComponent<SpriteRenderer>();
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(name, states.Length > 0 ? states : new[] { "idle" });
            go.AddComponent<DirectionComponent>();
            var character = go.AddComponent<DialogueCharacter>();
            character.setName = name;
            character.spritesData = new DialogueCharacter.DialogueCharacterData[0];
            character.characterAnimationSystem = go.AddComponent<AnimationSystem>().Set("_animator", animator)
                .Set("_spriteRenderers", new[] { sprite }).Set("renderers", new Renderer[] { sprite });
            return character;
        }

        static ChangeBackgroundMusic Music(string name, Transform parent)
        {
            var music = Add<ChangeBackgroundMusic>(name, parent);
            music.clip = Clips.Silent(name, 120f);
            return music;
        }

        static SetSpawnPointCommand Spawn(string name, Transform parent, float x, float y)
        {
            var spawn = Point(name, parent, x, y).gameObject.AddComponent<SetSpawnPointCommand>();
            spawn.spawnPoint = spawn.transform;
            spawn.setSpawnpointOnce = false;
            return spawn;
        }

        static RoomPortal Portal(string name, Transform parent, GameObject from, GameObject to, Transform spawnPoint) =>
            Add<RoomPortal>(name, parent).Set("_currentRoom", from).Set("_nextRoom", to).Set("_spawnPoint", spawnPoint);

        /// <summary>A hero fight: the health bar on the stage canvas, the hero's AI, the dust, the theme and the talk after the win.</summary>
        HeroBossBattle HeroBattle(string name, Transform parent, Animator hero, string dialogueAfterWin)
        {
            var battle = Add<HeroBossBattle>(name, parent);
            var bar = Ui.Node(name + "Health", _canvas, typeof(RectTransform), typeof(CanvasGroup), typeof(ContentSizeFitter));
            bar.AddComponent<UIFadeable>();
            var units = Ui.Node("Units", bar.transform, typeof(RectTransform)).AddComponent<VerticalLayoutGroup>();
            var unit = EngineHost.CreatePrefab("HealthUnit", go => { go.AddComponent<RectTransform>(); go.AddComponent<Image>(); });
            var health = bar.AddComponent<BossHealthUI>().Set("verticalLayoutGroup", units).Set("_healthUnitPrefab", unit.GetComponent<Image>());
            bar.SetActive(false);
            if (hero.GetComponentInChildren<Collider2D>(true) == null) Add<BoxCollider2D>("Hurtbox", hero.transform);
            if (hero.GetComponent<LookAtPlayerDirection>() == null)
                hero.gameObject.AddComponent<LookAtPlayerDirection>().Set("direction", hero.GetComponent<DirectionComponent>() ?? hero.gameObject.AddComponent<DirectionComponent>());
            var ai = Add<MonoStateRunner>(name + "AI", battle.transform);
            ai.gameObject.AddComponent<MonoState>();
            Add<MonoState>("Attack", ai.transform).duration = 2f;
            var dust = Add<Instantiator>("Dust", battle.transform);
            dust.objectPrefab = EngineHost.CreatePrefab("DustCloud", go => go.AddComponent<SpriteRenderer>());
            battle.dialogueAfterWin = dialogueAfterWin;
            return battle.Set("_healthUnits", 5).Set("_healthUI", health).Set("_heroAnimator", hero).Set("_heroAI", ai)
                .Set("_startDialogue", Dialogue(name + "Talk", battle.transform, dialogueAfterWin)).Set("groundPoint", Point("Ground", parent, 0f, -3f))
                .Set("_heroDustSpawner", dust).Set("_reinboBattleTheme", Music("ReinboTheme", battle.transform));
        }

        public LaifuStage_IntroClassroom IntroClassroom()
        {
            var classroom = Add<LaifuStage_IntroClassroom>("IntroClassroom", _root);
            Transform c = classroom.transform;
            var mistermind = Ui.Node("Mistermind", c);
            Ui.Node("Body", mistermind.transform, typeof(SpriteRenderer), typeof(BoxCollider2D));
            var screenImage = Off("ScreenImage", c).transform;
            screenImage.localScale = new Vector3(1f, 0f, 1f);
            var laifu = Character("Laifu", c);
            var credits = Off("Credits", _canvas);
            var content = Ui.Node("Content", credits.transform, typeof(RectTransform)).GetComponent<RectTransform>();
            var creditsScreen = credits.AddComponent<CreditsScreen>().Set("scrollableContent", content)
                .Set("canvasGroup", credits.AddComponent<CanvasGroup>());
            var shinobiCamera = Off("ShinobiCamera", c).AddComponent<CinemachineVirtualCamera>();
            shinobiCamera.m_Lens.OrthographicSize = 2f;
            var classCamera = Add<CinemachineVirtualCamera>("ClassCamera", c);
            classCamera.m_Lens.OrthographicSize = 5f;
            var orchestraHit = Add<PlaySoundMonoCommand>("OrchestraHit", c);
            orchestraHit.clip = Clips.Silent("OrchestraHit", 1f);
            return classroom
                .Set("_door", Point("Door", c, 8f, 0f).gameObject)
                .Set("_mistermind", mistermind)
                .Set("_screenImage", screenImage)
                .Set("_laifuExlamationMark", Off("ExclamationMark", laifu.transform).AddComponent<SpriteRenderer>())
                .Set("_laifu", laifu.transform)
                .Set("_laifuSpriteRenderer", laifu.GetComponent<SpriteRenderer>())
                .Set("_shinobiCamera", shinobiCamera)
                .Set("_classCamera", classCamera)
                .Set("_creditsScreen", credits)
                .Set("_creditsScreenMoveableObject", creditsScreen.gameObject)
                .Set("surpriseCreditsMusic", Clips.Silent("SurpriseCredits", 30f))
                .Set("_classMusic", Clips.Silent("ClassMusic", 60f))
                .Set("_mastermindAppearsMusic", Clips.Silent("MastermindAppears", 60f))
                .Set("_orchestraHitSFX", orchestraHit);
        }

        public LaifuStage_TreasureAndStore TreasureAndStore(LaifuStage_IntroClassroom classroom)
        {
            var store = Add<LaifuStage_TreasureAndStore>("TreasureAndStore", _root);
            Transform s = store.transform;
            _storeRoom = s.gameObject;
            var treasureLaifu = Character("TreasureLaifu", s);
            var laifuSprite = Ui.Node("Sprite", treasureLaifu.transform).AddComponent<SpriteRenderer>();
            var ghost = Off("ElectricGhost", s).AddComponent<Animator>();
            ghost.runtimeAnimatorController = new RuntimeAnimatorController("ElectricGhost", new[] { "idle" },
                new AnimatorControllerParameter { name = "disappear", type = AnimatorControllerParameterType.Trigger });
            var staticScreen = Off("CompooterStatic", s);
            var computer = Off("DoorEngineerComputer", s).AddComponent<Animator>();
            computer.runtimeAnimatorController = new RuntimeAnimatorController("Compooter", new[] { "idle" },
                new AnimatorControllerParameter { name = "getKicked", type = AnimatorControllerParameterType.Trigger });
            var shopEvents = Add<LaifuStage_ShopAnimationEvents>("ShopAnimationEvents", s)
                .Set("_doorCompooterAnimator", computer).Set("_compooterStaticScreen", staticScreen);
            var storeAnimator = Animated("BootyStore", s, "idle", "RealBootyEnterScene", "RealBootyKicksFakeBooty", "BootyHack");
            storeAnimator.enabled = false;
            return store
                .Set("_laifuSpriteRenderer", laifuSprite)
                .Set("_nearBootyDialogueCharacter", Character("NearBootyLaifu", s, false))
                .Set("_introClassroomLaifu", classroom.Get("_laifu") is Transform t ? t.GetComponent<DialogueCharacter>() : null)
                .Set("_classroomPlayerSpawnPoint", Point("ClassroomSpawn", classroom.transform, -3f, 0f))
                .Set("_classroomScreenFeed", Ui.Node("ScreenFeed", classroom.transform).transform)
                .Set("_classroomScene", Off("FlashbackClassroom", s))
                .Set("_mastermindScreen", Off("MastermindScreen", s))
                .Set("_classroomVirtualCamera", Add<CinemachineVirtualCamera>("FlashbackCamera", s))
                .Set("_treasureCamera", Add<CinemachineVirtualCamera>("TreasureCamera", s))
                .Set("_bootyStoreCamera", Off("StoreCamera", s).AddComponent<CinemachineVirtualCamera>())
                .Set("_bootyZoominCamera", Off("BootyZoomCamera", s).AddComponent<CinemachineVirtualCamera>())
                .Set("oldFlashbackEffect", Off("FlashbackEffect", s))
                .Set("_Fakeooty", Character("FakeBooty", s))
                .Set("_booty", Character("Booty", s, false))
                .Set("_storeAnimator", storeAnimator)
                .Set("_bootyStoreUI", Off("BootyStoreUI", _canvas))
                .Set("_treasureChest", Animated("TreasureChest", s, "closed", "open"))
                .Set("_electricGhost", ghost)
                .Set("_doorEngineerComputer", computer)
                .Set("_treasureBoxExplosion", Off("TreasureExplosion", s))
                .Set("_compooterStaticScreen", staticScreen)
                .Set("_compooterPassword", Off("CompooterPassword", s))
                .Set("_basementLakeFairy", Character("LakeFairyRegistry", s, false))
                .Set("_bootyShopAnimationsEvents", shopEvents)
                .Set("_mastermindMusic", Music("MastermindMusic", s))
                .Set("_classroomMusic", Music("ClassroomMusic", s))
                .Set("_hackerMusic", Music("HackerMusic", s))
                .Set("_schoolMusic", Music("SchoolMusic", s));
        }

        public LaifuStage_StarTutorialRoom StarTutorialRoom()
        {
            var room = Add<LaifuStage_StarTutorialRoom>("StarTutorialRoom", _root);
            Transform r = room.transform;
            var tilemap = Add<Tilemap>("Village", r);
            var wall = ScriptableObject.CreateInstance<Tile>();
            tilemap.SetTile(new Vector3Int(176, 69, 0), wall);
            tilemap.SetTile(new Vector3Int(177, 69, 0), wall);
            var hero = Character("Hero1", r, true, "idle", "faint");
            var stagadish = Add<PlaySoundMonoCommand>("Stagadish", r);
            return room
                .Set("_blackner", Off("Blackner", r).AddComponent<SpriteRenderer>())
                .Set("_laifu", Character("StarLaifu", r, false, "idle", "surprised"))
                .Set("_laifuNearSukasa", Character("SukasaLaifu", r))
                .Set("_playerCommands", _playerCommands)
                .Set("_heroBattle1", HeroBattle("Hero1Battle", r, hero.GetComponent<Animator>(), "Hero1Won"))
                .Set("_heroFightVCam", Add<CinemachineVirtualCamera>("HeroFightCamera", r))
                .Set("_tilemap", tilemap)
                .Set("_stagadishSFX", stagadish);
        }

        public LaifuStage_Basement Basement(Stage stage)
        {
            var basement = Add<LaifuStage_Basement>("Basement", _root);
            Transform b = basement.transform;
            _basementRoom = b.gameObject;
            var raceRoom = Off("RaceRoom", _root);
            var race = Race(raceRoom);
            var toRace = Portal("ToRace", b, b.gameObject, raceRoom, Point("RaceArrival", raceRoom.transform, 0f, 0f));
            toRace.onSwitchEnd.AddListener(race.OnRaceEnter);
            var fairy = Character("LakeFairy", b, true, "idle", "enter");
            Ui.Node("FairySprite", fairy.transform, typeof(SpriteRenderer));
            var hero2 = Character("Hero2", b, false, "idle", "jump", "idle_normalSword", "bunnyDemon_cute", "bunnyDemon_angry", "bunnyDemon_charge",
                "bunnyDemon_shocked", "faint");
            DialogueCharacter Friend(string name)
            {
                var friend = Character(name, b, false);
                Add<Instantiator>("Dust", friend.transform).objectPrefab = EngineHost.CreatePrefab("FriendDust", go => go.AddComponent<SpriteRenderer>());
                return friend;
            }
            return basement
                .Set("_stage", stage)
                .Set("_mistermind", Character("BasementMistermind", b))
                .Set("_screen", Off("BasementScreen", b))
                .Set("_screenImage", Ui.Node("Image", b).transform)
                .Set("_prepareThrowParticles", new[] { Off("ThrowParticles0", b).AddComponent<ParticleSystem>(), Off("ThrowParticles1", b).AddComponent<ParticleSystem>() })
                .Set("_darkner", Add<SpriteRenderer>("BasementDarkner", b))
                .Set("_water", Add<SpriteRenderer>("Water", b))
                .Set("_fairyCutsceneVirtualCamera", Add<CinemachineVirtualCamera>("FairyCamera", b))
                .Set("_photo", Add<SpriteRenderer>("Photo", b))
                .Set("_topOfWater", Point("TopOfWater", b, 0f, -2f))
                .Set("_bulliesLaifu", Character("BulliesLaifu", b, false))
                .Set("_lakeFairy", fairy)
                .Set("_lakeLaifu", Character("LakeLaifu", b, false))
                .Set("_teleportToRace", toRace)
                .Set("_hero2Camera", Add<CinemachineVirtualCamera>("Hero2Camera", b))
                .Set("_hero2BossCamera", Off("Hero2BossCamera", b).AddComponent<CinemachineVirtualCamera>())
                .Set("_hero2", hero2)
                .Set("_aiChan2", Friend("AiChan2"))
                .Set("_tesse2", Friend("Tesse2"))
                .Set("_heroBossBattle", HeroBattle("Hero2Battle", b, hero2.GetComponent<Animator>(), "Hero2Won"))
                .Set("_heroDustSpawner", Add<Instantiator>("HeroDust", b).Set("objectPrefab", EngineHost.CreatePrefab("Hero2Dust", go => go.AddComponent<SpriteRenderer>())))
                .Set("_demonTransformParticles", Add<ParticleSystem>("DemonTransform", b))
                .Set("_bunnyCameras", new[] { Off("BunnyCamera0", b).AddComponent<CinemachineVirtualCamera>(), Off("BunnyCamera1", b).AddComponent<CinemachineVirtualCamera>() })
                .Set("_demonChargeParticles", Add<ParticleSystem>("DemonCharge", b))
                .Set("_afterRace", Off("AfterRace", b))
                .Set("_fairyInAJarAnimator", Off("FairyInAJar", b).AddComponent<Animator>())
                .Set("_mastermindMusic", Music("BasementMastermindMusic", b))
                .Set("_basementMusic", Music("BasementMusic", b))
                .Set("_fairyTheme", Music("FairyTheme", b));
        }

        /// <summary>The race against the lake fairy (its lap game is the minigame's own): what its start needs.</summary>
        LaifuStage_Race Race(GameObject room)
        {
            var race = room.AddComponent<LaifuStage_Race>();
            Transform r = room.transform;
            race.path = new[] { new LaifuStage_Race.PathPoint { position = Vector2.zero }, new LaifuStage_Race.PathPoint { position = new Vector2(8f, 0f) } };
            var fairy = Character("RaceFairy", r, true, "idle", "flying", "exhausted", "dead");
            fairy.gameObject.AddComponent<CircleCollider2D>();
            fairy.gameObject.AddComponent<RaceContestant>();
            var contestant = EngineHost.CreatePrefab("Contestant", go => { go.AddComponent<RaceContestant>(); go.AddComponent<CircleCollider2D>(); });
            race._fairyTheme = Music("RaceFairyTheme", r);
            race._raceTheme = Music("RaceTheme", r);
            return race
                .Set("_startDialogue", Dialogue("RaceTalk", r, "Hero2Won"))
                .Set("_lakeFairy", fairy)
                .Set("_lakeFairyRigidbody", fairy.gameObject.AddComponent<Rigidbody2D>())
                .Set("_playerStartingPos", Point("PlayerStart", r, 1f, 0f))
                .Set("_fairyStartingPos", Point("FairyStart", r, 0f, 0f))
                .Set("_fairyAfterRacePos", Point("FairyRests", r, 10f, 0f))
                .Set("outOfRaceRoomPortal", Portal("OutOfRace", r, room, _basementRoom, Point("LakeSpawn", _basementRoom.transform, 4f, 0f)))
                .Set("_raceIntroVcam", Off("RaceIntroCamera", r).AddComponent<CinemachineVirtualCamera>())
                .Set("_lakeVcam", Add<CinemachineVirtualCamera>("LakeCamera", r))
                .Set("zoomInCameras", new[] { Off("Zoom0", r).AddComponent<CinemachineVirtualCamera>(), Off("Zoom1", r).AddComponent<CinemachineVirtualCamera>(),
                    Off("Zoom2", r).AddComponent<CinemachineVirtualCamera>() })
                .Set("_fakeFairy", Add<SpriteRenderer>("FakeFairy", r))
                .Set("_raceContestantPrefab", contestant.GetComponent<RaceContestant>())
                .Set("_raceUI", Ui.Fadeable("RaceUI", _canvas))
                .Set("_lumiLapsText", Ui.TmpText("LumiLaps", _canvas))
                .Set("_fairyLapsText", Ui.TmpText("FairyLaps", _canvas))
                .Set("_countdownText", Ui.Text("Countdown", _canvas));
        }

        public LaifuStage_Corridors Corridors(LaifuStage_MastermindRoom mastermind)
        {
            var corridors = Add<LaifuStage_Corridors>("Corridors", _root);
            Transform c = corridors.transform;
            corridorsSpawn = Spawn("CorridorsSpawn", c, 30f, 0f);
            var laifu = Off("CorridorLaifu", c);
            Ui.Node("Sprite", laifu.transform, typeof(SpriteRenderer));
            var enterRoom = Off("EnterMastermindRoom", c).AddComponent<Interactable>();
            var toMastermind = Portal("ToMastermindRoom", c, c.gameObject, mastermind.gameObject, Point("MastermindArrival", mastermind.transform, 0f, 0f));
            toMastermind.onSwitchEnd.AddListener(mastermind.StartCutscene);
            enterRoom.onInteract.AddListener(toMastermind.StartRoomTransition);
            return corridors
                .Set("_startDialogue", Dialogue("CorridorsDialogue", c, "AfterInsertingCorrectCodeToTheMastermindRoom"))
                .Set("_doorVirtualCamera", Off("DoorCamera", c).AddComponent<CinemachineVirtualCamera>())
                .Set("_doorAnimator", Animated("MastermindDoor", c, "idle", "doorOpen"))
                .Set("_darkner", Add<SpriteRenderer>("CorridorsDarkner", c))
                .Set("_laifu", laifu)
                .Set("_mistermind", Character("CorridorMistermind", c))
                .Set("_enterCodeInteractable", Add<Interactable>("EnterCode", c))
                .Set("_enterMastermindRoomInteractable", enterRoom)
                .Set("_corridorsMusic", Music("CorridorsMusic", c))
                .Set("_eyesShot", Off("EyesShot", c))
                .Set("_scaryShotVCam", Off("ScaryCamera", c).AddComponent<CinemachineVirtualCamera>())
                .Set("_scaryShotTeleportPoints", new[] { Point("Scary0", c, 40f, 0f) });
        }

        public LaifuStage_Roof Roof(LaifuStage_Villains villains)
        {
            var roof = Add<LaifuStage_Roof>("Roof", _root);
            Transform r = roof.transform;
            var laifu = Character("RoofLaifu", r);
            laifu.GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, 0f);
            var minions = new GameObject[3];
            var points = new Transform[3];
            for (int i = 0; i < minions.Length; i++)
            {
                minions[i] = Off("DisigmaMinion" + i, r);
                points[i] = Point("MinionPoint" + i, r, 2f + i, 2f);
            }
            var cave = Portal("CaveEntrance", r, r.gameObject, villains.gameObject, Point("LairArrival", villains.transform, 0f, 0f));
            cave.transform.localPosition = new Vector3(4f, 0f, 0f);
            cave.onSwitchEnd.AddListener(villains.Initialize);
            return roof
                .Set("_laifu", laifu)
                .Set("_disigmaMinions", minions)
                .Set("_disigmaExplosionPrefab", EngineHost.CreatePrefab("DisigmaExplosion", go => go.AddComponent<SpriteRenderer>()))
                .Set("_caveEntrancePortal", cave)
                .Set("_minionEnterPoints", points)
                .Set("_cutsceneCamera", Add<CinemachineVirtualCamera>("RoofCutsceneCamera", r))
                .Set("_entranceVCam", Off("CaveCamera", r).AddComponent<CinemachineVirtualCamera>())
                .Set("_entranceAnimator", Animated("CaveFace", r, "idle", "evil"));
        }

        public LaifuStage_Villains Villains(GameObject corridors)
        {
            GameObject lair = Off("VillainsLair", _root);
            var villains = lair.AddComponent<LaifuStage_Villains>();
            Transform v = lair.transform;
            MeshRenderer Screen(string name)
            {
                var renderer = Add<MeshRenderer>(name, v);
                renderer.sharedMaterial = new Material(Shader.Find("Unlit"));
                return renderer;
            }
            var laifu = Character("VillainsLaifu", v);
            laifu.transform.localPosition = new Vector3(0f, 9.25f, 0f);
            var rope = Add<SpriteRenderer>("Rope", laifu.transform);
            villains.startDialogue = Dialogue("VillainsDialogue", v, "VillainsRoom");
            return villains
                .Set("_lumiStartPos", Point("LumiStart", v, -4f, 0f))
                .Set("_screen", Ui.Node("VillainsScreen", v).transform)
                .Set("_screenImage", Screen("ScreenImage"))
                .Set("_battleBackground", Screen("BattleBackground"))
                .Set("_battleFloor", Screen("BattleFloor"))
                .Set("_greenScreen", Screen("GreenScreen"))
                .Set("_laifu", laifu)
                .Set("_hero", Character("VillainsHero", v))
                .Set("_tesse", Character("VillainsTesse", v))
                .Set("_aiChan", Character("VillainsAiChan", v))
                .Set("_greenScreenMan", Character("GreenScreenMan", v))
                .Set("_cardman", Character("Cardman", v))
                .Set("_milkman", Character("Milkman", v))
                .Set("_leader", Character("Leader", v))
                .Set("_cyclops", Character("Cyclops", v, false))
                .Set("_meetingCamera", Add<CinemachineVirtualCamera>("MeetingCamera", v))
                .Set("_battleCamera", Off("BattleCamera", v).AddComponent<CinemachineVirtualCamera>())
                .Set("_bossLandingPoint", Point("BossLanding", v, 3f, 0f))
                .Set("_greenScreenVideoPlayer", Add<VideoPlayer>("GreenScreenVideo", v))
                .Set("_staticNoise", Off("StaticNoise", v))
                .Set("_cards", new[] { Off("Card0", v), Off("Card1", v) })
                .Set("_tilemap", Add<Tilemap>("LairWall", v))
                .Set("_wallExplosion", Off("WallExplosion", v))
                .Set("_heroMeetingPoint", Point("HeroMeeting", v, 2f, 0f))
                .Set("_tableAnimator", Add<Animator>("Table", v))
                .Set("_laifuRope", rope)
                .Set("_door", Ui.Node("LairDoor", v))
                .Set("_outOfVillainsPortal", Portal("OutOfLair", v, lair, corridors, corridorsSpawn.transform))
                .Set("_cardsHealthUI", Ui.Node("CardsHealth", v).transform)
                .Set("_milkmanCrystalParticles", Add<ParticleSystem>("MilkmanCrystal", v))
                .Set("_villainsMusic", Music("VillainsMusic", v))
                .Set("_villainEnterMusic", Music("VillainEnterMusic", v));
        }

        public LaifuStage_MastermindRoom MastermindRoom(LaifuStage_Vortex vortex)
        {
            var mastermind = Add<LaifuStage_MastermindRoom>("MastermindRoom", _root);
            Transform m = mastermind.transform;
            var gathered = Ui.Node("Characters", m).transform;
            for (int i = 0; i < 12; i++) Character("Gathered" + i, gathered).transform.localPosition = new Vector3(20f + i, 0f, 0f);
            var silhouettes = new SpriteRenderer[3];
            for (int i = 0; i < silhouettes.Length; i++) silhouettes[i] = Off("Silhouette" + i, m).AddComponent<SpriteRenderer>();
            Ui.Node("Reveal", silhouettes[2].transform).AddComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, 0f);
            var questionMarks = Off("QuestionMarks", m);
            Ui.Node("Mark", questionMarks.transform).AddComponent<SpriteRenderer>();
            var hero = Character("Hero3", m, true, "idle", "revealLegendarySword", "faint");
            var screen = Ui.Node("MastermindScreen", m);
            var beam = EngineHost.CreatePrefab("TeleportBeam", go => Ui.Node("Beam", go.transform, typeof(SpriteRenderer)));
            var healthBar = HeroBattle("Hero3Battle", m, hero.GetComponent<Animator>(), "Hero3Won");
            return mastermind
                .Set("_startDialogue", Dialogue("MastermindDialogue", m, "MastermindRoom_1"))
                .Set("_charactersParent", gathered.gameObject)
                .Set("_screen", screen)
                .Set("_screenImage", Ui.Node("ScreenImage", screen.transform).transform)
                .Set("_mastermind", Character("Mastermind", screen.transform))
                .Set("_mistermind", Character("MastermindRoomMistermind", m))
                .Set("_hero", hero)
                .Set("_aiChan", Character("AiChan3", m))
                .Set("_tesse", Character("Tesse3", m))
                .Set("_mastermindSillhouetteSpriteRenderer", Add<SpriteRenderer>("MastermindSilhouette", screen.transform))
                .Set("_silhouettes", silhouettes)
                .Set("_static", Off("Static", m))
                .Set("_questionMarks", questionMarks)
                .Set("_mistermindEntrancePos", Point("MistermindEntrance", m, 2f, 0f))
                .Set("_heroEntrancePoint", Point("HeroEntrance", m, 4f, 0f))
                .Set("_heroDoor", Ui.Node("HeroDoor", m))
                .Set("_heroBossBattle", healthBar)
                .Set("_powerAura", Off("PowerAura", m))
                .Set("_heroHealthBar", ((BossHealthUI)healthBar.Get("_healthUI")))
                .Set("_teleportBeamPrefab", beam)
                .Set("_yeledKafotVcam", Off("YeledKafotCamera", m).AddComponent<CinemachineVirtualCamera>())
                .Set("_vortexManager", vortex)
                .Set("_mastermindRevealMusic", Music("MastermindReveal", m))
                .Set("_mastermindMusic", Clips.Silent("MastermindRoomMusic", 60f))
                .Set("_laser", Off("Laser", m).AddComponent<LineRenderer>());
        }

        public LaifuStage_Vortex Vortex()
        {
            var vortex = Add<LaifuStage_Vortex>("Vortex", _root);
            Transform v = vortex.transform;
            vortexScene = Ui.Node("VortexScene", v);
            bossScene = Off("BossScene", v);
            var vortexSpawn = Spawn("VortexSpawn", vortexScene.transform, 0f, 2f);
            bossSpawn = Spawn("BossSpawn", bossScene.transform, 20f, 0f);
            var beam = Off("TransitionBeam", v).AddComponent<Animator>();
            beam.runtimeAnimatorController = new RuntimeAnimatorController("Beam", new[] { "Teleport beam" });
            var battle = LaifuBattle(bossScene.transform);
            afterFight = Dialogue("AfterFightDialogue", v, "PostLaifuFight");
            battle.onFightOver.AddListener(afterFight.RunDialogue);
            return vortex
                .Set("_startDialogue", Dialogue("VortexDialogue", v, "PreLaifuFight_2"))
                .Set("_vortexBackgroundMusicCommand", Music("VortexMusic", v))
                .Set("_vortexSpawnPoint", vortexSpawn)
                .Set("_laifu", Character("VortexLaifu", vortexScene.transform))
                .Set("_laifuEntrance", Point("LaifuEntrance", vortexScene.transform, 2f, 1f))
                .Set("_sceneTransitionBeam", beam.gameObject)
                .Set("_vortexScene", vortexScene)
                .Set("_bossScene", bossScene)
                .Set("_vortexVcam", Add<CinemachineVirtualCamera>("VortexCamera", vortexScene.transform))
                .Set("mountainDialogueCharacters", new[] { Character("Daughter0", vortexScene.transform), Character("Daughter1", vortexScene.transform) })
                .Set("_blackner", Off("VortexBlackner", v).AddComponent<SpriteRenderer>())
                .Set("_bossSpawnPoint", bossSpawn)
                .Set("_bossDialogueVcam", Add<CinemachineVirtualCamera>("BossDialogueCamera", bossScene.transform))
                .Set("_bossVcam", Add<CinemachineVirtualCamera>("BossCamera", bossScene.transform))
                .Set("_laifuBoss", Character("LaifuBoss", bossScene.transform))
                .Set("_laifuBossPos", Point("LaifuBossPos", bossScene.transform, 24f, 2f))
                .Set("_laifuBossBattle", battle);
        }

        /// <summary>The Laifu battle (its phases are the boss's own): what its start needs, with its battle dialogue box.</summary>
        LaifuBossBattle LaifuBattle(Transform parent)
        {
            var battle = Add<LaifuBossBattle>("LaifuBossBattle", parent);
            var ai = Add<MonoStateRunner>("LaifuAI", battle.transform);
            var rootState = ai.gameObject.AddComponent<MonoState>();
            Add<MonoState>("Fight", ai.transform).duration = 3f;
            var box = Ui.Fadeable("LaifuBattleBox", _canvas).gameObject.AddComponent<LaifuBattleDialogueUI>();
            box.dialogueContainer = Ui.Fadeable("Container", box.transform);
            box.mainText = Ui.Text("Text", box.transform);
            box.Set("_laifuBossBattle", battle);
            var routeText = Ui.Text("RouteText", _canvas);
            Ui.Text("Outline", routeText.transform);
            routeText.gameObject.SetActive(false);
            var lower = Spawn("LowerSpawn", parent, 20f, -2f);
            StartDialogue talk = Dialogue("LaifuBattleDialogue", battle.transform, "LaifuBossRoot");
            return battle
                .Set("_phasesData", new LaifuBossBattle.PhaseData[0])
                .Set("_aiRunner", ai)
                .Set("_rootMonoState", rootState)
                .Set("_laifuBattleDialogueUI", box)
                .Set("_wordCollectorPrefab", EngineHost.CreatePrefab("WordCollector", go => go.AddComponent<WordCollector>()).GetComponent<WordCollector>())
                .Set("_bossDialogue", talk)
                .Set("_startDialogue", talk)
                .Set("_routeChangedText", routeText)
                .Set("_danceAnimator", Add<Animator>("Dancer", battle.transform))
                .Set("_admirerFollowTarget", Add<FollowTarget>("Admirer", battle.transform))
                .Set("_lowerSpawnPoint", lower)
                .Set("_upperSpawnPoint", Spawn("UpperSpawn", parent, 20f, 4f))
                .Set("_laifuBossMusic", Music("LaifuBossTheme", battle.transform));
        }

        /// <summary>The escape room, entered through its portal from the store (its puzzle is the minigame's own).</summary>
        public LaifuStage_EscapeRoom EscapeRoom()
        {
            GameObject room = Off("EscapeRoom", _root);
            var escape = room.AddComponent<LaifuStage_EscapeRoom>();
            Transform e = room.transform;
            var entrance = Portal("ToEscapeRoom", _storeRoom.transform, _storeRoom, room, Point("EscapeArrival", e, 0f, 0f));
            entrance.onSwitchEnd.AddListener(escape.Initialize);
            return escape
                .Set("_startDialogue", Dialogue("EscapeDialogue", e, "EscapeRoom_1"))
                .Set("_mainCamera", _camera.GetComponent<Camera>())
                .Set("_npc1vcam", Off("Npc1Camera", e).AddComponent<CinemachineVirtualCamera>())
                .Set("_npc2vcam", Off("Npc2Camera", e).AddComponent<CinemachineVirtualCamera>())
                .Set("_laifuvcam", Off("LaifuCamera", e).AddComponent<CinemachineVirtualCamera>())
                .Set("_playerVcam", Add<CinemachineVirtualCamera>("EscapePlayerCamera", e))
                .Set("_cameraBrain", _camera.GetComponent<CinemachineBrain>())
                .Set("_buttonInteractor", Off("ButtonInteractor", e).AddComponent<EscapeRoomButtonInteractor>())
                .Set("togglePauseMenuAction", new UnityEngine.InputSystem.InputAction("EscapeRoomPause", UnityEngine.InputSystem.InputActionType.Button, "<Keyboard>/escape"))
                .Set("_winParent", Off("Win", e))
                .Set("_baloonsParent", Off("Balloons", e))
                .Set("_exitPortal", Portal("OutOfEscapeRoom", e, room, _storeRoom, Point("StoreReturn", _storeRoom.transform, 2f, 0f)))
                .Set("_crosshair", Off("Crosshair", _canvas));
        }
    }
}

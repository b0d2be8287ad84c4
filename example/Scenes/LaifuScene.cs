/*
 * Builds the Laifu stage: LaifuScene.Build makes the stage root and a LaifuBuild, asks it for
 * every room, then wires the rooms' Initialize calls and the per-entry listeners to the Stage. The
 * room calls run in the order the builders depend on, since each takes or reads what an earlier
 * call made. The classroom comes before the store, the basement and store objects before the race
 * and escape-room portals, the vortex before the mastermind room, and the corridors before the
 * lair. LaifuBuild keeps the shared root, program, canvas, player commands and camera, plus the
 * spawns, scenes and after-fight dialogue that the entry listeners use.
 */
using System.Collections.Generic;
using System.Linq;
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
    /// fight, entry 44 (the boss skip) the talk after it. The hero fights and the Laifu battle are built to be played
    /// through, and the corridors' code pad opens the mastermind room.
    /// </summary>
    public static class LaifuScene
    {
        public const string Name = "Laifu";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            // The functions' parent is the stage root, which carries the Stage whose start events
            // are wired below.
            var functions = StageScene.Root<LaifuStageFunctions>("Laifu", false);
            Transform root = functions.transform.parent;
            var stage = root.GetComponent<Stage>();
            // LaifuBuild's constructor also makes the placeholder program, the stage canvas and
            // the player commands, so every room built after it shares them.
            var laifu = new LaifuBuild(root, StageScene.Camera(root));

            // The classroom comes first because TreasureAndStore reads its _laifu field back with
            // Get and adds a spawn point and a screen feed under it.
            var classroom = laifu.IntroClassroom();
            functions
                .Set("_introClassroom", classroom)
                .Set("_treasureAndStore", laifu.TreasureAndStore(classroom))
                .Set("_starTutorialRoom", laifu.StarTutorialRoom());
            // Basement records its room object before it builds the race, because the race's exit
            // portal leads back into the basement.
            var basement = laifu.Basement(stage);
            // The vortex is built before the mastermind room, which takes it as its vortex
            // manager. The vortex call also fills the scenes, the boss spawn and the after-fight
            // dialogue that entry 44 uses.
            var vortex = laifu.Vortex();
            var mastermind = laifu.MastermindRoom(vortex);
            // The corridors take the mastermind room for their door portal. They also set
            // corridorsSpawn, which both the entry 22 listener and the lair's exit portal need.
            var corridors = laifu.Corridors(mastermind);
            // The lair's exit portal leads to the corridors' object and to corridorsSpawn, so
            // Villains must run after Corridors.
            var villains = laifu.Villains(corridors.gameObject);
            // The roof's cave portal leads into the lair and starts its Initialize when the switch
            // ends; no stage event starts the lair.
            var roof = laifu.Roof(villains);
            // The escape room's return value is not kept; its entrance portal, placed in the store
            // that TreasureAndStore recorded, is what leads into it.
            laifu.EscapeRoom();

            // These five rooms initialize on every stage start, whatever the entry. The lair and
            // the escape room initialize through their portals, and the race through OnRaceEnter
            // on its portal.
            stage.onStageStarted.AddListener(basement.Initialize);
            stage.onStageStarted.AddListener(corridors.Initialize);
            stage.onStageStarted.AddListener(roof.Initialize);
            stage.onStageStarted.AddListener(mastermind.Initialize);
            stage.onStageStarted.AddListener(vortex.Initialize);
            // Entries(45) makes the per-entry events indexed below; only indices 0, 22, 27 and 44
            // get listeners here.
            stage.onStageStartedEntryIndex = Entries(45);
            // Entry 0 gets a starter made just for it under the classroom, opening at the
            // IntroClassroom node.
            stage.onStageStartedEntryIndex[0].AddListener(laifu.Dialogue("ClassroomDialogue", classroom.transform, "IntroClassroom").RunDialogue);
            stage.onStageStartedEntryIndex[22].AddListener(() =>
            {
                // The spawn point is set before the player is placed. The corridors' music is
                // started here because she is put there directly rather than entering through a
                // portal.
                laifu.corridorsSpawn.SetSpawnPoint();
                laifu.corridorsSpawn.PlacePlayerAtSpawn();
                corridors.PlayCorridorsMusic();
            });
            // Entry 27 calls StartPreLaifuBattleCutscene_2 on the vortex, whose own starter opens
            // at PreLaifuFight_2.
            stage.onStageStartedEntryIndex[27].AddListener(vortex.StartPreLaifuBattleCutscene_2);
            stage.onStageStartedEntryIndex[44].AddListener(() =>
            {
                // Entry 44 swaps the vortex scene for the boss scene, which Vortex built with Off.
                // It then places Lumi at the boss spawn and runs the after-fight talk itself,
                // using the same starter that the battle's onFightOver runs.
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
        /// <summary>
        /// Every room's top node is made under this root, including the race room, the lair and the
        /// escape room.
        /// </summary>
        readonly Transform _root;
        /// <summary>
        /// One program holds every node the rooms' starters open at; each starter made by Dialogue
        /// shares it.
        /// </summary>
        readonly YarnProgram _program;
        /// <summary>
        /// The stage canvas holds the hero health bars, the race UI, the credits, the store UI, the
        /// battle dialogue box, the crosshair and the code pad.
        /// </summary>
        readonly Transform _canvas;
        readonly PlayerCommands _playerCommands;
        readonly CameraController _camera;
        /// <summary>
        /// These are filled by Corridors and Vortex and stay null until those calls run. The entry
        /// listeners and the lair's exit portal read them.
        /// </summary>
        public SetSpawnPointCommand corridorsSpawn, bossSpawn;
        public GameObject vortexScene, bossScene;
        public StartDialogue afterFight;
        /// <summary>
        /// Basement and TreasureAndStore record these room objects so that Race and EscapeRoom can
        /// build portals into them; each must be set before its reader runs.
        /// </summary>
        GameObject _basementRoom, _storeRoom;
        /// <summary>
        /// The first HeroBattle call creates this command and the later calls reuse it through ??=,
        /// so the three hero fights share one music command.
        /// </summary>
        ChangeBackgroundMusic _reinboTheme;

        public LaifuBuild(Transform root, CameraController camera)
        {
            _root = root;
            _camera = camera;
            // The program is titled "Laifu" and gets the node names as further arguments. The gift
            // nodes listed here match the names Gifts builds: "Chocolate" plus "Gift" gives
            // ChocolateGift.
            _program = DialogueData.Placeholder("Laifu", "IntroClassroom", "EscapeRoom_1", "AfterInsertingCorrectCodeToTheMastermindRoom",
                "MastermindRoom_1", "PostFinalHeroFight", "VillainsRoom", "PreLaifuFight_2", "LaifuBossRoot", "PostLaifuFight",
                "Hero1Won", "Hero2Won", "Hero3Won", "WrongAnswer", "ChocolateGift", "PlushieGift", "FlowersGift", "LoseRace_Once", "LoseRace_Twice",
                "LoseRace_ThreeTimes", "WinRace_Cheated", "WinRace_1stAnd2ndTry", "WinRace_LastTry", "EscapeRoom_Escape");
            // The stage canvas is a RectTransform with a Canvas, made once and parented to the
            // root.
            _canvas = Ui.Node("StageCanvas", root, typeof(RectTransform), typeof(Canvas)).transform;
            // There is one PlayerCommands for the stage, and only the star tutorial room is handed
            // it.
            _playerCommands = Ui.Node("PlayerCommands", root).AddComponent<PlayerCommands>();
        }

        /// <summary>
        /// A dialogue starter of the stage's program. The rooms start their talks from named nodes, so a starter keeps
        /// the program loaded (the rooms share it; clearing the runner would leave it marked as loaded but gone).
        /// </summary>
        public StartDialogue Dialogue(string name, Transform parent, string node)
        {
            // StageNodes.Dialogue builds the starter under parent, with the shared program and the
            // node it opens at.
            StartDialogue dialogue = StageNodes.Dialogue(name, parent, _program, node);
            dialogue.clearCurrentDialogueProgram = false;
            return dialogue;
        }

        /// <summary>
        /// Makes a new node under parent and puts T on it; used for every single-component child
        /// below.
        /// </summary>
        static T Add<T>(string name, Transform parent) where T : Component => Ui.Node(name, parent).AddComponent<T>();

        /// <summary>
        /// Makes a sprite node with an Animator whose controller is named after the node and holds
        /// the given states in order.
        /// </summary>
        static Animator Animated(string name, Transform parent, params string[] states)
        {
            var animator = Ui.Node(name, parent, typeof(SpriteRenderer)).AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController(name, states);
            return animator;
        }

        /// <summary>A character the dialogue can address: its sprite, animator and animation system.</summary>
        static DialogueCharacter Character(string name, Transform parent, bool active = true, params string[] states)
        {
            // The active flag picks between Ui.Node and Off for the character's node; the
            // components below are added either way.
            GameObject go = active ? Ui.Node(name, parent) : Off(name, parent);
            var sprite = go.AddComponent<SpriteRenderer>();
            var animator = go.AddComponent<Animator>();
            // With no states passed, the controller gets a single idle state.
            animator.runtimeAnimatorController = new RuntimeAnimatorController(name, states.Length > 0 ? states : new[] { "idle" });
            go.AddComponent<DirectionComponent>();
            var character = go.AddComponent<DialogueCharacter>();
            // The dialogue name is the node name, and the sprites data starts as an empty array
            // rather than null.
            character.setName = name;
            character.spritesData = new DialogueCharacter.DialogueCharacterData[0];
            // The animation system gets the same animator, and its one SpriteRenderer serves as
            // both its sprite renderers and its plain renderers.
            character.characterAnimationSystem = go.AddComponent<AnimationSystem>().Set("_animator", animator)
                .Set("_spriteRenderers", new[] { sprite }).Set("renderers", new Renderer[] { sprite });
            return character;
        }

        /// <summary>Ground Lumi lands on (a floor; the sea of letters, which she rides once it has risen).</summary>
        static BoxCollider2D Ground(string name, Transform parent, float x, float y)
        {
            // The platform collider is 40 wide and 1 high, centred on the point; the sea of
            // letters is made the same way.
            var ground = Point(name, parent, x, y).gameObject.AddComponent<BoxCollider2D>();
            ground.gameObject.AddComponent<Platform>();
            ground.size = new Vector2(40f, 1f);
            return ground;
        }

        static ChangeBackgroundMusic Music(string name, Transform parent)
        {
            // Every music command gets a silent clip named after the node, with 120 as the second
            // argument to Clips.Silent.
            var music = Add<ChangeBackgroundMusic>(name, parent);
            music.clip = Clips.Silent(name, 120f);
            return music;
        }

        static SetSpawnPointCommand Spawn(string name, Transform parent, float x, float y)
        {
            // The spawn's point is its own transform, placed at (x, y) under parent, and
            // setSpawnpointOnce is turned off for every spawn made here.
            var spawn = Point(name, parent, x, y).gameObject.AddComponent<SetSpawnPointCommand>();
            spawn.spawnPoint = spawn.transform;
            spawn.setSpawnpointOnce = false;
            return spawn;
        }

        /// <summary>
        /// Each portal records the room it leaves, the room it enters and the arrival point inside
        /// that room. Those objects must already exist, which is what fixes the room build order.
        /// </summary>
        static RoomPortal Portal(string name, Transform parent, GameObject from, GameObject to, Transform spawnPoint) =>
            Add<RoomPortal>(name, parent).Set("_currentRoom", from).Set("_nextRoom", to).Set("_spawnPoint", spawnPoint);

        /// <summary>A hero fight: the health bar on the stage canvas, the hero's AI, the dust, the theme (one the three fights share) and the talk after the win.</summary>
        HeroBossBattle HeroBattle(string name, Transform parent, Animator hero, string dialogueAfterWin)
        {
            // The battle node sits under the room, but its health bar goes on the stage canvas.
            var battle = Add<HeroBossBattle>(name, parent);
            // The bar carries a CanvasGroup, a ContentSizeFitter and a UIFadeable, and it is
            // switched off once BossHealthUI is on it.
            var bar = Ui.Node(name + "Health", _canvas, typeof(RectTransform), typeof(CanvasGroup), typeof(ContentSizeFitter));
            bar.AddComponent<UIFadeable>();
            var units = Ui.Node("Units", bar.transform, typeof(RectTransform)).AddComponent<VerticalLayoutGroup>();
            // The health unit prefab is a RectTransform with an Image. BossHealthUI gets that
            // Image component as its prefab and the vertical layout group to put units in.
            var unit = EngineHost.CreatePrefab("HealthUnit", go => { go.AddComponent<RectTransform>(); go.AddComponent<Image>(); });
            var health = bar.AddComponent<BossHealthUI>().Set("verticalLayoutGroup", units).Set("_healthUnitPrefab", unit.GetComponent<Image>());
            bar.SetActive(false);
            // The hero's hurtbox: a hit on it (the star's, or Lumi's strike) costs the hero a hit point.
            var hurtbox = Add<BoxCollider2D>("Hurtbox", hero.transform);
            // The hurtbox is a trigger on a child of the hero, and its Hittable gets the hero's
            // own SpriteRenderer.
            hurtbox.isTrigger = true;
            var hittable = hurtbox.gameObject.AddComponent<Hittable>();
            hittable.spriteRenderers = new[] { hero.GetComponent<SpriteRenderer>() };
            // Every hit on the hurtbox goes straight to the battle's GetHit.
            hittable.onHit.AddListener(battle.GetHit);
            // Heroes built by Character already carry a DirectionComponent, and the lookup prefers
            // it. The null check keeps LookAtPlayerDirection from being added twice if the same
            // hero reaches this method again.
            if (hero.GetComponent<LookAtPlayerDirection>() == null)
                hero.gameObject.AddComponent<LookAtPlayerDirection>().Set("direction", hero.GetComponent<DirectionComponent>() ?? hero.gameObject.AddComponent<DirectionComponent>());
            // The hero AI is a runner with its root state on the runner object and one Attack
            // child lasting 2 seconds.
            var ai = Add<MonoStateRunner>(name + "AI", battle.transform);
            ai.gameObject.AddComponent<MonoState>();
            Add<MonoState>("Attack", ai.transform).duration = 2f;
            // The dust instantiator sits under the battle and spawns a sprite-only DustCloud
            // prefab.
            var dust = Add<Instantiator>("Dust", battle.transform);
            dust.objectPrefab = EngineHost.CreatePrefab("DustCloud", go => go.AddComponent<SpriteRenderer>());
            // The node name is stored on the battle and also opens the battle's own starter. So,
            // for the first hero, both hold Hero1Won.
            battle.dialogueAfterWin = dialogueAfterWin;
            // Each hero battle gets five health units and a ground point made under the room at
            // (0, -3).
            return battle.Set("_healthUnits", 5).Set("_healthUI", health).Set("_heroAnimator", hero).Set("_heroAI", ai)
                .Set("_startDialogue", Dialogue(name + "Talk", battle.transform, dialogueAfterWin)).Set("groundPoint", Point("Ground", parent, 0f, -3f))
                .Set("_heroDustSpawner", dust).Set("_reinboBattleTheme", _reinboTheme ??= Music("ReinboTheme", _root));
        }

        public LaifuStage_IntroClassroom IntroClassroom()
        {
            // The classroom is a room node directly under the stage root.
            var classroom = Add<LaifuStage_IntroClassroom>("IntroClassroom", _root);
            Transform c = classroom.transform;
            // The mistermind is a bare node with a Body child holding a sprite and a box collider.
            var mistermind = Ui.Node("Mistermind", c);
            Ui.Node("Body", mistermind.transform, typeof(SpriteRenderer), typeof(BoxCollider2D));
            // The screen image is made with Off and flattened on y to a scale of (1, 0, 1).
            var screenImage = Off("ScreenImage", c).transform;
            screenImage.localScale = new Vector3(1f, 0f, 1f);
            var laifu = Character("Laifu", c);
            // The credits live on the stage canvas; CreditsScreen scrolls the Content
            // RectTransform and gets the CanvasGroup added beside it.
            var credits = Off("Credits", _canvas);
            var content = Ui.Node("Content", credits.transform, typeof(RectTransform)).GetComponent<RectTransform>();
            var creditsScreen = credits.AddComponent<CreditsScreen>().Set("scrollableContent", content)
                .Set("canvasGroup", credits.AddComponent<CanvasGroup>());
            // The shinobi camera, made with Off, has orthographic size 2, a tighter view than the
            // class camera's 5.
            var shinobiCamera = Off("ShinobiCamera", c).AddComponent<CinemachineVirtualCamera>();
            shinobiCamera.m_Lens.OrthographicSize = 2f;
            var classCamera = Add<CinemachineVirtualCamera>("ClassCamera", c);
            classCamera.m_Lens.OrthographicSize = 5f;
            // The orchestra hit is a sound command holding its clip, not a bare clip like the
            // music fields.
            var orchestraHit = Add<PlaySoundMonoCommand>("OrchestraHit", c);
            orchestraHit.clip = Clips.Silent("OrchestraHit", 1f);
            // The credits object is given both as the screen and as its moveable object, since
            // CreditsScreen sits on that same object. The door is a bare point at x 8.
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
            // The store is a room node under the root, and its object is recorded for the escape
            // room's two portals.
            var store = Add<LaifuStage_TreasureAndStore>("TreasureAndStore", _root);
            Transform s = store.transform;
            _storeRoom = s.gameObject;
            // The treasure Laifu's renderer passed below is a child Sprite, not the SpriteRenderer
            // that Character put on her own node.
            var treasureLaifu = Character("TreasureLaifu", s);
            var laifuSprite = Ui.Node("Sprite", treasureLaifu.transform).AddComponent<SpriteRenderer>();
            // The ghost and the computer each get a controller with one idle state and one trigger
            // parameter: disappear for the ghost, getKicked for the computer.
            var ghost = Off("ElectricGhost", s).AddComponent<Animator>();
            ghost.runtimeAnimatorController = new RuntimeAnimatorController("ElectricGhost", new[] { "idle" },
                new AnimatorControllerParameter { name = "disappear", type = AnimatorControllerParameterType.Trigger });
            var staticScreen = Off("CompooterStatic", s);
            var computer = Off("DoorEngineerComputer", s).AddComponent<Animator>();
            computer.runtimeAnimatorController = new RuntimeAnimatorController("Compooter", new[] { "idle" },
                new AnimatorControllerParameter { name = "getKicked", type = AnimatorControllerParameterType.Trigger });
            // The shop animation events share the computer's animator and its static screen with
            // the store.
            var shopEvents = Add<LaifuStage_ShopAnimationEvents>("ShopAnimationEvents", s)
                .Set("_doorCompooterAnimator", computer).Set("_compooterStaticScreen", staticScreen);
            // The store animator holds four states and starts disabled.
            var storeAnimator = Animated("BootyStore", s, "idle", "RealBootyEnterScene", "RealBootyKicksFakeBooty", "BootyHack");
            storeAnimator.enabled = false;
            // The classroom's Laifu is read back with Get, and the field gets null if that value
            // is not a Transform. The classroom spawn point at (-3, 0) and the screen feed are
            // made under the classroom, not under the store.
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
            // The star tutorial room is a room node under the root.
            var room = Add<LaifuStage_StarTutorialRoom>("StarTutorialRoom", _root);
            Transform r = room.transform;
            // Two wall tiles go at cells (176, 69) and (177, 69); both use the same Tile, created
            // at runtime with no sprite set.
            var tilemap = Add<Tilemap>("Village", r);
            var wall = ScriptableObject.CreateInstance<Tile>();
            tilemap.SetTile(new Vector3Int(176, 69, 0), wall);
            tilemap.SetTile(new Vector3Int(177, 69, 0), wall);
            // Hero1 has idle and faint states, and its Animator is what its hero battle receives.
            var hero = Character("Hero1", r, true, "idle", "faint");
            var stagadish = Add<PlaySoundMonoCommand>("Stagadish", r);
            // Two Laifus are built: StarLaifu, made with Off, has a surprised state, while
            // SukasaLaifu starts active. The hero battle and its Hero1Won talk sit in this room.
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
            // The room is recorded before Race is called, because the race's exit portal is built
            // from it.
            _basementRoom = b.gameObject;
            // The race room is a sibling of the basement under the root, made with Off.
            var raceRoom = Off("RaceRoom", _root);
            var race = Race(raceRoom);
            // The portal arrives at the race room's origin; when the switch ends, the race's
            // OnRaceEnter runs.
            var toRace = Portal("ToRace", b, b.gameObject, raceRoom, Point("RaceArrival", raceRoom.transform, 0f, 0f));
            toRace.onSwitchEnd.AddListener(race.OnRaceEnter);
            // The lake fairy gets an extra FairySprite child besides the renderer on her own node.
            var fairy = Character("LakeFairy", b, true, "idle", "enter");
            Ui.Node("FairySprite", fairy.transform, typeof(SpriteRenderer));
            // Hero2 is made with Off and carries the bunny demon states as well as faint.
            var hero2 = Character("Hero2", b, false, "idle", "jump", "idle_normalSword", "bunnyDemon_cute", "bunnyDemon_angry", "bunnyDemon_charge",
                "bunnyDemon_shocked", "faint");
            // Each friend is a character made with Off, with its own Dust instantiator and its own
            // FriendDust prefab.
            DialogueCharacter Friend(string name)
            {
                var friend = Character(name, b, false);
                Add<Instantiator>("Dust", friend.transform).objectPrefab = EngineHost.CreatePrefab("FriendDust", go => go.AddComponent<SpriteRenderer>());
                return friend;
            }
            // FillUnset runs before the Set chain and returns the basement, so the explicit values
            // below are set after it. The video closeup comes from CaptainTutorialScene.Video.
            return Clips.FillUnset(basement)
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
                .Set("_hartstronkCloseup", CaptainTutorialScene.Video("HartstronkCloseup", b, 2))
                .Set("_mastermindMusic", Music("BasementMastermindMusic", b))
                .Set("_basementMusic", Music("BasementMusic", b))
                .Set("_fairyTheme", Music("FairyTheme", b));
        }

        /// <summary>The race against the lake fairy: its start, the finish line that counts the laps, the talks after it.</summary>
        LaifuStage_Race Race(GameObject room)
        {
            // The race component sits on the race room object itself.
            var race = room.AddComponent<LaifuStage_Race>();
            Transform r = room.transform;
            // The race path has two points: the origin and (8, 0).
            race.path = new[] { new LaifuStage_Race.PathPoint { position = Vector2.zero }, new LaifuStage_Race.PathPoint { position = new Vector2(8f, 0f) } };
            // The race fairy is a contestant with a circle collider, and the contestant prefab
            // carries the same two components.
            var fairy = Character("RaceFairy", r, true, "idle", "flying", "exhausted", "dead");
            fairy.gameObject.AddComponent<CircleCollider2D>();
            fairy.gameObject.AddComponent<RaceContestant>();
            var contestant = EngineHost.CreatePrefab("Contestant", go => { go.AddComponent<RaceContestant>(); go.AddComponent<CircleCollider2D>(); });
            // Both themes are set as plain fields before FillUnset runs.
            race._fairyTheme = Music("RaceFairyTheme", r);
            race._raceTheme = Music("RaceTheme", r);
            // The finish line is a trigger at x 0.5 that holds the race; it lies between the
            // fairy's start at 0 and the player's at 1.
            var finishLine = Point("FinishLine", r, 0.5f, 0f).gameObject.AddComponent<RaceFinishLine>();
            finishLine.race = race;
            finishLine.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
            // The race's starter opens at the Hero2Won node. The exit portal needs _basementRoom,
            // which Basement sets before this call, and Lumi arrives at LakeSpawn, (4, 0) in the
            // basement. The lap texts and the countdown go on the stage canvas.
            return Clips.FillUnset(race)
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
            // The corridors are a room node under the root.
            var corridors = Add<LaifuStage_Corridors>("Corridors", _root);
            Transform c = corridors.transform;
            // The corridors' spawn at (30, 0) is kept on the builder for the entry 22 listener and
            // the lair's exit portal.
            corridorsSpawn = Spawn("CorridorsSpawn", c, 30f, 0f);
            // The corridor Laifu is made with Off, with her sprite on a child.
            var laifu = Off("CorridorLaifu", c);
            Ui.Node("Sprite", laifu.transform, typeof(SpriteRenderer));
            // Interacting with the EnterMastermindRoom object starts the portal's transition, and
            // when the switch ends the mastermind room's cutscene starts.
            var enterRoom = Off("EnterMastermindRoom", c).AddComponent<Interactable>();
            var toMastermind = Portal("ToMastermindRoom", c, c.gameObject, mastermind.gameObject, Point("MastermindArrival", mastermind.transform, 0f, 0f));
            toMastermind.onSwitchEnd.AddListener(mastermind.StartCutscene);
            enterRoom.onInteract.AddListener(toMastermind.StartRoomTransition);
            // The corridors' floor is at (30, -1), just under the spawn.
            Ground("CorridorsFloor", c, 30f, -1f);
            // The code spot at (32, 0) is a trigger interactable. Interacting with it activates
            // the pad's screen, and the pad's success unlocks the mastermind room.
            var enterCode = Point("EnterCode", c, 32f, 0f).gameObject.AddComponent<Interactable>();
            enterCode.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
            var pad = Numpad();
            enterCode.onInteract.AddListener(() => pad.gameObject.SetActive(true));
            pad.onSuccess.AddListener(corridors.UnlockmastermindRoom);
            // The corridors' starter opens at AfterInsertingCorrectCodeToTheMastermindRoom, and
            // the scary shot has a single teleport point at x 40.
            return corridors
                .Set("_startDialogue", Dialogue("CorridorsDialogue", c, "AfterInsertingCorrectCodeToTheMastermindRoom"))
                .Set("_doorVirtualCamera", Off("DoorCamera", c).AddComponent<CinemachineVirtualCamera>())
                .Set("_doorAnimator", Animated("MastermindDoor", c, "idle", "doorOpen"))
                .Set("_darkner", Add<SpriteRenderer>("CorridorsDarkner", c))
                .Set("_laifu", laifu)
                .Set("_mistermind", Character("CorridorMistermind", c))
                .Set("_enterCodeInteractable", enterCode)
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
            // The roof Laifu's sprite starts fully transparent, with alpha 0.
            laifu.GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, 0f);
            // Three minions are made with Off, with three entry points at x 2, 3 and 4, all at y
            // 2.
            var minions = new GameObject[3];
            var points = new Transform[3];
            for (int i = 0; i < minions.Length; i++)
            {
                minions[i] = Off("DisigmaMinion" + i, r);
                points[i] = Point("MinionPoint" + i, r, 2f + i, 2f);
            }
            // The cave portal is moved to local (4, 0) after Portal makes it, and its arrival is
            // LairArrival at the lair's origin.
            var cave = Portal("CaveEntrance", r, r.gameObject, villains.gameObject, Point("LairArrival", villains.transform, 0f, 0f));
            cave.transform.localPosition = new Vector3(4f, 0f, 0f);
            cave.onSwitchEnd.AddListener(villains.Initialize);
            // The cave face animator has idle and evil states.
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
            // The lair is made with Off under the root and carries the villains component on its
            // own object.
            GameObject lair = Off("VillainsLair", _root);
            var villains = lair.AddComponent<LaifuStage_Villains>();
            Transform v = lair.transform;
            // Each screen is a MeshRenderer with its own new material on the Unlit shader, so the
            // four screens do not share one material.
            MeshRenderer Screen(string name)
            {
                var renderer = Add<MeshRenderer>(name, v);
                renderer.sharedMaterial = new Material(Shader.Find("Unlit"));
                return renderer;
            }
            var laifu = Character("VillainsLaifu", v);
            // The villains' Laifu sits 9.25 above the lair's origin, with a Rope sprite under her
            // that is also passed as _laifuRope.
            laifu.transform.localPosition = new Vector3(0f, 9.25f, 0f);
            var rope = Add<SpriteRenderer>("Rope", laifu.transform);
            // startDialogue is a public field, so it is assigned directly; it opens at
            // VillainsRoom.
            villains.startDialogue = Dialogue("VillainsDialogue", v, "VillainsRoom");
            // The exit portal leads to the corridors object and arrives at corridorsSpawn, so
            // Corridors must already have run.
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
            // Twelve gathered characters go under one parent, at x 20 to 31, one unit apart.
            for (int i = 0; i < 12; i++) Character("Gathered" + i, gathered).transform.localPosition = new Vector3(20f + i, 0f, 0f);
            var silhouettes = new SpriteRenderer[3];
            // Three silhouettes are made with Off, and only the third has a Reveal sprite under
            // it, transparent at alpha 0.
            for (int i = 0; i < silhouettes.Length; i++) silhouettes[i] = Off("Silhouette" + i, m).AddComponent<SpriteRenderer>();
            Ui.Node("Reveal", silhouettes[2].transform).AddComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, 0f);
            var questionMarks = Off("QuestionMarks", m);
            Ui.Node("Mark", questionMarks.transform).AddComponent<SpriteRenderer>();
            // Hero3 has the revealLegendarySword and faint states.
            var hero = Character("Hero3", m, true, "idle", "revealLegendarySword", "faint");
            // The screen node holds the screen image and the Mastermind character.
            var screen = Ui.Node("MastermindScreen", m);
            // The teleport beam prefab keeps its sprite on a Beam child.
            var beam = EngineHost.CreatePrefab("TeleportBeam", go => Ui.Node("Beam", go.transform, typeof(SpriteRenderer)));
            // This variable holds the Hero3 battle itself; the room takes the battle and, through
            // Get, the BossHealthUI inside it.
            var healthBar = HeroBattle("Hero3Battle", m, hero.GetComponent<Animator>(), "Hero3Won");
            // The room's starter opens at MastermindRoom_1, and the vortex passed in becomes its
            // vortex manager. The mastermind music here is a bare clip, not a music command.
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
            // The vortex scene starts active and the boss scene is made with Off; entry 44 swaps
            // them.
            vortexScene = Ui.Node("VortexScene", v);
            bossScene = Off("BossScene", v);
            // The vortex spawn is at (0, 2) inside the vortex scene and the boss spawn at (20, 0)
            // inside the boss scene; the boss spawn is kept for entry 44.
            var vortexSpawn = Spawn("VortexSpawn", vortexScene.transform, 0f, 2f);
            bossSpawn = Spawn("BossSpawn", bossScene.transform, 20f, 0f);
            // The transition beam is made with Off and has a single Teleport beam state.
            var beam = Off("TransitionBeam", v).AddComponent<Animator>();
            beam.runtimeAnimatorController = new RuntimeAnimatorController("Beam", new[] { "Teleport beam" });
            // The boss room's shots frame the room.
            var bossVcam = Point("BossCamera", bossScene.transform, 22f, 1f).gameObject.AddComponent<CinemachineVirtualCamera>();
            // The Laifu battle is built inside the boss scene and receives the fight camera.
            var battle = LaifuBattle(bossScene.transform, bossVcam);
            // This starter is built once and kept on the builder; both the battle's onFightOver
            // and the entry 44 listener run it.
            afterFight = Dialogue("AfterFightDialogue", v, "PostLaifuFight");
            battle.onFightOver.AddListener(afterFight.RunDialogue);
            // The dialogue camera sits at the same (22, 1) as the fight camera. _laifuBoss is the
            // boss character the battle holds, and _laifuBossPos at (24, 2) repeats her local
            // place on the dancer.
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
                .Set("_bossDialogueVcam", Point("BossDialogueCamera", bossScene.transform, 22f, 1f).gameObject.AddComponent<CinemachineVirtualCamera>())
                .Set("_bossVcam", bossVcam)
                .Set("_laifuBoss", battle.Get("_laifu"))
                .Set("_laifuBossPos", Point("LaifuBossPos", bossScene.transform, 24f, 2f))
                .Set("_laifuBossBattle", battle);
        }

        /// <summary>A boss AI state that loops its one attack until another state is chosen.</summary>
        static MonoState Attack(string name, Transform parent, string attack = "Attack")
        {
            // The state gets one child named by the attack argument, Attack when none is given,
            // lasting 2 seconds.
            var state = Add<MonoState>(name, parent);
            Add<MonoState>(attack, state.transform).duration = 2f;
            return state;
        }

        /// <summary>A phase of the Laifu battle: its attack (and hard attack) in the fight and the slots its words appear in.</summary>
        static LaifuBossBattle.PhaseData Phase(string name, Transform fight, Transform room, MonoState state, MonoState hardState = null, params int[] lockedWords)
        {
            // Each phase's word slots are four points at x 16, 20, 24 and 28, y 2, under a node
            // named after the phase. With no state given, a default attack state is made under the
            // fight. lockedWords is params, so the 3 from Sentences becomes {3}, and the other
            // phases get an empty array.
            var slots = Ui.Node(name + "Words", room).transform;
            return new LaifuBossBattle.PhaseData
            {
                name = name, phaseMonoState = state ?? Attack(name + "Attack", fight), hardModePhaseMonoState = hardState, hideWordsOnCollect = true,
                wordsContainer = new[] { 16f, 20f, 24f, 28f }.Select((x, i) => Point("Slot" + i, slots, x, 2f)).ToArray(),
                onWordsFilled = new UnityEngine.Events.UnityEvent(), lockedWordsIndices = lockedWords
            };
        }

        /// <summary>
        /// The Laifu battle in the boss room: the boss dancing on her dancer, the floor, the AI (a fight state holding each
        /// phase's attacks), the words and their collector, the phases (sentences; gifts; the admirer's confession; the love
        /// letters), the wrong-answer attack, the demon ending, with the battle's dialogue box.
        /// </summary>
        LaifuBossBattle LaifuBattle(Transform room, CinemachineVirtualCamera bossVcam)
        {
            // The battle component has its own node in the room; the dancer, the floor and most
            // props are its siblings.
            var battle = Add<LaifuBossBattle>("LaifuBossBattle", room);
            Transform b = battle.transform;
            // The boss character is a child of the dancer, at local (24, 2).
            var dancer = Animated("Dancer", room, "dance");
            var laifu = Character("LaifuBoss", dancer.transform, true, "idle", "Fall");
            laifu.transform.localPosition = new Vector3(24f, 2f, 0f);
            // The floor node holds the boss floor collider and is passed to the love letters phase
            // as the floor colliders' parent.
            var floor = Ui.Node("Floor", room);
            Ground("BossFloor", floor.transform, 22f, -3f);

            // One starter, opening at LaifuBossRoot, serves as the boss dialogue, the start
            // dialogue and the gift phase's talk.
            StartDialogue talk = Dialogue("LaifuBattleDialogue", b, "LaifuBossRoot");
            // The runner's root state sits on the runner object, and every phase attack state is
            // made as a child of the Fight state.
            var ai = Add<MonoStateRunner>("LaifuAI", b);
            var rootState = ai.gameObject.AddComponent<MonoState>();
            Transform fight = Add<MonoState>("Fight", ai.transform).transform;
            // The sentences' attack slides the wall spikes in at its start and back at its end.
            var sentenceAttack = Attack("SentenceAttack", fight);
            sentenceAttack.onStart.AddListener(battle.EnterHorizontalScene);
            sentenceAttack.onStop.AddListener(battle.ExitHorizontalPhase);
            // Sentences has the easy state wired to the spikes, a hard state, and word index 3
            // locked.
            var sentences = Phase("Sentences", fight, room, sentenceAttack, Attack("SentenceAttackHard", fight), 3);
            var gifts = Phase("Gifts", fight, room, Gifts(battle, talk, fight, room));
            // Confession passes no state, so Phase builds a ConfessionAttack state under the
            // fight.
            var confession = Phase("Confession", fight, room, null);
            var letters = LoveLetters(battle, fight, room, laifu, ai, floor, bossVcam);
            // The love letter states are read back from the phase with Get.
            var lettersPhase = Phase("LoveLetters", fight, room, (MonoState)letters.Get("_loveLettersEasyState"), (MonoState)letters.Get("_loveLettersHardState"));

            // The wrong-answer state does not loop: after one sweep, Restore brings back the last
            // phase.
            var wrongAnswer = Add<MonoState>("WrongAnswer", fight);
            wrongAnswer.loop = false;
            // The hearts fall from two spawners, at x 14 and x 30.
            var sweeps = Add<LaifuBoss_WrongAnswerPhase>("WrongAnswerSweeps", b)
                .Set("_leftToRight", Spawner("LeftToRight", room, 14f)).Set("_rightToLeft", Spawner("RightToLeft", room, 30f));
            var sweep = Add<MonoState>("Sweep", wrongAnswer.transform);
            // The sweep's duration is movementTime as read at build time; it is a float, so it is
            // copied, and later changes to movementTime do not reach the state.
            sweep.duration = sweeps.movementTime;
            sweep.onStart.AddListener(sweeps.StartBothSides);
            sweep.onStop.AddListener(sweeps.StopPhase);
            Add<MonoState>("Restore", wrongAnswer.transform).onStart.AddListener(battle.RestoreLastPhase);

            // The battle dialogue box is a fadeable on the stage canvas, with its fadeable
            // container and its text inside.
            var box = Ui.Fadeable("LaifuBattleBox", _canvas).gameObject.AddComponent<LaifuBattleDialogueUI>();
            box.dialogueContainer = Ui.Fadeable("Container", box.transform);
            box.mainText = Ui.Text("Text", box.transform);
            box.Set("_laifuBossBattle", battle);
            // The route text has an Outline child and starts hidden on the canvas.
            var routeText = Ui.Text("RouteText", _canvas);
            Ui.Text("Outline", routeText.transform);
            routeText.gameObject.SetActive(false);
            // The big textbox is a platform collider in the room, made with Off.
            var textbox = Off("BigTextbox", room).AddComponent<BoxCollider2D>();
            textbox.gameObject.AddComponent<Platform>();
            // Each word prefab is a SuperTextMesh with a shadow copy on a child, a trigger
            // collider, and a 0.2-second grow and shrink.
            var word = EngineHost.CreatePrefab("Word", go =>
            {
                var w = go.AddComponent<LaifuBoss_Word>();
                w.textMesh = go.AddComponent<SuperTextMesh>();
                w.shadowTextMesh = Ui.Node("Shadow", go.transform).AddComponent<SuperTextMesh>();
                w._collider = go.AddComponent<BoxCollider2D>();
                w._collider.isTrigger = true;
                w.Set("_toggelableObject", Toggled(go, 0.2f));
            });
            // The collector's trigger is made in the callback; its WordCollector is added to the
            // returned object in the Set chain below.
            var collector = EngineHost.CreatePrefab("WordCollector", go => go.AddComponent<CircleCollider2D>().isTrigger = true);
            // Confession and DemonEnding set their fields on the battle directly rather than
            // returning them.
            Confession(battle, room, laifu);
            DemonEnding(battle, room);
            // The phases are stored in the order sentences, gifts, confession, love letters. The
            // lower and upper spawns sit at (20, -2) and (20, 4).
            return Clips.FillUnset(battle)
                .Set("_phasesData", new[] { sentences, gifts, confession, lettersPhase })
                .Set("_aiRunner", ai)
                .Set("_rootMonoState", rootState)
                .Set("_wrongAnswerState", wrongAnswer)
                .Set("_laifuBattleDialogueUI", box)
                .Set("_wordPrefab", word.GetComponent<LaifuBoss_Word>())
                .Set("_wordCollectorPrefab", collector.AddComponent<WordCollector>())
                .Set("_laifu", laifu)
                .Set("_bossDialogue", talk)
                .Set("_startDialogue", talk)
                .Set("_routeChangedText", routeText)
                .Set("_wallSpikes", WallSpikes(room))
                .Set("_bigTextboxCollider", textbox)
                .Set("_danceAnimator", dancer)
                .Set("_lowerSpawnPoint", Spawn("LowerSpawn", room, 20f, -2f))
                .Set("_upperSpawnPoint", Spawn("UpperSpawn", room, 20f, 4f))
                .Set("_laifuBossMusic", Music("LaifuBossTheme", b));
        }

        /// <summary>The spikes on the boss room's left wall, out of the room until they slide in; their hitter is on once they are in.</summary>
        static Transform WallSpikes(Transform room)
        {
            // The spikes sit 11.5 left of the LeftWall point, which is at x 22; their trigger
            // starts disabled.
            Transform spikes = Point("WallSpikes", Point("LeftWall", room, 22f, 0f), -11.5f, 0f);
            var collider = spikes.gameObject.AddComponent<BoxCollider2D>();
            collider.isTrigger = true;
            collider.enabled = false;
            spikes.gameObject.AddComponent<PlayerHitter>();
            return spikes;
        }

        /// <summary>A shape that grows in and shrinks out (a word, a gift).</summary>
        static ToggelableObject Toggled(GameObject go, float seconds)
        {
            // Entering and exiting take the same time, and the full size is (1, 1, 1).
            var toggle = go.AddComponent<ToggelableObject>();
            toggle.data.entranceSize = Vector3.one;
            toggle.data.enterTime = toggle.data.exitTime = seconds;
            return toggle;
        }

        static Instantiator Spawner(string name, Transform room, float x)
        {
            // Each spawner sits at height 4 and makes a FallingHeart: a sprite with a trigger
            // circle.
            var spawner = Point(name, room, x, 4f).gameObject.AddComponent<Instantiator>();
            spawner.objectPrefab = EngineHost.CreatePrefab("FallingHeart", go => { go.AddComponent<SpriteRenderer>(); go.AddComponent<CircleCollider2D>().isTrigger = true; });
            return spawner;
        }

        /// <summary>
        /// The gift phase: gifts that Lumi picks by touching one (its talk follows), the gifts' own attack AI and the two
        /// big hearts, each struck down by a hit, with an easy and a hard AI apiece. The phase's state starts its AI.
        /// </summary>
        MonoState Gifts(LaifuBossBattle battle, StartDialogue talk, Transform fight, Transform room)
        {
            var phase = Add<LaifuBoss_GiftPhase>("GiftPhase", room);
            Transform g = phase.transform;
            // The three gifts sit at x 18, 22 and 26. Each dialogue node is the gift's name plus
            // Gift, for example PlushieGift, which the program lists.
            var gifts = new[] { "Chocolate", "Plushie", "Flowers" }.Select((name, i) =>
            {
                var gift = Point(name, g, 18f + 4f * i, 0f).gameObject.AddComponent<LaifuBoss_Gift>();
                gift.gameObject.AddComponent<SpriteRenderer>();
                gift.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
                gift.onCollectDialogueNode = name + "Gift";
                var toggle = Toggled(gift.gameObject, 0.3f);
                // Showing a gift plays its grow animation and hiding it plays its shrink.
                gift.onShow.AddListener(toggle.StartEntranceAnimation);
                gift.onHide.AddListener(toggle.StartExitAnimation);
                // Touching a gift calls OnPlayerCollision; the collision argument is ignored.
                gift.gameObject.AddComponent<CollisionTriggerWithPlayer>().onTriggerEnter.AddListener(_ => gift.OnPlayerCollision());
                return gift;
            }).ToArray();
            // Each gift-phase AI is a runner with its root state on the runner object and one
            // 2-second child for each named state.
            MonoStateRunner Ai(string name, params string[] states)
            {
                var runner = Add<MonoStateRunner>(name, g);
                runner.gameObject.AddComponent<MonoState>();
                foreach (string state in states) Add<MonoState>(state, runner.transform).duration = 2f;
                return runner;
            }
            // The gift AI has two children, GiftRain and GiftHearts.
            var giftAi = Ai("GiftAI", "GiftRain", "GiftHearts");
            var hearts = new SpriteRenderer[2];
            for (int i = 0; i < hearts.Length; i++)
            {
                // The two big hearts hang at x 18 and x 26, at height 6.
                hearts[i] = Add<SpriteRenderer>("BigHeart", Point("BigHeartHolder" + i, g, 18f + 8f * i, 6f));
                hearts[i].gameObject.AddComponent<CircleCollider2D>().isTrigger = true;
                var hittable = hearts[i].gameObject.AddComponent<Hittable>();
                hittable.spriteRenderers = new[] { hearts[i] };
                // The index variable copies i so that each heart reports its own index. A lambda
                // capturing i would read 2 for both hearts once the loop ends.
                int index = i;
                hittable.onHit.AddListener(() => phase.OnHeartDestroyed(index));
            }
            // FillUnset runs before the explicit values. _subphases takes children 0 and 1 of the
            // gift AI, which are GiftRain and GiftHearts, because the runner's root state is on
            // the runner object, not on a child. Four big heart AIs are built, named easy 0 and 1,
            // then hard 0 and 1.
            Clips.FillUnset(phase)
                .Set("_laifuBossBattle", battle).Set("_startDialogue", talk).Set("_gifts", gifts).Set("_ai", giftAi)
                .Set("_subphases", new[] { giftAi.transform.GetChild(0).GetComponent<MonoState>(), giftAi.transform.GetChild(1).GetComponent<MonoState>() })
                .Set("_explosion", EngineHost.CreatePrefab("PlushieExplosion", go => go.AddComponent<ParticleSystem>()))
                .Set("_bigHeartsAI", new[] { Ai("BigHeartAI0", "Chase"), Ai("BigHeartAI1", "Chase"), Ai("BigHeartHardAI0", "Chase"), Ai("BigHeartHardAI1", "Chase") })
                .Set("_bigHeartsSpriteRenderers", hearts);
            // The fight state waits in its Wait child. On start, the phase initializes before the
            // gift AI runs, in the order the listeners were added, and stopping the state stops
            // that AI.
            var state = Attack("GiftsAttack", fight, "Wait");
            state.onStart.AddListener(phase.Initialize);
            state.onStart.AddListener(giftAi.Run);
            state.onStop.AddListener(giftAi.Stop);
            return state;
        }

        /// <summary>
        /// The love letters: the locker, the sea of letters rising under the room's floor, the easy and hard letter attacks
        /// in the fight (their state readies the phase's commands).
        /// </summary>
        LaifuBoss_LoveLettersPhase LoveLetters(LaifuBossBattle battle, Transform fight, Transform room, DialogueCharacter laifu, MonoStateRunner ai,
            GameObject floor, CinemachineVirtualCamera bossVcam)
        {
            var phase = Add<LaifuBoss_LoveLettersPhase>("LoveLettersPhase", room);
            Transform l = phase.transform;
            // Each letter state has a 1-second opening followed by a 2-second rain, and it
            // initializes the phase when it starts.
            MonoState Letters(string name, string opening)
            {
                var state = Add<MonoState>(name, fight);
                Add<MonoState>(opening, state.transform).duration = 1f;
                Add<MonoState>(name + "Rain", state.transform).duration = 2f;
                state.onStart.AddListener(phase.Initialize);
                return state;
            }
            var easy = Letters("LoveLetters", "LettersOpening");
            var hard = Letters("LoveLettersHard", "LettersOpeningHard");
            var locker = Animated("Locker", l, "idle", "open");
            // The locker starts at (30, -8), below its entrance point at (30, -2); its side point
            // is at (36, -2).
            locker.transform.localPosition = new Vector3(30f, -8f, 0f);
            // The sea of letters is ground at y -20, below its risen place at y -8. Each initial
            // substate is child 0 of its state, which is the opening.
            return Clips.FillUnset(phase)
                .Set("_laifuBossBattle", battle)
                .Set("_laifuBoss", laifu)
                .Set("_lockerAnimator", locker)
                .Set("_lockerEntrancePos", Point("LockerEntrance", l, 30f, -2f))
                .Set("_lockerSidePos", Point("LockerSide", l, 36f, -2f))
                .Set("_lettersStreamParticles", Add<ParticleSystem>("LettersStream", l))
                .Set("_fightVcam", bossVcam)
                .Set("_shakeVcam", Off("ShakeCamera", l).AddComponent<CinemachineVirtualCamera>())
                .Set("_seaOfLetters", Ground("SeaOfLetters", l, 0f, -20f).transform)
                .Set("_seaOfLettersPos", Point("SeaTop", l, 0f, -8f))
                .Set("_centerPos", Point("Centre", l, 24f, 0f))
                .Set("_floorColliderParent", floor)
                .Set("_aiRunner", ai)
                .Set("_loveLettersEasyState", easy)
                .Set("_loveLettersInitialEasySubstate", easy.transform.GetChild(0).GetComponent<MonoState>())
                .Set("_loveLettersHardState", hard)
                .Set("_loveLettersInitialHardSubstate", hard.transform.GetChild(0).GetComponent<MonoState>())
                .Set("_laifuBossPinchMusic", Music("LaifuPinchTheme", l));
        }

        /// <summary>The admirer's confession: the admirer entering from either side, the heart it turns into (which follows its target), the hearts' props.</summary>
        void Confession(LaifuBossBattle battle, Transform room, DialogueCharacter laifu)
        {
            // The confession container is made with Off in the room.
            var container = Off("Confession", room);
            Transform c = container.transform;
            var admirer = Character("Admirer", c);
            // The admirer stands at x 34, and its heart at x 30 follows it by moving the heart's
            // own transform.
            admirer.transform.localPosition = new Vector3(34f, 0f, 0f);
            var heart = Off("AdmirerHeart", c);
            heart.transform.localPosition = new Vector3(30f, 0f, 0f);
            heart.AddComponent<SpriteRenderer>();
            heart.AddComponent<CircleCollider2D>().isTrigger = true;
            var follow = heart.AddComponent<FollowTarget>();
            follow.transformToMove = heart.transform;
            follow.targetToFollow = admirer.transform;
            // The hearts' props are a mass toggler made with Off, over one Hearts child with a
            // 0.3-second grow and shrink.
            var props = Off("ConfessionHearts", c).AddComponent<MassToggler>();
            Toggled(Ui.Node("Hearts", props.transform), 0.3f);
            // The admirer's entrances are at x 30 on the right and x 14 on the left.
            battle.Set("_confessionPhaseContainer", container).Set("_admirer", admirer).Set("_admirerHeart", heart).Set("_admirerFollowTarget", follow)
                .Set("_admirerRightEntrancePos", Point("AdmirerRight", c, 30f, 0f)).Set("_admirerLeftEntrancePos", Point("AdmirerLeft", c, 14f, 0f))
                .Set("_loveConfessionMassToggler", props);
        }

        /// <summary>The demon route's ending: Booty's store bursting in, the charm Laifu buys and its banishing burst.</summary>
        void DemonEnding(LaifuBossBattle battle, Transform room)
        {
            // Animated builds Booty as an active node, which is then switched off.
            var booty = Animated("DemonSceneBooty", room, "idle", "demonCutscene_enter", "demonCutscene_exit");
            booty.gameObject.SetActive(false);
            // The charm is made with Off, with its burst particles and its text beneath it.
            var charm = Off("DemonCharm", room);
            charm.AddComponent<SpriteRenderer>();
            charm.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("Charm", new[] { "idle", "demonCharmMoveToLaifu" });
            Add<ParticleSystem>("CharmBurst", charm.transform);
            Ui.Text("CharmText", charm.transform);
            battle.Set("_demonSceneBooty", booty).Set("_charm", charm.transform)
                .Set("_bootyStoreZoomInVCam", Off("BootyStoreZoomCamera", room).AddComponent<CinemachineVirtualCamera>());
        }

        /// <summary>
        /// The escape room, entered through its portal from the store: Lumi's first-person body (its camera, whose own brain
        /// the room's shots drive until the game starts, with the button pointer on it; the main camera is off until the
        /// exit), the buttons on the walls, the weight plate that lifts the door's bars, and the win (pressing escape).
        /// </summary>
        public LaifuStage_EscapeRoom EscapeRoom()
        {
            // The escape room is made with Off under the root. Its entrance portal is placed in
            // the store, so TreasureAndStore must already have set _storeRoom.
            GameObject room = Off("EscapeRoom", _root);
            var escape = room.AddComponent<LaifuStage_EscapeRoom>();
            Transform e = room.transform;
            var entrance = Portal("ToEscapeRoom", _storeRoom.transform, _storeRoom, room, Point("EscapeArrival", e, 0f, 0f));
            entrance.onSwitchEnd.AddListener(escape.Initialize);
            // Entering the room switches off the main camera's whole GameObject.
            var mainCamera = _camera.GetComponent<Camera>();
            escape.onEscapeRoomEnter.AddListener(() => mainCamera.gameObject.SetActive(false));

            // The body holds the first-person camera, and the button pointer sits on that camera,
            // starting disabled.
            var body = Ui.Node("FirstPersonBody", e).AddComponent<FirstPersonController>();
            var eyes = Add<Camera>("FirstPersonCamera", body.transform);
            var pointer = Add<EscapeRoomButtonInteractor>("ButtonInteractor", eyes.transform);
            pointer.enabled = false;
            // Looking turns by 0.1 per pixel and walking moves 0.05 on each axis; the body uses a
            // 3D Rigidbody.
            body.Set("_camera", eyes).Set("_rigidbody", body.gameObject.AddComponent<Rigidbody>())
                .Set("_rotationPerPixel", new Vector2(0.1f, 0.1f)).Set("_movementSpeed", new Vector2(0.05f, 0.05f));
            // One input listener routes looking and walking to the body and left clicks to the
            // pointer.
            var input = body.gameObject.AddComponent<InputEventListener>();
            input.onPlayerLookAround.AddListener(body.FeedLookAroundInput);
            input.onPlayerFirstPersonWalk.AddListener(body.WalkInput);
            input.onPlayerLeftClick.AddListener(pointer.OnClick);
            var sounds = new List<EscapeRoomButtonInteractor.AudioClipsCollection>();
            // Three buttons sit half a unit ahead of, right of and left of the room's origin, each
            // with a 0.2-unit cube collider.
            foreach (var (name, at) in new[] { ("Ahead", new Vector3(0f, 0f, 0.5f)), ("Right", new Vector3(0.5f, 0f, 0f)), ("Left", new Vector3(-0.5f, 0f, 0f)) })
            {
                var button = Add<EscapeRoomButton>("Button" + name, e);
                button.transform.localPosition = at;
                button.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
                // Each button gets its own two Unlit materials and starts showing the deactivated
                // one.
                var off = new Material(Shader.Find("Unlit"));
                button.Set("_meshRenderer", button.gameObject.AddComponent<MeshRenderer>()).Set("activatedMaterial", new Material(Shader.Find("Unlit")))
                    .Set("deactivatedMaterial", off).GetComponent<MeshRenderer>().sharedMaterial = off;
                // Each button adds one collection of two silent clips, so the list follows the
                // button order Ahead, Right, Left.
                sounds.Add(new EscapeRoomButtonInteractor.AudioClipsCollection { collection = new List<AudioClip> { Clips.Silent(name + "Beep", 0.2f), Clips.Silent(name + "Boop", 0.2f) } });
            }
            pointer.Set("_buttonAudioClips", sounds);
            // The door bars are a platform with a box collider. The weight plate at (1, -1)
            // disables them when pressed, and the weight sits beside it at (2, -1).
            var bars = Ui.Node("DoorBars", e, typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(Platform));
            var plate = Point("WeightPlate", e, 1f, -1f).gameObject.AddComponent<WeightButton>();
            plate.gameObject.AddComponent<BoxCollider2D>();
            plate.onPress.AddListener(() => plate.DisableConnectedGameObject(bars));
            Point("Weight", e, 2f, -1f).gameObject.AddComponent<Weight>().gameObject.AddComponent<BoxCollider2D>();
            Clips.FillUnset(plate);
            // The room's pause action is bound to the keyboard's escape key. Leaving the room
            // returns Lumi to StoreReturn, at (2, 0) in the store.
            return escape
                .Set("_startDialogue", Dialogue("EscapeDialogue", e, "EscapeRoom_1"))
                .Set("_mainCamera", mainCamera)
                .Set("_npc1vcam", Off("Npc1Camera", e).AddComponent<CinemachineVirtualCamera>())
                .Set("_npc2vcam", Off("Npc2Camera", e).AddComponent<CinemachineVirtualCamera>())
                .Set("_laifuvcam", Off("LaifuCamera", e).AddComponent<CinemachineVirtualCamera>())
                .Set("_playerVcam", Add<CinemachineVirtualCamera>("EscapePlayerCamera", body.transform))
                .Set("_cameraBrain", eyes.gameObject.AddComponent<CinemachineBrain>())
                .Set("_buttonInteractor", pointer)
                .Set("togglePauseMenuAction", new UnityEngine.InputSystem.InputAction("EscapeRoomPause", UnityEngine.InputSystem.InputActionType.Button, "<Keyboard>/escape"))
                .Set("_winParent", Off("Win", e))
                .Set("_baloonsParent", Off("Balloons", e))
                .Set("_exitPortal", Portal("OutOfEscapeRoom", e, room, _storeRoom, Point("StoreReturn", _storeRoom.transform, 2f, 0f)))
                .Set("_crosshair", Off("Crosshair", _canvas));
        }

        /// <summary>
        /// The mastermind door's code pad on the stage canvas (hidden until the corridors' EnterCode shows it): the display,
        /// the keys in a 3 by 4 grid (1 to 9, then delete, 0 and leave) that the menu input moves through, the code and the
        /// Yarn key it sets.
        /// </summary>
        NumpadUnlockscreen Numpad()
        {
            // The pad screen starts inactive on the canvas; EnterCode's interaction turns it on.
            GameObject screen = Ui.Node("Numpad", _canvas, typeof(RectTransform));
            screen.SetActive(false);
            var pad = screen.AddComponent<NumpadUnlockscreen>();
            var keys = Ui.Node("Keys", screen.transform, typeof(RectTransform)).AddComponent<UIButtonsMatrix>();
            // The twelve keys fill the 3 by 4 grid in the order they are added to the list.
            keys.gridSize = new Vector2Int(3, 4);
            var items = new List<MenuListItemBase>();
            // Each key is a menu button named after its label, and it is added to the list the
            // matrix reads.
            void Key(string label, UnityEngine.Events.UnityAction press)
            {
                MenuListButtonItem key = Ui.Button("Key" + label, keys.transform, label);
                key.onActivate.AddListener(press);
                items.Add(key);
            }
            for (int d = 1; d <= 9; d++)
            {
                // The digit variable copies d, so each key inserts its own number rather than the
                // loop's final value.
                int digit = d;
                Key(d.ToString(), () => pad.InsertNumber(digit));
            }
            Key("Delete", pad.RemoveLastDigit);
            Key("0", () => pad.InsertNumber(0));
            Key("Leave", pad.ExitScreen);
            keys.Set("_items", items);
            // The screen's own input listener drives the grid's moves and confirm.
            var input = screen.AddComponent<InputEventListener>();
            input.onUIProceed.AddListener(keys.HandleConfirmSelectInput);
            input.onUIMoveUp.AddListener(keys.HandleUpInput);
            input.onUIMoveDown.AddListener(keys.HandleDownInput);
            input.onUILeftUp.AddListener(keys.HandleLeftInput);
            input.onUIRightUp.AddListener(keys.HandleRightInput);
            pad.correctCombination = "3141";
            // FillUnset runs first; then the display text, the key grid and the Yarn variable name
            // are set explicitly.
            return Clips.FillUnset(pad).Set("_numberText", Ui.Text("Display", screen.transform)).Set("_buttonsMatrix", keys)
                .Set("yarnKeyOnUnlock", "$mastermindRoomUnlocked");
        }
    }
}

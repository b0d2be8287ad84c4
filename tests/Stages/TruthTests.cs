/*
 * Tests stage 9 by entering it through the game's start and keeping its stage object in _stage.
 * Scene<T> reads the stage's members by name for the checks. Each test first lets the opening run
 * unpaced for about 3.2 seconds, until the Class_Start node has started. It then calls one of the
 * stage's entry methods directly, or runs command nodes with Say and SayAndWait, and checks
 * positions, animations, events, music and the save. One long test walks the rooms in order from
 * the classroom through the three memory mirrors, the short memories, the maze and the void to the
 * fake main menu. The others each take one room or one group of commands on its own. Every test
 * ends by requiring no engine errors.
 */
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Tilemaps;
using Xunit;

/// <summary>Stage 9, the truth: the classroom, the memory rooms, the short memories, the maze, the void and the glitch.</summary>
public class TruthTests : StageFlowTestBase
{
    public TruthTests(HelperProgramsFixture helpers) : base(helpers) { }

    TruthStageFunctions _stage;

    /// <summary>
    /// Reads the stage's member by that name through Get and casts it, so a wrong type argument
    /// fails the test with a cast error.
    /// </summary>
    T Scene<T>(string field) => (T)_stage.Get(field);

    /// <summary>
    /// Stage index 9. The default entry 0 starts in the classroom, and entry 19 is the one the
    /// glitch ending saves.
    /// </summary>
    void Enter(int entry = 0) => _stage = Enter<TruthStageFunctions>(9, entry);

    /// <summary>
    /// Pausing counts as on only while StoryMode's toggle-pause input action is enabled.
    /// </summary>
    static bool PausingEnabled => ((InputAction)StoryMode.Get("togglePauseMenuAction")).enabled;

    [Fact]
    public void TheStageStartsFaceDownInTheClassroomAndLumiGetsUpWithASeriousLook()
    {
        Enter();
        var player = Player;
        Assert.Equal("facePlant", player.animationSystem.currentAnimation);
        Assert.True(player.rigidbody.isKinematic);
        // Lumi lies face down with a kinematic body until the opening reaches Class_Start, about
        // 3.2 seconds of game time in.
        Assert.True(Skip(3.2, () => Runner.CurrentNodeName == "Class_Start"));

        Say("<<IntroRoomStart>>");
        Skip(0.1);
        Assert.Equal("getUpFromFaceplant", player.animationSystem.currentAnimation);
        // Her height on the floor is taken just as she starts getting up, so the jump and the
        // landing after it can be measured against it.
        float floor = player.transform.position.y;
        Skip(3.4);
        Assert.Equal("spin", player.animationSystem.currentAnimation);
        // About 3.4 seconds in she is spinning more than one unit above the floor. By the end of
        // the node she is back at the same height to 3 decimals, with physics and movement on
        // again.
        Assert.True(player.transform.position.y > floor + 1f);
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        Assert.Equal(floor, player.transform.position.y, 3);
        Assert.Equal("standSerious", player.characterRenderer.idleAnimationName);
        Assert.False(player.rigidbody.isKinematic);
        Assert.True(player.characterMovementController.enabled);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>The call the physics engine makes as Lumi's hurtbox enters a trigger of the scene by that name.</summary>
    static void WalkInto(string zone) =>
        EngineHost.SendMessage(Named(zone), "OnTriggerEnter2D", Player.GetComponentInChildren<PlayerHittable>().GetComponent<Collider2D>());

    /// <summary>Back in the mirror room as a memory ends: Lumi is on its floor, on her feet, and its talk starts again.</summary>
    void BackInTheMirrorRoom()
    {
        // Unity's Vector3 == compares positions approximately, so this waits up to 1.1 seconds for
        // her to be put back on the spawn point.
        Assert.True(Skip(1.1, () => Player.transform.position == Named("MirrorRoomSpawn").transform.position));
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(Skip(3.1, () => Runner.CurrentNodeName == "MirrorRoom_1"));
        // Running OfeliaRunOff to its end leaves the room in the state the coins test checks
        // before its mirror is walked into, with Ofelia moved off and Lumi's input back on.
        Assert.True(SayAndWait("<<OfeliaRunOff>>"));
    }

    [Fact]
    public void TheRoomsFollowOneAnotherFromTheClassroomThroughTheMirrorsMemoriesAndMazeToTheFakeMainMenu()
    {
        Enter();
        var player = Player;
        Assert.True(Skip(3.2, () => Runner.CurrentNodeName == "Class_Start"));

        // The Booty battle room is reached by teleport, and walking into its VortexFall trigger
        // starts the reverse fall at once.
        Assert.True(SayAndWait("<<TeleportToBootyBattle>>"));
        Assert.Equal(Named("BootyBattleSpawn").transform.position, player.transform.position);
        WalkInto("VortexFall");
        Assert.Equal("floatInVoid", player.animationSystem.currentAnimation);
        Assert.True(Skip(4.1, () => Runner.CurrentNodeName == "ReverseFall"));
        Assert.True(SayAndWait("<<FinishReverseFall>>"));
        // The reverse fall turns the big dialogue box upside down. Once FinishReverseFall has run,
        // its scale is back to one.
        Assert.Equal(Vector3.one, Find<YarnDialogueUIRouter>().bigDialogueUI.transform.localScale);
        BackInTheMirrorRoom();

        WalkInto("CoinsMirror");
        Assert.Equal(Named("CoinsLumi3").transform.position, player.transform.position);
        // Stepping into the coins mirror shows small Lumi and the statue camera together.
        Assert.True(_stage._smallLumi.gameObject.activeSelf && _stage._coinStatueVCam.gameObject.activeSelf);
        Assert.True(Skip(0.1, () => Runner.CurrentNodeName == "LumiOfelia_Coins"));
        Assert.True(SayAndWait("<<FinishCoinsCutscene>>"));
        BackInTheMirrorRoom();

        WalkInto("FoodMirror");
        Assert.True(Skip(3.1, () => Runner.CurrentNodeName == "LumiOfelia_Food"));
        // The food memory ends once the eating starts and FinishFoodScene has run in the same
        // node.
        Assert.True(SayAndWait("<<PeopleStartEating true>>\n<<FinishFoodScene>>"));
        BackInTheMirrorRoom();

        WalkInto("WayHomeMirror");
        Assert.True(Skip(0.1, () => Runner.CurrentNodeName == "LumiOfelia_WalkHome"));
        Assert.True(SayAndWait("<<OfeliaReveal>>"));
        BackInTheMirrorRoom();

        // The last mirror talk skips through the short memories; then Lumi wakes into her story, in her bed.
        Assert.True(SayAndWait("<<QuickTimeSkip 0 1 2>>"));
        // The short memories leave the mirror room moved out to (-500, -500, 0).
        Assert.Equal(new Vector3(-500, -500, 0), _stage.mirrorRoom.transform.position);
        Skip(1.1);
        Assert.Equal(Scene<Transform>("lumiRoomBedPoint").position, player.transform.position);
        Assert.Equal("sleep", player.animationSystem.currentAnimation);

        // The dead-end trigger walls off the maze at cell (26, 37), and within 20 seconds the
        // truth-reveal node starts in the world above.
        WalkInto("DeadEnd");
        Assert.Same(_stage.tile, _stage.mazeTilemap.GetTile(new Vector3Int(26, 37, 0)));
        Assert.True(Skip(20, () => Runner.CurrentNodeName == "TruthReveal"));
        Assert.True(_stage.worldAboveSection.activeSelf);
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        // The void commands run in one node, breaking-apart stage 4 included, so the glitch
        // transformation ends on the fake main menu.
        Assert.True(SayAndWait("<<PlayVoidParticles>>\n<<LumiJumpsIntoTheVoid>>\n<<LumiBreakingApart 4>>\n<<TransformToGlitch>>"));
        Assert.True(_stage.mainMenu.gameObject.activeSelf);
        // The ending saves entry 19, the entry the fake-main-menu test loads.
        Assert.Equal(19, (int)SavedGame()["entryIndex"]);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheReverseFallTurnsTheDialogueUpsideDownAndItsEndAndTheBootyTeleportRaiseTheirEvents()
    {
        Enter();
        var player = Player;
        var bigDialogue = Find<YarnDialogueUIRouter>().bigDialogueUI.GetComponent<RectTransform>();
        bool fallEnded = false, teleported = false;
        // The listeners are added before the stage acts, so a flag is set only by these calls.
        _stage.ReverseFallEndEvent.AddListener(() => fallEnded = true);
        _stage.TeleportToBootyBattleEvent.AddListener(() => teleported = true);
        Skip(3.2);

        _stage.SetUpReverseFall();
        Assert.Equal("floatInVoid", player.animationSystem.currentAnimation);
        // An upside-down box is scaled (1, -1, 1) with its anchored y moved to 515. The pivot
        // stays at (0.5, 1).
        Assert.Equal(new Vector3(1, -1, 1), bigDialogue.localScale);
        Assert.Equal((new Vector2(0.5f, 1), new Vector2(15, 515)), (bigDialogue.pivot, bigDialogue.anchoredPosition));
        Assert.True(Skip(4.1, () => Runner.CurrentNodeName == "ReverseFall"));

        Assert.True(SayAndWait("<<FinishReverseFall>>"));
        Assert.True(fallEnded);
        // Reverting restores a scale of one and an anchored y of 200.
        _stage.RevertReverseDialogue();
        Assert.Equal(Vector3.one, bigDialogue.localScale);
        Assert.Equal((new Vector2(0.5f, 1), new Vector2(15, 200)), (bigDialogue.pivot, bigDialogue.anchoredPosition));

        Assert.True(SayAndWait("<<TeleportToBootyBattle>>"));
        Assert.True(teleported);
        // The teleport raises its event and leaves Lumi's body non-kinematic.
        Assert.False(player.rigidbody.isKinematic);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void InTheCoinsMemoryCoinsFlyAtSmallLumiTheStatueFallsAndTheRoomGivesWayToTheMirrorRoom()
    {
        Enter();
        var smallLumi = _stage._smallLumi;
        var points = Scene<Transform[]>("_coinSceneLumiPoints");
        bool backToMirrors = false;
        _stage.coinsToMirrorRoom2Event.AddListener(() => backToMirrors = true);
        Skip(3.2);

        // Called directly to skip the earlier rooms. Entering sets the eye-shadow idle, and the
        // room's talk starts within 3.1 seconds.
        _stage.EnterMirrorRoom();
        Assert.Equal("standEyeShadow", Player.characterRenderer.idleAnimationName);
        Assert.True(Skip(3.1, () => Runner.CurrentNodeName == "MirrorRoom_1"));
        float ofeliaX = _stage.ofeliaAnimator.transform.position.x;
        Assert.True(SayAndWait("<<OfeliaRunOff>>"));
        // OfeliaRunOff moves Ofelia exactly 3 units to the right and gives Lumi her input back.
        Assert.Equal(ofeliaX + 3, _stage.ofeliaAnimator.transform.position.x, 3);
        Assert.True(Player.inputEnabled);

        // Its mirror leads into the coins room, which shows small Lumi and its cameras.
        WalkInto("CoinsMirror");
        Assert.True(Skip(0.1, () => Runner.CurrentNodeName == "LumiOfelia_Coins"));
        // Entering the memory takes input away while its node plays.
        Assert.False(Player.inputEnabled);
        Assert.True(SayAndWait("<<MoveSmallLumiToCoinsSpawn>>"));
        // Moving to the coins spawn also switches the statue camera off.
        Assert.Equal(_stage._coinsMiddleSpawn.position.x, smallLumi.transform.position.x, 3);
        Assert.False(_stage._coinStatueVCam.gameObject.activeSelf);

        // Each CoinsSpawn level moves small Lumi one point further along the scene's points: 0
        // leaves 3 coin sprites with her at point 1, 1 takes her to point 2, and 2 leaves 4 coin
        // bodies falling.
        Assert.True(SayAndWait("<<CoinsSpawn 0>>"));
        Assert.Equal(3, GameObject.FindObjectsOfType<SpriteRenderer>().Count(r => r.name.StartsWith("Coin")));
        Assert.Equal(points[1].position.x, smallLumi.transform.position.x, 3);
        Assert.True(SayAndWait("<<CoinsSpawn 1>>"));
        Assert.Equal(points[2].position.x, smallLumi.transform.position.x, 3);
        Assert.True(SayAndWait("<<CoinsSpawn 2>>"));
        var falling = GameObject.FindObjectsOfType<Rigidbody2D>().Where(body => body.name.StartsWith("Coin")).ToList();
        Assert.Equal(4, falling.Count);
        // Every falling coin moves straight down at one unit per second.
        Assert.All(falling, coin => Assert.Equal(Vector2.down, coin.velocity));

        var camera = Scene<CinemachineVirtualCamera>("_coinSceneVirtualCamera");
        float cameraX = camera.transform.position.x;
        Assert.True(SayAndWait("<<CoinScenePanCameraToOfelia>>"));
        Assert.Equal(points[3].position, Player.transform.position);
        // Panning to Ofelia moves the camera 3.7 units right, puts Lumi at point 3 and small Lumi
        // at point 4.
        Assert.Equal(cameraX + 3.7f, camera.transform.position.x, 3);
        Assert.Equal(points[4].position.x, smallLumi.transform.position.x, 3);
        Assert.True(SayAndWait("<<SnowmanRockFallDown>>"));
        // After the fall the rock rests at 62 degrees about z, checked to 2 decimals.
        Assert.Equal(62f, Scene<Transform>("_snowmanRock").eulerAngles.z, 2);

        Say("<<FinishCoinsCutscene>>");
        // The return event comes later than 0.3 seconds after the finish command but within 0.6.
        Skip(0.3);
        Assert.False(backToMirrors);
        Skip(0.3);
        Assert.True(backToMirrors);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheFoodWarThrowsFoodFromEaterToEaterUntilTheSceneEnds()
    {
        Enter();
        var smallLumi = _stage._smallLumi;
        var eaters = Scene<Animator[]>("_eatingPeopleAnimators");
        bool backToMirrors = false;
        _stage.foodToMirrorRoom3Event.AddListener(() => backToMirrors = true);
        Skip(3.2);

        _stage.EnterFoodRoom();
        Assert.True(smallLumi.gameObject.activeSelf);
        // Entering the food room places both Lumis on their points, and the room's node starts
        // within 3.1 seconds.
        Assert.Equal(Scene<Transform>("_smallLumiPointFood").position, smallLumi.transform.position);
        Assert.Equal(Scene<Transform>("_bigLumiPointFood").position, Player.transform.position);
        Assert.True(Skip(3.1, () => Runner.CurrentNodeName == "LumiOfelia_Food"));

        Assert.True(SayAndWait("<<PeopleStartEating true>>\n<<LookIntoFood 1>>"));
        // The first five eaters start in eat1 to eat4 and then eat1 again; small Lumi sits in
        // sit4.
        Assert.Equal(new[] { "eat1", "eat2", "eat3", "eat4", "eat1" }, eaters.Take(5).Select(State));
        Assert.Equal("sit4", smallLumi.animationSystem.currentAnimation);

        // Small Lumi's throw lands on person 7, who stops eating; the food flies pointing along its flight.
        Say("<<ThrowFood 0>>");
        Skip(0.05);
        var thrown = GameObject.FindObjectsOfType<SpriteRenderer>().Single(r => r.name.StartsWith("Food"));
        // DeltaAngle brings the angle into -180 to 180, so a z rotation of 270 reads as -90: the
        // food points down along its flight 0.05 seconds after the throw.
        Assert.Equal(-90f, Mathf.DeltaAngle(0f, thrown.transform.eulerAngles.z), 2);
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        Assert.Equal("sit", State(eaters[7]));
        // The splash appears at eater 7's x, the eater the throw stopped.
        Assert.Equal(eaters[7].transform.position.x, GameObject.FindObjectsOfType<ParticleSystem>().Single(p => p.name.StartsWith("FoodSplash")).transform.position.x);

        Assert.True(SayAndWait("<<FoodWarLoop>>"));
        // Two seconds into the war loop food is still in the air. FinishFoodScene clears it within
        // 0.1 seconds.
        Skip(2);
        Assert.NotEmpty(GameObject.FindObjectsOfType<SpriteRenderer>().Where(r => r.name.StartsWith("Food")));
        Say("<<FinishFoodScene>>");
        Skip(0.1);
        Assert.Empty(GameObject.FindObjectsOfType<SpriteRenderer>().Where(r => r.name.StartsWith("Food")));
        // Three more seconds with no new food checks that the loop has ended, and not only been
        // cleared once.
        Assert.True(Skip(1, () => backToMirrors));
        Skip(3);
        Assert.Empty(GameObject.FindObjectsOfType<SpriteRenderer>().Where(r => r.name.StartsWith("Food")));
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// First throws when the animator is in none of these five states, which fails the calling
    /// test.
    /// </summary>
    static string State(Animator animator) =>
        new[] { "sit", "eat1", "eat2", "eat3", "eat4" }.First(state => animator.GetCurrentAnimatorStateInfo(0).IsName(state));

    [Fact]
    public void OnTheWayHomeSmallLumiHugsHerThenOfeliaIsRevealedAndTheRoomGivesWay()
    {
        Enter();
        var smallLumi = _stage._smallLumi;
        var walkPoint = Scene<Transform>("_goHomeWalkPoint");
        var people = Scene<SpriteRenderer[]>("_goHomeUndergroundPeople");
        bool backToMirrors = false;
        _stage.goHomeToMirrors4Event.AddListener(() => backToMirrors = true);
        Skip(3.2);

        _stage.EnterGoHomeScene();
        // Entering places Lumi one unit left of the walk point and small Lumi on her spawn point;
        // the way-home node starts within 0.1 seconds.
        Assert.Equal(walkPoint.position + Vector3.left, Player.transform.position);
        Assert.Equal(Scene<Transform>("_goHomeSmallLumiSpawnPoint").position, smallLumi.transform.position);
        Assert.True(Skip(0.1, () => Runner.CurrentNodeName == "LumiOfelia_WalkHome"));

        Assert.True(SayAndWait("<<GoHomeTransition>>"));
        // After the transition small Lumi stands at the walk point, and within 1.1 seconds she
        // turns around.
        Assert.Equal(walkPoint.position.x, smallLumi.transform.position.x, 3);
        bool facing = smallLumi.spriteRenderer.flipX;
        Skip(1.1);
        Assert.NotEqual(facing, smallLumi.spriteRenderer.flipX);

        var direction = smallLumi.entity.properties.GetObjectOfType<DirectionComponent>();
        Vector2 before = direction.direction;
        Assert.True(SayAndWait("<<LumiFlip>>\n<<ShowPerson 1>>\n<<ShowPerson 0>>"));
        // LumiFlip negates only the x of her direction. ShowPerson 1 flips person 1's sprite and
        // ShowPerson 0 does not flip person 0's, and both stand in the front state.
        Assert.Equal(new Vector2(-before.x, before.y), direction.direction);
        Assert.True(people[1].flipX && !people[0].flipX);
        Assert.True(people.All(person => person.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("front")));

        Say("<<GoHomeSceneLumiHug>>");
        // Half a second into the hug the hug object is shown and Lumi cries. By the node's end,
        // within 1.5 more seconds, it is hidden and small Lumi is back at the walk point.
        Skip(0.5);
        Assert.True(Scene<GameObject>("_shortHugObject").activeSelf);
        Assert.Equal("depressedCry", Player.animationSystem.currentAnimation);
        Assert.True(Skip(1.5, () => !Runner.IsDialogueRunning));
        Assert.False(Scene<GameObject>("_shortHugObject").activeSelf);
        Assert.Equal(walkPoint.position.x, smallLumi.transform.position.x, 3);

        var volumes = Camera.main.GetComponent<CameraController>().volumes;
        Say("<<OfeliaReveal>>");
        // The reveal turns the static on within 15 seconds and swaps post-processing volumes 0 and
        // 1. About 0.6 seconds later volume 0 returns and the static goes.
        Assert.True(Skip(15, () => Scene<GameObject>("_static").activeSelf));
        Assert.True(volumes[1].activeSelf && !volumes[0].activeSelf);
        Assert.Equal("comfort", smallLumi.animationSystem.currentAnimation);
        Assert.Equal(Scene<Transform>("_goHomeComfortPoint").position, smallLumi.transform.position);
        Skip(0.6);
        Assert.True(volumes[0].activeSelf && !Scene<GameObject>("_static").activeSelf);
        Assert.False(backToMirrors);
        // The return event comes within the next 4.5 seconds, by which time the dialogue has
        // ended.
        Assert.True(Skip(4.5, () => backToMirrors));
        Assert.False(Runner.IsDialogueRunning);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AQuickTimeSkipPlaysTheShortMemoriesInTheOrderGivenThenGoesOn()
    {
        Enter();
        var played = new List<int>();
        for (int i = 0; i < _stage.miniLoops.Length; i++)
        {
            // Copied per pass because a for loop's variable is shared by every lambda. Without the
            // copy each listener would add miniLoops.Length.
            int index = i;
            _stage.miniLoops[i].eventToInvoke.AddListener(() => played.Add(index));
        }
        bool over = false;
        _stage.miniLoopsOverEvent.AddListener(() => over = true);
        Skip(3.2);

        // Indices into miniLoops, played in the order given, repeats included.
        Say("<<QuickTimeSkip 2 0 2>>");
        Skip(2);
        // Two seconds in, two of the three have played and the node is still waiting. Within 3
        // more the third plays and the over event is raised.
        Assert.Equal(new[] { 2, 0 }, played);
        Assert.True(Runner.IsDialogueRunning);
        Assert.True(Skip(3, () => !Runner.IsDialogueRunning));
        Assert.Equal(new[] { 2, 0, 2 }, played);
        Assert.True(over);

        // With nothing to play the loops are over at once.
        over = false;
        // An empty list raises the over event within 0.1 seconds.
        Assert.True(SayAndWait("<<QuickTimeSkip>>", 0.1));
        Assert.True(over);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AtTheMazesDeadEndTheTruthIsRevealedAndLumiIsTakenToTheWorldAbove()
    {
        Enter();
        var player = Player;
        var volume = Camera.main.GetComponent<CameraController>().volumes[2].GetComponent<UnityEngine.Rendering.Volume>();
        Skip(3.2);

        _stage.LockDeadEnd();
        // Locking sets the stage's tile on cells (26, 37) and (27, 37) of the maze tilemap.
        Assert.Same(_stage.tile, _stage.mazeTilemap.GetTile(new Vector3Int(26, 37, 0)));
        Assert.Same(_stage.tile, _stage.mazeTilemap.GetTile(new Vector3Int(27, 37, 0)));

        _stage.RevealTruthCutscene();
        // The cutscene takes input away at once. At about 5 seconds the third volume's weight is 0
        // and Lumi kneels with a kinematic body.
        Assert.False(player.inputEnabled);
        Skip(5.1);
        Assert.Equal(0f, volume.weight);
        Assert.Equal("kneelDepressed", player.animationSystem.currentAnimation);
        Assert.True(player.rigidbody.isKinematic);
        Skip(2);
        var effects = Find<ScreenEffectsManager>();
        // Two seconds later the dead-end text is on screen in red and the BitterTruth music plays.
        Assert.Equal("ItIsADeadEnd", effects.currentFullscreenTextKey);
        Assert.Equal(Color.red, ((SuperTextMesh)effects.Get("fullscreenText")).color);
        Assert.Equal("BitterTruth", Find<AudioManager>().currentMusic.name);
        Skip(5.1);
        Assert.True(_stage.worldAboveSection.activeSelf);
        Assert.False(_stage.mazeSection.activeSelf);
        // About 5 seconds after that the maze is hidden and Lumi is parented to the world-above
        // section.
        Assert.Same(_stage.worldAboveSection.transform, player.transform.parent);
        Assert.Equal("grin", Scene<DialogueCharacter>("_worldAboveLaifu").characterAnimationSystem.currentAnimation);
        // The camera brain's default blend is 2 seconds at this point.
        Assert.Equal(2f, Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time);
        Assert.True(Skip(5.5, () => Runner.CurrentNodeName == "TruthReveal"));
        // By the time TruthReveal starts the full-screen text is white again.
        Assert.Equal(Color.white, ((SuperTextMesh)effects.Get("fullscreenText")).color);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumiJumpsIntoTheVoidAndTheCameraStopsHoldingHerIn()
    {
        Enter();
        var player = Player;
        // Reads the camera controller's main shot and the 2D confiner that holds the view.
        var confiner = ((Cinemachine.CinemachineVirtualCamera)Camera.main.GetComponent<CameraController>().Get("_mainShot")).GetComponent<CinemachineConfiner2D>();
        Skip(3.2);

        Assert.True(SayAndWait("<<PlayVoidParticles>>"));
        Assert.True(_stage.voidParticles.isPlaying);
        float y = player.transform.position.y;
        Say("<<LumiJumpsIntoTheVoid>>");
        Skip(1);
        Assert.Equal("despairJump", player.animationSystem.currentAnimation);
        // One second into the jump the confiner still holds. When the node ends within 1.1 more
        // seconds it is off, she spins and the void music plays.
        Assert.True(confiner.enabled);
        Assert.True(Skip(1.1, () => !Runner.IsDialogueRunning));
        Assert.False(confiner.enabled);
        Assert.Equal("spin", player.animationSystem.currentAnimation);
        Assert.Equal("VoidMusic", Find<AudioManager>().currentMusic.name);
        Skip(0.6);
        // Free of the confiner, 0.6 seconds later she is 30 units above where she stood, checked
        // to 2 decimals.
        Assert.Equal(y + 30f, player.transform.position.y, 2);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumiBreaksApartIntoTheGlitchAndTheFakeMainMenuOpensAtTheSavedEntry()
    {
        Enter();
        var player = Player;
        bool finished = false;
        _stage.finishFuckedUpPart.AddListener(() => finished = true);
        Skip(3.2);
        // The bubble volumes below are checked as multiples of this sound-effects multiplier.
        float sfx = Find<AudioManager>().SFXVolumeMultiplier;

        Assert.True(SayAndWait("<<LumiBreakingApart 0>>"));
        var bubbles = (AudioManager.Channel)_stage.Get("_glitchBubbleChannel");
        Assert.Equal(0.2f * sfx, bubbles.audioSource.volume, 3);
        Assert.True(SayAndWait("<<LumiBreakingApart 2>>"));
        Assert.Same(bubbles, _stage.Get("_glitchBubbleChannel"));
        // The same channel is reused between levels. The checked volumes are 0.2, 0.45 and 0.7 of
        // the multiplier for levels 0, 2 and 4.
        Assert.Equal(0.45f * sfx, bubbles.audioSource.volume, 3);
        Assert.True(SayAndWait("<<LumiBreakingApart 4>>"));
        // At level 4 only the last glitch particle object is active.
        Assert.Equal(new[] { false, false, false, false, true }, _stage.glitchParticles.Select(p => p.activeSelf));
        Assert.Equal(0.7f * sfx, bubbles.audioSource.volume, 3);
        Assert.True(SayAndWait("<<StopGlitchBubbleSFX>>"));
        Assert.Equal(0f, bubbles.audioSource.volume);

        Say("<<TransformToGlitch>>");
        Skip(0.1);
        Assert.True(_stage.glitchTransformEffect.activeSelf && _stage.finalLumiGlitch.activeSelf);
        Assert.False(_stage.glitchParticles[4].activeSelf);
        // 0.1 seconds into the transformation the effect and the final glitch are shown, the last
        // particle object is hidden, Lumi is parked at (0, 100, 0), and the menu is not yet open.
        Assert.Equal(new Vector3(0, 100, 0), player.transform.position);
        Assert.False(_stage.mainMenu.gameObject.activeSelf);
        // Within 4 seconds the node ends, the finishing event has fired, the save holds entry 19,
        // and the fake menu is up on the UI action map with pausing off.
        Assert.True(Skip(4, () => !Runner.IsDialogueRunning));
        Assert.True(finished);
        Assert.Equal(19, (int)SavedGame()["entryIndex"]);
        Assert.True(_stage.mainMenu.gameObject.activeSelf);
        Assert.Equal("UI", player.GetComponent<PlayerInput>().currentActionMap.name);
        Assert.False(PausingEnabled);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LoadedAtEntry19TheStageOpensOnTheFakeMainMenuWithPausingOff()
    {
        Enter(19);

        // Loaded straight at entry 19, the stage skips the classroom: after 3.5 seconds the fake
        // menu is fully opaque and Class_Start is not the current node.
        Skip(3.5);
        Assert.True(_stage.mainMenu.gameObject.activeSelf);
        Assert.Equal(1f, _stage.mainMenu.GetComponent<CanvasGroup>().alpha);
        Assert.False(PausingEnabled);
        Assert.Equal("UI", Player.GetComponent<PlayerInput>().currentActionMap.name);
        Assert.NotEqual("Class_Start", Runner.CurrentNodeName);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheStagesScreenCommandsFadeAndShowStaticForTheirTimeAndItsMusicChangesByName()
    {
        Enter();
        var fade = (UnityEngine.UI.Image)Find<ScreenEffectsManager>().Get("fadeImage");
        var noise = ((Component)Find<ScreenEffectsManager>().Get("staticNoiseImage")).gameObject;
        Skip(3.2);

        // Each fade is given 0.5 seconds and must end within 0.6. FadeInToBlack leaves the fade
        // image at alpha 1, and FadeOutToBlack leaves it at 0.
        Assert.True(SayAndWait("<<FadeInToBlack 0.5>>", 0.6));
        Assert.Equal(1f, fade.color.a);
        Assert.True(SayAndWait("<<FadeOutToBlack 0.5>>", 0.6));
        Assert.Equal(0f, fade.color.a);
        Say("<<StaticForSeconds 0.5>>");
        // Static for 0.5 seconds is on at 0.3 and off by the time the node ends, within 0.6.
        Skip(0.3);
        Assert.True(noise.activeSelf);
        Assert.True(Skip(0.3, () => !Runner.IsDialogueRunning));
        Assert.False(noise.activeSelf);
        // The stage's music tracks answer to their names.
        Assert.True(SayAndWait("<<ChangeMusic BitterTruth>>", 0.1));
        Assert.Equal("BitterTruth", Find<AudioManager>().currentMusic.name);

        // Called directly: within 1.1 seconds Lumi is at the bed point, asleep, with the story's
        // opening text on screen.
        _stage.ThisIsHowTheStoryBegins();
        Skip(1.1);
        Assert.Equal(Scene<Transform>("lumiRoomBedPoint").position, Player.transform.position);
        Assert.Equal("sleep", Player.animationSystem.currentAnimation);
        Assert.Equal("thisIsHowMyStoryBegins", Find<ScreenEffectsManager>().currentFullscreenTextKey);
        Assert.Empty(EngineHost.errors);
    }
}

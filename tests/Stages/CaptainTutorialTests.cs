/*
 * Tests for stage 2, the Captain Tutorial chapter, driven through StageFlowTestBase. Each test
 * enters the stage, which stores its stage functions in _stage. It then feeds Yarn command lines
 * to the runner and advances simulated time, checking scene objects read from _stage's private
 * fields through Scene<T>. Timed checks pass a condition and a time limit, and the test asserts
 * that the condition is met within the limit. The Steamworks hooks hold the client and achievement
 * state for a test, and Dispose resets them.
 */
using System.Collections;
using System.Linq;
using Example;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>Stage 2, the Captain Tutorial chapter: its Yarn commands as the chapter's script runs them, and its end.</summary>
public class CaptainTutorialTests : StageFlowTestBase
{
    public CaptainTutorialTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Resets the Steamworks hooks before the base disposes, so one test's running client and
    /// unlocked achievements do not reach the next.
    /// </summary>
    public override void Dispose()
    {
        SteamTestHooks.Reset();
        base.Dispose();
    }

    /// <summary>
    /// The entered chapter's stage functions. Enter sets it, and a test that reloads the stage must
    /// find the new instance again.
    /// </summary>
    CaptainTutorialStageFunctions _stage;

    /// <summary>
    /// Reads a stage field by name and casts it; a wrong T fails with an InvalidCastException.
    /// </summary>
    T Scene<T>(string field) => (T)_stage.Get(field);

    /// <summary>
    /// Finds an action by its "Map/Action" path in the saved input asset.
    /// </summary>
    static InputAction Action(string name) => Saves.playerInputActionAsset.FindAction(name);

    static string Variable(string name) => Variables.GetValue(name).AsString;

    /// <summary>
    /// Stage index 2 is this chapter; entry 14 is used to start at its end.
    /// </summary>
    void Enter(int entry = 0) => _stage = Enter<CaptainTutorialStageFunctions>(2, entry);

    /// <summary>Enters with the store's client running and these achievements to unlock.</summary>
    void EnterWithAchievements(params string[] achievements)
    {
        // Marks the client as running before entering, then registers each achievement, passing
        // its name for both arguments.
        SteamTestHooks.SetClientRunning(true);
        Enter();
        foreach (string achievement in achievements) SteamTestHooks.AddAchievement(achievement, achievement);
    }

    [Fact]
    public void TheChapterStartsWithLumiAsleepAndTheIntroCardWaitsForAKeyboardPreset()
    {
        Enter();
        var player = Player;
        Assert.Equal(Scene<Transform>("_aboveBedPoint").position, player.transform.position);
        Assert.Equal("sleep", player.animationSystem.currentAnimation);
        Assert.True(Scene<GameObject>("_lumiRoom").activeSelf);
        Assert.Equal("CaptainTutorialStart", Runner.CurrentNodeName);

        // After 1.6 s the keybinding card is visible and the player's input is on the UI map.
        Say("<<ThisIsHowTheStoryBegins>>");
        var screen = Scene<AshmedaiKeybindingScreen>("_ashmedaiKeybindingScreen");
        Skip(1.6);
        Assert.True(screen.GetComponent<UIFadeable>().isVisible);
        Assert.Equal("UI", player.GetComponent<PlayerInput>().currentActionMap.name);
        // MoveDown then Proceed picks the lower preset. The test expects space to jump, W for
        // Move's binding 6, S to interact, both mouse buttons for dash and star, and the star
        // aimed by mouse.
        Press(Action("UI/MoveDown"));
        Press(Action("UI/Proceed"));

        Assert.False(screen.GetComponent<UIFadeable>().isVisible);
        Assert.Equal("<Keyboard>/space", Action("Player/Jump").bindings[0].effectivePath);
        Assert.Equal("<Keyboard>/w", Action("Player/Move").bindings[6].effectivePath);
        Assert.Equal("<Keyboard>/s", Action("Player/Interact").bindings[0].effectivePath);
        Assert.Equal(("Space", "Left mouse button", "Right mouse button"), (Variable("$jumpKey"), Variable("$dashKey"), Variable("$starKey")));
        Assert.Equal((int)SettingsManager.StarControlType.mouse, Saves.currentSettingsData.starAimType);
        Assert.Equal("Mouse", ((SuperTextMesh)Find<SettingsManager>().Get("_starControlTypeValueSelector").Get("_valueTitle")).text);
        // The chosen bindings are expected in the file written under the persistent data path.
        Assert.Contains("<Keyboard>/w", System.IO.File.ReadAllText(System.IO.Path.Combine(persistentPath, "help.me")));
        // After a choice the card's input listener is off, so later presses do not choose again.
        Assert.False(screen._choiceInputEventListener.enabled);
        Assert.True(Runner.IsDialogueRunning);
        // Once the card is gone the dialogue ends within 8 s, leaving the fullscreen text on the
        // story's opening key.
        Assert.True(Skip(8, () => !Runner.IsDialogueRunning));
        Assert.Equal("thisIsHowMyStoryBegins", Find<ScreenEffectsManager>().currentFullscreenTextKey);

        // The arrows preset puts the arrow keys, C and X back and the star's aim on the keyboard.
        screen.Show();
        // MoveUp picks the upper preset instead, so binding 6 of Move becomes the up arrow and
        // $jumpKey becomes C.
        Press(Action("UI/MoveUp"));
        Press(Action("UI/Proceed"));
        Assert.Equal(("<Keyboard>/upArrow", "<Keyboard>/c", "<Keyboard>/x"),
            (Action("Player/Move").bindings[6].effectivePath, Action("Player/Jump").bindings[0].effectivePath, Action("Player/Dash").bindings[0].effectivePath));
        Assert.Equal((int)SettingsManager.StarControlType.keyboard, Saves.currentSettingsData.starAimType);
        Assert.Equal("C", Variable("$jumpKey"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumiWakesUpThenLearnsToWalkAndToJumpWithTheKeyShown()
    {
        EnterWithAchievements("LearnedToWalk", "LearnedToJump");
        var player = Player;

        // Three commands in one script: wake, walk lesson, jump lesson.
        Say("<<LumiWakeUp>>\n<<WaitForPlayerToMove>>\n<<WaitForPlayerToJump>>");
        Skip(0.1);
        Assert.Equal("wake up", player.animationSystem.currentAnimation);
        // During the wake-up she is expected to jump within 2.1 s with input still on; landing her
        // brings the speed multiplier back to one.
        Assert.True(Skip(2.1, () => player.characterMovementController.isJumping));
        Assert.True(player.inputEnabled);
        HitFloor(player);
        Skip(0.1);
        Assert.Equal(Vector2.one, player.speedMultiplier);

        // Walking 0.2 away from where she stands ends the first lesson.
        var text = Find<ScreenEffectsManager>();
        Assert.Equal("moveForwardTutorialText", text.currentFullscreenTextKey);
        Assert.Equal("Player", player.GetComponent<PlayerInput>().currentActionMap.name);
        // 0.25 is past the 0.2 the lesson needs, so within 0.1 s the walk achievement unlocks and
        // the jump one does not.
        player.transform.position += new Vector3(0.25f, 0f, 0f);
        Skip(0.1);
        Assert.True(new Achievement("LearnedToWalk").State);
        Assert.False(new Achievement("LearnedToJump").State);

        // The second shows the jump key; moving sideways is blocked until she has jumped and landed.
        Assert.Equal("jumpTutorialText", text.currentFullscreenTextKey);
        Assert.Equal("Press Z to jump", ((SuperTextMesh)text.Get("fullscreenText")).text);
        Assert.True(player.blockHorizontalInput);
        // The jump turns input off while in the air; after landing, the dialogue ends within 0.5
        // s, sideways input is freed, the jump achievement unlocks and input returns to the UI
        // map.
        Press(Action("Player/Jump"));
        Assert.True(player.characterMovementController.isJumping);
        Assert.False(player.inputEnabled);
        HitFloor(player);
        Assert.True(Skip(0.5, () => !Runner.IsDialogueRunning));
        Assert.False(player.blockHorizontalInput);
        Assert.True(new Achievement("LearnedToJump").State);
        Assert.Equal("UI", player.GetComponent<PlayerInput>().currentActionMap.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheCaptainBlowsTheDoorInTheWallFallsIntoTheObstacleCourseAndHeIsLiftedAway()
    {
        Enter();
        var captain = Scene<Transform>("captainTutorial");
        var rope = Scene<Transform>("obstacleCourseRope");
        bool courseStarted = false;
        _stage.onObstacleCourseStart.AddListener(() => courseStarted = true);

        // After the entrance and confetti, the captain stands at the room's entrance point, the
        // door is replaced by its blown-up version and the confetti is on.
        Assert.True(SayAndWait("<<CaptainTutorialEntrance1>>\n<<Confetti>>"));
        Assert.True(captain.gameObject.activeSelf);
        Assert.Equal(Scene<GameObject>("lumiRoomCTEntrancePosition").transform.position, captain.position);
        Assert.False(Scene<GameObject>("lumiRoomDoor").activeSelf);
        Assert.True(Scene<GameObject>("lumiRoomDoorBlownUp").activeSelf && Scene<GameObject>("lumiRoomConfetti").activeSelf);

        // Half a second into the transform the player's body is kinematic. By the end, the wall
        // stands at 90 degrees on x (within 2 decimals) and physics is back.
        Say("<<ObstacleCourseTransform>>");
        Skip(0.5);
        Assert.True(Player.rigidbody.isKinematic);
        Assert.True(Skip(2, () => !Runner.IsDialogueRunning));
        Assert.Equal(90f, Scene<GameObject>("lumiRoomWall").transform.eulerAngles.x, 2);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(Scene<Cinemachine.CinemachineVirtualCamera>("obstacleCourseTransitionCamera").gameObject.activeSelf);

        // Starting the course invokes onObstacleCourseStart, swaps the room for the course, turns
        // the transition camera off and gives input back.
        Assert.True(SayAndWait("<<StartObstacleCourse>>"));
        Assert.True(courseStarted);
        Assert.False(Scene<GameObject>("_lumiRoom").activeSelf);
        Assert.True(Scene<GameObject>("_obstacleCourse").activeSelf);
        Assert.False(Scene<Cinemachine.CinemachineVirtualCamera>("obstacleCourseTransitionCamera").gameObject.activeSelf);
        Assert.True(Player.inputEnabled);

        // At 2.6 s the captain hangs from the rope. By the end the rope is at y 20, the captain is
        // unparented and both are inactive.
        Say("<<CaptainPrototypeExit1>>");
        Skip(2.6);
        Assert.Same(rope, captain.parent);
        Assert.True(Skip(3, () => !Runner.IsDialogueRunning));
        Assert.Equal(20f, rope.position.y, 3);
        Assert.Null(captain.parent);
        Assert.False(captain.gameObject.activeSelf || rope.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheBandComesInOnlyOnceLumiStandsAndFollowsHerWithTheCaptainsTheme()
    {
        Enter();
        var player = Player;
        var band = Scene<UnityEngine.Playables.PlayableDirector>("_ctBandTimeline1");

        // The band waits for Lumi to be on the ground: after 1 s it is still off, and it appears
        // within 0.1 s of landing, along with the chapter's theme.
        Say("<<BandEntrance1>>");
        Skip(1);
        Assert.False(band.gameObject.activeSelf);
        HitFloor(player);
        Skip(0.1);
        Assert.True(band.gameObject.activeSelf);
        Assert.Equal("CaptainTutorialTheme", Find<AudioManager>().currentMusic.name);
        // The band follows the player's x at a fixed offset, so a player at x 5 puts it at 5 plus
        // that offset.
        player.transform.position = new Vector3(5f, 0f, 0f);
        Skip(0.1);
        Assert.Equal(5f + 1.170756f, band.transform.position.x, 3);
        // When the command ends, both the band and its hider are off.
        Assert.True(Skip(6.5, () => !Runner.IsDialogueRunning));
        Assert.False(band.gameObject.activeSelf);
        Assert.False(Scene<GameObject>("ctBandHider1").activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheSalesChannelShowsItsCommercialAndPinballMachineAndWinningThePinballLeadsToTheSalesRoom()
    {
        Enter();
        var player = Player;
        var salesRoom = Scene<GameObject>("_salesChannelRoom");

        // Entering the channel moves Lumi and the captain to the room's points and plays her
        // surprised2 animation.
        Assert.True(SayAndWait("<<EnterSalesChannel>>\n<<EnterSalesChannel2>>"));
        Assert.False(Scene<GameObject>("_obstacleCourse").activeSelf);
        Assert.True(salesRoom.activeSelf && Scene<GameObject>("_salesChannel").activeSelf);
        Assert.Equal(Scene<Transform>("_salesChannelRoomPlayerPos").position, player.transform.position);
        Assert.Equal(Scene<Transform>("_salesChannelRoomCTPos").position, Scene<Transform>("captainTutorial").position);
        Assert.Equal("surprised2", player.animationSystem.currentAnimation);

        // The commercial: static for a second, then the video with the channel's own interface off until it ends.
        var fakeUI = Scene<GameObject>("salesChannelFakeUI");
        Say("<<SalesChannelCommercial>>");
        // At 1.2 s the fake UI is hidden, the video plays and the static is already gone; when the
        // command ends within 5 s, the fake UI and the theme are back.
        Skip(1.2);
        Assert.False(fakeUI.activeSelf);
        Assert.True(Find<UnityEngine.Video.VideoPlayer>().isPlaying);
        Assert.False(((Component)Find<ScreenEffectsManager>().Get("staticNoiseImage")).gameObject.activeSelf);
        Assert.True(Skip(5, () => !Runner.IsDialogueRunning));
        Assert.True(fakeUI.activeSelf);
        Assert.Equal("CaptainTutorialTheme", Find<AudioManager>().currentMusic.name);

        // The demonstration camera runs its dolly track, then hands back to the room's camera.
        var dolly = Scene<Cinemachine.CinemachineVirtualCamera>("_salesChannelDemonstrationCamera").GetCinemachineComponent<Cinemachine.CinemachineTrackedDolly>();
        Say("<<ShowPinballMachine>>");
        // After 5 s the pinball machine is shown and the dolly is partway along its track.
        Skip(5);
        Assert.True(Scene<GameObject>("pinballMachine").activeSelf);
        Assert.Equal(0.75f, dolly.m_PathPosition, 2); // half way in time on the tween's default out-quad ease
        Assert.True(Skip(5.5, () => !Runner.IsDialogueRunning));
        Assert.True(Scene<Cinemachine.CinemachineVirtualCamera>("_salesChannelRoomCamera").gameObject.activeSelf);

        // Starting the fight puts Lumi at the pinball spawn, hides the room, switches to the
        // pinball camera, shows the score UI and parents the background to the main camera.
        Assert.True(SayAndWait("<<StartSalesChannelFight>>"));
        var pinball = Scene<PinballSectionManager>("_pinballSectionManager");
        Assert.Equal(pinball.pinballSpawnPosition.position, player.transform.position);
        Assert.False(salesRoom.activeSelf);
        Assert.True(pinball.virtualCamera.gameObject.activeSelf);
        Assert.True(((UIFadeable)Find<ScreenEffectsManager>().Get("scoreUI")).isVisible);
        Assert.Same(Camera.main.transform, pinball.background.parent);
        // Reaching the goal shows the sales room again at once and starts the AfterPinball node
        // within 1.5 s.
        Find<ScoreService>().score = pinball.scoreGoal;
        Assert.True(salesRoom.activeSelf);
        Assert.True(Skip(1.5, () => Runner.CurrentNodeName == "AfterPinball"));
        Assert.True(player.inputEnabled);
        // The goal is reached once.
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        // Raising the score past the goal again starts no dialogue.
        Find<ScoreService>().score = pinball.scoreGoal + 100;
        Skip(1.5);
        Assert.False(Runner.IsDialogueRunning);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>The collision the physics engine raises on <paramref name="target"/> when the player's body runs into it.</summary>
    static void Bump(GameObject target) =>
        EngineHost.SendMessage(target, "OnCollisionEnter2D", new Collision2D { collider = Player.characterMovementController.collider, otherCollider = target.GetComponent<Collider2D>() });

    /// <summary>
    /// The pinball's gate takes Lumi into the high striker room. Hitting its pad after a low jump misses; after a jump
    /// over the top the puck rises, it pays the jackpot in coins worth their score, and she goes back to the pinball.
    /// </summary>
    [Fact]
    public void TheHighStrikerPaysOutAfterAJumpAndAHit()
    {
        EnterWithAchievements("HighStriker");
        var player = Player;
        var pinball = Scene<PinballSectionManager>("_pinballSectionManager");
        // A score of 70 set before the fight is expected back at 0 once it starts.
        Find<ScoreService>().score = 70;
        Assert.True(SayAndWait("<<StartSalesChannelFight>>"));
        Assert.Equal(0, Find<ScoreService>().score);

        // The gate disables the player; within 3 s the machine exists and she is active again at
        // unit scale.
        Bump(pinball.highStrikerGate.gameObject);
        Assert.False(player.enabled);
        Assert.True(Skip(3, () => Find<HighStrikerMachine>() != null && player.gameObject.activeSelf));
        var machine = Find<HighStrikerMachine>();
        Assert.True(machine.isPlaying);
        Assert.Equal(Vector3.one, player.transform.localScale);
        // The segments share the machine's height by their weights; each shows what it pays, the jackpot on top.
        var segments = machine.GetComponentsInChildren<HighStrikerSegment>();
        // The top segment, the jackpot, has an empty coins text.
        Assert.Equal(new[] { 0f, 4f, 8f, 10f }, segments.Select(segment => segment.transform.localPosition.y));
        Assert.Equal(new[] { "0", "50", "200", "" }, segments.Select(segment => ((SuperTextMesh)segment.Get("coinsText")).text));
        var puck = (Transform)machine.Get("movingPart");
        GameObject pad = machine.transform.parent.Find("Pad").gameObject;

        // Lifts her by height for 0.05 s, as at a jump's peak, then drops her back and bumps the
        // pad, so the hit follows the jump's height.
        void JumpAndHit(float height)
        {
            player.transform.position += Vector3.up * height;
            Skip(0.05);
            player.transform.position -= Vector3.up * height;
            Bump(pad);
        }
        // A jump of 5 is too low: the puck stays at 0 and the machine still waits for a hit.
        JumpAndHit(5f);
        Skip(2);
        Assert.Equal(0f, puck.localPosition.y);
        Assert.True(machine.listenToPlayerHit);

        // A jump of 30 sends the puck to the top segment's y of 10 and unlocks the achievement.
        // Within 6 s 23 coins hang under the machine, and hitting one adds 10 and shows "<w>10".
        JumpAndHit(30f);
        Skip(2);
        Assert.Equal(10f, puck.localPosition.y, 2);
        Assert.True(new Achievement("HighStriker").State);
        Assert.True(Skip(6, () => machine.GetComponentsInChildren<ScoreGranter>().Length == 23));
        var coin = machine.GetComponentsInChildren<ScoreGranter>().First();
        coin.GetComponent<Hittable>().GetHit();
        Assert.Equal(10, Find<ScoreService>().score);
        Assert.Equal("<w>10", Find<ScoreGainText>().GetComponent<SuperTextMesh>().text);

        // The machine goes within 12 s, and Lumi is put back 0.01 above the pinball spawn with
        // input returning within 2 s.
        Assert.True(Skip(12, () => Find<HighStrikerMachine>() == null));
        Assert.Equal(pinball.pinballSpawnPosition.position + new Vector3(0f, 0.01f, 0f), player.transform.position);
        Assert.True(Skip(2, () => player.inputEnabled));
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>Once the pinball starts, its conveyors scroll their coins, enemies and spikes, the farthest going as a new one comes.</summary>
    [Fact]
    public void TheMovingTargetsScrollThroughThePinball()
    {
        Enter();
        Assert.True(SayAndWait("<<StartSalesChannelFight>>"));
        var machine = Find<MovingTargetsMachine>();
        var belt = machine.conveyers[0];
        float[] Xs() => belt.itemGameObjects.Select(item => item.transform.localPosition.x).ToArray();
        // One step lets the belt lay out its first items.
        EngineHost.Step();
        // Laid out a step apart away from the belt's start, in its pattern's order.
        Assert.Equal(new[] { "Coin", "Coin", "Enemy", "Coin", "Spike", "LargeCoin" }, belt.itemGameObjects.Select(item => item.name.Replace("(Clone)", "")));
        float[] xs = Xs();
        // Each item sits distnacePerItem further negative than the one before, to 3 decimals.
        Assert.All(xs.Zip(xs.Skip(1)), pair => Assert.Equal(-machine.distnacePerItem, pair.Second - pair.First, 3));
        var initial = belt.itemGameObjects.ToList();

        // Half a second later the first item has moved more than 0.5 toward negative x.
        Skip(0.5);
        Assert.True(initial[0].transform.localPosition.x < xs[0] - 0.5f);
        // The farthest goes past the boundary, and new ones come at the start, the pattern going on from its beginning.
        Assert.True(Skip(2, () => initial[5] == null && !initial.Contains(belt.itemGameObjects[0])));
        Assert.Equal("Coin", belt.itemGameObjects[0].name.Replace("(Clone)", ""));
        Assert.All(Xs(), x => Assert.True(x >= -machine.boundryDistance));
        // Both conveyors keep their items coming.
        Skip(10);
        // After 10 s each conveyer still holds at least numberOfItemsCoexisting - 1 items.
        Assert.All(machine.conveyers, conveyer => Assert.True(conveyer.itemGameObjects.Count >= machine.numberOfItemsCoexisting - 1));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheHatPriceShowsItsLinesAndTheLastMovesTheCameraOntoTheFinalPrice()
    {
        Enter();
        var texts = Scene<GameObject[]>("hatPriceTexts");
        var roomCamera = Scene<Cinemachine.CinemachineVirtualCamera>("_salesChannelRoomCamera");
        var priceCamera = Scene<Cinemachine.CinemachineVirtualCamera>("_salesChannelRoomPriceCamera");
        SayAndWait("<<EnterSalesChannel>>\n<<EnterSalesChannel2>>");

        Assert.True(SayAndWait("<<ShowHatPrice 0>>\n<<ShowHatPrice 1>>\n<<ShowHatPrice 2>>"));
        Assert.True(Scene<GameObject>("hatPricePanel").activeSelf);
        Assert.True(texts[0].activeSelf && texts[1].activeSelf && texts[2].activeSelf);
        Assert.False(texts[3].activeSelf);
        Assert.True(roomCamera.gameObject.activeSelf);

        Assert.True(SayAndWait("<<ShowHatPrice 3>>"));
        Assert.True(texts[3].activeSelf);
        Assert.False(roomCamera.gameObject.activeSelf);
        Assert.True(priceCamera.gameObject.activeSelf);
        Assert.Equal(texts[4].transform.position.x, priceCamera.transform.position.x);
        Assert.False(Camera.main.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().enabled);

        // Finishing gives the view back to the room camera.
        Assert.True(SayAndWait("<<FinishShowingHatPrice>>"));
        Assert.True(roomCamera.gameObject.activeSelf);
        Assert.False(priceCamera.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LeavingTheSalesChannelSetsUpTheHeroFightAndStartsIt()
    {
        Enter();
        var player = Player;
        var fight = Scene<CaptainTutorialFight>("_heroFight");

        // At 0.5 s static covers the screen. By the end, within 1 s, Lumi is at her fight point,
        // the captain is at (4, 0, 0), the fight is on and the channel is off.
        Say("<<CaptainTutorialSalesExit>>");
        Skip(0.5);
        Assert.True(((Component)Find<ScreenEffectsManager>().Get("staticNoiseImage")).gameObject.activeSelf);
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        Assert.Equal(Scene<Transform>("lumiFightPos").position, player.transform.position);
        Assert.Equal(new Vector3(4f, 0f, 0f), Scene<Transform>("captainTutorial").position);
        Assert.True(fight.gameObject.activeSelf);
        Assert.False(Scene<GameObject>("_salesChannel").activeSelf);
        Assert.Equal("CaptainTutorialTheme", Find<AudioManager>().currentMusic.name);

        // Starting the fight stands Lumi up, runs the AI's state machine, shows the pause menu's
        // reset button and takes the respawn point from the fight's SetSpawnPointCommand.
        Assert.True(SayAndWait("<<StartHeroFight>>"));
        Assert.Equal("stand", player.animationSystem.currentAnimation);
        Assert.True(fight.GetComponentInChildren<MonoState>().isRunning);
        Assert.True(((MenuListItemBase)Find<PauseMenu>().Get("_resetBossButton")).gameObject.activeSelf);
        Assert.Same(fight.GetComponentInChildren<SetSpawnPointCommand>().spawnPoint, player.GetComponent<Despawner>().spawnPoint);

        var burningMan = Scene<DialogueCharacter>("burningManDialogueCharacter");
        // Gives the character a sound first, so the command can be seen clearing it to null.
        burningMan.talkSound = Scene<AudioClip>("fireLoopSFX");
        Assert.True(SayAndWait("<<SetBurningManSFX>>"));
        Assert.Null(burningMan.talkSound);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>The chapter's commands in the story's order from the Captain's entrance to his fight's start.</summary>
    const string StoryToTheFight = "<<CaptainTutorialEntrance1>>\n<<CaptainPrototypeExit1>>\n<<EnterSalesChannel>>\n<<EnterSalesChannel2>>\n" +
        "<<CaptainTutorialTransformation>>\n<<CaptainTutorialSalesExit>>\n<<StartHeroFight>>";

    /// <summary>
    /// The Captain's fight: his AI throws his orbs, fires the laser and dashes; each strike on him ends a phase: three
    /// orbs spread on their chains, the rope lift (he cannot be struck while lifted) and star spears from the swinging
    /// rope, pinch mode, and the finish in the ruins with the post-fight dialogue and the master achievement, after which
    /// the final cutscene starts.
    /// </summary>
    [Fact]
    public void TheCaptainsFightRunsItsAttacksRopeAndPinchModeToItsFinish()
    {
        EnterWithAchievements("TutorialMaster");
        var fight = Scene<CaptainTutorialFight>("_heroFight");
        var captain = Scene<Transform>("captainTutorial");
        var body = captain.GetComponentInChildren<Hittable>(true);
        var rotator = (Rotator)fight.Get("orbsRotator");
        Transform ai = fight.transform.Find("CaptainAI");
        // True while the MonoState at that path under CaptainAI runs.
        bool Running(string state) => ai.Find(state).GetComponent<MonoState>().isRunning;
        // Needs him active and hittable, attacks him once, then waits 0.3 s for the next phase to
        // begin.
        void Strike()
        {
            // What the player's hitter does on touching him.
            Assert.True(body.isActiveAndEnabled && body.canBeHit);
            body.GetAttacked();
            Skip(0.3);
        }
        // Lifted away on the obstacle course's rope, he is back in the sales room and in the arena.
        Assert.True(SayAndWait(StoryToTheFight));

        // A chain per star: the dash granter (hidden), five links, the star, all under the star's orb.
        Assert.All(fight.chains, chain => Assert.Equal(7, chain.Count));
        // Index 6 is the star, and index 0 is the hidden dash granter.
        Assert.All(fight.chains, chain => Assert.All(chain, link => Assert.Same(chain[6].parent, link.parent)));
        Assert.False(fight.chains[0][0].gameObject.activeSelf);
        // Within 1 s two orbs are active and the rotator's third child stays off; the second star
        // sits at x -1.35.
        Assert.True(Skip(1, () => fight.amountOfOrbsActive == 2));
        Assert.False(rotator.transform.GetChild(2).gameObject.activeSelf);
        Assert.Equal(-1.35f, fight.chains[1][6].localPosition.x, 4);
        // Two orbs are harmless for half a second.
        Assert.False(fight.stars[0].GetComponent<Collider2D>().enabled);
        // The first star's collider turns on within 0.55 s.
        Assert.True(Skip(0.55, () => fight.stars[0].GetComponent<Collider2D>().enabled));

        // In the Orbs state the first star is thrown free of its orb within 4 s, and the second
        // orb turns to 180 degrees.
        Assert.True(Running("OrbsPhase/Orbs"));
        Assert.True(Skip(4, () => fight.stars[0].transform.parent == null));
        Assert.Equal(180f, rotator.transform.GetChild(1).localEulerAngles.z, 2);
        // The Laser state follows within 15 s with the star back on its chain. Fire spawns within
        // 2 s, Dash starts within 2 s, and the dash drops one person from the left building,
        // leaving him at x -6.
        Assert.True(Skip(15, () => Running("OrbsPhase/Laser")));
        Assert.Same(fight.chains[0][5].parent, fight.stars[0].transform.parent);
        Assert.True(Skip(2, () => GameObject.Find("Fire(Clone)") != null));
        Assert.True(Skip(2, () => Running("OrbsPhase/Dash")));
        var leftBuilding = (CaptainTutorialBuilding)fight.transform.Find("DashAttack").GetComponent<CaptainTutorialDashAttack>().Get("leftBuilding");
        Assert.True(Skip(3, () => leftBuilding.peopleDropped == 1));
        Assert.Equal(-6f, captain.position.x, 3);

        // The first strike starts the rotating orbs with 3 active, spread to a distance of 8 after
        // 3.5 s, with the chains at unit scale.
        Strike();
        Assert.True(Running("ChainsPhase/RotatingOrbs"));
        Assert.Equal(3, fight.amountOfOrbsActive);
        Skip(3.5);
        Assert.Equal(8f, fight.currentOrbsDistance, 2);
        Assert.Equal(Vector3.one, fight.chains[2][3].localScale);

        // The second strike lifts him out of reach; within 12 s he can be hit again, hanging from
        // the rope's hook, with the orbs turning 7.5 per frame.
        Strike();
        Assert.True(Running("RopePhase/Lift"));
        Assert.False(body.canBeHit);
        Transform hook = Scene<CaptainTutorialFight>("_heroFight").transform.Find("Rope/Hook");
        Assert.True(Skip(12, () => body.canBeHit));
        Assert.Same(hook, captain.parent);
        Assert.Equal(7.5f, rotator.rotationPerFrame.z, 3);
        // A star leaves its orb and lands on the ground as a spear of its chain.
        Assert.True(Skip(10, () => fight.chains[0][0].gameObject.activeSelf && fight.chains[0][0].parent == null));

        // The third strike returns the spear's chain to its parent, brings the pinch glow past
        // half alpha within 1 s and runs the Spears state.
        Strike();
        Assert.Same(fight.chainParents[0], fight.chains[0][0].parent);
        var glow = (SpriteRenderer)fight.Get("pinchGlow");
        Assert.True(Skip(1, () => glow.color.a > 0.5f));
        Assert.True(Running("PinchPhase/Spears"));

        // The fourth strike finishes the fight. Lumi becomes invincible, the ruins show within 6 s
        // with him at (0, -10, 0), the rope and stars are hidden, and input goes to the UI map.
        Strike();
        Assert.True(fight.isFightFinishing);
        Assert.True(Player.entity.properties.GetObjectOfType<Damageable>().isInvincible);
        Assert.True(Skip(6, () => Scene<Transform>("ruins").gameObject.activeSelf));
        Assert.Equal(new Vector3(0f, -10f, 0f), captain.position);
        Assert.False(fight.transform.Find("Rope").gameObject.activeSelf);
        Assert.True(fight.stars.All(star => !star.gameObject.activeSelf));
        Assert.Equal("UI", Player.GetComponent<PlayerInput>().currentActionMap.name);
        // The post-fight node starts within 6 s, unlocking the master achievement and hiding the
        // reset button.
        Assert.True(Skip(6, () => Runner.CurrentNodeName == "AfterHeroFight"));
        Assert.True(new Achievement("TutorialMaster").State);
        Assert.False(((MenuListItemBase)Find<PauseMenu>().Get("_resetBossButton")).gameObject.activeSelf);
        Assert.True(SayAndWait("<<FinalCutscene_Start>>"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ThePauseMenusResetStartsTheFightAgain()
    {
        Enter();
        Assert.True(SayAndWait("<<CaptainTutorialSalesExit>>\n<<StartHeroFight>>"));

        // The reset reloads the stage at entry 9 with the fight running again and the captain and
        // the reset button shown.
        Find<PauseMenu>().ResetBossBattle();
        Assert.True(RunUntil(() => StageRunning<CaptainTutorialStageFunctions>() && Find<CaptainTutorialFight>().isActiveAndEnabled, 10));
        var fight = Find<CaptainTutorialFight>();
        Assert.Equal(9, StoryMode.currentStageData.entryIndex);
        Assert.True(fight.GetComponentInChildren<MonoState>().isRunning);
        Assert.True(((Transform)fight.Get("captainTutorial")).gameObject.activeInHierarchy);
        Assert.True(((MenuListItemBase)Find<PauseMenu>().Get("_resetBossButton")).gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void SkippingTheFightGoesOnToTheFinalCutsceneWhichHugsThrowsThePhotoLaughsAndLumiRunsOff()
    {
        EnterWithAchievements("CompletedChapter1");
        Assert.True(SayAndWait("<<CaptainTutorialSalesExit>>\n<<StartHeroFight>>"));
        // Skipping reloads the stage at entry 14 on the post-fight node.
        Find<PauseMenu>().SkipBossBattle();
        Assert.True(RunUntil(() => StageRunning<CaptainTutorialStageFunctions>() && Runner.CurrentNodeName == "AfterHeroFight", 10));
        Assert.Equal(14, StoryMode.currentStageData.entryIndex);
        // The reload made a new stage, so _stage is found again for Scene<T>.
        _stage = Find<CaptainTutorialStageFunctions>();
        var player = Player;
        var captain = Scene<Transform>("captainTutorial");
        var captainSprite = captain.GetComponent<AnimationSystem>().spriteRenderers[0];
        Assert.Equal(Scene<Transform>("ctFinalPos").position, captain.position);
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));

        // The cutscene places Lumi, shows the ruins, turns the captain's collider off and draws
        // him on Background at -10. By the end he stands 4 to the right of his final point, back
        // on Default at 0, laughing.
        Say("<<FinalCutscene_Start>>");
        Skip(0.1);
        Assert.Equal(Scene<Transform>("lumiFinalPos").position, player.transform.position);
        Assert.Equal(("Background", -10), (captainSprite.sortingLayerName, captainSprite.sortingOrder));
        Assert.True(Scene<Transform>("ruins").gameObject.activeSelf);
        Assert.False(captain.GetComponentInChildren<Collider2D>().enabled);
        Assert.True(Skip(4.1, () => !Runner.IsDialogueRunning));
        Assert.Equal(Scene<Transform>("ctFinalPos").position + new Vector3(4f, 0f, 0f), captain.position);
        Assert.Equal(("Default", 0), (captainSprite.sortingLayerName, captainSprite.sortingOrder));
        Assert.Equal("laugh", captain.GetComponent<AnimationSystem>().currentAnimation);

        // Both sprites hide while the hug timeline plays. After the finish they show again, with
        // Lumi at the finish timeline's first child.
        Say("<<HugDad>>");
        Skip(0.1);
        Assert.False(player.spriteRenderer.enabled || captainSprite.enabled);
        Assert.True(Scene<UnityEngine.Playables.PlayableDirector>("hugTimeline").gameObject.activeSelf);
        Assert.True(Skip(2.1, () => !Runner.IsDialogueRunning));
        Assert.True(SayAndWait("<<FinishHug>>\n<<PrepareToLaugh>>"));
        Assert.True(player.spriteRenderer.enabled && captainSprite.enabled);
        Assert.Equal(Scene<UnityEngine.Playables.PlayableDirector>("hugFinishTimeline").transform.GetChild(0).position, player.transform.position);
        Assert.Equal("standEyeShadow", player.animationSystem.currentAnimation);

        Assert.True(SayAndWait("<<ThrowPhotoAtLumi>>"));
        Assert.False(Scene<Transform>("photo").gameObject.activeSelf);
        Assert.Equal("lookAtPhoto", player.animationSystem.currentAnimation);

        // Laughing swaps each one's talk sound and the end of it gives the original back.
        var captainVoice = captain.GetComponent<DialogueCharacter>().talkSound;
        var lumi = player.GetComponentInChildren<DialogueCharacter>();
        var lumiVoice = lumi.talkSound;
        Assert.True(SayAndWait("<<CaptainTutorialLaugh>>\n<<LumiLaugh>>"));
        // While laughing, the captain's talk sound is null and Lumi's is her laugh; the chapter
        // achievement unlocks only once both finish.
        Assert.Null(captain.GetComponent<DialogueCharacter>().talkSound);
        Assert.Same(Scene<AudioClip>("lumiLaughSFX"), lumi.talkSound);
        Assert.False(new Achievement("CompletedChapter1").State);
        Assert.True(SayAndWait("<<CaptainTutorialFinishLaughing>>\n<<LumiFinishLaughing>>"));
        Assert.Same(captainVoice, captain.GetComponent<DialogueCharacter>().talkSound);
        Assert.Same(lumiVoice, lumi.talkSound);
        Assert.True(new Achievement("CompletedChapter1").State);

        float startX = player.transform.position.x;
        // Leaving turns off her PlayerInput and the right screen collider and walks her right. By
        // the end her body is kinematic and input is back on the UI map.
        Say("<<LumiLeaves>>");
        Skip(1);
        Assert.False(player.GetComponent<PlayerInput>().enabled);
        Assert.False(Scene<Transform>("rightScreenCollider").gameObject.activeSelf);
        Assert.Equal(Vector2.right, player.characterMovementController.inputDirection);
        Assert.True(Skip(3.5, () => !Runner.IsDialogueRunning));
        Assert.True(player.rigidbody.isKinematic);
        Assert.True(player.GetComponent<PlayerInput>().enabled);
        Assert.Equal("UI", player.GetComponent<PlayerInput>().currentActionMap.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheTransformationHidesTheCaptainForItsTimelineAndItsMusicStopsOnlyIfStillPlaying()
    {
        Enter();
        var captain = Scene<Transform>("captainTutorial");
        Assert.True(SayAndWait("<<CaptainTutorialEntrance1>>\n<<CaptainPrototypeExit1>>\n<<EnterSalesChannel>>\n<<EnterSalesChannel2>>"));
        var audio = Find<AudioManager>();

        // The timeline hides the captain's sprite and plays its music. After 3 s the sprite
        // returns and the timeline is off, the music outlasting the dialogue by about 2 s.
        Say("<<CaptainTutorialTransformation>>");
        Skip(0.1);
        Assert.False(captain.GetComponentInChildren<SpriteRenderer>().enabled);
        Assert.Equal("Transformation", audio.currentMusic.name);
        Skip(3);
        Assert.True(captain.GetComponentInChildren<SpriteRenderer>().enabled);
        Assert.False(Scene<UnityEngine.Playables.PlayableDirector>("transformationTimeline").gameObject.activeSelf);
        Assert.True(Skip(2.1, () => !Runner.IsDialogueRunning));
        Assert.Equal("Transformation", audio.currentMusic.name);
        Skip(2.1);
        Assert.Null(audio.currentMusic);

        // A second transformation followed by the theme leaves the theme playing 2.1 s later, so
        // the delayed stop cuts only its own music.
        Assert.True(SayAndWait("<<CaptainTutorialTransformation>>"));
        Assert.True(SayAndWait("<<PlayCaptainTutorialTheme>>"));
        Skip(2.1);
        Assert.Equal("CaptainTutorialTheme", audio.currentMusic.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheSurpriseCreditsRollWithTheirMusicTheCreditsLoopAndTheDramaticTitleShowsItsWords()
    {
        Enter();
        var credits = Scene<GameObject>("_creditsScreen");
        var content = (RectTransform)Scene<Transform>("_creditsScreenMoveableObject").GetComponent<CreditsScreen>().Get("scrollableContent");

        // The credits show with their music and close within 5.1 s, with the content at y 600.
        Say("<<ThankYouForPlaying>>");
        Skip(0.1);
        Assert.True(credits.activeSelf);
        Assert.Equal("SurpriseCredits", Find<AudioManager>().currentMusic.name);
        Assert.True(Skip(5.1, () => !Runner.IsDialogueRunning));
        Assert.False(credits.activeSelf);
        Assert.Equal(600f, content.localPosition.y, 1);

        // The looping credits scroll their content's height at their speed, then fade back to the start and go round again.
        content.GetComponentInParent<CreditsScreen>(true).ResetThenStartScrollAndLoop();
        // The content is at 600 after 6 s, back under 20 within 7.5 s, and between 50 and 150 one
        // second later as it scrolls again.
        Skip(6);
        Assert.Equal(600f, content.localPosition.y, 0);
        Assert.True(Skip(7.5, () => content.localPosition.y < 20f));
        Skip(1);
        Assert.InRange(content.localPosition.y, 50f, 150f);

        var effects = Find<ScreenEffectsManager>();
        // Each word is wrapped in the same colour tag and followed by a space, and the fullscreen
        // text is hidden when the command ends.
        Say("<<DramaticTitle ItIsADeadEnd>>");
        Skip(2.1);
        Assert.Equal("<c=FFFFFFFF>It</c> <c=FFFFFFFF>is</c> <c=FFFFFFFF>a</c> <c=FFFFFFFF>dead</c> <c=FFFFFFFF>end</c> ",
            ((SuperTextMesh)effects.Get("fullscreenText")).text);
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        Assert.False(effects.fullscreenTextVisibility);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>A stage that only starts (the next chapter's own scene is another stage's).</summary>
    class ArrivedStage : StageFunctions
    {
        /// <summary>
        /// Ends at once, so the stage counts as started without setting anything up.
        /// </summary>
        public override IEnumerator InitializeStage(int entryIndex)
        {
            yield break;
        }
    }

    [Fact]
    public void TheChapterEndsInTheNextChapterFromItsFirstEntry()
    {
        // Registers stage 4's scene as a bare stage root with a camera, then enters at entry 14,
        // the chapter's end.
        EngineHost.RegisterScene(StoryModeScene.StageSceneNames[4], scene => StageScene.Camera(StageScene.Root<ArrivedStage>("Next chapter", false).transform.parent));
        Enter(entry: 14);

        // Within 1.9 s the fade is almost opaque. Stage 4 then runs within 30 s at entry 0, the
        // save records stage 4, and this chapter's stage is gone.
        Say("<<LoadEndOfDemoScreen>>");
        Skip(1.9);
        Assert.True(((UnityEngine.UI.Image)Find<ScreenEffectsManager>().Get("fadeImage")).color.a > 0.9f);
        Assert.True(RunUntil(StageRunning<ArrivedStage>, 30));
        Assert.Equal((4, 0), (StoryMode.currentStageData.stageIndex, StoryMode.currentStageData.entryIndex));
        Assert.Equal(4, (int)SavedGame()["stageIndex"]);
        Assert.Null(Find<CaptainTutorialStageFunctions>());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AWebBuildEndsTheChapterOnTheDemosEnd()
    {
        // In a web build the same command loads the demo's end stage, index 3, instead of the next
        // chapter.
        _stage = Enter<CaptainTutorialStageFunctions>(2, build: StoryModeManager.BuildType.Web);

        Say("<<LoadEndOfDemoScreen>>");

        Assert.True(RunUntil(StageRunning<DemoEndFunctions>, 30));
        Assert.Equal(3, StoryMode.currentStageData.stageIndex);
        Assert.Empty(EngineHost.errors);
    }
}

/*
 * Plays stage 8 through the game's own load path and checks the rooms, cutscenes and fights that
 * its Yarn commands and room events set up. Most tests load at entry 1 and switch to unpaced
 * frames. They then run commands with Yarn, step frames with Play or PlayUntil, and use Finish to
 * wait for the dialogue runner to go idle before asserting. Contacts the tests do not produce by
 * moving bodies, such as the star passing through a hurtbox or a racer crossing the finish line,
 * are delivered by sending trigger or collision messages straight to the objects. Player input is
 * injected by triggering the player's input actions. nodesStarted is checked for the titles of the
 * talks that follow each step.
 */
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;
using Example;
using Yarn.Unity;

/// <summary>
/// Stage 8, Laifu: the rooms the stage functions set up, the rooms the scene's events start, the hero fights and
/// the Laifu battle as the rooms start them, the boss reset and skip entries, the way up to stage 9.
/// </summary>
public class LaifuTests : StageTestBase
{
    public LaifuTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Gets a component from a scene object found by name; several tests use it on objects that are
    /// inactive until a command shows them.
    /// </summary>
    static T In<T>(string name) where T : Component => Named(name).GetComponent<T>();

    /// <summary>
    /// Reads a Yarn variable straight from the runner's variable storage, the same store the
    /// stage's commands write to.
    /// </summary>
    static Yarn.Value Variable(string name) => Runner.variableStorage.GetValue(name);

    /// <summary>
    /// Gives null when no music is playing, so a comparison fails as an ordinary mismatch instead
    /// of throwing.
    /// </summary>
    static string Music => Find<AudioManager>().currentMusic?.name;

    /// <summary>
    /// Entry 1 is the default. Unpaced is called right after the load, so every later wait in the
    /// test runs without real-time pacing.
    /// </summary>
    LaifuStageFunctions LoadLaifu(int entryIndex = 1)
    {
        var functions = Load<LaifuStageFunctions>(8, entryIndex);
        Unpaced();
        return functions;
    }

    /// <summary>
    /// Waits for the dialogue runner to stop, which happens once every command queued by the last
    /// Yarn call has returned, and fails with a message if it does not stop in time.
    /// </summary>
    static void Finish(double seconds)
    {
        Assert.True(PlayUntil(() => !Runner.IsDialogueRunning, seconds), "the commands did not finish");
    }

    /// <summary>A press and release of one of the player's button actions, a few frames apart.</summary>
    static void Tap(string action)
    {
        // The action is driven to 1 and then back to 0, with 0.05 seconds of game time after each,
        // so the game sees a press and a release on separate frames.
        var input = Player.GetComponent<UnityEngine.InputSystem.PlayerInput>().actions.FindAction(action);
        input.Trigger(1f);
        Play(0.05);
        input.Trigger(0f);
        Play(0.05);
    }

    /// <summary>Lumi aims and throws the star; it flies through the target (the physics engine's call), then back into her.</summary>
    static void ThrowStarThrough(Collider2D target)
    {
        // The star object only exists after the second tap, which is why Find comes after both.
        Tap("StarAbility");
        Tap("StarAbility");
        GameObject star = Find<ShadowStar>().gameObject;
        // The star is first passed through the target, then into Lumi's own movement collider,
        // which brings it back to her. The 0.3 seconds let both contacts play out.
        EngineHost.SendMessage(star, "OnTriggerEnter2D", target);
        EngineHost.SendMessage(star, "OnTriggerEnter2D", Player.characterMovementController.collider);
        Play(0.3);
    }

    [Fact]
    public void TheStageStartsInTheClassroomWhereLumiGetsUpAndTheSurpriseCreditsRoll()
    {
        // Entry 0 is the classroom intro. Its talk has to start within two seconds of the paced
        // load, and only after that are frames unpaced.
        Load<LaifuStageFunctions>(8, 0);
        Assert.True(RunUntil(() => nodesStarted.Contains("IntroClassroom"), 2), "the classroom talk did not start");
        Unpaced();

        // Lumi is held kinematic while she gets up and is freed, with movement on and the serious
        // stand as her idle, once the command ends.
        Yarn("<<IntroRoomStart>>");
        Assert.True(Player.rigidbody.isKinematic);
        Finish(10);
        Assert.Equal("standSerious", Player.characterRenderer.idleAnimationName);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(Player.characterMovementController.enabled);

        var dialogueBox = Find<YarnDialogueUIRouter>().currentDialogueUI.GetComponent<CanvasGroup>();
        // The dialogue box is forced fully visible first, so both the fade to 0 during the credits
        // and the fade back to 1 after them can be seen.
        dialogueBox.alpha = 1f;
        Yarn("<<ThankYouForPlaying>>");
        Assert.True(Named("Credits").activeSelf);
        Play(1);
        Assert.Equal(0f, dialogueBox.alpha);
        // The credits' content rising above local y = 50 within one second shows that the scroll
        // is running.
        Assert.True(Named("Content").transform.localPosition.y > 50, "the credits do not scroll");
        Assert.Equal("SurpriseCredits", Music);
        Finish(2);
        Assert.False(Named("Credits").activeSelf);
        Assert.Equal("MastermindAppears", Music);
        Play(0.5);
        Assert.Equal(1f, dialogueBox.alpha);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheShinobiZoomCutsWithoutABlendAndTheClassroomShotBringsTheBlendBackAFrameLater()
    {
        LoadLaifu();
        var brain = Camera.main.GetComponent<CinemachineBrain>();
        // The brain's default blend time is saved here to compare against once the classroom shot
        // restores it.
        float blend = brain.m_DefaultBlend.m_Time;
        var orchestraHit = In<PlaySoundMonoCommand>("OrchestraHit");

        Yarn("<<ShinobiZoom>>");
        Assert.True(Named("ShinobiCamera").activeSelf);
        // The zoom cuts with a zero blend to orthographic size 2 with the pixel-perfect camera
        // off, and the first orchestra hit plays at pitch 1.
        Assert.Equal(0f, brain.m_DefaultBlend.m_Time);
        Assert.Equal(2f, Camera.main.orthographicSize);
        Assert.False(Camera.main.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().enabled);
        Assert.Equal(1f, ((AudioManager.Channel)orchestraHit.Get("_channel")).audioSource.pitch, 3);

        // The classroom shot returns to size 5 but keeps the zero blend for that frame; after 0.05
        // seconds the saved blend is back.
        Yarn("<<ClassroomCamera>>");
        Assert.False(Named("ShinobiCamera").activeSelf);
        Assert.Equal(5f, Camera.main.orthographicSize);
        Assert.Equal(0f, brain.m_DefaultBlend.m_Time);
        Play(0.05);
        Assert.Equal(blend, brain.m_DefaultBlend.m_Time);

        // Each zoom's hit plays a step higher.
        Yarn("<<ShinobiZoom>>");
        // The second hit's pitch is 1.1, 0.1 above the first, compared to three decimal places.
        Assert.Equal(1.1f, ((AudioManager.Channel)orchestraHit.Get("_channel")).audioSource.pitch, 3);
    }

    [Fact]
    public void TheTreasureFlashbackTheShopAndTheDoorPasswordWhichSavesItsEntry()
    {
        LoadLaifu();
        // Lumi is first put at (12, 0, 0) so that the return from the flashback can be checked
        // against that exact spot.
        Vector3 start = Player.transform.position = new Vector3(12, 0, 0);

        // Entering the flashback moves Lumi to the classroom spawn, turns on its effect and
        // switches to the mastermind music. Leaving it restores her position and the classroom
        // music.
        Yarn("<<TreasureBoxFlashbackEnter 0>>");
        Finish(2);
        Assert.True(Named("FlashbackClassroom").activeSelf);
        Assert.Equal(Named("ClassroomSpawn").transform.position, Player.transform.position);
        Assert.True(Named("FlashbackEffect").activeSelf);
        Assert.Equal("MastermindMusic", Music);
        Yarn("<<TreasureBoxFlashbackExit>>");
        Finish(2);
        Assert.False(Named("FlashbackClassroom").activeSelf);
        Assert.Equal(start, Player.transform.position);
        Assert.Equal("ClassroomMusic", Music);

        // A grant of 4970 points leaves 15030 needed, so the treasure costs 20000 in all. The
        // escape room test reaches that score exactly and sees 0 needed.
        Yarn("<<Grant4970ScorePoints>>", "<<SetScorePointsNeededVariable>>", "<<OpenShop>>");
        Assert.Equal(4970, Find<ScoreService>().score);
        Assert.Equal(15030, Variable("$scorePointsNeededForTreasure").AsNumber);
        Assert.True(Named("BootyStoreUI").activeSelf);
        Yarn("<<CloseShop>>");
        Assert.False(Named("BootyStoreUI").activeSelf);

        Yarn("<<BootyHacksComputer>>");
        Finish(5);
        // The hack clip's event: Booty kicks the computer, which shows static.
        In<LaifuStage_ShopAnimationEvents>("ShopAnimationEvents").OnBootyHitCompooter();
        Assert.True(Named("CompooterStatic").activeSelf);
        Yarn("<<DisplayMastermindDoorPassword>>");
        Assert.False(Named("CompooterStatic").activeSelf);
        Assert.True(Named("CompooterPassword").activeSelf);
        // The password's command writes entry 22 to the save on disk, the corridors entry the code
        // pad test loads at.
        Assert.Equal(22, (int)SavedGame()["entryIndex"]);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ThePasswordSavesItsEntryOnlyOverAnEarlierOne()
    {
        // Entry 27 is later than 22, so the password must leave both the saved entry and the
        // current stage data at 27.
        LoadLaifu(27);
        Finish(1);

        In<LaifuStage_ShopAnimationEvents>("ShopAnimationEvents").OnBootyHitCompooter();
        Yarn("<<DisplayMastermindDoorPassword>>");

        Assert.Equal(27, (int)SavedGame()["entryIndex"]);
        Assert.Equal(27, StoryMode.currentStageData.entryIndex);
    }

    [Fact]
    public void TheHeartPowerGrantsTheStarWhoseHitsWinTheFirstHeroFightAndTheVillageOpensWhenTheHeroFaints()
    {
        LoadLaifu();
        // The star ability starts off so its grant can be seen.
        Assert.False(Variable("$hasStarAbility").AsBool);

        Yarn("<<LumiAwakensHeartPower>>");
        // Three seconds into the heart power's cutscene Blackner is still shown and the ability
        // not yet granted. Both change only once the commands have finished.
        Play(3);
        Assert.True(Named("Blackner").activeSelf);
        Assert.False(Player.hasStarAbility);
        Finish(6);
        Assert.True(Player.hasStarAbility);
        Assert.True(Variable("$hasStarAbility").AsBool);
        Assert.False(Named("Blackner").activeSelf);

        bool started = false;
        // The fight's start is caught through its start event, because it begins a few seconds
        // after the command returns.
        In<HeroBossBattle>("Hero1Battle").onBattleStart.AddListener(() => started = true);
        Yarn("<<StartHero1Battle>>");
        Assert.True(PlayUntil(() => started, 6), "the hero fight did not start");
        // The health bar starts with 20 units: five hit points of four units each.
        Assert.Equal(20, Named("Hero1BattleHealth").GetComponentInChildren<UnityEngine.UI.VerticalLayoutGroup>().transform.childCount);
        Assert.True(In<MonoState>("Hero1BattleAI").isRunning);
        Assert.Equal("ReinboTheme", Music);

        // Each of the star's hits on the hero's hurtbox costs a hit point (four bar units); the fifth wins, in slow
        // motion until the hero, kicked away from Lumi, lands 2.25 further on the ground.
        var hurtbox = In<BoxCollider2D>("Hurtbox");
        // The hero is moved to two units right of Lumi so that kickedTo, 2.25 further right, is a
        // known point.
        var hero = Named("Hero1").transform;
        hero.position = Player.transform.position + new Vector3(2f, 0f, 0f);
        Vector3 kickedTo = hero.position + new Vector3(2.25f, 0f, 0f);
        var units = Named("Hero1BattleHealth").GetComponentInChildren<UnityEngine.UI.VerticalLayoutGroup>().transform;
        ThrowStarThrough(hurtbox);
        Play(0.5);
        // One hit takes four units from 20, which leaves 16.
        Assert.Equal(16, units.childCount);
        // Hits two to four bring the bar down to 4 units, and no win talk has started yet.
        for (int hit = 2; hit <= 4; hit++) ThrowStarThrough(hurtbox);
        Assert.DoesNotContain("Hero1Won", nodesStarted);
        // The hero is put back beside Lumi before the fifth hit, so the kick's landing point still
        // matches kickedTo.
        hero.position = Player.transform.position + new Vector3(2f, 0f, 0f);
        ThrowStarThrough(hurtbox);
        // The winning hit at once drops time scale to 0.35, stops the AI and disables the hurtbox.
        // Time scale is back to 1 by the time Hero1Won starts.
        Assert.Equal(0.35f, Time.timeScale, 3);
        Assert.False(In<MonoState>("Hero1BattleAI").isRunning);
        Assert.False(hurtbox.enabled);
        Assert.True(PlayUntil(() => nodesStarted.Contains("Hero1Won"), 3), "the talk after the win did not start");
        Assert.Equal(1f, Time.timeScale);
        // Only the landing x comes from kickedTo; y is the ground's height and z stays unchanged.
        Assert.Equal(new Vector3(kickedTo.x, Named("Ground").transform.position.y, hero.position.z), hero.position);
        // Hits past zero win nothing more.
        Finish(1);
        // A hit after zero health: Hero1Won must still have started just once.
        In<HeroBossBattle>("Hero1Battle").GetHit();
        Play(2);
        Assert.Single(nodesStarted, "Hero1Won");

        var village = In<Tilemap>("Village");
        Yarn("<<HeroFaints>>");
        Assert.False(Named("HeroFightCamera").activeSelf);
        // HeroFaints clears the tiles at (176, 69) and (177, 69) of the village tilemap and leaves
        // the hero fight camera.
        Assert.Null(village.GetTile(new Vector3Int(176, 69, 0)));
        Assert.Null(village.GetTile(new Vector3Int(177, 69, 0)));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheBasementSendsLumiToTheRaceAndStartsTheSecondHeroFight()
    {
        LoadLaifu();

        bool started = false;
        In<HeroBossBattle>("Hero2Battle").onBattleStart.AddListener(() => started = true);
        // The hero and its friends enter and then the boss fight starts. AiChan2 ends level with
        // the top of the water.
        Yarn("<<Hero2Enter>>", "<<Hero2FriendsEnter 0>>", "<<Hero2BossStart>>");
        Finish(3);
        Assert.True(Named("Hero2").activeSelf);
        Assert.Equal(Named("TopOfWater").transform.position.y, Named("AiChan2").transform.position.y, 3);
        Assert.True(Named("Hero2BossCamera").activeSelf);
        Assert.True(PlayUntil(() => started, 6), "the second hero fight did not start");
        Assert.True(In<MonoState>("Hero2BattleAI").isRunning);

        // The hero turns demon, charges (the start clip, then its loop) and is stopped, then turns back and faints.
        var hero = In<Animator>("Hero2");
        // After the charge command the animator is in the charge state and the charge particles
        // play. Stopping the charge and reverting ends with the particles off and the hero in the
        // faint state.
        Yarn("<<HeroDemonAwakens>>", "<<HeroDemonChargeAttack>>");
        Finish(8);
        Assert.True(hero.GetCurrentAnimatorStateInfo(0).IsName("bunnyDemon_charge"));
        Assert.True(In<ParticleSystem>("DemonCharge").isPlaying);
        Yarn("<<StopChargeAttack>>", "<<RevertDemon>>");
        Finish(5);
        Assert.False(In<ParticleSystem>("DemonCharge").isPlaying);
        Assert.True(hero.GetCurrentAnimatorStateInfo(0).IsName("faint"));

        Yarn("<<TransitionToRace>>");
        Finish(2);
        Assert.False(Named("Basement").activeSelf);
        Assert.True(Named("RaceRoom").activeSelf);
        // The race room's arrival starts the race: Lumi and the fairy at their marks, the fairy's intro.
        Assert.Equal(Named("PlayerStart").transform.position, Player.transform.position);
        Assert.Equal(Named("FairyStart").transform.position, Named("RaceFairy").transform.position);
        Assert.False(Player.inputEnabled);
        Assert.True(Named("RaceIntroCamera").activeSelf);
        Assert.Equal("RaceFairyTheme", Music);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheBasementsCloseupPlaysItsVideoThrough()
    {
        LoadLaifu();

        // Prepare comes before play. The video must be playing within a second and the commands
        // must finish within four.
        Yarn("<<PrepareCloseup>>", "<<PlayCloseup>>");
        Assert.True(PlayUntil(() => Find<UnityEngine.Video.VideoPlayer>().isPlaying, 1), "the closeup did not play");
        Finish(4);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheCodePadRefusesAWrongCodeAndTheRightOneOpensTheMastermindDoorAndGoingInStartsTheRoomsCutscene()
    {
        // Entry 22 places Lumi at the corridors spawn with the corridor music, checked while
        // frames are still paced.
        Load<LaifuStageFunctions>(8, 22);
        Assert.Equal(Named("CorridorsSpawn").transform.position, Player.transform.position);
        Assert.Equal("CorridorsMusic", Music);
        Unpaced();

        // Lumi, standing by the door's pad (the physics engine's call as her interactor's trigger meets it), interacts.
        Land(Player, In<BoxCollider2D>("CorridorsFloor"));
        // The message makes the EnterCode collider the object her interactor is touching, so the
        // Interact tap opens the pad.
        EngineHost.SendMessage(Player.GetComponentInChildren<Interactor>().gameObject, "OnTriggerEnter2D", In<Collider2D>("EnterCode"));
        Tap("Interact");
        Assert.True(Named("Numpad").activeSelf);
        var input = Player.GetComponent<UnityEngine.InputSystem.PlayerInput>();
        // While the pad is open the player's input uses the UI action map; closing it must switch
        // back to Player.
        Assert.Equal("UI", input.currentActionMap.name);
        // A wrong code stays on the display and locks the keys for a second.
        var keys = In<UIButtonsMatrix>("Keys");
        // 3142 is a wrong code: it stays on the display and the key matrix is disabled.
        TypeOnPad("3142");
        Assert.Equal("3142", In<SuperTextMesh>("Display").text);
        Assert.False(keys.enabled);
        // Play steps just over the one-second lock.
        Play(1.05);
        Assert.True(keys.enabled);
        Assert.False(Variable("$mastermindRoomUnlocked").AsBool);
        Assert.DoesNotContain("AfterInsertingCorrectCodeToTheMastermindRoom", nodesStarted);
        // The right one sets its Yarn key, and a second later the pad closes and the door opens.
        TypeOnPad("<<<<3141");
        // The four '<' presses erase 3142 before 3141 is typed, and the right code sets the Yarn
        // key straight away.
        Assert.True(Variable("$mastermindRoomUnlocked").AsBool);
        Play(1.05);
        Assert.False(Named("Numpad").activeSelf);
        Assert.Equal("Player", input.currentActionMap.name);
        Assert.Contains("AfterInsertingCorrectCodeToTheMastermindRoom", nodesStarted);
        Assert.True(In<Animator>("MastermindDoor").GetCurrentAnimatorStateInfo(0).IsName("doorOpen"));
        Assert.False(Named("EnterCode").activeSelf);
        Assert.True(Named("EnterMastermindRoom").activeSelf);
        // Another 0.6 seconds later the corridor Laifu is fully opaque.
        Play(0.6);
        Assert.Equal(1f, Named("CorridorLaifu").GetComponentInChildren<SpriteRenderer>().color.a, 3);

        Yarn("<<EnterMastermindRoom>>");
        Assert.True(PlayUntil(() => nodesStarted.Contains("MastermindRoom_1"), 3), "the mastermind room's cutscene did not start");
        Assert.False(Named("Corridors").activeSelf);
        Assert.Equal(Named("MastermindArrival").transform.position, Player.transform.position);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheRoofsCaveLeadsIntoTheVillainsLairWhoseCutsceneEndsInTheCorridorsWithLaifuFree()
    {
        LoadLaifu();
        // Lumi is moved to the origin before the roof commands run.
        Player.transform.position = new Vector3(0, 0, 0);

        Yarn("<<RoofLaifuAppear>>", "<<DisigmaMinionAppear 0>>", "<<EnterVillainsLair>>");
        Assert.True(Named("RoofLaifu").activeSelf);
        Assert.True(PlayUntil(() => nodesStarted.Contains("VillainsRoom"), 15), "the villains' cutscene did not start");
        Assert.True(Named("DisigmaMinion0").activeSelf);
        Assert.False(Named("Roof").activeSelf);
        Assert.True(Named("VillainsLair").activeSelf);
        Assert.Equal(Named("LumiStart").transform.position, Player.transform.position);
        Assert.False(Player.inputEnabled);
        Assert.Equal("VillainsMusic", Music);

        Yarn("<<ReleaseLaifu>>", "<<VillainsDoorOpen>>", "<<VillainCutsceneEnd>>");
        Finish(3);
        Assert.False(Named("LairDoor").activeSelf);
        Assert.False(Named("VillainsLair").activeSelf);
        Assert.True(Named("Corridors").activeSelf);
        Assert.Equal(Named("CorridorsSpawn").transform.position, Player.transform.position);
        Assert.True(Player.inputEnabled);
        Assert.False(Player.rigidbody.isKinematic);
        Play(2);
        // Two seconds after the cutscene ends, Laifu sits at local y = 1 and the rope's parent is
        // not her.
        Assert.Equal(1f, Named("VillainsLaifu").transform.localPosition.y, 3);
        Assert.NotEqual(Named("VillainsLaifu").transform, Named("Rope").transform.parent);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheSilhouetteQuizTheThirdHeroFightAndTheWayOutToTheVortex()
    {
        LoadLaifu();

        // Silhouette 1 is shown black with question marks while silhouette 0 is hidden, and its
        // result turns it white.
        Yarn("<<ShowSillouete 1>>");
        Finish(1);
        Assert.True(Named("Silhouette1").activeSelf);
        Assert.False(Named("Silhouette0").activeSelf);
        Assert.Equal(Color.black, In<SpriteRenderer>("Silhouette1").color);
        Assert.True(Named("QuestionMarks").activeSelf);
        Yarn("<<GainPoint>>", "<<ShowSilloueteResult 1>>");
        Finish(1);
        Assert.Equal(Color.white, In<SpriteRenderer>("Silhouette1").color);
        // The third silhouette reveals the picture under it and fades itself out.
        Yarn("<<ShowSillouete 2>>", "<<ShowSilloueteResult 2>>");
        // For the third silhouette the result fades its own alpha to 0 and shows the picture
        // underneath in white.
        Finish(2);
        Assert.Equal(0f, In<SpriteRenderer>("Silhouette2").color.a, 3);
        Assert.Equal(Color.white, In<SpriteRenderer>("Reveal").color);

        bool started = false;
        In<HeroBossBattle>("Hero3Battle").onBattleStart.AddListener(() => started = true);
        // Input is switched off first, so the third fight's start can be seen to switch it back
        // on, with Lumi flipping to face her input direction.
        Player.inputEnabled = false;
        Yarn("<<StartHeroFight3>>");
        Assert.True(PlayUntil(() => started, 6), "the third hero fight did not start");
        Assert.True(Player.inputEnabled);
        Assert.True(Player.characterRenderer.flipXFromInputDirection);

        Yarn("<<YeledKafotShot>>", "<<MastermindRoomExit>>");
        Finish(2);
        Assert.False(Named("MastermindRoom").activeSelf);
        Assert.True(Named("Vortex").activeSelf);
        Assert.False(Named("YeledKafotCamera").activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheRaceCountsLapsToItsWinAndLossTalks()
    {
        // The Steam client is reported running before the load, and the race's achievement is
        // registered after it.
        Steamworks.SteamTestHooks.SetClientRunning(true);
        LoadLaifu();
        Steamworks.SteamTestHooks.AddAchievement("NoTimeToWaste", "No time to waste");
        Yarn("<<TransitionToRace>>");
        var race = In<LaifuStage_Race>("RaceRoom");
        Assert.True(PlayUntil(() => race.isRacing, 40), "the race did not start");
        GameObject line = Named("FinishLine");
        // Lumi's racing collider is the one on her race contestant child, not her movement
        // collider.
        Collider2D lumi = Player.GetComponentInChildren<RaceContestant>().GetComponent<Collider2D>(), fairy = In<Collider2D>("RaceFairy");
        // A racer's collider entering (or leaving) the finish line: the physics engine's call.
        void Cross(Collider2D racer, bool enter = true) => EngineHost.SendMessage(line, enter ? "OnTriggerEnter2D" : "OnTriggerExit2D", racer);
        // Between races this waits out the talk, then re-enters the race room through its portal
        // and waits for the count to start again.
        void RaceAgain()
        {
            Finish(1);
            In<RoomPortal>("ToRace").StartRoomTransition();
            Assert.True(PlayUntil(() => race.isRacing, 10), "the race did not start again");
        }

        // The fairy's three laps first: the first loss's talk, back by the lake.
        Cross(lumi);
        // After Lumi's single crossing her counter reads "1/ 3"; the fairy's three crossings then
        // end the race as a loss.
        for (int lap = 0; lap < 3; lap++) Cross(fairy);
        Assert.Equal("1/ 3", In<TMPro.TextMeshProUGUI>("LumiLaps").text);
        Assert.True(PlayUntil(() => nodesStarted.Contains("LoseRace_Once"), 3), "the loss's talk did not start");
        Assert.True(Named("Basement").activeSelf);

        // Again (straight to the count): crossing back over the line makes Lumi's three laps a cheat.
        RaceAgain();
        // An exit message with no entry before it is the backwards crossing.
        Cross(lumi, false);
        for (int lap = 0; lap < 3; lap++) Cross(lumi);
        Assert.True(PlayUntil(() => nodesStarted.Contains("WinRace_Cheated"), 3), "the cheat's talk did not start");

        // A fair win, Lumi having talked with her heart on the way; entering the line from its left is no lap.
        RaceAgain();
        Variables.SetValue("$talkedWithHeart", true);
        // The side Lumi stands on decides the count: entering from left of the line adds no
        // positive lap (0), and the three entries from the right win.
        Player.transform.position = line.transform.position + Vector3.left;
        Cross(lumi);
        Assert.Equal(0, race.playerPositiveLaps);
        Player.transform.position = line.transform.position + Vector3.right;
        for (int lap = 0; lap < 3; lap++) Cross(lumi);
        Assert.True(PlayUntil(() => nodesStarted.Contains("WinRace_1stAnd2ndTry"), 3), "the win's talk did not start");
        // A fair win unlocks the achievement, then Lumi goes to the lake spawn and the fairy to
        // her resting spot.
        Assert.True(new Steamworks.Data.Achievement("NoTimeToWaste").State);
        Assert.Equal(Named("LakeSpawn").transform.position, Player.transform.position);
        Assert.Equal(Named("FairyRests").transform.position, Named("RaceFairy").transform.position);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheCheatedRouteGoesFromTheMastermindRoomStraightIntoTheBossRoom()
    {
        LoadLaifu();

        Yarn("<<CheatedScenario_EnterBossRoom>>");
        Finish(3);

        Assert.False(Named("MastermindRoom").activeSelf);
        Assert.True(Named("BossScene").activeSelf);
        Assert.False(Named("VortexScene").activeSelf);
        // Lumi's despawner now holds the boss spawn as her spawn point.
        Assert.Equal(Named("BossSpawn").transform, Player.GetComponent<Despawner>().spawnPoint);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheVortexLeadsToTheBossRoomWhereTheLaifuBattleStartsAndSkippingItReachesTheTalkAfterTheFight()
    {
        LoadLaifu();

        Yarn("<<VortexEnter>>", "<<EnterLaifuToVortex>>", "<<LaifuBossRoomTransform>>");
        Assert.Equal(Named("VortexSpawn").transform.position, Player.transform.position);
        Assert.Equal("VortexMusic", Music);
        Finish(5);
        Assert.True(Named("BossScene").activeSelf);
        Assert.False(Named("VortexScene").activeSelf);
        Assert.Equal(Named("BossSpawn").transform.position, Player.transform.position);
        Assert.Equal(Named("BossSpawn").transform, Player.GetComponent<Despawner>().spawnPoint);

        Yarn("<<StartLaifuBattle>>");
        Assert.True(PlayUntil(() => nodesStarted.Contains("LaifuBossRoot"), 2), "the battle's talk did not start");
        // During the fight the runner talks through the battle's own box; after the skip it is the
        // story's router again.
        Assert.Same(In<LaifuBattleDialogueUI>("LaifuBattleBox"), Runner.dialogueUI);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(Player.inputEnabled);
        Assert.True(In<MonoState>("LaifuAI").isRunning);
        Assert.Equal("LaifuBossTheme", Music);

        // The battle start set the pause menu's skip to the entry after the fight.
        Find<PauseMenu>().SkipBossBattle();
        // The wait needs both the Laifu stage running and the post-fight talk started, after which
        // the current entry is 44.
        Assert.True(RunUntil(() => StageRunning<LaifuStageFunctions>() && nodesStarted.Contains("PostLaifuFight"), 10), "the skip did not reach the talk after the fight");
        Assert.Equal(44, StoryMode.currentStageData.entryIndex);
        Assert.True(Named("BossScene").activeSelf);
        Assert.IsType<YarnDialogueUIRouter>(Runner.dialogueUI);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheSentencesAttackSlidesTheWallSpikesInAndTheNextPhaseSnapsThemBack()
    {
        LoadLaifu();
        Yarn("<<VortexEnter>>", "<<EnterLaifuToVortex>>", "<<LaifuBossRoomTransform>>");
        Finish(5);
        Yarn("<<StartLaifuBattle>>");
        Assert.True(PlayUntil(() => nodesStarted.Contains("LaifuBossRoot"), 2), "the battle's talk did not start");
        Finish(1);
        var spikes = Named("WallSpikes");

        // Phase 0 starts the sentences attack. After 2.1 seconds the spikes have slid to local x =
        // -9.5 with their collider on.
        Yarn("<<SetPhase 0>>");
        Play(2.1);
        Assert.Equal(-9.5f, spikes.transform.localPosition.x, 3);
        Assert.True(spikes.GetComponent<Collider2D>().enabled);
        // Lumi touching them (the physics engine's call) is hit.
        EngineHost.SendMessage(spikes, "OnTriggerEnter2D", Player.GetComponentInChildren<PlayerHittable>().GetComponent<Collider2D>());
        // The touch starts Lumi's death sequence.
        Assert.True(Player.playerDeathSequence.isDying);

        Yarn("<<SetPhase 1>>");
        Assert.False(In<MonoState>("SentenceAttack").isRunning);
        // Phase 1 stops the attack and puts the spikes back at -11.5 at once, with no frames
        // stepped.
        Assert.Equal(-11.5f, spikes.transform.localPosition.x, 3);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// The index the battle box's callback chose, or null until it chooses.
    /// </summary>
    int? _chosen;

    /// <summary>What Yarn does with a node's options: hands their lines to the battle's box, whose callback picks one.</summary>
    void Offer(params string[] options)
    {
        // Each option's line id is built from this throwaway node's title and the option's index,
        // for example line:Options…-0.
        string node = "Options" + System.Guid.NewGuid().ToString("N");
        Runner.Add(YarnProgram.FromSource(node, $"title: {node}\n---\n{string.Join("\n", options)}\n==="));
        // Cleared before each offer, so a PlayUntil on it waits for this offer's answer and not an
        // earlier one.
        _chosen = null;
        var set = new Yarn.OptionSet { Options = options.Select((_, i) => new Yarn.OptionSet.Option { Line = new Yarn.Line($"line:{node}-{i}") }).ToArray() };
        In<LaifuBattleDialogueUI>("LaifuBattleBox").RunOptions(set, Runner, i => _chosen = i);
        Play(0.05);
    }

    /// <summary>Types on the code pad as the player would: the arrows to each key ('&lt;' deletes; right and down wrap around the 3 by 4 grid), then Proceed.</summary>
    static void TypeOnPad(string keys)
    {
        var matrix = In<UIButtonsMatrix>("Keys");
        foreach (char key in keys)
        {
            // Cells are numbered row by row on a grid three wide: digits 1 to 9 are cells 0 to 8,
            // '<' is cell 9 and '0' is cell 10. For example '4' is cell 3, so column 3 % 3 = 0 and
            // row 3 / 3 = 1.
            int cell = key == '<' ? 9 : key == '0' ? 10 : key - '1';
            while (matrix.index2D.x != cell % 3) Tap("MoveRight");
            while (matrix.index2D.y != cell / 3) Tap("MoveDown");
            // Proceed presses the key the matrix has selected.
            Tap("Proceed");
        }
    }

    /// <summary>
    /// The words are sorted by index, so words[0] is the first word listed after the sentence.
    /// </summary>
    static LaifuBoss_Word[] Words => Object.FindObjectsOfType<LaifuBoss_Word>().OrderBy(w => w.wordIndex).ToArray();

    /// <summary>The physics engine's call as the collector Lumi carries touches a word.</summary>
    static void Collect(LaifuBoss_Word word) =>
        EngineHost.SendMessage(Player.GetComponentInChildren<WordCollector>().gameObject, "OnTriggerEnter2D", word._collider);

    [Fact]
    public void TheLaifuBossWordsFillTheBlanksAndChooseTheHateRouteThroughItsPhasesIntoTheTalkAfterTheFight()
    {
        Steamworks.SteamTestHooks.SetClientRunning(true);
        // The star ability is set before the load because the gift phase throws the star.
        Load<LaifuStageFunctions>(8, 1, () => Variables.SetValue("$hasStarAbility", true));
        Unpaced();
        foreach (string id in new[] { "LaifuRouteHate", "CompletedChapter3", "LoveMaster" }) Steamworks.SteamTestHooks.AddAchievement(id, id);
        Yarn("<<VortexEnter>>", "<<EnterLaifuToVortex>>", "<<LaifuBossRoomTransform>>");
        Finish(5);
        Yarn("<<StartLaifuBattle>>");
        Assert.True(PlayUntil(() => nodesStarted.Contains("LaifuBossRoot"), 2), "the battle's talk did not start");
        Finish(1);
        var box = In<LaifuBattleDialogueUI>("LaifuBattleBox");
        var floor = In<BoxCollider2D>("BossFloor");
        // Lumi is landed on the boss floor, since the chosen option is only handed back while she
        // stands on it.
        Land(Player, floor);

        // A line's blanks and words: the words appear in the phase's slots, a locked one as "???" out of reach.
        Yarn("<<SetPhase 0>>", "I ___ you, I ___ you|love|hate|adore|hug");
        Play(0.5);
        // Each blank is shown in brackets inside the pink colour tag.
        Assert.Equal("I <c=#FF00A5>[___]</c> you, I <c=#FF00A5>[___]</c> you", box.mainText.text);
        // The words after the '|' take the phase's slots in order; the fourth shows as ??? with
        // its collider off.
        var words = Words;
        Assert.Equal(new[] { "love", "hate", "adore", "???" }, words.Select(w => w.textMesh.text));
        Assert.False(words[3]._collider.enabled);
        Assert.True(In<MonoState>("SentenceAttack").isRunning);
        // Collecting love and then hate must pick index 0, "1 + 2".
        Offer("1 + 2", "2 + 1", "0");
        Collect(words[0]);
        Play(0.3);
        Assert.Contains("<c=#FF00A5>love</c>", box.mainText.text);
        Collect(words[1]);
        // The second word fills the last blank, which stops the attack.
        Assert.False(In<MonoState>("SentenceAttack").isRunning);
        // The words chosen pick the option that lists them, once Lumi stands on the floor.
        Assert.True(PlayUntil(() => _chosen != null, 4));
        Assert.Equal(0, _chosen);
        // Every word is removed once an option has been chosen.
        Assert.Empty(Words);
        // Words no option lists pick the wrong option.
        Yarn("___ and ___|love|hate");
        Play(0.5);
        Offer("1 + 2", "0");
        words = Words;
        // Hate is collected before love, which the first option does not list in that order, so
        // index 1, "0", is chosen.
        Collect(words[1]);
        Collect(words[0]);
        Assert.True(PlayUntil(() => _chosen != null, 4));
        Assert.Equal(1, _chosen);

        // <<WrongAnswer Retry>> runs the WrongAnswer talk, whose attack sweeps hearts across the room, then the node named.
        Runner.Add(YarnProgram.FromSource("Retry", "title: Retry\n---\n<<SetPhase 1>>\n==="));
        // The Retry node added just before, which moves the fight to phase 1, is the node named
        // after WrongAnswer.
        Yarn("<<WrongAnswer Retry>>");
        Assert.Contains("WrongAnswer", nodesStarted);
        Finish(1);
        // The WrongAnswer talk's command: the attack holds the talk until it has run.
        Yarn("<<StartWrongAnswerPhase>>");
        Assert.True(PlayUntil(() => In<MonoState>("Sweep").isRunning, 1));
        Assert.True(Runner.IsDialogueRunning);
        Assert.True(PlayUntil(() => nodesStarted.Contains("Retry"), 5), "the fight did not go back to its node");
        // Sprites named FallingHeart are left from the sweep, and Retry's phase 1 has started the
        // gifts attack.
        Assert.Contains(Object.FindObjectsOfType<SpriteRenderer>(), r => r.name.StartsWith("FallingHeart"));
        Assert.True(In<MonoState>("GiftsAttack").isRunning);

        // The gifts: the one Lumi touches is chosen (its talk follows), the others go; its attack ends at the second big heart struck.
        Yarn("<<ShowGifts>>");
        Play(0.5);
        // The plushie is at full scale before Lumi's touch.
        Assert.Equal(Vector3.one, Named("Plushie").transform.localScale);
        EngineHost.SendMessage(Named("Plushie"), "OnTriggerEnter2D", Player.GetComponentInChildren<PlayerHittable>().GetComponent<Collider2D>());
        Assert.Contains("PlushieGift", nodesStarted);
        Finish(1);
        Yarn("<<GiftAttack 1>>", "<<PlushieSelfDestruct>>");
        Assert.True(In<MonoState>("GiftHearts").isRunning);
        // Striking the first big heart starts its own AI; the second ends the attack, after which
        // the plushie is gone.
        ThrowStarThrough(Named("BigHeartHolder0").GetComponentInChildren<Collider2D>());
        Assert.True(In<MonoState>("BigHeartAI0").isRunning);
        ThrowStarThrough(Named("BigHeartHolder1").GetComponentInChildren<Collider2D>());
        Finish(1);
        Assert.DoesNotContain(Object.FindObjectsOfType<LaifuBoss_Gift>(), g => g.name == "Plushie");

        // The admirer comes in, turns into a heart and follows Lumi.
        Yarn("<<SetPhase 2>>", "<<AdmirerEnter>>", "<<AdmirerTransform>>", "<<ToggleLoveConfessionPhaseRunning true>>");
        Finish(2);
        Assert.True(Named("Confession").activeSelf);
        // The admirer stops at the AdmirerRight mark, and its heart follows the parent of Lumi's
        // sprite until the phase is toggled off.
        Assert.Equal(Named("AdmirerRight").transform.position.x, Named("Admirer").transform.position.x, 3);
        Assert.True(In<FollowTarget>("AdmirerHeart").isFollowing);
        Assert.Same(Player.spriteRenderer.transform.parent, In<FollowTarget>("AdmirerHeart").targetToFollow);
        Yarn("<<ToggleLoveConfessionPhaseRunning false>>");
        Assert.False(In<FollowTarget>("AdmirerHeart").isFollowing);

        // The hate route: every phase from here runs its hard attack, and the route pays its achievements, the master's too.
        Yarn("<<SetRouteTo Hate>>", "<<ShowRouteUnlockedText>>", "<<SetPhase 3>>", "<<LockerAppear>>", "<<DoorOpen>>", "<<StartPhaseAttack>>", "<<LettersFlood>>");
        // In phase 3 on the hate route the letters open with their hard attack, and by then the
        // route text shows and both achievements are unlocked.
        Assert.True(PlayUntil(() => In<MonoState>("LettersOpeningHard").isRunning, 3));
        Assert.Equal("Hate route unlocked", In<SuperTextMesh>("RouteText").text);
        Assert.True(new Steamworks.Data.Achievement("LoveMaster").State);
        Assert.True(new Steamworks.Data.Achievement("CompletedChapter3").State);
        // The sea of letters rises over the floor, which goes; Lumi rides it.
        Assert.True(PlayUntil(() => !Player.inputEnabled, 4));
        // Lumi is run to the centre with input off and gets her movement back there.
        Assert.True(PlayUntil(() => Player.characterMovementController.enabled, 2), "Lumi was not run to the centre");
        // She is landed on the sea so that she rides it up to SeaTop as the floor goes away.
        Land(Player, In<BoxCollider2D>("SeaOfLetters"));
        Finish(4);
        Assert.Equal(Named("SeaTop").transform.position.y, Named("SeaOfLetters").transform.position.y, 3);
        Assert.False(Named("Floor").activeSelf);
        Assert.True(Player.inputEnabled);
        Yarn("<<PreFinishLoveLettersPhase>>", "<<FinishLoveLettersPhase>>");
        Assert.True(PlayUntil(() => Named("Floor").activeSelf, 1));
        // She is landed again on the restored floor before the fight's end runs.
        Land(Player, floor);
        // The fight's end runs Lumi to her mark, gives the dialogue back to the story's box and starts the talk after it.
        Assert.True(PlayUntil(() => nodesStarted.Contains("PostLaifuFight"), 12), "the talk after the fight did not start");
        // At the end the sea is back at local y = -13.75 and Lumi stands at her mark, x = 25.2.
        Assert.Equal(-13.75f, Named("SeaOfLetters").transform.localPosition.y, 3);
        Assert.Equal(25.2f, Player.transform.position.x, 3);
        Assert.IsType<YarnDialogueUIRouter>(Runner.dialogueUI);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AnOptionMatchesOnlyTheWordsItListsInOrder()
    {
        // With wordIndices 2 then 1, collected words match when they begin with those two in that
        // order: extra words after them still match, the reverse does not, and an option that
        // lists no words matches anything.
        var option = new LaifuBossBattle.OptionData { wordIndices = new List<int> { 2, 1 } };
        Assert.True(option.Validate(new List<int> { 2, 1 }));
        Assert.True(option.Validate(new List<int> { 2, 1, 3 }));
        Assert.False(option.Validate(new List<int> { 1, 2 }));
        Assert.True(new LaifuBossBattle.OptionData().Validate(new List<int> { 3 }));
    }

    [Fact]
    public void TheBossResetStartsTheTalkBeforeTheFightAndTheWorldAboveIsStageNine()
    {
        StandInForStage("Truth");
        // Entry 27, the boss reset, starts the talk before the fight as soon as the stage loads.
        LoadLaifu(27);
        Assert.Contains("PreLaifuFight_2", nodesStarted);
        Finish(1);

        // Entering the world above loads stage 9 at entry 0 and writes both to the save.
        Yarn("<<EveryoneLeaves>>", "<<EnterTheWorldAbove>>");

        Assert.True(RunUntil(NextStageRunning, 10), "stage 9 did not load");
        Assert.Equal(9, StoryMode.currentStageData.stageIndex);
        Assert.Equal(9, (int)SavedGame()["stageIndex"]);
        Assert.Equal(0, (int)SavedGame()["entryIndex"]);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheEscapeRoomsPortalStartsItAndItsExitPaysTheTreasureAndReturns()
    {
        LoadLaifu();

        // The portal's transition is started directly, without Lumi walking into it.
        In<RoomPortal>("ToEscapeRoom").StartRoomTransition();
        Assert.True(PlayUntil(() => nodesStarted.Contains("EscapeRoom_1"), 2), "the escape room did not start");
        Assert.False(Named("TreasureAndStore").activeSelf);
        Assert.True(Player.rigidbody.isKinematic);
        Assert.False(Player.inputEnabled);
        // The escape room locks the cursor and turns the main camera off; the exit brings both
        // back.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Named("Main Camera").activeSelf);

        // The game: Lumi looks about (the mouse turns her first-person body) and clicks the button her pointer is on; each
        // button's first click gives it the next set of sounds.
        Yarn("<<StartEscapeRoomGameplay>>");
        Finish(2);
        Assert.True(Named("Crosshair").activeSelf);
        Assert.False(In<CinemachineBrain>("FirstPersonCamera").enabled);
        Play(0.1);
        EscapeRoomButton ahead = In<EscapeRoomButton>("ButtonAhead"), right = In<EscapeRoomButton>("ButtonRight");
        // A button counts as lit when its renderer's shared material is the one in its
        // activatedMaterial field.
        bool Lit(EscapeRoomButton button) => button.GetComponent<MeshRenderer>().sharedMaterial == (Material)button.Get("activatedMaterial");
        Assert.True(Lit(ahead));
        // The first click on the button ahead gives it its first set of sounds, starting with
        // AheadBeep.
        Tap("LeftClick");
        Assert.Equal("AheadBeep", ahead.sounds[0].name);
        var look = Player.GetComponent<UnityEngine.InputSystem.PlayerInput>().actions.FindAction("LookAround");
        // A rightward look is held until the right button lights, then released to zero, after
        // which the button ahead is no longer lit.
        look.Trigger(new Vector2(10f, 0f));
        Assert.True(PlayUntil(() => Lit(right), 3), "turning right did not point at the right button");
        look.Trigger(Vector2.zero);
        Assert.False(Lit(ahead));
        Tap("LeftClick");
        Assert.Equal("RightBeep", right.sounds[0].name);
        // The weight set on the plate (the physics engine's call) lifts the bars off the door.
        EngineHost.SendMessage(Named("WeightPlate"), "OnCollisionEnter2D", new Collision2D { collider = In<Collider2D>("Weight") });
        // The weight on the plate removes the bars from the door.
        Assert.False(Named("DoorBars").activeSelf);
        // Escape is the way out: the win, then the escape's talk.
        ((UnityEngine.InputSystem.InputAction)In<LaifuStage_EscapeRoom>("EscapeRoom").Get("togglePauseMenuAction")).Trigger(1f);
        // Escape is read from the escape room's own pause action, which is triggered directly.
        Play(0.1);
        Assert.True(Named("Win").activeSelf);
        Assert.False(Named("Crosshair").activeSelf);
        Assert.True(PlayUntil(() => nodesStarted.Contains("EscapeRoom_Escape"), 4), "the escape's talk did not start");
        Finish(1);

        Yarn("<<GrantExactAmountOfMoney>>", "<<CalculateScorePointsNeeded>>", "<<EscapeRoomExit>>");
        Finish(3);
        // The exact grant makes the score 20000, so 0 more points are needed, and the room counts
        // as beaten once.
        Assert.Equal(20000, Find<ScoreService>().score);
        Assert.Equal(0, Variable("$scorePointsNeededForTreasure").AsNumber);
        Assert.Equal(1, Variable("$escapeRoomBeaten").AsNumber);
        Play(1.5);
        // After 1.5 seconds the treasure room is back and the escape room gone.
        Assert.True(Named("TreasureAndStore").activeSelf);
        Assert.False(Named("EscapeRoom").activeSelf);
        Assert.True(Named("Main Camera").activeSelf);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Empty(EngineHost.errors);
    }
}

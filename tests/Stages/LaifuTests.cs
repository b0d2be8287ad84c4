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

    static T In<T>(string name) where T : Component => Named(name).GetComponent<T>();

    static Yarn.Value Variable(string name) => Runner.variableStorage.GetValue(name);

    static string Music => Find<AudioManager>().currentMusic?.name;

    LaifuStageFunctions LoadLaifu(int entryIndex = 1)
    {
        var functions = Load<LaifuStageFunctions>(8, entryIndex);
        Unpaced();
        return functions;
    }

    static void Finish(double seconds)
    {
        Assert.True(PlayUntil(() => !Runner.IsDialogueRunning, seconds), "the commands did not finish");
    }

    [Fact]
    public void TheStageStartsInTheClassroomWhereLumiGetsUpAndTheSurpriseCreditsRoll()
    {
        Load<LaifuStageFunctions>(8, 0);
        Assert.True(RunUntil(() => nodesStarted.Contains("IntroClassroom"), 2), "the classroom talk did not start");
        Unpaced();

        Yarn("<<IntroRoomStart>>");
        Assert.True(Player.rigidbody.isKinematic);
        Finish(10);
        Assert.Equal("standSerious", Player.characterRenderer.idleAnimationName);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(Player.characterMovementController.enabled);

        var dialogueBox = Find<YarnDialogueUIRouter>().currentDialogueUI.GetComponent<CanvasGroup>();
        dialogueBox.alpha = 1f;
        Yarn("<<ThankYouForPlaying>>");
        Assert.True(Named("Credits").activeSelf);
        Play(1);
        Assert.Equal(0f, dialogueBox.alpha);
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
        float blend = brain.m_DefaultBlend.m_Time;
        var orchestraHit = In<PlaySoundMonoCommand>("OrchestraHit");

        Yarn("<<ShinobiZoom>>");
        Assert.True(Named("ShinobiCamera").activeSelf);
        Assert.Equal(0f, brain.m_DefaultBlend.m_Time);
        Assert.Equal(2f, Camera.main.orthographicSize);
        Assert.False(Camera.main.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().enabled);
        Assert.Equal(1f, ((AudioManager.Channel)orchestraHit.Get("_channel")).audioSource.pitch, 3);

        Yarn("<<ClassroomCamera>>");
        Assert.False(Named("ShinobiCamera").activeSelf);
        Assert.Equal(5f, Camera.main.orthographicSize);
        Assert.Equal(0f, brain.m_DefaultBlend.m_Time);
        Play(0.05);
        Assert.Equal(blend, brain.m_DefaultBlend.m_Time);

        // Each zoom's hit plays a step higher.
        Yarn("<<ShinobiZoom>>");
        Assert.Equal(1.1f, ((AudioManager.Channel)orchestraHit.Get("_channel")).audioSource.pitch, 3);
    }

    [Fact]
    public void TheTreasureFlashbackTheShopAndTheDoorPasswordWhichSavesItsEntry()
    {
        LoadLaifu();
        Vector3 start = Player.transform.position = new Vector3(12, 0, 0);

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
        Assert.Equal(22, (int)SavedGame()["entryIndex"]);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ThePasswordSavesItsEntryOnlyOverAnEarlierOne()
    {
        LoadLaifu(27);
        Finish(1);

        In<LaifuStage_ShopAnimationEvents>("ShopAnimationEvents").OnBootyHitCompooter();
        Yarn("<<DisplayMastermindDoorPassword>>");

        Assert.Equal(27, (int)SavedGame()["entryIndex"]);
        Assert.Equal(27, StoryMode.currentStageData.entryIndex);
    }

    [Fact]
    public void TheHeartPowerGrantsTheStarAndTheFirstHeroFightOpensTheVillageWhenTheHeroFaints()
    {
        LoadLaifu();
        Assert.False(Variable("$hasStarAbility").AsBool);

        Yarn("<<LumiAwakensHeartPower>>");
        Play(3);
        Assert.True(Named("Blackner").activeSelf);
        Assert.False(Player.hasStarAbility);
        Finish(6);
        Assert.True(Player.hasStarAbility);
        Assert.True(Variable("$hasStarAbility").AsBool);
        Assert.False(Named("Blackner").activeSelf);

        bool started = false;
        In<HeroBossBattle>("Hero1Battle").onBattleStart.AddListener(() => started = true);
        Yarn("<<StartHero1Battle>>");
        Assert.True(PlayUntil(() => started, 6), "the hero fight did not start");
        Assert.Equal(20, Named("Hero1BattleHealth").GetComponentInChildren<UnityEngine.UI.VerticalLayoutGroup>().transform.childCount);
        Assert.True(In<MonoState>("Hero1BattleAI").isRunning);
        Assert.Equal("ReinboTheme", Music);

        var village = In<Tilemap>("Village");
        Yarn("<<HeroFaints>>");
        Assert.False(Named("HeroFightCamera").activeSelf);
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
        Yarn("<<Hero2Enter>>", "<<Hero2FriendsEnter 0>>", "<<Hero2BossStart>>");
        Finish(3);
        Assert.True(Named("Hero2").activeSelf);
        Assert.Equal(Named("TopOfWater").transform.position.y, Named("AiChan2").transform.position.y, 3);
        Assert.True(Named("Hero2BossCamera").activeSelf);
        Assert.True(PlayUntil(() => started, 6), "the second hero fight did not start");
        Assert.True(In<MonoState>("Hero2BattleAI").isRunning);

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
    public void TheCodeOpensTheMastermindDoorAndGoingInStartsTheRoomsCutscene()
    {
        Load<LaifuStageFunctions>(8, 22);
        var corridors = In<LaifuStage_Corridors>("Corridors");
        Assert.Equal(Named("CorridorsSpawn").transform.position, Player.transform.position);
        Assert.Equal("CorridorsMusic", Music);
        Unpaced();

        // What the code pad does on the right code.
        corridors.UnlockmastermindRoom();
        Assert.Contains("AfterInsertingCorrectCodeToTheMastermindRoom", nodesStarted);
        Assert.True(In<Animator>("MastermindDoor").GetCurrentAnimatorStateInfo(0).IsName("doorOpen"));
        Assert.False(Named("EnterCode").activeSelf);
        Assert.True(Named("EnterMastermindRoom").activeSelf);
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
        Assert.Equal(1f, Named("VillainsLaifu").transform.localPosition.y, 3);
        Assert.NotEqual(Named("VillainsLaifu").transform, Named("Rope").transform.parent);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheSilhouetteQuizTheThirdHeroFightAndTheWayOutToTheVortex()
    {
        LoadLaifu();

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
        Finish(2);
        Assert.Equal(0f, In<SpriteRenderer>("Silhouette2").color.a, 3);
        Assert.Equal(Color.white, In<SpriteRenderer>("Reveal").color);

        bool started = false;
        In<HeroBossBattle>("Hero3Battle").onBattleStart.AddListener(() => started = true);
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
    public void TheCheatedRouteGoesFromTheMastermindRoomStraightIntoTheBossRoom()
    {
        LoadLaifu();

        Yarn("<<CheatedScenario_EnterBossRoom>>");
        Finish(3);

        Assert.False(Named("MastermindRoom").activeSelf);
        Assert.True(Named("BossScene").activeSelf);
        Assert.False(Named("VortexScene").activeSelf);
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
        Assert.Same(In<LaifuBattleDialogueUI>("LaifuBattleBox"), Runner.dialogueUI);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(Player.inputEnabled);
        Assert.True(In<MonoState>("LaifuAI").isRunning);
        Assert.Equal("LaifuBossTheme", Music);

        // The battle start set the pause menu's skip to the entry after the fight.
        Find<PauseMenu>().SkipBossBattle();
        Assert.True(RunUntil(() => StageRunning<LaifuStageFunctions>() && nodesStarted.Contains("PostLaifuFight"), 10), "the skip did not reach the talk after the fight");
        Assert.Equal(44, StoryMode.currentStageData.entryIndex);
        Assert.True(Named("BossScene").activeSelf);
        Assert.IsType<YarnDialogueUIRouter>(Runner.dialogueUI);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheBossResetStartsTheTalkBeforeTheFightAndTheWorldAboveIsStageNine()
    {
        StandInForStage("Truth");
        LoadLaifu(27);
        Assert.Contains("PreLaifuFight_2", nodesStarted);
        Finish(1);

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

        In<RoomPortal>("ToEscapeRoom").StartRoomTransition();
        Assert.True(PlayUntil(() => nodesStarted.Contains("EscapeRoom_1"), 2), "the escape room did not start");
        Assert.False(Named("TreasureAndStore").activeSelf);
        Assert.True(Player.rigidbody.isKinematic);
        Assert.False(Player.inputEnabled);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        Yarn("<<GrantExactAmountOfMoney>>", "<<CalculateScorePointsNeeded>>", "<<EscapeRoomExit>>");
        Finish(3);
        Assert.Equal(20000, Find<ScoreService>().score);
        Assert.Equal(0, Variable("$scorePointsNeededForTreasure").AsNumber);
        Assert.Equal(1, Variable("$escapeRoomBeaten").AsNumber);
        Play(1.5);
        Assert.True(Named("TreasureAndStore").activeSelf);
        Assert.False(Named("EscapeRoom").activeSelf);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Empty(EngineHost.errors);
    }
}

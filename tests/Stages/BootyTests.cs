using System.Collections.Generic;
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>Stage 5, Booty: the first memory, the fall into Booty's rooms, paying Booty, the battle start, the climb, the exit.</summary>
public class BootyTests : StageTestBase
{
    public BootyTests(HelperProgramsFixture helpers) : base(helpers) { }

    static TextMeshPro ScoreText => (TextMeshPro)Find<BootyDialogueEvents>().Get("scoreText");

    static int Score => Find<ScoreService>().score;

    void LoadWithScore(int score) => Load<BootyDialogueEvents>(5, 1, () =>
    {
        Find<SaveManager>().currentGameSave.score = score;
        Find<SaveManager>().SaveGame();
    });

    [Fact]
    public void TheStageStartsTheFirstMemoryWithLumiAsAChild()
    {
        Load<BootyDialogueEvents>(5, 0);
        Assert.True(RunUntil(() => nodesStarted.Contains("LumiOfelia1st"), 2), "the memory's dialogue did not start");
        Assert.Equal("YoungLumi", Player.animationSystem.animator.runtimeAnimatorController.name);
        Assert.Equal("YoungLumiClownNose", Player.animationSystem.spriteRenderers[1].GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.True(Player.rigidbody.isKinematic);

        // The memory's own commands are the ones its dialogue runs.
        Yarn("<<TransitionToLumiRoom1>>", "<<LumiWakeUp>>");
        Assert.True(RunUntil(() => !Runner.IsDialogueRunning, 7), "the first room did not open");
        Assert.True(Named("LumiRoom").activeSelf);
        Assert.Equal(Named("AboveBed").transform.position, Player.transform.position);
        Assert.Equal("wake up", Player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void FinishingTheMemoryGivesLumiBackHerLookAndStartsTheTalkInTheVortex()
    {
        Load<BootyDialogueEvents>(5, 0);
        RunUntil(() => nodesStarted.Contains("LumiOfelia1st"), 2);
        Unpaced();

        var youngLumi = (RuntimeAnimatorController)Named("LumiOfelia1stCutscene").GetComponent<LumiOfelia1stCutscene>().Get("_youngLumiAnimator");
        Assert.Same(youngLumi, Player.animationSystem.animator.runtimeAnimatorController);

        Yarn("<<FinishLumiOfeliaCutscene>>");

        Assert.True(RunUntil(() => !Named("LumiOfelia1stCutscene").activeSelf, 10), "the memory did not end");
        Assert.NotSame(youngLumi, Player.animationSystem.animator.runtimeAnimatorController);
        Assert.NotEmpty(Player.animationSystem.GetCurrentAnimationReferences());
        Assert.True(Named("VortexScene").activeSelf);
        Assert.Equal(new Vector3(0, -5.618f, 0), Player.transform.position);
        Assert.False(Player.inputEnabled);
        Assert.DoesNotContain("PostLumiOfelia", nodesStarted);
        Assert.True(RunUntil(() => nodesStarted.Contains("PostLumiOfelia"), 4), "the talk after the memory did not start");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheFloorBreaksAndLumiGetsUpInBootysFirstRoom()
    {
        Load<BootyDialogueEvents>(5, 1);
        Named("VortexScene").SetActive(true);
        PlayerInputController player = Player;
        Unpaced();

        Yarn("<<FloorRumble>>");
        Assert.True(Named("Crack").activeSelf);
        Yarn("<<FloorBreaks>>");
        Assert.False(Named("Crack").activeSelf);
        Assert.True(Named("CrackGradient").activeSelf);
        Assert.Equal(Named("FallProxy").transform, player.transform.parent);
        Assert.True(player.rigidbody.isKinematic);

        Yarn("<<AfterFloorBreak>>");
        Assert.True(Named("Room1").activeSelf);
        Assert.False(Named("VortexScene").activeSelf);
        Assert.Null(Player.transform.parent);
        Assert.Equal(Named("Room1Floor").transform.position, Player.transform.position);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(RunUntil(() => nodesStarted.Contains("BootyRoom1"), 10), "the first room's talk did not start");
        Assert.True(Player.enabled);
        Assert.True(Player.characterMovementController.enabled);
        Assert.Equal("standSerious", Player.characterRenderer.idleAnimationName);
        Assert.False(Player.inputEnabled);

        Yarn("<<Room1DialogueEnd>>");
        Assert.True(Player.inputEnabled);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LeavingTheFirstRoomFadesIntoTheSecondAndStartsItsTalk()
    {
        var events = Load<BootyDialogueEvents>(5, 1);
        Named("Room1").SetActive(true);

        events.TransitionToRoom2(Player.GetComponent<Collider2D>());

        Assert.True(RunUntil(() => Named("Room2").activeSelf, 2), "the second room did not open");
        Assert.False(Named("Room1").activeSelf);
        Assert.Equal(new Vector3(0, -5.620001f, 0), Player.transform.position);
        Assert.DoesNotContain("BootyRoom2", nodesStarted);
        Assert.True(RunUntil(() => nodesStarted.Contains("BootyRoom2"), 3), "the second room's talk did not start");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AnEmptyPocketIsGivenFiveThousandToPayBootyWithAndPayingCountsItDown()
    {
        LoadWithScore(0);
        Assert.Equal(5000, Score);
        Assert.Equal("5000", ScoreText.text);

        Yarn("<<PayMoneyToBooty 20%>>");
        RunFor(0.5);
        int shown = int.Parse(ScoreText.text);
        Assert.InRange(shown, 4001, 4999);
        Assert.Equal(5000, Score);
        RunFor(0.7);
        Assert.Equal("4000", ScoreText.text);
        Assert.Equal(4000, Score);

        // A flat payment larger than the score leaves it overdrawn; the stage starts again with 5000.
        Yarn("<<PayMoneyToBooty 6000>>");
        RunFor(1.2);
        Assert.Equal(-2000, Score);
        StoryMode.ResetStage();
        Assert.True(RunUntil(() => StageRunning<BootyDialogueEvents>() && Score == 5000, 10), "the overdrawn score was not reset");
        Assert.Equal("5000", ScoreText.text);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AScoreBroughtIntoTheStageIsKeptAndAPercentIsTakenFromIt()
    {
        LoadWithScore(7333);
        Assert.Equal("7333", ScoreText.text);

        Yarn("<<PayMoneyToBooty 10%>>");
        RunFor(1.2);
        // Ten percent of 7333, truncated once: 733.
        Assert.Equal(6600, Score);
    }

    [Fact]
    public void TheBossEntranceLeadsToThePreBattleTalkAndSkippingTheStartedBattleReloadsAtTheClimb()
    {
        Load<BootyDialogueEvents>(5, 1);
        Named("Room2").SetActive(true);
        Unpaced();

        var bootySprite = Named("BootyBoss").GetComponent<SpriteRenderer>();
        Color colour = bootySprite.color;
        Yarn("<<SummonShurikens>>", "<<StartBootyBattle>>");
        // Booty rises in silhouette and has his colours back once he is up.
        Play(1);
        Assert.Equal(Color.black, bootySprite.color);
        Assert.True(RunUntil(() => nodesStarted.Contains("BootyPreBattle"), 40), "the pre-battle talk did not start");
        Assert.Equal(colour, bootySprite.color);
        Assert.True(Named("BossWorld").activeSelf);
        Assert.False(Named("Prebooty").activeSelf);

        Yarn("<<StartBattleNow>>");
        Assert.True(Player.inputEnabled);
        Assert.True(Named("BootyAI").GetComponent<MonoState>().isRunning);
        Assert.True(Named("Face0").activeSelf);
        // The faces change every five seconds.
        Play(5.1);
        Assert.True(Named("Face1").activeSelf && !Named("Face0").activeSelf);

        // The battle start set the pause menu's skip to the climb's entry.
        Find<PauseMenu>().SkipBossBattle();
        Assert.True(RunUntil(() => StageRunning<BootyDialogueEvents>() && Named("VerticalPhase").activeSelf, 10), "the climb did not start");
        Assert.Equal(7, StoryMode.currentStageData.entryIndex);
        Assert.False(StoryMode.currentStage.isEligibleForMasterAchievement);
        Transform background = Named("VerticalBackground").transform;
        Assert.Equal(Camera.main.transform, background.parent);
        Assert.Equal(new Vector3(0, 0, 30), background.localPosition);
        float bootyY = Named("BootyBoss").transform.position.y;
        RunFor(3);
        Assert.True(Named("BootyBoss").transform.position.y > bootyY + 1, "Booty does not rise");
        Assert.NotEmpty(Object.FindObjectsOfType<BootyVerticalPhaseFloor>());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AResetReloadsAtTheSessionEntryWithoutSavingItAndASkipGoesOneEntryOnButNotPastTheLast()
    {
        var entriesStarted = new List<string>();
        System.Action<string, string, LogType> onLog = (text, _, _) => { if (text.StartsWith("Analytics event: Booty_")) entriesStarted.Add(text.Substring(17)); };
        Application.logMessageReceived += onLog;
        try
        {
            Load<BootyDialogueEvents>(5, 1);
            StoryMode.SetStageEntryForCurrentStageData(2, isSessionIndex: true);
            StoryMode.ResetStage();
            Assert.True(RunUntil(() => entriesStarted.Count == 2 && StageRunning<BootyDialogueEvents>(), 10), "the reset did not reload");
            Assert.Equal((1, 1), (StoryMode.currentStageData.entryIndex, (int)SavedGame()["entryIndex"]));

            StoryMode.SkipCurrentPhase();
            Assert.True(RunUntil(() => entriesStarted.Count == 3 && StageRunning<BootyDialogueEvents>(), 10), "the skip did not reload");
            Assert.Equal(new[] { "Booty_1", "Booty_2", "Booty_3" }, entriesStarted);

            // At the last of the stage's eight entries there is no phase to skip to.
            Stage stage = StoryMode.currentStage;
            StoryMode.currentStageData.sessionEntryIndex = 7;
            StoryMode.SkipCurrentPhase();
            RunFor(0.5);
            Assert.Same(stage, StoryMode.currentStage);
            Assert.Equal(3, entriesStarted.Count);
        }
        finally
        {
            Application.logMessageReceived -= onLog;
        }
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ResettingTheBossReloadsAtThePreBattleTalk()
    {
        Load<BootyDialogueEvents>(5, 7);
        Find<BootyDialogueEvents>().OnBossFightBegins();

        Find<PauseMenu>().ResetBossBattle();

        Assert.True(RunUntil(() => StageRunning<BootyDialogueEvents>() && nodesStarted.Contains("BootyPreBattle"), 10), "the reset did not reach the pre-battle talk");
        Assert.Equal(4, StoryMode.currentStageData.entryIndex);
        Assert.True(Named("BossWorld").activeSelf);
        Assert.False(Named("VerticalPhase").activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void BootyDrivesOffInHisCarAndTheScreenFadesIntoDesktopThree()
    {
        StandInForStage("Desktop 3");
        Load<BootyDialogueEvents>(5, 1);
        Named("Room2").SetActive(true);
        Unpaced();

        GameObject car = Named("Car");
        Yarn("<<TurnOnPimp>>", "<<TurnOnCar>>");
        Assert.True(Named("PimpSuit").activeSelf);
        Assert.True(car.activeSelf);
        Yarn("<<DriveCarOut>>");
        Assert.Null(car.transform.parent);
        Assert.True(car.GetComponent<Animator>().enabled);

        Yarn("<<PlayWindLoop>>", "<<TurnOnDemoEndscreen>>");
        Play(3.5);
        Assert.True(StageRunning<BootyDialogueEvents>());
        Assert.True(RunUntil(NextStageRunning, 10), "Desktop 3 did not load");
        Assert.Equal(6, StoryMode.currentStageData.stageIndex);
        Assert.Equal(0, StoryMode.currentStageData.entryIndex);
        Assert.Equal(6, (int)SavedGame()["stageIndex"]);
        Assert.Empty(EngineHost.errors);
    }
}

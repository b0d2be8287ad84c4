/*
 * Runs stage 4, the idle-game chapter, through the same load path the game uses. The player's
 * save, and where needed the idle game's own encrypted save, are prepared on the main menu before
 * the stage loads. Tests drive the chapter by running throwaway Yarn nodes of its commands, then
 * wait with RunUntil or unpaced Skip on a Yarn variable the node sets last, or on the runner's
 * current node. Outcomes are read from the Yarn variables the chapter fills, the save on disk, the
 * files in Downloads and streaming assets, and the list of helper processes started for the test.
 */
using System;
using System.IO;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

/// <summary>
/// Stage 4, the idle-game chapter: its start and entry points, the save repairs, the idle game's stage, the idle
/// game's sessions and stages through the chapter's commands, file 3, Lumi's website, the dog and its memory.
/// </summary>
public class IdleChapterTests : DesktopStageTestBase
{
    public IdleChapterTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Both the generated page and the source template it is written from live in this folder, and
    /// the two website tests rewrite both files.
    /// </summary>
    static string WebsiteFolder => Path.Combine(Application.streamingAssetsPath, "Lumi's website");

    /// <summary>
    /// The entries used here are 0, the chapter's start; 5, which fixes the idle game's stage; 11,
    /// where the memory loader opens; and 12, the dog's memory.
    /// </summary>
    IdleStageFunctions Load(int entry = 0, Action prepare = null) => Start<IdleStageFunctions>(4, entry, prepare);

    /// <summary>Waits for the helper to have made the website's shortcut in Downloads (and the game to have hashed it).</summary>
    static bool WebsiteShortcutMade() =>
        RunUntil(() => Find<LumiFileManager>().lumiFiles[2].hash != null, 10) && File.Exists(Path.Combine(DownloadsFolder, "Lumi's website.lnk"));

    /// <summary>
    /// Writes the save as if the chapter had been left part way: started, with the idle game and
    /// dog flags as given and the story state at the given node. Callers run it inside prepare so
    /// that it lands in the save written before the load.
    /// </summary>
    static void ResumeChapterAt(string storyNode, bool idleGameStarted, bool dogSpawned)
    {
        Variables.SetValue("$chapter2Started", true);
        Variables.SetValue("$idleGameStarted", idleGameStarted);
        Variables.SetValue("$chapter2DogSpawned", dogSpawned);
        Save.states.storyState.currentDialogueNodeName = storyNode;
    }

    [Fact]
    public void ANewChapterStartsTheStoryAtItsFirstNodeAndLaysLumisWebsiteInDownloads()
    {
        // A fresh chapter with no earlier flags, so the story begins at IdleStageStart and stage
        // index 4 is already on disk once the load returns.
        Load();

        Assert.Equal("IdleStageStart", Runner.CurrentNodeName);
        Assert.Equal("Prebooty_Free1Menu", Save.states.freeState.menuDialogueNodeName);
        Assert.True(Variables.GetValue("$chapter2Started").AsBool);
        Assert.Equal(0, Variables.GetValue("$idleGameCurrentStage").AsNumber);
        Assert.Equal(4, (int)SavedGame()["stageIndex"]);
        // The shortcut is made by a helper, so the wait first needs the game to have hashed the
        // third Lumi file and then needs the .lnk file to exist.
        Assert.True(WebsiteShortcutMade());
        // No dog exists until one of the chapter's commands or a save repair spawns it.
        Assert.Null(Find<IdleStageFunctions>().dog);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// With entry 0 the chapter's idle game stage comes from the idle game's own save: stage index
    /// 2 written there is read as 3. Entry 5 sets it to 2, whatever that save holds.
    /// </summary>
    [Theory]
    [InlineData(0, 3)]
    [InlineData(5, 2)]
    public void TheIdleGameStageComesFromTheIdleGamesSaveUnlessAnEntryPointSetsIt(int entry, int expectedStage)
    {
        Load(entry, () => WriteIdleGameSave(2));

        Assert.Equal(expectedStage, Variables.GetValue("$idleGameCurrentStage").AsNumber);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// Each row is a save stuck at a different point. Row one has the story at DogSpawned, the dog
    /// flag false and the idle game not started; it moves to the second free menu without ending
    /// the idle game. Row two has the story at Stage7 and no idle game save written; it goes back
    /// to Stage5 and is marked ended. Row three has an idle game save at stage 4 with the stage-1
    /// menu; it moves to the third free menu and is marked ended.
    /// </summary>
    [Theory]
    [InlineData("DogSpawned", false, -1, "Prebooty_Free1Menu", "DogSpawned", "Prebooty_Free2Menu", false)]
    [InlineData("Stage7", true, -1, "Prebooty_Free2Menu", "Stage5", "Prebooty_Free3Menu", true)]
    [InlineData("Stage4", true, 4, "IdleGameStage1FreeStateMenu", "Stage4", "Prebooty_Free3Menu", true)]
    public void AStuckSaveIsRepairedAndTheChapterResumesInTheFreeStateWithTheDog(string storyNode, bool idleGameStarted,
        int idleGameStage, string menu, string expectedStoryNode, string expectedMenu, bool expectedEnded)
    {
        var functions = Load(0, () =>
        {
            // The dog flag is true in every row except the one whose story node is DogSpawned.
            ResumeChapterAt(storyNode, idleGameStarted, storyNode != "DogSpawned");
            Save.states.freeState.menuDialogueNodeName = menu;
            if (idleGameStage >= 0) WriteIdleGameSave(idleGameStage);
        });

        Assert.True(Variables.GetValue("$idleGameStarted").AsBool);
        Assert.True(Variables.GetValue("$chapter2DogSpawned").AsBool);
        Assert.Equal(expectedEnded, Variables.GetValue("$idleGameEnded").AsBool);
        Assert.Equal(expectedStoryNode, Save.states.storyState.currentDialogueNodeName);
        Assert.Equal(expectedMenu, Save.states.freeState.menuDialogueNodeName);
        Assert.Equal("Prebooty_Free1", Runner.CurrentNodeName);
        Assert.NotNull(functions.dog);
        // Whatever the repair did, the dog ends at x = -1 and the dog music plays.
        Assert.Equal(-1f, functions.dog.transform.position.x);
        Assert.Equal("DogMusic", Find<AudioManager>().currentMusic.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void APlaySessionOfTheIdleGameGivesTheChapterItsStatistics()
    {
        Load();

        // The session is opened, waited out and read back in a single node. The test then waits
        // for that node to end and checks the statistics copied into Yarn variables: one session,
        // nothing collected.
        RunNode("<<OpenIdleGame>>", "<<WaitForPlaySessionToFinish>>", "<<GetStatsAfterPlayIsDone>>");

        Assert.True(RunUntil(() => !Runner.IsDialogueRunning, 20), "the session did not end");
        Assert.Equal(1, Variables.GetValue("$numberOfSessionsRan").AsNumber);
        Assert.Equal(0, Variables.GetValue("$coinsCollectedThisRun").AsNumber);
        Assert.Equal(0, Variables.GetValue("$worker1ItemsCollectedThisRun").AsNumber);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheChaptersIdleGameTutorialGetsTheIdleGamesAnswers()
    {
        Load();
        // All three flags start true so the test can see the tutorial's commands clear them.
        Variables.SetValue("$succeededAutoWritingWorkerScript", true);
        Variables.SetValue("$isIdleGameStage1GoalSelected", true);
        Variables.SetValue("$turnRightCommandWasPurchased", true);

        // $done is set last in the node, so it turns true only once every command before it, the
        // waits on the idle game included, has returned.
        RunNode("<<OpenIdleGame>>", "<<AddTutorialMarker 3 4>>", "<<ForceShowTutorial store>>", "<<WaitForStoreToBeOpened>>",
            "<<StoreTutorialStep 2>>", "<<StoreTutorialStep 7>>", "<<AutoFillWorkerScripts>>", "<<RemoveTutorialMarker 3 4>>", "<<ReloadCurrentIdleGameStage>>",
            "<<set $done to true>>");

        Assert.True(RunUntil(() => Variables.GetValue("$done").AsBool, 20), "the tutorial did not get its answers");
        Assert.False(Variables.GetValue("$isIdleGameStage1GoalSelected").AsBool);
        Assert.False(Variables.GetValue("$succeededAutoWritingWorkerScript").AsBool);
        Assert.False(Variables.GetValue("$turnRightCommandWasPurchased").AsBool);
        // By the end the dialogue router takes input again.
        Assert.True(Find<YarnDialogueUIRouter>().enableDialogueInput);
        Assert.Empty(EngineHost.errors);
    }

    [Theory]
    [InlineData(1, 2, "Stage2", 2)]
    [InlineData(5, 9, null, 0)]
    public void AnAwaitedIdleGameStageThatIsReachedPlaysItsStoryNode(int awaited, int idleGameStage, string expectedNode, int expectedStage)
    {
        // The environment variable makes the idle game start at the given stage, and Dispose
        // clears it. Awaiting stage 1 while the idle game is at 2 jumps the story to Stage2 and
        // records 2. Awaiting 5 while it is at 9 leaves the test's own node current and the
        // recorded stage at 0.
        Environment.SetEnvironmentVariable("IDLE_GAME_STAGE_INDEX", idleGameStage.ToString());
        Load();

        RunNode("<<OpenIdleGame>>", $"<<NotifyWhenNextLevelIsPurchased {awaited}>>");
        string testNode = Runner.CurrentNodeName;
        // The result of this wait is not asserted: in the second row the node never changes and
        // the five seconds simply run out.
        RunUntil(() => Runner.CurrentNodeName != testNode, 5);

        Assert.Equal(expectedNode ?? testNode, Runner.CurrentNodeName);
        Assert.Equal(expectedStage, Variables.GetValue("$idleGameCurrentStage").AsNumber);
        Assert.Empty(EngineHost.errors);
    }

    [Theory]
    [InlineData(3, true)]
    [InlineData(5, false)]
    public void ClosingTheIdleGameBeforeItsLastStageInterruptsTheStory(int idleGameStage, bool interrupts)
    {
        Load();
        // With the chapter's stage at 3 the close interrupts the story with
        // IdleGameClosedUnexpectedly. At 5 the story stays on the node it was on.
        Variables.SetValue("$idleGameCurrentStage", idleGameStage);
        RunNode("<<ListenToIdleGameClose true>>", "<<OpenIdleGame>>");
        var idleGame = Find<IdleGameManager>();
        // The wait covers both the idle game being up and the opening node having finished, so the
        // node recorded next is the one an interruption would replace.
        Assert.True(RunUntil(() => idleGame.isRunning && !Runner.IsDialogueRunning, 20), "the idle game did not open");
        string before = Runner.CurrentNodeName;

        idleGame.CloseIdleGame();

        Assert.True(RunUntil(() => !idleGame.isRunning, 10));
        RunFor(0.2);
        Assert.Equal(interrupts ? "IdleGameClosedUnexpectedly" : before, Runner.CurrentNodeName);
        Assert.Empty(EngineHost.errors);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DroppingTheWebsiteShortcutBackOnTheGameMovesTheStoryOn(bool storyWaitsForTheDrop)
    {
        Load();
        Assert.True(WebsiteShortcutMade());
        // When the story waits for the drop, the drop resumes that node and $afterDrop is set.
        // Otherwise the drop starts the File3Dropped node itself.
        if (storyWaitsForTheDrop) RunNode("<<WaitForThirdFileDrop>>", "<<set $afterDrop to true>>");
        // The file dropped is a copy under another name that holds the website's name as its text,
        // and handling the drop deletes it.
        string dropped = Path.Combine(DownloadsFolder, "copy of Lumi's website");
        File.WriteAllText(dropped, "Lumi's website");

        Find<ExtendedWindowController>().DropFiles(dropped);
        RunFor(0.3);

        Assert.True(Variables.GetValue("file3Dropped").AsBool);
        Assert.False(File.Exists(dropped));
        Assert.Equal(storyWaitsForTheDrop, Variables.GetValue("$afterDrop").AsBool);
        Assert.Equal(!storyWaitsForTheDrop, Runner.CurrentNodeName == "File3Dropped");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheWebsiteIsWrittenFromItsTemplateInTheCurrentLanguageAndAgainOnEachLanguageChange()
    {
        // The page is deleted first, so its presence after loading shows the load wrote it.
        string page = Path.Combine(WebsiteFolder, "Lumi's website.html");
        File.Delete(page);
        Load();

        string html = File.ReadAllText(page);
        // These spot checks show that each tag in the template was filled with its English text.
        Assert.Contains("<font id=\"mainText\" size=\"5\" color=yellow>Lumi's website</font>", html);
        Assert.Contains("<p>Guest book</p>", html);
        Assert.Contains("<font id=\"comment2\" size=\"4\" color=white>Second comment <a id =\"scamLink\"", html);
        Assert.Contains("<font id=\"footer\" size=\"4\" color=white>Footer</font>\n</body>", html);

        // Deleting the page again before switching language shows the language change rewrites it,
        // byte for byte the same for the same language.
        File.Delete(page);
        Find<LocalizationService>().SetLanguage("en-US");

        Assert.Equal(html, File.ReadAllText(page));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ATemplateMissingATagLeavesThePageAsItWasAndLogsWhy()
    {
        string page = Path.Combine(WebsiteFolder, "Lumi's website.html");
        File.WriteAllText(page, "old page");
        // Renaming the footer's id in the template leaves it without a tag the writer needs. The
        // old page must then survive and exactly one error must be logged.
        string template = Path.Combine(WebsiteFolder, "Lumi's website - source.html");
        File.WriteAllText(template, File.ReadAllText(template).Replace("id=\"footer\"", "id=\"end\""));

        Load();

        Assert.Equal("old page", File.ReadAllText(page));
        Assert.Single(EngineHost.errors);
    }

    [Fact]
    public void TheDogIsSummonedWithTheDecryptionKeyAndTheIdleGameIsClosed()
    {
        var functions = Load();
        RunNode("<<OpenIdleGame>>");
        Assert.True(RunUntil(() => Find<IdleGameManager>().isRunning && !Runner.IsDialogueRunning, 20), "the idle game did not open");

        // $summoned is set only after UseDecryptionKey returns, which the skip waits up to 20
        // seconds of game time for.
        RunNode("<<UseDecryptionKey>>", "<<set $summoned to true>>");
        Skip(20, () => Variables.GetValue("$summoned").AsBool);

        Assert.True(Variables.GetValue("$summoned").AsBool);
        Assert.NotNull(functions.dog);
        // The summoned dog stands at x = -1 on the desktop's bottom collider.
        Assert.Equal(new Vector2(-1f, Find<VirtualDesktopManager>().pointAboveBottomCollider), (Vector2)functions.dog.transform.position);
        Assert.True(Variables.GetValue("$chapter2DogSpawned").AsBool);
        Assert.Equal("DogMusic", Find<AudioManager>().currentMusic.name);
        // Using the key also closes the idle game, and the close may finish a little after the
        // command returns, hence the wait.
        Assert.True(RunUntil(() => !Find<IdleGameManager>().isRunning, 5), "the idle game is still running");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheDogPoopsCleansItUpWithItsLaserAndIsPetted()
    {
        var functions = Load();

        // One node runs the dog's three routines in turn and sets a flag after each, so the state
        // between them can be checked. The poop exists after Poop and is gone after CleanPoop.
        // After PetDog the dog sits at x = -1 and Lumi's first sprite renderer is enabled.
        RunNode("<<SpawnDogIfNotSpawned>>", "<<Poop>>", "<<set $pooped to true>>", "<<CleanPoop>>", "<<set $cleaned to true>>",
            "<<PetDog>>", "<<set $petted to true>>");
        RunFor(0.1);
        Assert.True(Variables.GetValue("$pooped").AsBool);
        Assert.NotNull(GameObject.Find("DogPoop(Clone)"));
        Skip(5, () => Variables.GetValue("$cleaned").AsBool);
        Assert.Null(GameObject.Find("DogPoop(Clone)"));
        Skip(30, () => Variables.GetValue("$petted").AsBool);

        Assert.True(Variables.GetValue("$petted").AsBool);
        var dogAnimation = functions.dog.properties.GetObjectOfType<AnimationSystem>();
        Assert.Equal("sit", dogAnimation.currentAnimation);
        Assert.Equal(-1f, functions.dog.transform.position.x);
        Assert.True(Find<PlayerInputController>().characterRenderer.spriteRenderers[0].enabled);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheMemoryLoaderOpensForLumiAndTheDog()
    {
        // Entry 11 is where the chapter opens the memory loader. The 2.5 unpaced seconds let the
        // command reach the launch before the process list is polled.
        Load(11);

        RunNode("<<OpenMemoryLoader>>");
        Skip(2.5);

        Assert.True(HelperRuns("MemoryLoader"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheDogsMemoryStartsFromItsEntryPointAndEndsBackOnTheDesktopWithTheAchievement()
    {
        // The Steam test hooks report a running client and know the GoodBoy achievement, so the
        // dog's memory can unlock it; Dispose resets them.
        SteamTestHooks.SetClientRunning(true);
        SteamTestHooks.AddAchievement("GoodBoy", "Good boy");
        // Entry 12 starts the dog's memory away from the desktop, and the memory's first node
        // comes up within three seconds.
        var functions = Load(12);
        var desktop = Find<VirtualDesktopManager>();
        Assert.False(desktop.isDesktopModeActive);
        Skip(3, () => Runner.CurrentNodeName == "K-LevMemory");
        Assert.Equal("K-LevMemory", Runner.CurrentNodeName);

        // The memory's commands run in sequence, and FinishDogMemory leads back to the desktop and
        // the memory's end node.
        RunNode("<<EnterLumi>>", "<<DogWakeup>>", "<<BoneZoom>>", "<<BoneRain>>", "<<RegularRoomZoom>>", "<<FinishDogMemory>>");
        Skip(30, () => Runner.CurrentNodeName == "K-LevMemoryEnd");

        Assert.Equal("K-LevMemoryEnd", Runner.CurrentNodeName);
        Assert.True(desktop.isDesktopModeActive);
        // The memory's root may be gone altogether or only inactive; either passes.
        Assert.False(GameObject.Find("SecretDogMemory")?.activeInHierarchy ?? false);
        Assert.Null(GameObject.Find("Bone(Clone)"));
        Assert.Equal(new Vector2(-1f, desktop.pointAboveBottomCollider), (Vector2)functions.dog.transform.position);
        Assert.True(new Achievement("GoodBoy").State);
        Assert.Empty(EngineHost.errors);
    }
}

/*
 * Boot-level tests that start story mode from its boot scene and check the main menu, the first
 * stage, the save file on disk, resumed and reset saves per build type, the DLC-driven clown nose,
 * pausing, the last-life menu and boss PvP. The tests boot through BootToMainMenu or load a boot
 * scene directly, then pump frames with RunUntil or RunFor until a condition holds. A later run is
 * made by SaveAndQuit then RestartEngine, so the next boot reads the save the previous engine
 * world wrote to the same persistent folder.
 */
using System.IO;
using Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The program's start: the scenes the start registers, booted as the start boots them.</summary>
public class StartTests : StoryBootTestBase
{
    public StartTests(HelperProgramsFixture helpers) : base(helpers) { }

    [Fact]
    public void StoryModeBootsFromNoSaveToTheRunningMainMenu()
    {
        BootToMainMenu();

        // With no save present, the boot writes one whose stageIndex is 0, the main menu's stage,
        // and the player's input is on the UI map.
        Assert.Equal(0, (int)SavedGame()["stageIndex"]);
        var player = UnityEngine.Object.FindObjectOfType<PlayerInputController>();
        Assert.Equal("UI", player.entity.properties.GetObjectOfType<PlayerInput>().currentActionMap.name);
        Assert.Equal("MainMenuMusic", UnityEngine.Object.FindObjectOfType<AudioManager>().currentMusic.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void PlayFromTheMainMenuLoadsTheFirstStageAndSavesIt()
    {
        BootToMainMenu();

        UnityEngine.Object.FindObjectOfType<MainMenuManager>().PlayPressed();

        // Waiting for the preintro stage's functions shows stage 1 is up; by then the save on disk
        // must already hold stageIndex 1 and the menu's manager must be gone.
        Assert.True(RunUntil(StageRunning<PreintroFunctions>, 30), "stage 1 did not load");
        Assert.Equal(1, StoryMode.currentStageData.stageIndex);
        Assert.Equal(1, (int)SavedGame()["stageIndex"]);
        Assert.Null(UnityEngine.Object.FindObjectOfType<MainMenuManager>());
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>Puts the running game's save at that stage and entry, with that free-state node, and quits.</summary>
    void SaveAndQuit(int stageIndex, int entryIndex, string freeStateNode = "Free1")
    {
        // The indices go into the live stage data before SaveGame so that the file on disk carries
        // them, and the node name goes into the current save for the same reason.
        StoryMode.currentStageData.stageIndex = stageIndex;
        StoryMode.currentStageData.entryIndex = entryIndex;
        var saves = Find<SaveManager>();
        saves.currentGameSave.states.freeState.currentDialogueNodeName = freeStateNode;
        saves.SaveGame();
        Application.Quit();
    }

    [Fact]
    public void ARegularBuildResumesTheDemosEndAsTheIdleChapterFromItsFirstEntry()
    {
        BootToMainMenu();
        SaveAndQuit(3, 2);
        RestartEngine();

        // The boot scene is loaded directly rather than through BootToMainMenu, because a regular
        // build saved at stage 3, entry 2 is expected to come back at stage 4, entry 0, the idle
        // chapter, not at the main menu.
        SceneManager.LoadSceneAsync(BootScenes.StoryBoot);

        Assert.True(RunUntil(StageRunning<IdleStageFunctions>, 30), "the idle chapter did not load in place of the demo's end");
        Assert.Equal((4, 0), (StoryMode.currentStageData.stageIndex, StoryMode.currentStageData.entryIndex));
    }

    [Fact]
    public void ADemoBuildStartsOverOnceItsSaveReachedTheDemosEndAndAFestivalDemoAlwaysDoes()
    {
        BootToMainMenu();
        // The first save carries the node DemoEnd, so a demo build booted on it resets the save to
        // stageIndex 0 and the node Free1.
        SaveAndQuit(5, 2, "DemoEnd");

        RestartEngine();
        BootToMainMenu(StoryModeManager.BuildType.demo);
        Assert.Equal(0, (int)SavedGame()["stageIndex"]);
        Assert.Equal("Free1", Find<SaveManager>().currentGameSave.states.freeState.currentDialogueNodeName);

        // This save keeps the default node Free1, so the reset to 0 below comes from the festival
        // build type alone.
        SaveAndQuit(5, 2);
        RestartEngine();
        BootToMainMenu(StoryModeManager.BuildType.festivalDemo);
        Assert.Equal(0, (int)SavedGame()["stageIndex"]);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheClownNoseComesOnlyWithAnOwnedDlcAndTheGamingOneAlsoShiftsItsColours()
    {
        BootToMainMenu();
        // The base constructor resets the Steam hooks, so both functions answer false and the
        // first child of the player's main sprite stays hidden.
        Assert.Equal((false, false), (AskYarn("IsClownNoseEnabled"), AskYarn("IsGamingClownNoseEnabled")));
        Assert.False(Find<PlayerInputController>().characterRenderer.mainSpriteRenderer.transform.GetChild(0).gameObject.activeSelf);
        Application.Quit();

        // Steam is set to report a running client and the gaming clown DLC installed before the
        // restart, so the next boot sees both and the nose comes with colour shifting.
        Steamworks.SteamTestHooks.SetClientRunning(true);
        Steamworks.SteamTestHooks.SetDlcInstalled(StoryMode.gamingClownDlcAppId, true);
        RestartEngine();
        BootToMainMenu();

        Assert.Equal((true, true), (AskYarn("IsClownNoseEnabled"), AskYarn("IsGamingClownNoseEnabled")));
        Assert.True(Find<PlayerInputController>().characterRenderer.mainSpriteRenderer.transform.GetChild(0).gameObject.activeSelf);
        Assert.True(Find<ClownNoseColorChanger>().shiftColors);
        Assert.True(Find<YarnDialogueUIRouter>().bigDialogueUI.allowClownNose);
    }

    /// <summary>What a global Yarn function without parameters answers in a node.</summary>
    static bool AskYarn(string function)
    {
        // Compiles a one-node program that stores the function's result in $answer, starts it and
        // steps one frame so the set runs; AskYarn("IsClownNoseEnabled") runs node
        // AskIsClownNoseEnabled with <<set $answer to IsClownNoseEnabled()>>.
        string node = "Ask" + function;
        Runner.Add(YarnProgram.FromSource(node, $"title: {node}\n---\n<<set $answer to {function}()>>\n==="));
        Runner.StartDialogue(node);
        EngineHost.Step();
        return Variables.GetValue("$answer").AsBool;
    }

    [Fact]
    public void PausingStopsTimeAndHandsInputToTheMenuAndResumingGivesItBack()
    {
        BootToMainMenu();
        var toggle = (InputAction)StoryMode.Get("togglePauseMenuAction");
        var playerInput = UnityEngine.Object.FindObjectOfType<PlayerInputController>().entity.properties.GetObjectOfType<PlayerInput>();
        // Input is moved to the Player map first, so the pause can be seen switching it to UI and
        // resuming can be seen bringing Player back.
        playerInput.SwitchCurrentActionMap("Player");

        Press(toggle);

        Assert.True(StoryMode.isPaused);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal("UI", playerInput.currentActionMap.name);

        Press(toggle);

        Assert.False(StoryMode.isPaused);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal("Player", playerInput.currentActionMap.name);
    }

    [Fact]
    public void LosingTheLastLifeOpensTheMenuWithoutContinueAndBlocksPausing()
    {
        BootToMainMenu();
        var player = UnityEngine.Object.FindObjectOfType<PlayerInputController>();
        var pauseList = ((UIScreen)StoryMode.Get("_pauseScreen")).GetComponentInChildren<MenuList>();
        // The pause list's item count before the death: the last-life menu is expected to show one
        // item fewer.
        int items = pauseList.itemsCount;

        // The no-lives-left event is invoked directly instead of playing a death, then 0.2 s pass
        // so the menu can open; after that the pause toggle must not pause.
        player.playerDeathSequence.onSequenceEndNoLivesLeft.Invoke();
        RunFor(0.2);

        Assert.Equal(items - 1, pauseList.itemsCount);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal("UI", player.entity.properties.GetObjectOfType<PlayerInput>().currentActionMap.name);
        Press((InputAction)StoryMode.Get("togglePauseMenuAction"));
        Assert.False(StoryMode.isPaused);
    }

    [Fact]
    public void BossPvpModeLoadsItsStageWithItsPlayersAndTheirLives()
    {
        SceneManager.LoadSceneAsync(BossPvpScenes.Boot);

        // The PvP boot has no main menu, so it counts as ready once a Stage reports isInitialized;
        // the player's health stat then has a base value of 3.
        Assert.True(RunUntil(() => UnityEngine.Object.FindObjectOfType<Stage>()?.isInitialized == true, 20), "the PvP stage did not start");
        var player = UnityEngine.Object.FindObjectOfType<PlayerInputController>();
        Assert.NotNull(player);
        Assert.Equal(3, player.entity.properties.GetObjectOfTypeWithTag<Stat>("healthStat").baseValue);
        Assert.Equal(LaifuScene.Name, SceneManager.GetActiveScene().name);
        Assert.Empty(EngineHost.errors);
    }
}

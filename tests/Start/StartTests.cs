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

        Assert.True(RunUntil(StageRunning<PreintroFunctions>, 30), "stage 1 did not load");
        Assert.Equal(1, StoryMode.currentStageData.stageIndex);
        Assert.Equal(1, (int)SavedGame()["stageIndex"]);
        Assert.Null(UnityEngine.Object.FindObjectOfType<MainMenuManager>());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ASavedGameResumesItsStageAndADesktopStageStartsAgainFromItsFirstEntry()
    {
        BootToMainMenu();
        StoryMode.currentStageData.stageIndex = 1;
        StoryMode.currentStageData.entryIndex = 5;
        UnityEngine.Object.FindObjectOfType<SaveManager>().SaveGame();
        Application.Quit();
        EngineHost.Reset();
        BootScenes.RegisterAll();
        EngineHost.paceToRealTime = true;

        SceneManager.LoadSceneAsync(BootScenes.StoryBoot);

        Assert.True(RunUntil(StageRunning<PreintroFunctions>, 30), "the saved stage did not load");
        Assert.Equal(0, StoryMode.currentStageData.entryIndex);
    }

    [Fact]
    public void PausingStopsTimeAndHandsInputToTheMenuAndResumingGivesItBack()
    {
        BootToMainMenu();
        var toggle = (InputAction)StoryMode.Get("togglePauseMenuAction");
        var playerInput = UnityEngine.Object.FindObjectOfType<PlayerInputController>().entity.properties.GetObjectOfType<PlayerInput>();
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
        int items = pauseList.itemsCount;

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

        Assert.True(RunUntil(() => UnityEngine.Object.FindObjectOfType<Stage>()?.isInitialized == true, 20), "the PvP stage did not start");
        var player = UnityEngine.Object.FindObjectOfType<PlayerInputController>();
        Assert.NotNull(player);
        Assert.Equal(3, player.entity.properties.GetObjectOfTypeWithTag<Stat>("healthStat").baseValue);
        Assert.Equal(LaifuScene.Name, SceneManager.GetActiveScene().name);
        Assert.Empty(EngineHost.errors);
    }
}

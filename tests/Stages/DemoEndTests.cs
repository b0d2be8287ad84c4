/*
 * Checks stage 3, the demo's end. Each test enters the stage through the base class, then drives
 * dialogue commands and game time. It asserts on scene objects, the save file, log lines and the
 * errors the engine host records. Enter stores the stage object in _stage, and Scene reads private
 * fields from it, so every test calls Enter before anything else. Skip advances game time; given a
 * condition, it returns whether the condition held in time.
 */
using System.IO;
using Example;
using UnityEngine;
using Xunit;

/// <summary>Stage 3, the demo's end: the stage's start, the end screen with the creepy eyes, and the end screen's buttons.</summary>
public class DemoEndTests : StageFlowTestBase
{
    public DemoEndTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Null until Enter runs; Scene and the stage's own calls below both read it.
    /// </summary>
    DemoEndFunctions _stage;

    /// <summary>
    /// Reads a stage field by name through Get and casts it, so a field that holds another type
    /// makes the cast throw.
    /// </summary>
    T Scene<T>(string field) => (T)_stage.Get(field);

    void Enter() => _stage = Enter<DemoEndFunctions>(3);

    [Fact]
    public void ReachingTheDemosEndPlacesLumiReportsItAndSetsTheStoryToResumeAtTheIdleChapter()
    {
        Enter();

        // Within one second of game time the runner has moved on to the idle chapter's start node.
        Assert.True(Skip(1, () => Runner.CurrentNodeName == "IdleStageStart"));
        // The save already names that node, so a later load resumes there rather than at the
        // demo's end.
        Assert.Equal("IdleStageStart", (string)SavedGame()["states"]["storyState"]["currentDialogueNodeName"]);
        Assert.Contains("Analytics event: ReachedDemoEndStage", log);
        Assert.Contains("Analytics event: Demo end_0", log);
        Assert.True(Find<YarnDialogueUIRouter>().useSmallDialogueUI);
        Assert.Same(Player.transform, Find<DialogueBubble>().transformToFollow);
        Assert.True(Player.canProcessCollision);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheEndOfDemoScreenFadesInWithTheCreepyEyesThenItsMusicAndReportsIt()
    {
        Enter();
        var player = Player;
        player.animationSystem.ForceSetAnimation("happy");
        var eyes = Scene<GameObject>("_creepyEyes");
        var endScreen = Scene<UIFadeable>("_endScreen");

        // The waits add up from the command: the eyes and the horror animation are on at 1.1 s,
        // both are gone by 1.5 s, and the end screen is on by 3.1 s.
        Say("<<EndOfDemoScreen>>");
        Skip(1.1);
        Assert.True(eyes.activeSelf);
        Assert.Equal("horror", player.animationSystem.currentAnimation);
        Skip(0.4);
        Assert.False(eyes.activeSelf);
        Assert.Equal("happy", player.animationSystem.currentAnimation);
        Assert.False(endScreen.gameObject.activeSelf);

        Skip(1.6);
        Assert.True(endScreen.gameObject.activeSelf && Scene<SpriteRenderer>("_demoEndBackground").gameObject.activeSelf);
        Assert.True(Cursor.visible);
        Assert.True(player.rigidbody.isKinematic);
        Assert.Equal(new Vector2(0, 100), player.rigidbody.position);
        Assert.Equal("DemoEndMusic", Find<AudioManager>().currentMusic.name);
        // The end screen's report is logged only once the dialogue has finished, so it is absent
        // here and present after the next wait.
        Assert.DoesNotContain("Analytics event: ReachedDemoEndScreen", log);
        Assert.True(Skip(3.1, () => !Runner.IsDialogueRunning));
        Assert.Contains("Analytics event: ReachedDemoEndScreen", log);
        // An alpha of 1 shows the fade-in has completed.
        Assert.Equal(1f, endScreen.GetComponent<CanvasGroup>().alpha);

        // On its own the flash holds the dialogue for its 0.4 seconds.
        Say("<<CreepyEyes>>");
        // At 0.2 s the flash still holds the dialogue. It lets go within another 0.3 s, 0.5 s in
        // all, and the earlier animation is back.
        Skip(0.2);
        Assert.True(Runner.IsDialogueRunning && eyes.activeSelf);
        Assert.True(Skip(0.3, () => !Runner.IsDialogueRunning));
        Assert.Equal("happy", player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheEndScreensButtonsOpenTheLinksAndCreditsAndExit()
    {
        Enter();
        var screen = Scene<UIFadeable>("_endScreen").GetComponent<DemoEndscreen>();

        screen.OpenSteamPage();
        screen.OpenTwitterPage();
        screen.OpenDiscordServer();
        // Each button logs both its link open and its analytics event; the checks test only that
        // the lines are present, not their order.
        Assert.Contains("[Application.OpenURL] https://store.example/app/demo-game?utm_source=demo", log);
        Assert.Contains("[Application.OpenURL] https://social.example/demo-game", log);
        Assert.Contains("[Application.OpenURL] https://chat.example/invite/demo-game", log);
        Assert.Contains("Analytics event: OpenedSteamPageThroughDemoEndScreen", log);
        Assert.Contains("Analytics event: OpenedTwitterPageThroughDemoEndScreen", log);
        Assert.Contains("Analytics event: OpenedDiscordThroughDemoEndScreen", log);

        screen.OpenCreditsscreen();
        // 0.4 s lets the cross-fade finish. Both alphas are compared as one tuple, so each
        // screen's state is checked at the same moment.
        Skip(0.4);
        Assert.Equal((0f, 1f), (screen.endscreenFadeable.GetComponent<CanvasGroup>().alpha, screen.creditsFadeable.GetComponent<CanvasGroup>().alpha));
        screen.OpenEndscreen();
        Skip(0.4);
        Assert.Equal((1f, 0f), (screen.endscreenFadeable.GetComponent<CanvasGroup>().alpha, screen.creditsFadeable.GetComponent<CanvasGroup>().alpha));

        // Exiting shows up as the quit request the host records.
        screen.ExitSelected();
        Assert.True(EngineHost.quitRequested);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void RestartingDeletesTheSaveAndGoesBackToTheMainMenuWhileTheStagesOwnDeleteOnlyDeletes()
    {
        Enter();
        string save = Path.Combine(persistentPath, "save.me");

        // The stage's own delete only removes the file: half a second later the stage is still
        // loaded.
        _stage.DeleteSaveFile();
        Assert.False(File.Exists(save));
        Skip(0.5);
        Assert.NotNull(Find<DemoEndFunctions>());

        // Restart reaches the main menu within RunUntil's limit of 30. The save written there
        // starts over at stage 0, entry 0, with the story at GlitchBall.
        Scene<UIFadeable>("_endScreen").GetComponent<DemoEndscreen>().Restart();
        Assert.True(RunUntil(StageRunning<MainMenuManager>, 30));
        Assert.Equal((0, 0), ((int)SavedGame()["stageIndex"], (int)SavedGame()["entryIndex"]));
        Assert.Equal("GlitchBall", Saves.currentGameSave.states.storyState.currentDialogueNodeName);
        Assert.Empty(EngineHost.errors);
    }
}

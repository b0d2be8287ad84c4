/*
 * Tests of the story-mode scene beyond its menus, driven by pressing the UI actions of the input
 * action asset: dialogue lines and options, the screen flash, the achievement popup, the streamer
 * warning before Play, and boss PvP with two players and a restart on a difficulty change. Each
 * test reaches its scene, acts, advances time with Skip, RunFor or RunUntil, and expects
 * EngineHost.errors to be empty at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The start's story-mode scene beyond its menus: dialogue input, the screen flash, the achievement popup,
/// the main menu's streamer warning, and boss PvP with two players.</summary>
public class StoryModeSceneTests : StageFlowTestBase
{
    public StoryModeSceneTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Presses a UI-map action by name: Key("MoveDown") presses UI/MoveDown.
    /// </summary>
    static void Key(string uiAction) => Press(Saves.playerInputActionAsset.FindAction("UI/" + uiAction));

    [Fact]
    public void TheConfirmKeyAdvancesALineAndTheMenuKeysPickAnOptionWhoseNodeRunsNext()
    {
        Enter<CaptainTutorialStageFunctions>(2);
        // The Ask node hides the bubble box and player input, shows one line and offers Left and
        // Right; each branch node records its choice in $way.
        Runner.Add(YarnProgram.FromSource("Choice",
            "title: Ask\n---\n<<UseBubbleDialogueBox false>>\n<<EnablePlayerInput false>>\nWhich way?\n[[Left|Left]]\n[[Right|Right]]\n===\n" +
            "title: Left\n---\n<<set $way to \"left\">>\n===\ntitle: Right\n---\n<<set $way to \"right\">>\n==="));
        Runner.StartDialogue("Ask");
        var dialogue = Find<YarnDialogueUIRouter>().bigDialogueUI;
        Skip(1);
        Assert.Equal("Which way?", dialogue.mainText.text);
        Assert.Equal(0, dialogue.optionsMenu.itemsCount);

        // The first Proceed ends the line and opens the options; the test then expects two
        // MoveDown presses to land on Right, so the final Proceed runs the Right node.
        Key("Proceed");
        Assert.True(dialogue.optionsMenu.gameObject.activeSelf);
        Assert.Equal("> Right", dialogue.options[1].GetComponent<SuperTextMesh>().text);
        Key("MoveDown");
        Key("MoveDown");
        Key("Proceed");
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        Assert.Equal("right", Variables.GetValue("$way").AsString);
        Assert.Equal("Right", Runner.CurrentNodeName);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheScreenFlashesInItsColourAndFadesOut()
    {
        BootToMainMenu();
        var flash = (UIFadeable)Find<ScreenEffectsManager>().Get("flashImage");

        Find<ScreenEffectsManager>().FlashScreen(Color.red, 0.5f);
        Assert.True(flash.gameObject.activeSelf);
        Assert.Equal((1f, 1f), (flash.canvasGroup.alpha, flash.GetComponent<Image>().color.r));
        // Halfway through the 0.5 s flash the image's alpha lies between 0.1 and 0.9, and by 0.55
        // s the flash object is hidden.
        Skip(0.25);
        Assert.InRange(flash.GetComponent<Image>().color.a, 0.1f, 0.9f);
        Skip(0.3);
        Assert.False(flash.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AnAchievementUnlockedWithSteamRunningShowsItsPopup()
    {
        Steamworks.SteamTestHooks.SetClientRunning(true);
        Steamworks.SteamTestHooks.AddAchievement("HighStriker", "Strong arm");
        BootToMainMenu();

        Say("<<UnlockAchievement HighStriker>>");
        var popup = Assert.Single(Find<AchievementUnlockedUI>().GetComponentsInChildren<AchievementUnlockedPopup>());
        Assert.Equal("Strong arm", popup.GetComponentInChildren<SuperTextMesh>().text);
        Skip(0.6);
        Assert.Equal(1f, popup.GetComponent<CanvasGroup>().alpha);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WhileObsRunsPlayShowsTheStreamerWarningWhichTheConfirmKeyCloses()
    {
        string obs = Path.Combine(tempFolder, "obs");
        // A copy of /bin/sleep named obs, given the same file mode so it can run, keeps a process
        // of that name alive for 60 s while the menu boots.
        File.Copy("/bin/sleep", obs);
        File.SetUnixFileMode(obs, File.GetUnixFileMode("/bin/sleep"));
        Process.Start(obs, "60");
        BootToMainMenu();
        var warning = (UIFadeable)Find<MainMenuManager>().Get("_streamerWarning");

        Key("Proceed");
        Assert.True(RunUntil(() => warning.isVisible, 5), "the warning did not show");
        // Closing the warning must enable the menu's input listener again and must not start a
        // stage load, even 0.5 s later; the next Proceed warns again.
        Key("Proceed");
        Assert.False(warning.isVisible);
        Assert.True(((InputEventListener)Find<MainMenuManager>().Get("_inputEventListener")).enabled);
        RunFor(0.5);
        Assert.False(warning.isVisible);
        Assert.False(StoryMode.isLoadingStage);

        Key("Proceed");
        Assert.True(RunUntil(() => warning.isVisible, 5), "Play did not warn again");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void BossPvpSpawnsTwoPlayersAndADifficultyChangeInBattleResetsItsStage()
    {
        SceneManager.LoadSceneAsync(BossPvpScenes.Boot);
        Assert.True(RunUntil(() => Find<Stage>()?.isInitialized == true, 20), "the PvP stage did not start");
        var stage = Find<Stage>();
        var players = (System.Collections.Generic.List<PlayerInputController>)Find<BossPvpManager>().Get("_players");
        Assert.Equal(2, Object.FindObjectsOfType<PlayerInputController>().Length);
        Assert.Same(players[0], stage.Get("_player"));
        // The SceneContext of the PvP scene is picked by scene name, so its container can be
        // checked for binding the first player.
        var mode = Object.FindObjectsOfType<Zenject.SceneContext>().Single(c => c.gameObject.scene.name == BossPvpScenes.Name);
        Assert.Same(players[0], mode.Container.Resolve<PlayerInputController>());

        // With a battle marked ongoing, switching to hard difficulty is expected to replace the
        // stage. The wait ends only when a different Stage object is initialized, and the same two
        // players are then bound under ids 0 and 1.
        Find<BossPvpManager>().isBattleOngoing = true;
        Find<DifficultyService>().SetDifficultyToHard();
        Assert.True(RunUntil(() => Find<Stage>() != stage && Find<Stage>()?.isInitialized == true, 20), "the PvP stage did not start again");
        Assert.Equal(2, Object.FindObjectsOfType<PlayerInputController>().Length);
        Assert.Same(players[0], mode.Container.ResolveId<PlayerInputController>(0));
        Assert.Same(players[1], mode.Container.ResolveId<PlayerInputController>(1));
        Assert.Empty(EngineHost.errors);
    }
}

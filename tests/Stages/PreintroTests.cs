using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

/// <summary>Stage 1, the pre-intro: the glitch ball becoming Lumi, the name prompt, the memory loader's start.</summary>
public class PreintroTests : StageFlowTestBase
{
    public PreintroTests(HelperProgramsFixture helpers) : base(helpers) { }

    static string LumiFile => Install.DesktopFolder + "\\Lumi_1.txt";

    [Fact]
    public void ANewGameWatchesTheGlitchBallAndDroppingLumisFileOnTheWindowBringsHerOut()
    {
        Enter<PreintroFunctions>(1);
        var files = Find<LumiFileManager>();
        Assert.True(Skip(20, () => files.isWaitingForFile), "the intro did not wait for Lumi's file");
        Assert.True(GameObject.Find("LumiGlitchBall").GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("GlitchBallEntrance"));
        Assert.Equal("GlitchBall", Runner.CurrentNodeName);
        Assert.True(File.Exists(LumiFile));

        Find<ExtendedWindowController>().DropFiles(LumiFile);
        Skip(0.1);
        Assert.False(File.Exists(LumiFile));
        Assert.True(Variables.GetValue("file1Dropped").AsBool);

        // Out of the portal after the transformation, she falls to the floor, gets up, hops and lands again.
        var player = Player;
        Assert.True(Skip(8, () => !player.rigidbody.isKinematic));
        Assert.True(player.gameObject.activeSelf);
        Assert.Equal("float", player.animationSystem.currentAnimation);
        HitFloor(player);
        Assert.Equal("get up from faceplant", player.animationSystem.currentAnimation);
        Assert.True(Skip(5, () => player.characterMovementController.isJumping));
        HitFloor(player);
        Assert.Equal("hands up happy", player.animationSystem.currentAnimation);

        Assert.True(Skip(4, () => Runner.CurrentNodeName == "LumiRestored1"));
        Assert.Equal("LumiRestored1", (string)SavedGame()["states"]["storyState"]["currentDialogueNodeName"]);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ASaveAlreadyPastTheIntroSkipsItRepairsAStalePaintNodeAndPlaysTheFreeState()
    {
        Enter<PreintroFunctions>(1, 0, save =>
        {
            save.states.storyState.currentDialogueNodeName = "LumiRestored1";
            save.states.freeState.currentDialogueNodeName = "PaintMiniGame3";
        });

        Assert.True(Skip(2, () => Runner.CurrentNodeName == "Free1"));
        var states = SavedGame()["states"];
        Assert.Equal("OpenMemoryLoader", (string)states["storyState"]["currentDialogueNodeName"]);
        Assert.Equal("Free1", (string)states["freeState"]["currentDialogueNodeName"]);
        Assert.Equal("FreeMenu1", (string)states["freeState"]["menuDialogueNodeName"]);
        Assert.False(Find<LumiFileManager>().isWaitingForFile);
        Assert.True(Find<VirtualDesktopManager>().trackWindows);
        Assert.Same(Saves.currentGameSave.states.freeState, Find<VirtualDesktopManager>().currentState);
        Assert.True(Player.entity.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu);
        Assert.True(Find<YarnDialogueUIRouter>().useSmallDialogueUI);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void APaintPuzzleEntryRestoresTheSafeAtItsLevelWithLumisTheme()
    {
        Enter<PreintroFunctions>(1, 6);

        Assert.True(Skip(1, () => Find<KeyholePaintGame>() != null));
        var safe = Find<KeyholePaintGame>();
        Assert.Same(safe.keyholesInfo[1], safe.currentKeyholeInfo);
        Assert.Equal("LumiTheme", Find<AudioManager>().currentMusic.name);
        Assert.Equal("PaintMiniGame2", Saves.currentGameSave.states.storyState.currentDialogueNodeName);
        Assert.Equal("StoryMenu_SafeGame", Saves.currentGameSave.states.storyState.menuDialogueNodeName);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>Asks for the name, types it into the prompt and submits it; returns the answer type and the same-name flag.</summary>
    (int type, bool same) AnswerName(string typed)
    {
        var window = Find<InputFieldWindow>();
        Say("<<AskForPlayerName>>\n<<set $same to PlayerPickedTheSameNameTwice()>>");
        Skip(0.5);
        Assert.True(window.uiFadeable.isVisible);
        ((TMPro.TMP_InputField)window.Get("_inputField")).text = typed;
        window.Submit();
        Assert.True(Skip(1, () => !Runner.IsDialogueRunning));
        Assert.False(window.uiFadeable.isVisible);
        return ((int)Variables.GetValue("$playerNameAnswerType").AsNumber, Variables.GetValue("$same").AsBool);
    }

    [Fact]
    public void TheNamePromptKeepsTheNameAndLumiReactsToItsKind()
    {
        Enter<PreintroFunctions>(1, 0, save => save.states.storyState.currentDialogueNodeName = "LumiRestored1");
        Skip(1.5);

        Assert.Equal((0, false), AnswerName("Sam"));
        Assert.Equal("Sam", Variables.GetValue("$playerName").AsString);
        Assert.Equal((0, true), AnswerName("Sam"));

        var answers = new[] { "damn", " LUMI ", "J@ck", "Captain Tutorial", "Booty", "Laifu fan", "Al", "Tibbs", "Lumilia", "senpai", "Daddy", "" }
            .Select(name => AnswerName(name).type);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 9, 10, 11, 12, 13, 8 }, answers);
        Assert.Equal("Null", Variables.GetValue("$playerName").AsString);
        Assert.Empty(EngineHost.errors);
    }

    // The loader's window never gets a handle here (no process has one on Linux), so dropping Lumi into it, the
    // transition and the load of stage 2 that follow cannot run.
    [Fact]
    public void OpeningTheMemoryLoaderStartsItWithTheSoundVolume()
    {
        Enter<PreintroFunctions>(1, 0, save => save.states.storyState.currentDialogueNodeName = "OpenMemoryLoader");
        Find<AudioManager>().SFXVolumeMultiplier = 0.5f;

        Say("<<OpenMemoryLoader>>");

        bool IsLoader(System.Diagnostics.Process process) => CommandLine(process).Contains("writeThisToRunThisProgramLol");
        Assert.True(RunUntil(() => StartedProcesses().Any(IsLoader), 10));
        string[] arguments = CommandLine(StartedProcesses().First(IsLoader));
        Assert.Equal(new[] { "writeThisToRunThisProgramLol", "0.5" }, arguments.Skip(arguments.Length - 2));
        Assert.Empty(EngineHost.errors);
    }

    static string[] CommandLine(System.Diagnostics.Process process)
    {
        try { return File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0', System.StringSplitOptions.RemoveEmptyEntries); }
        catch (IOException) { return new string[0]; }
    }
}

using System.Collections.Generic;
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

    /// <summary>Lumi's file deleted while the glitch ball waits for it: its node plays and the game quits.</summary>
    [Fact]
    public void DeletingLumisFilePlaysItsNodeAndQuits()
    {
        Enter<PreintroFunctions>(1);
        Assert.True(Skip(20, () => Find<LumiFileManager>().isWaitingForFile));
        var nodes = new List<string>();
        Runner.onNodeStart.AddListener(nodes.Add);

        // The game writes the file under a name joined with a backslash (beside the Desktop folder here) and watches
        // the name in the Desktop folder: a file deleted there is the one it sees go (the write and the deletion may
        // each raise its event).
        string watched = Path.Combine(Install.DesktopFolder, "Lumi_1.txt");
        File.WriteAllText(watched, "");
        File.Delete(watched);

        Assert.True(RunUntil(() => EngineHost.quitRequested, 10));
        Assert.Equal(new[] { "LumiFiledDeleted" }, nodes.Distinct());
        Assert.Same(GameObject.Find("LumiGlitchBall").transform, Player.transform.parent);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>A picture of width x height, white but for a black square of side <paramref name="painted"/> in the middle.</summary>
    static byte[] Picture(int width, int height, int painted)
    {
        var pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            int x = i % width - (width - painted) / 2, y = i / width - (height - painted) / 2;
            pixels[i] = x >= 0 && x < painted && y >= 0 && y < painted ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255);
        }
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        return texture.EncodeToPNG();
    }

    /// <summary>
    /// The first paint puzzle: the safe makes a key of the picture painted into its file on the Desktop; a picture too
    /// big for the screen and a key too small for the keyhole each get their node, and a key that fills the keyhole,
    /// dragged onto it, lights the level's bulb and goes on to the next puzzle. Then the safe explodes.
    /// </summary>
    [Fact]
    public void APaintedKeyThatFitsTheKeyholeOpensTheSafeAndTheSafeExplodes()
    {
        Enter<PreintroFunctions>(1, 5);
        var safe = Find<KeyholePaintGame>();
        var nodes = new List<string>();
        Runner.onNodeStart.AddListener(nodes.Add);
        Say("<<StartListeningToCurrentPuzzleFileChanges>>");
        Assert.Equal(Path.Combine(Install.DesktopFolder, "Lumi_safe_key.png"), safe.filePath);
        Assert.True(File.Exists(safe.filePath));
        Assert.Null(Find<DesktopSafeKey>());

        DesktopSafeKey Paint(byte[] picture, System.Func<bool> answered)
        {
            nodes.Clear();
            File.WriteAllBytes(safe.filePath, picture);
            Assert.True(RunUntil(answered, 10));
            // One write can raise more than one change; each rebuilds the key and the old one shrinks away.
            RunFor(0.5);
            return (DesktopSafeKey)safe.Get("_safeKey");
        }

        void DropOnKeyhole(DesktopSafeKey key)
        {
            key.transform.position = safe.keyholeSpriteRenderer.transform.position;
            Skip(0.1);
            key.desktopCharacter.onStopDragging.Invoke(key.desktopCharacter);
            Skip(0.1);
        }

        Assert.Null(Paint(Picture(1800, 4, 0), () => nodes.Contains("PaintMiniGameKeyIsTooBig")));

        // The first key made plays its node once.
        DropOnKeyhole(Paint(Picture(60, 60, 24), () => nodes.Contains("PaintMiniGame1B")));
        Assert.Equal(Color.green, safe.keyholeIndicatorRenderer.color);
        Assert.Equal("PaintMiniGameKeyIsTooSmall", nodes.Last());

        var key = Paint(Picture(60, 60, 45), () => nodes.Count == 0 && safe.Get("_safeKey") != null && (int)safe.Get("_numberOfKeyPixels") > 800);
        Assert.Equal(1, key.spriteRenderer.sprite.GetPhysicsShapeCount());
        // Half over the hole's edge it fits only partly.
        key.transform.position = safe.keyholeSpriteRenderer.transform.position + new Vector3(0.5f, 0f, 0f);
        Skip(0.1);
        Assert.Equal(Color.yellow, safe.keyholeIndicatorRenderer.color);
        DropOnKeyhole(key);
        Assert.Same(safe.lightTurnedOnSprite, safe.finishedLightbulbs[0].sprite);
        Assert.Null(safe.finishedLightbulbs[1].sprite);
        Assert.Equal("PaintMiniGame2", nodes.Last());
        Assert.Equal("PaintMiniGame2", Find<VirtualDesktopManager>().currentState.currentDialogueNodeName);
        Skip(0.1);
        Assert.Null(Find<DesktopSafeKey>());

        Say("<<SafeExplode>>");
        Skip(1.1);
        Assert.Null(Find<KeyholePaintGame>());
        Assert.NotNull(GameObject.Find("SafeExplosion(Clone)"));
        Assert.Equal("surprised2", Player.animationSystem.currentAnimation);
        Assert.True(Skip(20, () => !Runner.IsDialogueRunning));
        Assert.Null(GameObject.Find("SafeExplosion(Clone)"));
        Assert.Equal("happy", Player.animationSystem.currentAnimation);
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

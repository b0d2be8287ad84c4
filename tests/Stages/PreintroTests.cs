using System.IO;
using Example;
using UnityEngine;
using Xunit;

/// <summary>Stage 1, the pre-intro: the glitch ball becoming Lumi, the name prompt, the memory loader's start.</summary>
public class PreintroTests : StageTestBase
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
        Assert.True(Find<VirtualDesktopManager>().trackWindows);

        Assert.True(Skip(4, () => Runner.CurrentNodeName == "LumiRestored1"));
        Assert.Equal("LumiRestored1", (string)SavedGame()["states"]["storyState"]["currentDialogueNodeName"]);
        Assert.Empty(EngineHost.errors);
    }
}

/*
 * Tests stage 7 by booting, loading the stage at entry 0 and waiting for its LumiOfelia2nd node to
 * start. They then drive the memory by starting made-up Yarn nodes of the stage's commands and
 * stepping frames until the dialogue ends. The sneak-out and FlipOfelia tests step paced frames
 * with RunUntil. The vortex-to-coins test switches pacing off and bounds each wait in game time
 * with PlayUntil. The exit test follows the hand-over to stage 8 and checks the save written for
 * it. Each test except the FlipOfelia one ends by requiring that the engine logged no errors.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Stage 7, the second Lumi and Ofelia memory: set up and run when the stage starts, its scenes, the exit to stage 8.</summary>
public class LumiOfelia2Tests : StageTestBase
{
    public LumiOfelia2Tests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Looked up again on every read, so it holds whichever object is named Ofelia when it is used.
    /// </summary>
    static Transform Ofelia => Named("Ofelia").transform;

    /// <summary>
    /// Load adds the listener that fills nodesStarted before it loads the stage, so the node this
    /// waits for (up to 2 seconds) is seen even when it starts during the stage's own start-up.
    /// </summary>
    LumiOfelia2ndCutscene LoadMemory()
    {
        var cutscene = Load<LumiOfelia2ndCutscene>(7);
        Assert.True(RunUntil(() => nodesStarted.Contains("LumiOfelia2nd"), 2), "the memory's dialogue did not start");
        return cutscene;
    }

    [Fact]
    public void TheStageSetsTheMemoryUpWithLumiAsAChildAndItsSneakOutSceneRuns()
    {
        // The memory opens with Lumi on the child animator, parked at (0, 100, 0) with a kinematic
        // body, before any scene command has run.
        LoadMemory();
        Assert.Equal("YoungLumi", Player.animationSystem.animator.runtimeAnimatorController.name);
        Assert.Equal(new Vector3(0, 100, 0), Player.transform.position);
        Assert.True(Player.rigidbody.isKinematic);

        Yarn("<<SneakOutScene>>");
        // No frame is stepped between starting the node and this check, so the command has to
        // place Lumi at the spawn point as soon as it starts.
        Assert.Equal(Named("SneakLumiSpawn").transform.position, Player.transform.position);
        Assert.True(Ofelia.gameObject.activeSelf);
        Assert.True(RunUntil(() => !Runner.IsDialogueRunning, 5), "the sneak-out did not finish");
        // The last argument is a precision of 3 decimal places, so a walk that stops within about
        // 0.0005 of the marker's x still passes.
        Assert.Equal(Named("SneakLumiMove").transform.position.x, Player.transform.position.x, 3);
        Assert.Equal(Named("SneakOfeliaMove").transform.position.x, Ofelia.position.x, 3);
        Assert.True(Player.enabled);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheMemoryJumpsIntoTheVortexVisitsLumisRoomAndEndsWithThePhotoInTheCoinField()
    {
        LoadMemory();
        // From here frames no longer wait for real time, so the 15, 90 and 10 seconds given to
        // PlayUntil below are game time that runs as fast as the host can step.
        Unpaced();

        // The four commands run in order in one node, and PlayUntil waits for the whole node, not
        // for each command.
        Yarn("<<SneakOutScene>>", "<<SneakOutScene_Exit>>", "<<TransitionToVortex>>", "<<OfeliaEnterVortex 0>>");
        Assert.True(PlayUntil(() => !Runner.IsDialogueRunning, 15), "the vortex jumps did not finish");
        Assert.False(Named("SneakOutScene").activeSelf);
        Assert.True(Named("VortexScene").activeSelf);
        Assert.Equal(Named("LumiJump1").transform.position, Player.transform.position);
        Assert.Equal(Named("VortexCenter").transform.position, Ofelia.position);

        Yarn("<<SceneFadeOut>>", "<<TransitionToLumiRoom>>", "<<MrTutorialExit>>", "<<LumiRoomMontage>>");
        Assert.True(PlayUntil(() => !Runner.IsDialogueRunning, 90), "the room montage did not finish");
        Assert.False(Named("VortexScene").activeSelf);
        Assert.True(Named("LumiRoomScene").activeSelf);
        // The label passed with each check names the object that failed to show.
        Assert.All(new[] { "Toy0", "Toy1", "Toy2", "Toy3", "Explosion" }, name => Assert.True(Named(name).activeSelf, name));
        Assert.False(Named("MrTutorial").activeSelf);
        Assert.All(Named("Fire0").GetComponentsInChildren<ParticleSystem>(), fire => Assert.False(fire.isPlaying));
        Assert.Equal(Named("DogSleep").transform.position, Named("DogSprite").transform.position);

        Yarn("<<CoinScene>>", "<<CoinsSpawn 2>>");
        Assert.True(PlayUntil(() => !Runner.IsDialogueRunning, 10), "the coin scene did not finish");
        Assert.True(Named("CoinCollectionScene").activeSelf);
        Assert.False(Named("PhotoOnFloor").activeSelf);
        // Counted across the whole scene by name prefix: the coin scene must leave exactly 4
        // falling coins with circle colliders.
        Assert.Equal(4, Object.FindObjectsOfType<CircleCollider2D>().Count(c => c.name.StartsWith("FallingCoin")));
        Assert.Equal("lookAtPhoto", Player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void FlipOfeliaTurnsHerAroundOrFacesHerTheGivenWay()
    {
        LoadMemory();
        Yarn("<<SneakOutScene>>");
        RunUntil(() => !Runner.IsDialogueRunning, 5);
        var sprite = Ofelia.GetComponentInChildren<SpriteRenderer>();
        // Sets a known facing first, so each toggle below has a definite expected result.
        sprite.flipX = false;

        // With no argument the command turns her around. With true or false it sets her facing,
        // which is why two trues in a row still leave flipX true.
        Yarn("<<FlipOfelia>>");
        Assert.True(sprite.flipX);
        Yarn("<<FlipOfelia>>");
        Assert.False(sprite.flipX);
        Yarn("<<FlipOfelia true>>", "<<FlipOfelia true>>");
        Assert.True(sprite.flipX);
        Yarn("<<FlipOfelia false>>");
        Assert.False(sprite.flipX);
    }

    [Fact]
    public void LeavingTheMemoryFreezesLumiOnThePhotoAndLoadsTheLaifuStage()
    {
        LoadMemory();

        // Right after the command, without a frame stepped, the dialogue has stopped, input is off
        // and Lumi holds the photo pose.
        Yarn("<<ExitCutscene>>");

        Assert.False(Runner.IsDialogueRunning);
        Assert.False(Player.inputEnabled);
        Assert.Equal("lookAtPhoto", Player.animationSystem.currentAnimation);
        // After 1.5 seconds of real time stage 7 must still be the running stage. The hand-over to
        // stage 8 comes later, within the next 10 seconds.
        RunFor(1.5);
        Assert.True(StageRunning<LumiOfelia2ndCutscene>());
        Assert.True(RunUntil(StageRunning<LaifuStageFunctions>, 10), "stage 8 did not load");
        Assert.Equal(8, StoryMode.currentStageData.stageIndex);
        // The save written for the hand-over points at stage 8, entry 0.
        Assert.Equal(8, (int)SavedGame()["stageIndex"]);
        Assert.Equal(0, (int)SavedGame()["entryIndex"]);
        Assert.Empty(EngineHost.errors);
    }
}

/*
 * Tests stage 10, the fourth desktop chapter, by starting it through Load, driving it with Yarn
 * commands in RunNode and advancing time with Skip. Each test then checks the current dialogue
 * node, the saved chapter phase, Lumi's and the dog's animations and the free-mode menu node. Most
 * tests also require that the engine logged no errors. Some private parts of Desktop4 are reached
 * through Get by field name.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

/// <summary>
/// Stage 10, the fourth desktop chapter: its start and the save points it resumes from, Lumi's breakdown, her
/// running away and being found, the many Lumis, the outfit change, the final boss's start and the return to the
/// desktop after a lost phase.
/// </summary>
public class Desktop4Tests : DesktopStageTestBase
{
    /// <summary>
    /// The helper programs fixture is only passed on to the base class.
    /// </summary>
    public Desktop4Tests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Entry 0 is the plain chapter start. The prepare action goes to Start along with the stage
    /// number 10, and the resume theory uses it to plant a saved phase before the chapter runs.
    /// </summary>
    Desktop4 Load(int entry = 0, Action prepare = null) => Start<Desktop4>(10, entry, prepare);

    static PlayerInputController Player => Find<PlayerInputController>();

    /// <summary>
    /// Reads the phase as the saved game stores it, under the float Yarn variables, and truncates
    /// it to an int for comparison.
    /// </summary>
    int SavedChapterPhase() => (int)SavedGame()["floatYarnVariables"]["$chapter4StagePhase"];

    /// <summary>
    /// The dog's current animation name, taken from the AnimationSystem among its entity
    /// properties.
    /// </summary>
    static string DogAnimation(Desktop4 functions) => functions.dog.properties.GetObjectOfType<AnimationSystem>().currentAnimation;

    /// <summary>
    /// The animator controller's name tells Lumi's outfit and pose apart, for example "Black
    /// standSerious" once she wears black.
    /// </summary>
    static string LumiController => Player.animationSystem.animator.runtimeAnimatorController.name;

    [Fact]
    public void ANewChapterStartsTheStoryWithLumiInHorrorAndSavesItsFirstPhase()
    {
        var functions = Load();

        Assert.Equal("Chapter4Start", Runner.CurrentNodeName);
        Assert.Equal("Desktop4_FreeMenu1", Save.states.freeState.menuDialogueNodeName);
        Assert.True(Variables.GetValue("$chapter4Started").AsBool);
        Assert.Equal(1, SavedChapterPhase());
        Assert.Equal("horror", Player.animationSystem.currentAnimation);
        Assert.Equal("whimper", DogAnimation(functions));
        Assert.Equal(new Vector2(-1f, Find<VirtualDesktopManager>().pointAboveBottomCollider), (Vector2)functions.dog.transform.position);
        Assert.Equal("Desktop4Music", Find<AudioManager>().currentMusic.name);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// A nonzero entry wins over the saved phase: entry 3 with saved phase 0 lands on LumiFound at
    /// phase 3. Entry 0 with saved phase 5 resumes from the save at LumiTalksAboutHerPlan.
    /// </summary>
    [Theory]
    [InlineData(3, 0, "LumiFound", 3, "sad2", "whimper")]
    [InlineData(0, 5, "LumiTalksAboutHerPlan", 5, "serious2", "serious")]
    public void TheChapterResumesAtItsSavePointOrTheOneAnEntryPointGives(int entry, int savedPhase, string expectedNode,
        int expectedPhase, string lumiAnimation, string dogAnimation)
    {
        var functions = Load(entry, () => Variables.SetValue("$chapter4StagePhase", savedPhase));

        Assert.Equal(expectedNode, Runner.CurrentNodeName);
        Assert.Equal(expectedPhase, SavedChapterPhase());
        Assert.Equal(lumiAnimation, Player.animationSystem.currentAnimation);
        Assert.Equal(dogAnimation, DogAnimation(functions));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AtTheSonarSavePointTheDogWaitsToSearchWithLumisMenuOnIt()
    {
        var functions = Load(2);

        // The dog's wait pose and menu only show once this delay has passed after loading.
        Skip(1.5);

        Assert.Equal("tailBlinking", DogAnimation(functions));
        Assert.Equal("StoryMode_LookingForLumiMenu", Save.states.freeState.menuDialogueNodeName);
        Assert.Equal("Desktop4_Free1", Runner.CurrentNodeName);
        Assert.True(functions.dog.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu);
        Assert.Same(functions.dog.transform, Find<YarnDialogueUIRouter>().bubbleTransformToFollow);
        Assert.Equal(2, SavedChapterPhase());
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// Entries 6 and 7 both resume at phase 6 in the black outfit and differ only in Lumi's height:
    /// 0.1 for entry 6 and 200 for entry 7.
    /// </summary>
    [Theory]
    [InlineData(6, 0.1f)]
    [InlineData(7, 200f)]
    public void FromTheLastSavePointTheChapterIsFreeWithLumiInBlack(int entry, float lumiHeight)
    {
        var functions = Load(entry);

        Assert.True(functions.changedOutfit);
        Assert.Equal("Black standSerious", LumiController);
        Assert.Equal("FreeModeMenu", Save.states.freeState.menuDialogueNodeName);
        Assert.Equal("Desktop4_Free1", Runner.CurrentNodeName);
        Assert.True(Variables.GetValue("$agreedToHelpHackTheComputer").AsBool);
        Assert.Equal(6, SavedChapterPhase());
        // Compared to three decimal places.
        Assert.Equal(lumiHeight, Player.transform.position.y, 3);
        Assert.Equal("serious", DogAnimation(functions));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumisBreakdownFillsTheScreenWithHerScreamThenTheBitterTruthPlays()
    {
        Load();
        // The breakdown texts come from a private field so the test can check each one.
        var texts = (SuperTextMesh[])Find<Desktop4>().Get("_breakdownTexts");

        // The second command sets $done, which shows when the breakdown command has finished.
        RunNode("<<LumiMentalBreakdown>>", "<<set $done to true>>");
        Skip(1.1);
        Assert.All(texts, text => Assert.True(text.gameObject.activeSelf && text.text == "Scream"));
        // Waits up to 5 more seconds, stopping once $done is set.
        Skip(5, () => Variables.GetValue("$done").AsBool);

        Assert.True(Variables.GetValue("$done").AsBool);
        // Afterwards the texts' common parent is hidden.
        Assert.False(texts[0].transform.parent.gameObject.activeSelf);
        Assert.Equal("BitterTruth", Find<AudioManager>().currentMusic.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumiRunsAwayAsAGlitchBallAndTheDogGetsReadyToSearch()
    {
        var functions = Load();

        RunNode("<<LumiRunsAway>>", "<<set $gone to true>>");
        Skip(1);
        // While the glitch ball is shown, Lumi is parked at (0, 100, 0) with a kinematic
        // rigidbody.
        Assert.Equal(new Vector3(0, 100, 0), Player.transform.position);
        Assert.True(Player.rigidbody.isKinematic);
        Assert.True(GameObject.Find("GlitchBall").activeSelf);
        Skip(6, () => Variables.GetValue("$gone").AsBool);
        // After $gone is set, a further 1.6 seconds passes before the ball is gone and the dog has
        // switched to its searching pose.
        Skip(1.6);

        Assert.Null(GameObject.Find("GlitchBall"));
        Assert.Equal("tailBlinking", DogAnimation(functions));
        Assert.Equal("StoryMode_LookingForLumiMenu", Save.states.freeState.menuDialogueNodeName);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// What the chapter does with the sonar's findings. The sonar cannot search here (it opens the system drive in
    /// Explorer and walks to System32), so its findings are raised as it raises them.
    /// </summary>
    [Fact]
    public void TheSonarsFindingsMoveTheDogAndTheLastFolderBringsLumiBack()
    {
        var functions = Load(2);
        // The sonar is pulled from a private field so its events can be raised directly.
        var sonar = (SonarGame)functions.Get("_sonarGame");

        // Entering correct folder 1 opens the hierarchy flag. Then an incorrect folder (4, 2)
        // clears the flag and makes the dog whimper.
        sonar.onEnterCorrectFolder.Invoke(1);
        Assert.True(Variables.GetValue("$sonarGame_HierarchyOpen").AsBool);
        sonar.onEnterIncorrectFolder.Invoke(4, 2);
        Assert.False(Variables.GetValue("$sonarGame_HierarchyOpen").AsBool);
        Assert.Equal("whimper", DogAnimation(functions));

        // Correct folder 2 is the last one here. It sets $foundLumi and turns the sonar off.
        sonar.onEnterCorrectFolder.Invoke(2);
        Assert.True(Variables.GetValue("$foundLumi").AsBool);
        Assert.False(Variables.GetValue("$sonarActive").AsBool);
        // Waits up to 7 seconds for Lumi to be brought back and the LumiFound node to start.
        Skip(7, () => Runner.CurrentNodeName == "LumiFound");

        Assert.Equal("LumiFound", Runner.CurrentNodeName);
        Assert.Equal(Find<VirtualDesktopManager>().pointAboveBottomCollider, Player.transform.position.y, 3);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.Equal("sad2", Player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ManyLumisSpreadOutFromHerAndFadeAway()
    {
        Load();
        var lumi = Player.transform.position;

        RunNode("<<ManyLumis 0>>");
        Skip(2);
        // The clones are named "LumiClone #0" to "LumiClone #45", 46 in all.
        var clones = Enumerable.Range(0, 46).Select(i => GameObject.Find("LumiClone #" + i)).ToArray();
        Assert.All(clones, Assert.NotNull);
        // The farthest pair has arrived and shakes around its place.
        Assert.Equal(lumi.x + 11.25, clones[44].transform.position.x, 0.1);
        Assert.Equal(lumi.x - 11.25, clones[45].transform.position.x, 0.1);

        // Phase 1 of the command fades the clones. After 1.2 seconds the first one is gone.
        RunNode("<<ManyLumis 1>>");
        Skip(1.2);

        Assert.Null(GameObject.Find("LumiClone #0"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumiChangesIntoHerBlackOutfitAndComesBackDown()
    {
        var functions = Load();

        RunNode("<<LumiChangeOutfit>>", "<<set $changed to true>>");
        // Waits up to 20 seconds for the outfit change to finish.
        Skip(20, () => Variables.GetValue("$changed").AsBool);

        Assert.True(Variables.GetValue("$changed").AsBool);
        Assert.True(functions.changedOutfit);
        Assert.Equal("Black openEyes", LumiController);
        // The first child of Lumi's animator carries its own animator, which must hold the black
        // clown nose controller.
        Assert.Equal("BlackClownNose", Player.animationSystem.animator.transform.GetChild(0).GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(Player.characterMovementController.enabled);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ASavePointIsSavedAtOnce()
    {
        Load();

        // No time is skipped, so the phase must already be in the save when the command returns.
        RunNode("<<SetDesktop4Savepoint 4>>");

        Assert.Equal(4, SavedChapterPhase());
    }

    [Fact]
    public void TheFinalBossFightStartsWithTheDogTransformedAndLumiRaisedIntoThePhaseOnePosition()
    {
        var functions = Load(6);
        var boss = Find<DesktopBoss>();

        RunNode("<<StartFinalBossFight>>");
        // After 0.1 seconds the dog is transforming, and neither character can open a menu or, for
        // the dog, be dragged.
        Skip(0.1);
        Assert.Equal("transformForBoss", DogAnimation(functions));
        Assert.False(Player.entity.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu);
        Assert.False(functions.dog.properties.GetObjectOfType<DesktopCharacter>().canDrag);
        Skip(5);

        var phase = Find<DesktopBossFirstPhase>();
        Assert.True(boss.dogTransformed);
        // Phase one begins with all its lives.
        Assert.Equal(phase.totalLives, phase.lives);
        Assert.Equal(1, Variables.GetValue("$currentPhase").AsNumber);
        // Lumi is raised to (0, 2, 0) for phase one.
        Assert.Equal(new Vector3(0f, 2f, 0f), Player.transform.position);
        Assert.Equal("Phase1Music", Find<AudioManager>().currentMusic.name);
        Assert.NotNull(Find<EnergyOrb>());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ALostPhaseReturnsToTheDesktopWithTheDogBackAndItsGiveUpDialogue()
    {
        var functions = Load(6);
        var boss = Find<DesktopBoss>();
        // Sets up a fight in progress: the dog transformed, the desktop hidden and the dog
        // invisible.
        boss.dogTransformed = true;
        functions.ToggleDesktop(false);
        functions.ToggleDogVisibile(false);

        // The lost phase number picks the give-up node, so phase 3 leads to GiveUpPhase3.
        functions.ReturnToDesktop(3);
        Skip(1.5, () => Runner.CurrentNodeName == "GiveUpPhase3");

        Assert.Equal("GiveUpPhase3", Runner.CurrentNodeName);
        Assert.True(Find<VirtualDesktopManager>().isDesktopModeActive);
        Assert.False(boss.dogTransformed);
        Assert.Equal("serious", DogAnimation(functions));
        // The dog is physical again: its rigidbody is not kinematic and every collider under it is
        // enabled.
        Assert.False(functions.dog.properties.GetObjectOfType<Rigidbody2D>().isKinematic);
        Assert.All(functions.dog.GetComponentsInChildren<Collider2D>(), collider => Assert.True(collider.enabled));
        Assert.Equal("sad2", Player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }
}

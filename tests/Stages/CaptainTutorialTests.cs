using Example;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>Stage 2, the Captain Tutorial chapter: its Yarn commands as the chapter's script runs them, and its end.</summary>
public class CaptainTutorialTests : StageTestBase
{
    public CaptainTutorialTests(HelperProgramsFixture helpers) : base(helpers) { }

    public override void Dispose()
    {
        SteamTestHooks.Reset();
        base.Dispose();
    }

    CaptainTutorialStageFunctions _stage;

    T Scene<T>(string field) => (T)_stage.Get(field);

    static InputAction Action(string name) => Saves.playerInputActionAsset.FindAction(name);

    void Enter(int entry = 0) => _stage = Enter<CaptainTutorialStageFunctions>(2, entry);

    [Fact]
    public void TheChapterStartsWithLumiAsleepAndTheIntroCardWaitsForAKeyboardPreset()
    {
        Enter();
        var player = Player;
        Assert.Equal(Scene<Transform>("_aboveBedPoint").position, player.transform.position);
        Assert.Equal("sleep", player.animationSystem.currentAnimation);
        Assert.True(Scene<GameObject>("_lumiRoom").activeSelf);
        Assert.Equal("CaptainTutorialStart", Runner.CurrentNodeName);

        Say("<<ThisIsHowTheStoryBegins>>");
        var screen = Scene<AshmedaiKeybindingScreen>("_ashmedaiKeybindingScreen");
        Skip(1.6);
        Assert.True(screen.GetComponent<UIFadeable>().isVisible);
        Assert.Equal("UI", player.GetComponent<PlayerInput>().currentActionMap.name);
        Press(Action("UI/MoveDown"));
        Press(Action("UI/Proceed"));

        Assert.False(screen.GetComponent<UIFadeable>().isVisible);
        Assert.Equal("<Keyboard>/space", Action("Player/Jump").bindings[0].effectivePath);
        Assert.Equal("<Keyboard>/w", Action("Player/Move").bindings[6].effectivePath);
        Assert.Equal("Space", Variables.GetValue("$jumpKey").AsString);
        Assert.Contains("<Keyboard>/w", System.IO.File.ReadAllText(System.IO.Path.Combine(persistentPath, "help.me")));
        Assert.True(Runner.IsDialogueRunning);
        Assert.True(Skip(8, () => !Runner.IsDialogueRunning));
        Assert.Equal("thisIsHowMyStoryBegins", Find<ScreenEffectsManager>().currentFullscreenTextKey);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumiWakesUpThenLearnsToWalkAndToJumpWithTheKeyShown()
    {
        SteamTestHooks.SetClientRunning(true);
        Enter();
        SteamTestHooks.AddAchievement("LearnedToWalk", "Walk");
        SteamTestHooks.AddAchievement("LearnedToJump", "Jump");
        var player = Player;

        Say("<<LumiWakeUp>>\n<<WaitForPlayerToMove>>\n<<WaitForPlayerToJump>>");
        Skip(0.1);
        Assert.Equal("wake up", player.animationSystem.currentAnimation);
        Assert.True(Skip(2.1, () => player.characterMovementController.isJumping));
        Assert.True(player.inputEnabled);
        HitFloor(player);
        Skip(0.1);
        Assert.Equal(Vector2.one, player.speedMultiplier);

        // Walking 0.2 away from where she stands ends the first lesson.
        var text = Find<ScreenEffectsManager>();
        Assert.Equal("moveForwardTutorialText", text.currentFullscreenTextKey);
        Assert.Equal("Player", player.GetComponent<PlayerInput>().currentActionMap.name);
        player.transform.position += new Vector3(0.25f, 0f, 0f);
        Skip(0.1);
        Assert.True(new Achievement("LearnedToWalk").State);
        Assert.False(new Achievement("LearnedToJump").State);

        // The second shows the jump key; moving sideways is blocked until she has jumped and landed.
        Assert.Equal("jumpTutorialText", text.currentFullscreenTextKey);
        Assert.Equal("Press Z to jump", ((SuperTextMesh)text.Get("fullscreenText")).text);
        Assert.True(player.blockHorizontalInput);
        Press(Action("Player/Jump"));
        Assert.True(player.characterMovementController.isJumping);
        Assert.False(player.inputEnabled);
        HitFloor(player);
        Assert.True(Skip(0.5, () => !Runner.IsDialogueRunning));
        Assert.False(player.blockHorizontalInput);
        Assert.True(new Achievement("LearnedToJump").State);
        Assert.Equal("UI", player.GetComponent<PlayerInput>().currentActionMap.name);
        Assert.Empty(EngineHost.errors);
    }
}

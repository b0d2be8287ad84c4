/*
 * Checks how the desktop moves between its free, story and sleep states when Yarn commands ask it
 * to. The constructor builds a rig with a player, activates it and initializes the desktop with
 * that player, then keeps the rig's current save for later checks. Every node name the runner
 * starts is recorded in order, so each test can compare which dialogues ran. A test loads a
 * script, sets a state or starts a node, steps the engine, and then checks the state, variables,
 * player flags and the save, both in memory and as written to disk.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class DesktopStatesTests : EngineTestBase
{
    readonly DesktopRig _rig;
    readonly PlayerInputController _player;
    readonly SaveManager.GameSaveData _save;
    /// <summary>
    /// Filled by the onNodeStart listener, so it also holds nodes that a command starts partway
    /// through the same step.
    /// </summary>
    readonly List<string> _startedNodes = new List<string>();

    public DesktopStatesTests()
    {
        _rig = new DesktopRig();
        _player = _rig.AddPlayer();
        _rig.Activate();
        _rig.desktop.Initialize(_player);
        // Read only after Activate and Initialize, so it is the save object those two steps leave
        // as current.
        _save = _rig.saveManager.currentGameSave;
        _rig.runner.onNodeStart.AddListener(_startedNodes.Add);
    }

    /// <summary>
    /// Reads the written file instead of the in-memory save, so it shows what actually reached
    /// disk; it throws if no file was written.
    /// </summary>
    SaveManager.GameSaveData ReadSaveFile() =>
        JsonConvert.DeserializeObject<SaveManager.GameSaveData>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "save.me")));

    [Fact]
    public void SetFreeStateInTheStoryStopsItsNodeThenPlaysAndSavesTheFreeOne()
    {
        // The line after SetFreeState checks whether the story node kept running after the
        // command.
        _rig.Load(@"
title: GlitchBall
---
<<SetFreeState>>
<<set $storyWentOn to true>>
===
title: Free1
---
<<set $free to true>>
===");

        // With true the state's own node is started, which is GlitchBall here; the EnterStoryState
        // test passes false and starts its menu node by hand.
        _rig.desktop.SetState(_save.states.storyState, true);
        EngineHost.Step();

        // The story node runs first and Free1 is started by the command within the same step.
        Assert.Equal(new[] { "GlitchBall", "Free1" }, _startedNodes);
        Assert.Same(_save.states.freeState, _rig.desktop.currentState);
        // The flag is still false, so the story node was stopped before the line after the command
        // ran.
        Assert.False(_rig.variables.GetValue("$storyWentOn").AsBool);
        Assert.True(_rig.variables.GetValue("$free").AsBool);
        // The stopped story node is recorded as the previous node of the session.
        Assert.Equal("GlitchBall", _save.previousNodeNameThisSession);
        // The player is disabled while the free dialogue plays; in the false case below no
        // dialogue starts and the player stays enabled.
        Assert.False(_player.enabled);
        // The state being left opens the menu from now on, and so does Lumi.
        Assert.True(_save.states.storyState.canOpenMenu);
        Assert.True(_player.entity.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu);

        SaveManager.GameSaveData saved = ReadSaveFile();
        Assert.Equal("Free1", saved.states.freeState.currentDialogueNodeName);
        // Each node is counted once, and xunit compares the two dictionaries by their contents.
        Assert.Equal(new Dictionary<string, int> { ["GlitchBall"] = 1, ["Free1"] = 1 }, saved.numberOfTimesANodeHasBeenRun);
        Assert.Equal(3, saved.stageIndex);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void SetFreeStateFalseChangesTheStateWithoutDialogue()
    {
        // With the false argument only the state changes, so GlitchBall goes on and sets its flag.
        _rig.Load(@"
title: GlitchBall
---
<<SetFreeState false>>
<<set $storyWentOn to true>>
===");

        _rig.desktop.SetState(_save.states.storyState, true);
        EngineHost.Step();

        Assert.Equal(new[] { "GlitchBall" }, _startedNodes);
        Assert.Same(_save.states.freeState, _rig.desktop.currentState);
        Assert.True(_rig.variables.GetValue("$storyWentOn").AsBool);
        Assert.True(_player.enabled);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AStateWhoseNodeIsAlreadyRunningLetsItGoOn()
    {
        // Free1 calls EnterFreeState while it is already the running node of the free state.
        _rig.Load(@"
title: Free1
---
<<EnterFreeState>>
<<set $freeWentOn to true>>
===");

        _rig.desktop.SetState(_save.states.freeState, true);
        EngineHost.Step();

        // Free1 is started once and not restarted, so its run count stays at 1 and no previous
        // node is recorded.
        Assert.Equal(new[] { "Free1" }, _startedNodes);
        Assert.True(_rig.variables.GetValue("$freeWentOn").AsBool);
        Assert.Equal(1, _save.numberOfTimesANodeHasBeenRun["Free1"]);
        Assert.Null(_save.previousNodeNameThisSession);
    }

    [Fact]
    public void EnterStoryStateTakesDragFromTheStateBeingLeftAndPlaysTheStory()
    {
        _rig.Load(@"
title: FreeMenu1
---
<<EnterStoryState>>
===
title: GlitchBall
---
<<set $story to true>>
===");
        // False sets the state without starting a node, so the menu node can be started directly.
        _rig.desktop.SetState(_save.states.freeState, false);
        _rig.runner.StartDialogue("FreeMenu1");
        EngineHost.Step();

        // The state being left loses canDrag.
        Assert.False(_save.states.freeState.canDrag);
        Assert.Same(_save.states.storyState, _rig.desktop.currentState);
        Assert.True(_rig.variables.GetValue("$story").AsBool);
        // Entering the story state writes its node to the save file.
        Assert.Equal("GlitchBall", ReadSaveFile().states.storyState.currentDialogueNodeName);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void SleepStateEndsTheDialogueAndLumiFallsAsleepWhenSheLands()
    {
        _rig.Load(@"
title: GlitchBall
---
<<SetSleepState>>
<<set $storyWentOn to true>>
===");
        // The player starts out disabled, so the test can see SetSleepState enable it again.
        _player.enabled = false;
        // A bare Platform component for the player to attach to when she lands.
        var platform = new GameObject("Taskbar").AddComponent<Platform>();

        _rig.desktop.SetState(_save.states.storyState, true);
        EngineHost.Step();

        Assert.Same(_save.states.sleepState, _rig.desktop.currentState);
        Assert.False(_rig.runner.IsDialogueRunning);
        Assert.False(_rig.variables.GetValue("$storyWentOn").AsBool);
        // She is given an upward velocity of 8, and the dialogue has ended before the line after
        // the command could run.
        Assert.Equal(8, _player.rigidbody.velocity.y);
        Assert.True(_player.enabled);
        Assert.True(_player.canSetAnimations);

        // What the movement controller does when her feet touch the taskbar.
        _player.platformAttachable.AttachToPlatform(platform);

        // Landing disables her and locks her animations on "sleep".
        Assert.False(_player.enabled);
        Assert.False(_player.canSetAnimations);
        Assert.Equal("sleep", _player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WakeUpHoldsTheDialogueUntilLumiHasJumpedAndLanded()
    {
        _rig.Load(@"
title: SleepMenu
---
<<WakeUp>>
<<set $awake to true>>
===");
        // Both flags start cleared, as they are while she sleeps.
        _player.enabled = false;
        _player.canSetAnimations = false;

        _rig.runner.StartDialogue("SleepMenu");
        // The first step enables her and plays "wake up" while the dialogue waits.
        EngineHost.Step();
        Assert.True(_player.enabled);
        Assert.Equal("wake up", _player.animationSystem.currentAnimation);

        // Her animations stay locked through 140 frames and are released within the next 20, when
        // the jump velocity is set; $awake is still false, so the dialogue is still held.
        EngineHost.Run(140);
        Assert.False(_player.canSetAnimations);
        EngineHost.Run(20);
        Assert.True(_player.canSetAnimations);
        Assert.Equal(8, _player.rigidbody.velocity.y);
        Assert.False(_rig.variables.GetValue("$awake").AsBool);

        // What the physics engine reports when she lands.
        _player.entity.properties.GetObjectOfType<CollisionEventer>().onCollisionEnter.Invoke(new Collision2D());

        // The collision lets the dialogue go on, and she waves with her animations locked again.
        Assert.True(_rig.variables.GetValue("$awake").AsBool);
        Assert.False(_player.canSetAnimations);
        Assert.Equal("waveAtPlayer", _player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }
}

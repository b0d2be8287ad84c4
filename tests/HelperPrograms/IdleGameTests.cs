/*
 * Drives an IdleGameManager inside a DesktopRig against a started helper process. The tests check
 * that callers share one opening, that dialogue input is held while the store is awaited, that
 * messages the idle game sends change story state, save data and Steam achievements, and that a
 * killed process is noticed and replaced. Each test gets a fresh rig with the manager live and
 * activated. OpenAndWait is the shared precondition for a running game, and Send pushes one
 * message from the IdleGamePlayer peer and ticks that peer on every poll until the given condition
 * holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Newtonsoft.Json;
using ProcessCommunication;
using SharedOutcoreLibraries;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

public class IdleGameTests : HelperProgramTestBase
{
    readonly DesktopRig _rig;
    readonly IdleGameManager _idleGame;

    public IdleGameTests(HelperProgramsFixture helpers) : base(helpers)
    {
        _rig = new DesktopRig();
        _idleGame = _rig.Live<IdleGameManager>("Idle game");
        _rig.Activate();
    }

    public override void Dispose()
    {
        // Steam test hooks and the process environment outlive a single test instance, so both are
        // reset before the base cleanup; setting the variable to null removes it.
        SteamTestHooks.Reset();
        Environment.SetEnvironmentVariable("IDLE_GAME_STAGE_INDEX", null);
        base.Dispose();
    }

    void OpenAndWait()
    {
        bool open = false;
        _idleGame.OpenIdleGame(() => open = true);
        Assert.True(RunUntil(() => open));
    }

    /// <summary>The idle game's side of the channel, for the messages it sends on its own when played.</summary>
    ProcessCommunicationManager IdleGamePlayer() => OpenPeer("idleGameToOutcore", "outcoreToIdleGame");

    void Send<T>(ProcessCommunicationManager player, GameMessageType type, T data, Func<bool> handled)
    {
        player.SendMessage<T, string>((int)type, data);
        // The peer is ticked inside the polled condition so its side of the channel keeps
        // processing while the test waits for handled to turn true.
        Assert.True(RunUntil(() =>
        {
            player.Tick();
            return handled();
        }));
    }

    [Fact]
    public void OpeningStartsTheIdleGameOnceAndEveryCallerGoesOnAfterItsHandshake()
    {
        int opened = 0;
        _idleGame.OpenIdleGame(() => opened++);
        _idleGame.OpenIdleGame(() => opened++);
        // After one step neither callback has run, so callers wait for the idle game's handshake
        // rather than for the call itself.
        EngineHost.Step();
        Assert.Equal(0, opened);
        StartedProcess("IdleGame");

        // One start releases both queued callers together: opened goes from 0 straight to 2.
        Assert.True(RunUntil(() => opened == 2));
        Assert.True(_idleGame.isRunning);
        // Once the game is running, a new request calls back after a single step, and
        // Assert.Single below shows that no second process was started.
        _idleGame.OpenIdleGame(() => opened++);
        EngineHost.Step();

        Assert.Equal(3, opened);
        Assert.Single(StartedProcesses());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void DialogueInputIsOffWhileTheStoreIsOpen()
    {
        OpenAndWait();
        bool closed = false;

        _idleGame.WaitForStoreToBeOpened(() => closed = true);

        // This is checked straight after the call, before the completion callback, so input is
        // switched off synchronously and is back on by the time closed is set.
        Assert.False(_rig.router.enableDialogueInput);
        Assert.True(RunUntil(() => closed));
        Assert.True(_rig.router.enableDialogueInput);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WhatThePlayerDoesInTheIdleGameReachesTheStory()
    {
        // Lives: the player's health and the lives counter follow the save's bonus.
        var player = _rig.AddPlayer();
        var health = player.gameObject.AddComponent<Stat>();
        player.gameObject.AddComponent<Damageable>().healthStat = health;
        var counter = _rig.Park<LivesUICounter>("Lives").Set("_text", new GameObject("Lives text").AddComponent<TMPro.TextMeshProUGUI>());
        var commands = _rig.Park<PlayerCommands>("Player commands").Set("_diContainer", _rig.container);
        _rig.storyModeManager.Set("_saveManager", _rig.saveManager).Set("_playerCommands", commands).Set("_playerLivesUICounter", counter);
        _rig.storyModeManager.basePlayerLives = 3;
        // Base 3 and bonus 1 here; after the 2 bought below, the bonus becomes 1 + 2 = 3, and
        // health and the counter become 3 + 3 = 6.
        _rig.saveManager.currentGameSave.bonusLives = 1;
        // Steam is running; the achievement is one it has (the store's own list, which would also
        // show the game's popup for it, was read before).
        SteamTestHooks.SetClientRunning(true);
        _rig.store.Initialize();
        SteamTestHooks.AddAchievement("IdleGameMaster", "Idle game master");

        var unlocked = new List<int>();
        var bought = new List<int>();
        var midStage = new List<string>();
        _idleGame.onStageUnlocked.AddListener(unlocked.Add);
        _idleGame.onPlayerLivesBonusPurchased.AddListener(bought.Add);
        _idleGame.finalMandatoryMidStageDialogueStart.AddListener(midStage.Add);
        OpenAndWait();
        ProcessCommunicationManager idlePlayer = IdleGamePlayer();

        Send(idlePlayer, GameMessageType.GameStageUnlocked, 4, () => unlocked.Count > 0);
        Send(idlePlayer, GameMessageType.PlayButtonPressed, "", () => _rig.variables.GetValue("$wasPlayButtonPressed").AsBool);
        Send(idlePlayer, GameMessageType.PlayerLivesBonusBought, 2, () => bought.Count > 0);
        Send(idlePlayer, GameMessageType.IdleGameAchievementUnlocked, "IdleGameMaster", () => new Achievement("IdleGameMaster").State);
        Send(idlePlayer, GameMessageType.IdleGameFinishedClearing, "Stage4", () => midStage.Count > 0);
        // The clearing message is repeated without its own wait. Waiting on the stage 5 message
        // that follows gives it time to arrive, and midStage below must still hold a single entry.
        idlePlayer.SendMessage<string, string>((int)GameMessageType.IdleGameFinishedClearing, "Stage4");
        Send(idlePlayer, GameMessageType.GameStageUnlocked, 5, () => unlocked.Count > 1);

        Assert.Equal(new[] { 4, 5 }, unlocked);
        Assert.Equal(new[] { 2 }, bought);
        Assert.Equal(3, _rig.saveManager.currentGameSave.bonusLives);
        Assert.Equal(3, JsonConvert.DeserializeObject<SaveManager.GameSaveData>(
            File.ReadAllText(Path.Combine(Application.persistentDataPath, "save.me"))).bonusLives);
        Assert.Equal(6, health.baseValue);
        Assert.Equal(6, counter.lives);
        // The dialogue before the last idle stage starts once, with the data the idle game sent.
        Assert.Equal(new[] { "\"Stage4\"" }, midStage);
        Assert.True(_rig.variables.GetValue("$experiencedMidStage4Dialogue").AsBool);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WhenTheIdleGameIsClosedTheStoryHearsItAndTheNextRequestOpensItAgain()
    {
        int closed = 0;
        _idleGame.onIdleGameClosed.AddListener(() => closed++);
        OpenAndWait();
        var first = StartedProcess("IdleGame");

        // Killing the process from outside must raise onIdleGameClosed once and clear isRunning.
        first.Kill();
        Assert.True(RunUntil(() => closed == 1));
        Assert.False(_idleGame.isRunning);

        int stage = -1;
        // Asking for the stage index while nothing runs starts a fresh process, which answers 0.
        _idleGame.GetCurrentStageIndex(index => stage = index);
        Assert.True(RunUntil(() => stage == 0));
        // Single shows that exactly one process is left and that its Id differs from the killed
        // one; closed staying at 1 shows the restart raises no second close.
        Assert.NotEqual(first.Id, StartedProcesses().Single().Id);
        Assert.Equal(1, closed);
    }
}

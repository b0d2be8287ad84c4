using System;
using System.Collections.Generic;
using System.IO;
using Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Yarn.Unity;

/// <summary>
/// A stage test through the start: boots, loads the stage as the game does (from a save the test may edit first), and
/// drives it by its Yarn commands and scene entry points. What a stage does after it has loaded needs no helper
/// program to keep pace, so those frames run unpaced (Skip).
/// </summary>
public abstract class StageFlowTestBase : StoryBootTestBase
{
    protected readonly List<string> log = new List<string>();
    int _programs;

    protected StageFlowTestBase(HelperProgramsFixture helpers) : base(helpers)
    {
        Application.logMessageReceived += OnLog;
    }

    public override void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        base.Dispose();
    }

    void OnLog(string text, string stackTrace, LogType type) => log.Add(text);

    protected static SaveManager Saves => Find<SaveManager>();

    /// <summary>The player the stage was given (id 0 in the stage's container).</summary>
    protected static PlayerInputController Player => StoryMode.currentStage.context.Container.ResolveId<PlayerInputController>(0);

    /// <summary>
    /// Boots a build of that type to the main menu, lets <paramref name="editSave"/> change the save, then loads the
    /// stage.
    /// </summary>
    protected T Enter<T>(int stageIndex, int entryIndex = 0, Action<SaveManager.GameSaveData> editSave = null,
        StoryModeManager.BuildType build = StoryModeManager.BuildType.regular) where T : StageFunctions
    {
        BootToMainMenu(build);
        if (editSave != null)
        {
            editSave(Saves.currentGameSave);
            Saves.SaveGame();
        }
        var data = StoryMode.currentStageData;
        data.stageIndex = stageIndex;
        data.entryIndex = entryIndex;
        data.numberOfPlayers = 1;
        StoryMode.LoadStage(data);
        if (!RunUntil(StageRunning<T>, 30)) throw new TimeoutException($"stage {stageIndex} did not load");
        // A desktop stage initialises once the Windows helper has told it the screen (real time) and desktop mode is on
        // with its windows tracked; its first frames then register its commands.
        if (StoryMode.currentStage.isDesktopStage)
        {
            if (!RunUntil(() => Find<VirtualDesktopManager>().trackWindows, 20)) throw new TimeoutException($"stage {stageIndex} did not enter desktop mode");
            Skip(0.1);
        }
        return Find<T>();
    }

    /// <summary>Runs frames without pacing for up to <paramref name="seconds"/> of game time, or until the condition holds.</summary>
    protected static bool Skip(double seconds, Func<bool> until = null)
    {
        bool paced = EngineHost.paceToRealTime;
        EngineHost.paceToRealTime = false;
        EngineHost.Run((int)Math.Ceiling(seconds / EngineHost.frameTime), until);
        EngineHost.paceToRealTime = paced;
        return until == null || until();
    }

    /// <summary>Runs a node holding <paramref name="body"/> (commands, one a line) as the game's scripts would.</summary>
    protected void Say(string body)
    {
        string node = "Test" + ++_programs;
        Runner.Add(YarnProgram.FromSource(node, $"title: {node}\n---\n{body}\n==="));
        Runner.StartDialogue(node);
    }

    /// <summary>Runs the node and waits (unpaced) for it to end.</summary>
    protected bool SayAndWait(string body, double seconds = 30)
    {
        Say(body);
        return Skip(seconds, () => !Runner.IsDialogueRunning);
    }

    /// <summary>The collision the physics engine raises when the player's body meets a floor under her.</summary>
    protected static void HitFloor(PlayerInputController player)
    {
        Land(player, Ground(player.transform.position + Vector3.down));
    }
}

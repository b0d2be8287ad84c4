using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Yarn.Unity;

/// <summary>
/// A story stage loaded through the start: the stage's Yarn commands run through the dialogue runner as the game's
/// scripts would, the nodes the stage starts are recorded, and the next stage can be stood in for.
/// </summary>
public abstract class StageTestBase : StoryBootTestBase
{
    protected readonly List<string> nodesStarted = new List<string>();

    protected StageTestBase(HelperProgramsFixture helpers) : base(helpers) { }

    protected static PlayerInputController Player => Find<PlayerInputController>();

    /// <summary>Boots, runs <paramref name="beforeLoad"/>, loads the stage and records from then on the nodes its dialogue starts.</summary>
    protected T Load<T>(int stageIndex, int entryIndex = 0, System.Action beforeLoad = null) where T : StageFunctions
    {
        BootToMainMenu();
        beforeLoad?.Invoke();
        Runner.onNodeStart.AddListener(nodesStarted.Add);
        var data = StoryMode.currentStageData;
        data.stageIndex = stageIndex;
        data.entryIndex = entryIndex;
        data.numberOfPlayers = 1;
        StoryMode.LoadStage(data);
        if (!RunUntil(StageRunning<T>, 30)) throw new System.TimeoutException($"stage {stageIndex} did not load");
        return Find<T>();
    }

    /// <summary>Runs a node made of these lines (commands), as one of the game's scripts would.</summary>
    protected static void Yarn(params string[] lines)
    {
        string node = "Test" + System.Guid.NewGuid().ToString("N");
        Runner.Add(YarnProgram.FromSource(node, $"title: {node}\n---\n{string.Join("\n", lines)}\n==="));
        Runner.StartDialogue(node);
    }

    /// <summary>Steps frames for this much game time (RunFor counts real time).</summary>
    protected static void Play(double seconds) => EngineHost.Run((int)System.Math.Ceiling(seconds / EngineHost.frameTime));

    /// <summary>Steps frames until the condition holds or this much game time has passed.</summary>
    protected static bool PlayUntil(System.Func<bool> condition, double seconds)
    {
        EngineHost.Run((int)System.Math.Ceiling(seconds / EngineHost.frameTime), condition);
        return condition();
    }

    /// <summary>Frames no longer wait for real time (for long cutscenes once the stage runs; no helper is waited on).</summary>
    protected static void Unpaced() => EngineHost.paceToRealTime = false;

    /// <summary>Stands in for the stage the tested one hands over to: a bare stage with its camera under that scene name.</summary>
    protected static void StandInForStage(string sceneName)
    {
        EngineHost.RegisterScene(sceneName, scene => Example.StageScene.Camera(Example.StageScene.Root<NextStage>(sceneName, false).transform.parent));
    }

    protected static bool NextStageRunning() => StageRunning<NextStage>();

    public class NextStage : StageFunctions
    {
        public override IEnumerator InitializeStage(int entryIndex)
        {
            yield break;
        }
    }
}

/*
 * Checks node-run counting as dialogue is started through spawned StartDialogue components. The
 * Greeting node copies the four Yarn counting functions into variables, and Counts reads them back
 * from variable storage. Game() loads a save before any dialogue runs. The second test reads the
 * counts directly from SaveManager's currentGameSave.
 */
using UnityEngine;
using Xunit;

namespace Tests.SaveAndLoad
{
    /// <summary>Job G: node-run tracking, through StartDialogue and the Yarn functions that read the counts.</summary>
    public class NodeRunTrackingTests : StoryTestBase
    {
        const string Nodes = @"
title: Greeting
---
Hello again
<<set $runs to NodeRunCount()>>
<<set $session to NodeRunCountThisSession()>>
<<set $all to AllNodesRunCount()>>
<<set $first to IsThisFirstNodeSinceStartup()>>
===
title: Other
---
Something else
===";

        static StoryServices Game()
        {
            var game = new StoryServices().Start();
            // With no wait for input each line advances by itself, so a dialogue can finish within
            // the frame budget that Run gives it.
            game.dialogueUI.shouldWaitForInput = false;
            game.LoadGameSave();
            return game;
        }

        static StartDialogue Starter(StoryServices game, YarnProgram program, string node) =>
            game.Spawn<StartDialogue>(node, starter =>
            {
                starter.yarnProgram = program;
                starter.startNode = node;
                starter.clearCurrentDialogueProgram = false;
            });

        static void Run(StartDialogue starter)
        {
            bool complete = false;
            starter.onDialogueComplete.AddListener(() => complete = true);
            starter.RunDialogue();
            // Runs up to 30 frames, stopping once onDialogueComplete has fired; the assert fails
            // the test if it never did.
            EngineHost.Run(30, () => complete);
            Assert.True(complete);
        }

        (float runs, float session, float all, bool first) Counts(StoryServices game) =>
            (game.variables.GetValue("$runs").AsNumber, game.variables.GetValue("$session").AsNumber,
                game.variables.GetValue("$all").AsNumber, game.variables.GetValue("$first").AsBool);

        [Fact]
        public void NodeRunsAreCountedPerNodeAndSessionAndTheNodeCountsOutliveARestart()
        {
            var game = Game();
            var program = Program("Story", Nodes);
            var greeting = Starter(game, program, "Greeting");
            var other = Starter(game, program, "Other");

            Run(greeting);
            // After one Greeting run: its own count is 1, its count this session is 1, any node
            // this session is 1, and it is the first node since startup.
            Assert.Equal((1f, 1f, 1f, true), Counts(game));
            Run(other);
            Run(greeting);
            // After Other and then Greeting again: Greeting has run 2 times overall and 2 this
            // session, and any node has run three times (Greeting, Other, Greeting). It is no
            // longer the first node.
            Assert.Equal((2f, 2f, 3f, false), Counts(game));
            game.SetCurrentStage(4, 0);
            game.saveManager.SaveGame();

            EngineHost.Reset();
            game = Game();
            Run(Starter(game, Program("Story", Nodes), "Greeting"));

            // After the restart only the per-node total comes back through save.me, giving 2 saved
            // + 1 = 3. The session counts restart at 1, and the run is again the first since
            // startup.
            Assert.Equal((3f, 1f, 1f, true), Counts(game));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void StartingFromANamedNodeDoesNotCountTheRun()
        {
            var game = Game();
            var starter = Starter(game, Program("Story", Nodes), "Other");
            Run(starter);

            bool complete = false;
            starter.onDialogueComplete.AddListener(() => complete = true);
            // RunDialogueFromNode does not count, so the earlier RunDialogue stays the only
            // counted run of Other.
            starter.RunDialogueFromNode("Other");
            EngineHost.Run(30, () => complete);

            Assert.True(complete);
            Assert.Equal(1, game.saveManager.currentGameSave.numberOfTimesANodeHasBeenRun["Other"]);
            Assert.Equal(1, game.saveManager.currentGameSave.numberOfTimesAnyNodeHasBeenRunThisSession);
        }
    }
}

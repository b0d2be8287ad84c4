// Stand-in for the game's idle game helper program: answers the game's requests from its own stage and play statistics.
using System;
using System.Globalization;
using Newtonsoft.Json;
using ProcessCommunication;
using SharedOutcoreLibraries;

/// <summary>
/// Nobody plays this idle game: a play session the game waits for ends at once with nothing
/// collected, the store closes as soon as it opens, and nothing is bought or unlocked, so it
/// never sends a message of its own. The stage it starts at, as its save would hold it, is
/// IDLE_GAME_STAGE_INDEX (0 by default).
/// </summary>
internal static class Program
{
    private const string StageVariable = "IDLE_GAME_STAGE_INDEX";

    private static readonly IdleGameStatsData _stats = new IdleGameStatsData();
    private static int _stageIndex;

    private static void Main()
    {
        var stageText = Environment.GetEnvironmentVariable(StageVariable);
        _stageIndex = string.IsNullOrEmpty(stageText) ? 0 : int.Parse(stageText, CultureInfo.InvariantCulture);

        var manager = GameProcess.OpenChannel("IdleGame", "outcoreToIdleGame", "idleGameToOutcore", Answer);

        GameProcess.RunWhileAlive(() =>
        {
            manager.Tick();
            return true;
        });
    }

    /// <summary>
    /// The reply is message.data: requests answered with what they sent keep it as it is.
    /// </summary>
    private static ProcessCommunicationManager.MessageProcessResult Answer(ProcessCommunicationManager manager,
        MessageToClient message)
    {
        switch ((IdleGameMessageType)message.messageId)
        {
            case IdleGameMessageType.IdleGameSignalDoneOpening:
            case IdleGameMessageType.AddTutorialMarker:
            case IdleGameMessageType.DeleteTutorialMarker:
            case IdleGameMessageType.ForceShowTutorial:
            case IdleGameMessageType.ChangeLanguageTo:
            case IdleGameMessageType.OpenStoreShop:
            case IdleGameMessageType.ReloadCurrentIdleGameStage:
                break;

            case IdleGameMessageType.CurrentPlaySessionFinished:
                _stats.numberOfSessionsRan++;
                _stats.lastPlayStats = new IdleGameStatsData.PlayStats
                {
                    workersStats = new[] { new IdleGameStatsData.WorkerStats() }
                };
                break;

            case IdleGameMessageType.GetGameStats:
                message.data = JsonConvert.SerializeObject(_stats);
                break;

            case IdleGameMessageType.AutoFillWorkerScripts:
                // No worker script is written here.
                message.data = JsonConvert.SerializeObject(false);
                break;

            case IdleGameMessageType.GetCurrentStageIndex:
                message.data = JsonConvert.SerializeObject(_stageIndex);
                break;

            case IdleGameMessageType.IdleGameStoreTutorialStep:
                // Nothing was selected or bought in the store.
                message.data = JsonConvert.SerializeObject(0);
                break;

            default:
                return ProcessCommunicationManager.MessageProcessResult.Failed;
        }

        return ProcessCommunicationManager.MessageProcessResult.Success;
    }
}

namespace SharedOutcoreLibraries
{
    /// <summary>
    /// Requests the game sends to the idle game.
    /// </summary>
    public enum IdleGameMessageType
    {
        /// <summary>
        /// Every value is explicit, so members can be reordered without renumbering. None is 0, so
        /// default(IdleGameMessageType) matches no member.
        /// </summary>
        IdleGameSignalDoneOpening = 1,
        AddTutorialMarker = 2,
        DeleteTutorialMarker = 3,
        CurrentPlaySessionFinished = 4,
        GetGameStats = 5,
        ForceShowTutorial = 6,
        ChangeLanguageTo = 7,
        AutoFillWorkerScripts = 8,
        GetCurrentStageIndex = 9,
        OpenStoreShop = 10,
        IdleGameStoreTutorialStep = 11,
        ReloadCurrentIdleGameStage = 12
    }
}

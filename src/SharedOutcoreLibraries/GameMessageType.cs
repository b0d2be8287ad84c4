namespace SharedOutcoreLibraries
{
    /// <summary>
    /// Messages the idle game sends to the game.
    /// </summary>
    public enum GameMessageType
    {
        GameStageUnlocked = 1,
        PlayButtonPressed = 2,
        PlayerLivesBonusBought = 3,
        IdleGameAchievementUnlocked = 4,
        IdleGameFinishedClearing = 5
    }
}

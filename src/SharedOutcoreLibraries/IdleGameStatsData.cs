namespace SharedOutcoreLibraries
{
    /// <summary>
    /// The idle game's play statistics: how many sessions ran and what the last one collected.
    /// </summary>
    public class IdleGameStatsData
    {
        public int numberOfSessionsRan;
        public PlayStats lastPlayStats;

        public class PlayStats
        {
            public int collectedCoins;
            public WorkerStats[] workersStats;
        }

        public class WorkerStats
        {
            public int collectedItems;
        }
    }
}

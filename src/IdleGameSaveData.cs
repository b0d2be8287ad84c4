/*
 * Holds the serializable save state of the idle game. This covers progression (current stage,
 * per-stage upgrades, activated functions by key, coins, worker tuning), extra lives, pending
 * achievements and the music and sound toggles.
 */
using System.Collections.Generic;

public class IdleGameSaveData
{
    [System.Serializable]
    public class ProgressionState
    {
        public int stageIndex;

        public int playerHealthBonus;

        public List<StageProgressionState> stagesData = new List<StageProgressionState>();

        public Dictionary<string, ActivatedFunctionInfo> activatedFunctions = new Dictionary<string, ActivatedFunctionInfo>();

        public uint collectedCoins;

        public int workersCount = 1;
        public int maxItemsPerWorker = 5;
        public float stepTime = 0.5f;
    }

    /// <summary>
    /// Indexes stagesData with stageIndex. stagesData must hold an entry for the current stage, or
    /// this throws ArgumentOutOfRangeException.
    /// </summary>
    public StageProgressionState currentStageData => progressData.stagesData[progressData.stageIndex];
    public ProgressionState progressData;
    public int extraLives;

    public List<string> achievementsToUnlock = new List<string>();

    public bool musicEnabled = true;
    public bool sfxEnabled = true;

    public class StageProgressionState
    {
        /// <summary>
        /// A set, so recording the same upgrade index twice keeps one entry.
        /// </summary>
        public HashSet<int> activatedUpgradesIndices = new HashSet<int>();
    }

    public class ActivatedFunctionInfo
    {
        public int stageIndex;
        public int upgradeIndex;
    }
}

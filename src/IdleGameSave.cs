/*
 * Save-game container for per-stage upgrade progress, activated functions, step timing and health
 * bonuses, coins, tutorial ids, pending achievements, and audio toggles.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;


public class IdleGameSave
{
    public IdleGameSave()
    {
    }

    [System.Serializable]
    public class ProgressionState
    {
        public int stageIndex;
        public List<StageProgressionState> stagesData = new List<StageProgressionState>();
        public Dictionary<string, ActivatedFunctionInfo> activatedFunctions = new Dictionary<string, ActivatedFunctionInfo>();
        /// <summary>
        /// A new ProgressionState starts with 5 items per worker, a 0.5 step time, and no bonuses
        /// or coins.
        /// </summary>
        public int maxItemsPerWorker = 5;
        public float stepTimeBonus = 0;
        public float stepTime = 0.5f;
        public int playerHealthBonus = 0;
        public uint collectedCoins = 0;
        public List<string> tutorialIDs = new List<string>();
    }

    public class StageProgressionState
    {
        public HashSet<int> activatedUpgradesIndices = new HashSet<int>();
    }

    public class ActivatedFunctionInfo
    {
        public int stageIndex;
        public int upgradeIndex;
    }

    #region data
    /// <summary>
    /// The constructor does not create this, so it stays null until assigned.
    /// </summary>
    public ProgressionState progressData;

    public int extraLives;

    /// <summary>
    /// Indexes stagesData by stageIndex, so it throws unless the list already has an entry for the
    /// current stage.
    /// </summary>
    public StageProgressionState currentStageData => progressData.stagesData[progressData.stageIndex];


    public List<string> achievementsToUnlock = new List<string>();

    public bool musicEnabled = true;
    public bool sfxEnabled = true;
    #endregion
}

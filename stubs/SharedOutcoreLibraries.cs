// Stand-in for the maker's shared library SharedOutcoreLibraries, which is not in this repository:
// the stats record that StatsTracker fills and the logger type of its Log namespace.
using System;
using System.Collections.Generic;

namespace SharedOutcoreLibraries
{
    [Serializable]
    public class IdleGameStatsData
    {
        [Serializable]
        public class WorkerStats
        {
            public int collectedItems;
        }

        [Serializable]
        public class PlayStats
        {
            public int collectedCoins;
            public List<WorkerStats> workersStats = new List<WorkerStats>();
        }

        public int numberOfSessionsRan;
        public PlayStats lastPlayStats = new PlayStats();
    }
}

namespace SharedOutcoreLibraries.Log
{
    public interface ILogger
    {
        void Log(string message);
        void LogError(string message);
    }
}

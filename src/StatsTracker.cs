/*
 * Counts play statistics by listening to named events on the injected EventMessenger once
 * Initialize has registered the handlers. Each sessionStarted begins a fresh PlayStats record, and
 * coin and worker-0 item events then increment counters in that record.
 */
using SharedOutcoreLibraries;
using UnityEngine;
using Zenject;
using GameStats = SharedOutcoreLibraries.IdleGameStatsData;
using PlayStats = SharedOutcoreLibraries.IdleGameStatsData.PlayStats;
using WorkerStats = SharedOutcoreLibraries.IdleGameStatsData.WorkerStats;

public class StatsTracker : MonoBehaviour
{
    public GameStats gameStats { get; private set; } = new GameStats();

    [Inject] private EventMessenger _eventMessenger;

    public void Initialize()
    {
        _eventMessenger.RegisterEvent("sessionStarted", StartRecordingNewRunStats, false);

        _eventMessenger.RegisterEvent("coinCollected", () => {
            gameStats.lastPlayStats.collectedCoins++;
        }, false);

        _eventMessenger.RegisterEvent("worker0CollectedAnItem", () => {
            gameStats.lastPlayStats.workersStats[0].collectedItems++;
        }, false);

    }

    /// <summary>
    /// Creates four WorkerStats entries so that workersStats indices 0 to 3 exist; the worker-0
    /// handler indexes entry 0. numberOfSessionsRan keeps adding up, while lastPlayStats is
    /// replaced each time.
    /// </summary>
    public void StartRecordingNewRunStats()
    {
        gameStats.numberOfSessionsRan++;
        gameStats.lastPlayStats = new PlayStats();
        gameStats.lastPlayStats.workersStats.Add(new WorkerStats());
        gameStats.lastPlayStats.workersStats.Add(new WorkerStats());
        gameStats.lastPlayStats.workersStats.Add(new WorkerStats());
        gameStats.lastPlayStats.workersStats.Add(new WorkerStats());
    }
}

/*
 * Tracks which workers asked to sync during the current step and sets isSynced once the number of
 * distinct requests equals the number of stage characters. BeforeWorkerPrepareStep resets the
 * request set and the flag, and the other step hooks do nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class SyncCommandManager : IStepProcessor
{
    public bool isSynced { get; private set; }

    private GridIdleGame.StageData _currentStageData;

    public void Initialize(IdleGameSave saveData, GridIdleGame.StageData currentStageData)
    {
        _currentStageData = currentStageData;
    }

    public void BeforeWorkerPrepareStep()
    {
        _workersSyncRequests.Clear();
        isSynced = false;
    }

    public void BeforeWorkerStepStart()
    {
    }

    public void BeforeWorkerPostStep()
    {
    }

    private HashSet<int> _workersSyncRequests = new HashSet<int>();

    /// <summary>
    /// Duplicate requests are ignored, so only distinct ids are counted. Example with 3 characters:
    /// requests 0, 0, 1, 2 set isSynced on the request from 2.
    /// </summary>
    public void RequestSync(int workerId)
    {
        if(!_workersSyncRequests.Contains(workerId))
        {
            _workersSyncRequests.Add(workerId);
            if(_workersSyncRequests.Count == _currentStageData.characters.Count)
                isSynced = true;
        }
    }
}

/*
 * Settles simultaneous worker moves on the stage grid each step, so that no two workers end on one
 * tile or swap places. Initialize places one Worker per stage character on a mirror grid. Callers
 * report each intended move with UpdateWorkerNewPosition, which moves that worker's grid entry
 * right away. BeforeWorkerStepStart judges every mover, sends the losers back, repeats until
 * nobody is sent back, then commits all positions. DidWorkerSuccessfullyWalk reports the verdict,
 * and BeforeWorkerPrepareStep clears the success flags before the next round.
 */
using System.Collections.Generic;
using UnityEngine;

public class DynamicWalkResolver : IStepProcessor
{
    GridIdleGame.StageData _stageData;
    /// <summary>
    /// Why a move was rejected; none goes with a successful walk. failReason is never reset between
    /// steps, so a worker that doesn't move keeps the reason from its last attempted move.
    /// </summary>
    public enum FailReason
    {
        none,
        crossedTiles,
        CompetingForTheSameTime
    }
    public void Initialize(IdleGameSave saveData, GridIdleGame.StageData currentStageData)
    {
        _workers.Clear();
        _stageData = currentStageData;
        // Sized like the stage tiles, so any position that is valid in the stage data indexes it.
        // Each tile lists the workers currently standing on it or heading to it.
        _dynamicGrid = new GridTile[currentStageData.tiles.GetLength(0), currentStageData.tiles.GetLength(1)];
        
        for (int y = 0; y < _stageData.tiles.GetLength(1); y++)
        {
            for (int x = 0; x < _stageData.tiles.GetLength(0); x++)
            {
                _dynamicGrid[x, y] = new GridTile();
            }
        }
        
        for (int i = 0; i < currentStageData.characters.Count; i++)
        {
            Worker worker = new Worker()
            {
                workerIndex = i,
                oldPosition = currentStageData.characters[i],
                newPosition = currentStageData.characters[i],
            };
            
            // Keyed by character index, so workerIndex in the other methods is the position in
            // currentStageData.characters.
            _workers.Add(i, worker);
            _dynamicGrid[worker.oldPosition.x, worker.oldPosition.y].workers.Add(worker);
        }
    }

    /// <summary>
    /// The grid entry moves at once, so during BeforeWorkerStepStart a tile's list holds every
    /// worker that would end up there, including workers standing still.
    /// </summary>
    public void UpdateWorkerNewPosition(int workerIndex, Vector2Int newPosition)
    {
        Worker worker = _workers[workerIndex];
        worker.newPosition = newPosition;
        
        _dynamicGrid[worker.oldPosition.x, worker.oldPosition.y].workers.Remove(worker);
        _dynamicGrid[newPosition.x, newPosition.y].workers.Add(worker);
    }

    /// <summary>
    /// Only meaningful after BeforeWorkerStepStart. A worker that didn't move reports false after
    /// BeforeWorkerPrepareStep, along with whatever reason it last had.
    /// </summary>
    public (bool successful, FailReason failReason) DidWorkerSuccessfullyWalk(int workerIndex)
    {
        return (_workers[workerIndex].successfullyWalked, _workers[workerIndex].failReason);
    }

    void IStepProcessor.BeforeWorkerPrepareStep()
    {
        foreach ((int _, Worker worker) in _workers)
        {
            worker.successfullyWalked = false;
        }
    }

    void IStepProcessor.BeforeWorkerStepStart()
    {
        foreach ((int _, Worker worker) in _workers)
        {
            if (worker.oldPosition == worker.newPosition)
            {
                continue;
            }

            // Count 1 means the mover is alone on its target. A second worker there, whether
            // moving in or standing still, makes this a CompetingForTheSameTime failure. Example:
            // A (0,0)->(1,0) and C (2,0)->(1,0) leave two entries at (1,0), so both fail.
            if (_dynamicGrid[worker.newPosition.x, worker.newPosition.y].workers.Count == 1)
            {
                worker.successfullyWalked = true;
                worker.failReason = FailReason.none;
                // A worker now on this mover's origin that came from this mover's target means the
                // two are swapping. Example: A (0,0)->(1,0) and B (1,0)->(0,0). Each target holds
                // one worker, but B's old position is A's target, so both fail with crossedTiles.
                foreach (Worker otherWorker in _dynamicGrid[worker.oldPosition.x, worker.oldPosition.y].workers)
                {
                    if (worker.newPosition == otherWorker.oldPosition)
                    {
                        worker.successfullyWalked = false;
                        worker.failReason = FailReason.crossedTiles;
                    }
                }
                continue;
            }

            worker.successfullyWalked = false;
            worker.failReason = FailReason.CompetingForTheSameTime;
        }
        
        // Second pass: failed movers return to their old tile. A worker sent back blocks whoever
        // was moving onto that tile, so the moves left are settled again before the winners
        // commit; the first pass always reads a consistent grid.
        bool anyWorkerSentBack = false;
        foreach ((int _, Worker worker) in _workers)
        {
            if (worker.oldPosition == worker.newPosition)
            {
                continue;
            }
            
            if (worker.successfullyWalked == false)
            {
                // The worker is re-added to its old tile before newPosition is reset, so the grid
                // matches every worker's position for the next pass.
                _dynamicGrid[worker.oldPosition.x, worker.oldPosition.y].workers.Add(worker);
                _dynamicGrid[worker.newPosition.x, worker.newPosition.y].workers.Remove(worker);
                worker.newPosition = worker.oldPosition;
                anyWorkerSentBack = true;
            }
        }

        // The call goes through the interface because the method is implemented explicitly. It
        // always ends: each pass turns at least one mover into a worker standing still, which
        // later passes skip. Failed workers keep successfullyWalked false and keep their reason.
        if (anyWorkerSentBack)
        {
            ((IStepProcessor)this).BeforeWorkerStepStart();
            return;
        }

        // Reached only by a pass that sends nobody back, so all remaining moves are committed
        // together.
        foreach ((int _, Worker worker) in _workers)
        {
            worker.oldPosition = worker.newPosition;
        }
    }

    void IStepProcessor.BeforeWorkerPostStep()
    {
    }

    private Dictionary<int, Worker> _workers = new Dictionary<int, Worker>();
    private GridTile[,] _dynamicGrid;

    /// <summary>
    /// A reference type held both by the dictionary and by the tile lists, so flag and position
    /// changes are seen through both.
    /// </summary>
    private class Worker
    {
        public int workerIndex;
        public Vector2Int oldPosition;
        public Vector2Int newPosition;
        public bool successfullyWalked;
        public FailReason failReason;
    }

    private class GridTile
    {
        public List<Worker> workers = new List<Worker>();
    }
}

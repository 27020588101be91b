/*
 * Tests for walk conflict resolution. Each test builds a 4x4 stage with workers on given tiles and
 * sends one or more steps of move requests through the resolver. It then checks each worker's
 * success flag and, where it matters, the fail reason, including the case where a blocked mover
 * stays in place for the next step.
 */
using UnityEngine;
using Xunit;

public class WalkRulesTests
{
    /// <summary>
    /// Hands back the same object twice, once typed as its step interface, so tests can call the
    /// step hooks and the result queries separately.
    /// </summary>
    static (DynamicWalkResolver resolver, IStepProcessor step) Resolver(params Vector2Int[] workers)
    {
        var stage = new GridIdleGame.StageData { tiles = new GridIdleGame.TileData[4, 4] };
        stage.characters.AddRange(workers);
        var resolver = new DynamicWalkResolver();
        resolver.Initialize(null, stage);
        return (resolver, resolver);
    }

    static void Step(IStepProcessor step, DynamicWalkResolver resolver, params (int worker, Vector2Int to)[] moves)
    {
        // A step registers moves between the two hooks and is read after the second; workers not
        // listed get no new position.
        step.BeforeWorkerPrepareStep();
        foreach (var (worker, to) in moves)
        {
            resolver.UpdateWorkerNewPosition(worker, to);
        }
        step.BeforeWorkerStepStart();
    }

    [Fact]
    public void TwoWorkersIntoOneTileBothFail()
    {
        var (resolver, step) = Resolver(new Vector2Int(0, 0), new Vector2Int(2, 0), new Vector2Int(3, 0));
        // Worker 2 follows worker 1, who stays, so it stays too.
        Step(step, resolver, (0, new Vector2Int(1, 0)), (1, new Vector2Int(1, 0)), (2, new Vector2Int(2, 0)));

        Assert.Equal((false, DynamicWalkResolver.FailReason.CompetingForTheSameTime), resolver.DidWorkerSuccessfullyWalk(0));
        Assert.Equal((false, DynamicWalkResolver.FailReason.CompetingForTheSameTime), resolver.DidWorkerSuccessfullyWalk(1));
        Assert.False(resolver.DidWorkerSuccessfullyWalk(2).successful);
    }

    [Fact]
    public void SwappingWorkersBothFailAsCrossed()
    {
        var (resolver, step) = Resolver(new Vector2Int(1, 1), new Vector2Int(2, 1));
        Step(step, resolver, (0, new Vector2Int(2, 1)), (1, new Vector2Int(1, 1)));

        Assert.Equal((false, DynamicWalkResolver.FailReason.crossedTiles), resolver.DidWorkerSuccessfullyWalk(0));
        Assert.Equal((false, DynamicWalkResolver.FailReason.crossedTiles), resolver.DidWorkerSuccessfullyWalk(1));
    }

    [Fact]
    public void WorkerFollowingAnotherWalksAndFailedMoverStaysForTheNextStep()
    {
        var (resolver, step) = Resolver(new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(3, 3));
        // Worker 0 follows worker 1, who leaves; worker 2 stays put.
        Step(step, resolver, (0, new Vector2Int(1, 0)), (1, new Vector2Int(2, 0)));
        Assert.True(resolver.DidWorkerSuccessfullyWalk(0).successful);
        Assert.True(resolver.DidWorkerSuccessfullyWalk(1).successful);
        // Worker 2 made no request, so it reports no successful walk.
        Assert.False(resolver.DidWorkerSuccessfullyWalk(2).successful);

        // Walking onto a worker that stands still fails, and the mover is back on its tile.
        Step(step, resolver, (0, new Vector2Int(2, 0)));
        Assert.False(resolver.DidWorkerSuccessfullyWalk(0).successful);
        // Worker 0 still stands on (1,0), so (1,1) is an open neighbour and the walk succeeds.
        Step(step, resolver, (0, new Vector2Int(1, 1)));
        Assert.True(resolver.DidWorkerSuccessfullyWalk(0).successful);
    }
}

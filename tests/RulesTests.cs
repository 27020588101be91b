/*
 * Exercises SyncCommandManager and EventMessenger directly, without building a game scene.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class RulesTests
{
    [Fact]
    public void WorkersAreSyncedOnlyWhenEveryWorkerAsksInTheSameStep()
    {
        var stage = new GridIdleGame.StageData();
        // There are two characters, so workers 0 and 1 must both request a sync within one step.
        stage.characters.AddRange(new[] { new Vector2Int(0, 0), new Vector2Int(1, 0) });
        var sync = new SyncCommandManager();
        sync.Initialize(null, stage);

        sync.BeforeWorkerPrepareStep();
        sync.RequestSync(0);
        // A second request from the same worker counts once, so the sync stays incomplete.
        sync.RequestSync(0);
        Assert.False(sync.isSynced);

        sync.BeforeWorkerPrepareStep();
        sync.RequestSync(1);
        Assert.False(sync.isSynced);
        sync.RequestSync(0);
        Assert.True(sync.isSynced);

        // Each new step clears the synced state from the step before.
        sync.BeforeWorkerPrepareStep();
        Assert.False(sync.isSynced);
    }

    [Fact]
    public void OneOffCallbacksRunOnceAndOthersUntilUnregistered()
    {
        var messenger = new GameObject("Events").AddComponent<EventMessenger>();
        var calls = new List<string>();
        System.Action always = () => calls.Add("always");
        messenger.RegisterEvent("coinCollected", always);
        messenger.RegisterEvent("coinCollected", () => calls.Add("once"), true);
        // Invoking an event that has no callbacks adds nothing to calls.
        messenger.InvokeEvent("unknown");

        messenger.InvokeEvent("coinCollected");
        messenger.InvokeEvent("coinCollected");
        messenger.UnregisterEvent("coinCollected", always);
        messenger.InvokeEvent("coinCollected");

        // The first invoke runs both callbacks and the second runs only the lasting one. After
        // UnregisterEvent nothing runs, which leaves always, once, always.
        Assert.Equal(new[] { "always", "once", "always" }, calls);
    }
}

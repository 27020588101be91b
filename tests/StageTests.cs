/*
 * Checks movement and collection rules on stages built with GameScene.LoadStage or loaded by
 * index. The cases are refused moves, workers queued in a line, coin pickup limited by inventory,
 * unloading at the base up to the stage cap, and the spawner and condensor chain. Each test writes
 * one script per worker and plays the run to its end. It then reads worker positions, tile
 * contents, per-worker console text and the coin text.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class StageTests
{
    [Fact]
    public void WalkingIsRefusedAtEdgesBuildingsOtherZonesSharedTilesAndSwaps()
    {
        using (var scene = new GameScene())
        {
            // The grid is 4 by 3, and column x = 3 is zone 1 while every other tile is zone 0.
            // There are four workers and a main base at (1, 2).
            scene.LoadStage(4, 3, (x, y) => x == 3 ? 1 : 0,
                "worker 0 0 right", "worker 2 0 left", "worker 0 1 right", "worker 1 1 left", "mainBase 1 2");
            scene.Unlock("TurnLeft", "TurnRight");
            // In step 1, workers 1 and 2 both aim at (1, 0), and workers 3 and 4 would swap (0, 1)
            // and (1, 1); all four moves are refused. Later worker 1 faces off the grid's edge and
            // worker 2, turned around, faces (3, 0) in zone 1. Worker 4 first faces the base at
            // (1, 2) and only then turns to move into (2, 1).
            scene.WriteScripts(
                "MoveForward();\nTurnRight();\nMoveForward();",
                "MoveForward();\nTurnLeft();\nTurnLeft();\nMoveForward();",
                "MoveForward();",
                "MoveForward();\nTurnRight();\nMoveForward();\nTurnRight();\nMoveForward();");
            scene.Play();

            // Selects a worker's console and keeps only its MoveForward entries, failed or not, in
            // order.
            string Moves(int worker)
            {
                scene.Do("click WorkerToggle " + worker);
                return string.Join(",", scene.console.Split('|').Select(m => m.Trim()).Where(m => m.StartsWith("MoveForward")));
            }
            Assert.Equal("MoveForward - failed,MoveForward - failed", Moves(1));
            Assert.Equal("MoveForward - failed,MoveForward - failed", Moves(2));
            Assert.Equal("MoveForward - failed", Moves(3));
            Assert.Equal("MoveForward - failed,MoveForward - failed,MoveForward", Moves(4));
            Assert.Equal(new[] { new Vector2Int(0, 0), new Vector2Int(2, 0), new Vector2Int(0, 1), new Vector2Int(2, 1) }, scene.game.currentStageData.characters);
        }
    }

    [Fact]
    public void WorkersInALineFollowOneAnother()
    {
        using (var scene = new GameScene())
        {
            // Four workers face right at x = 0 to 3 on a 7 by 1 row. All end at 3 to 6 after three
            // moves, so a worker may enter the tile that the one ahead leaves in the same step.
            scene.LoadStage(7, 1, (x, y) => 0, "worker 0 0 right", "worker 1 0 right", "worker 2 0 right", "worker 3 0 right");
            var script = "MoveForward();\nMoveForward();\nMoveForward();";
            scene.WriteScripts(script, script, script, script);
            scene.Play();

            Assert.Equal(new[] { new Vector2Int(3, 0), new Vector2Int(4, 0), new Vector2Int(5, 0), new Vector2Int(6, 0) }, scene.game.currentStageData.characters);
            Assert.Equal("Restart", scene.Text("PlayButton/Label"));
        }
    }

    [Fact]
    public void CoinsArePickedUpToTheInventoryLimitAndUnloadedAtTheBaseUpToTheStageMaximum()
    {
        using (var scene = new GameScene())
        {
            var stats = Object.FindObjectsOfType<StatsTracker>(false).Single();
            // With room for one item, the worker leaves the coin at (2, 1) behind and brings a
            // single coin to the base, so the coin text reads 1.
            scene.game.currentGameData.progressData.maxItemsPerWorker = 1;
            scene.WriteScripts("MoveForward();\nMoveForward();\nMoveForward();");
            scene.Play();

            Assert.Equal("Coins: 1", scene.Text("CoinsText"));
            Assert.Equal("coin", scene.game.currentStageData.tiles[2, 1].collectableData.id);
            Assert.Equal((1, 1), (stats.gameStats.lastPlayStats.collectedCoins, stats.gameStats.lastPlayStats.workersStats[0].collectedItems));

            // A red coin (15) and a white one (225) reach the base in one step; stage 3 keeps at most 100.
            scene.LoadStage(2);
            scene.Unlock("TurnLeft", "TurnRight");
            scene.WriteScripts("MoveForward();\nMoveForward();\nTurnRight();\nMoveForward();\nMoveForward();",
                "MoveForward();\nMoveForward();\nMoveForward();\nTurnLeft();\nMoveForward();\nMoveForward();");
            // With the cap raised to 1000, the 15 + 225 = 240 unloaded are added to the 1 already
            // held, giving 241.
            scene.game.progressionDataObject.stageData[2].maximumCoins = 1000;
            scene.Play();
            Assert.Equal("Coins: 241", scene.Text("CoinsText"));

            // After the restart the cap is 100, so the coin text stops at 100 and MaximumCoinsText
            // reports the limit.
            scene.Do("click PlayButton");
            scene.WaitUntilReady();
            scene.game.progressionDataObject.stageData[2].maximumCoins = 100;
            scene.Play();
            Assert.Equal("Coins: 100", scene.Text("CoinsText"));
            Assert.Equal("Stage maximum reached", scene.Text("MaximumCoinsText"));
        }
    }

    [Fact]
    public void AButtonMakesSpawnersSpawnAndACondensorTurnsCoinsIntoARedCoin()
    {
        using (var scene = new GameScene())
        {
            scene.LoadStage(3);
            scene.Unlock("TurnLeft", "TurnRight");
            // Worker 1 runs the stage's first winning script.
            scene.WriteScripts(scene.game.progressionDataObject.stageData[3].winningScripts[0].text);
            scene.Do("click PlayButton");

            // Frames run until a coin is on (3, 0), then until a red coin is on (6, 0), then until
            // play ends, each step within its own time limit. The single red coin unloaded is
            // worth 15.
            Assert.True(FrameLoop.RunUntil(() => scene.game.currentStageData.tiles[3, 0].collectableData != null, 5), "the spawner spawned no coin");
            Assert.True(FrameLoop.RunUntil(() => scene.game.currentStageData.tiles[6, 0].collectableData?.id == "redCoin", 10), "the condensor spawned no red coin");
            Assert.True(FrameLoop.RunUntil(() => scene.game.playState != GridIdleGame.PlayState.playing, 10));
            Assert.Equal("Coins: 15", scene.Text("CoinsText"));

            // Three coins in one step: one carries over and, with the coin the first worker still
            // holds when its script ends, makes a second condense.
            scene.LoadStage(9, 3, (x, y) => 0, "condensor 4 1", "collector 3 1", "collector 5 1", "collector 4 0", "redSpawner 4 2",
                "coin 1 1", "coin 2 1", "coin 7 1", "coin 2 0", "worker 0 1 right", "worker 1 0 right", "worker 8 1 left");
            // Collectors at (3, 1), (5, 1) and (4, 0) surround the condensor at (4, 1), with the
            // red spawner at (4, 2). Workers start at (0, 1), (1, 0) and (8, 1) and each moves
            // three times.
            var threeMoves = "MoveForward();\nMoveForward();\nMoveForward();\n";
            scene.WriteScripts(threeMoves, threeMoves, threeMoves);
            scene.Play();
            // The worker from (0, 1) ends on collector tile (3, 1) holding nothing. The red coin
            // waits on (4, 2), and the condensor is back to idle.
            Assert.Equal(GridIdleGame.PlayState.finishedPlaying, scene.game.playState);
            Assert.Equal("redCoin", scene.game.currentStageData.tiles[4, 2].collectableData.id);
            Assert.Empty(((GridIdleGame.CharacterData)scene.game.currentStageData.tiles[3, 1].character.data).collectablesBeingHeld);
            Assert.Equal(CoinCondensor.State.idle, Object.FindObjectsOfType<CoinCondensor>(false).Single().state);
        }
    }
}

/*
 * Runs worker scripts through full scenes and checks the console text, the play button label and
 * what the run leaves on the stage. Tests write one file per worker, unlock the commands beyond
 * MoveForward in progress data, then start the run with Play or by clicking PlayButton.
 * scene.console is the text of ConsoleText, whose entries are separated by " | ".
 */
using System.Linq;
using Xunit;

public class ScriptRunTests
{
    [Fact]
    public void WorkersRunTheirScriptsInLockstepThenRestartReloadsAndPlayStopsARun()
    {
        using (var scene = new GameScene())
        {
            scene.LoadStage(2);
            // Each command used below other than MoveForward is unlocked first, because an
            // unbought command stops the run.
            scene.Unlock("ConsoleLog", "ThrowItem", "DoNothing", "TurnRight", "TurnLeft", "SyncWorkers", "GetWorkerInventoryItems");
            scene.WriteScripts(
                "TurnRight();\nTurnLeft();\nConsoleLog('synced ' + SyncWorkers());\nMoveForward();\n" +
                "ConsoleLog('holding ' + GetWorkerInventoryItems().join(','));\nTurnRight();\nThrowItem(0);\nThrowItem(0);\n",
                "DoNothing();\nDoNothing();\nConsoleLog('synced ' + SyncWorkers());\n");
            // While a run is going, the play button reads Stop.
            scene.Do("click PlayButton");
            Assert.Equal("Stop", scene.Text("PlayButton/Label"));
            Assert.True(UnityEngine.FrameLoop.RunUntil(() => scene.game.playState != GridIdleGame.PlayState.playing, 20));
            UnityEngine.FrameLoop.RunFor(1);

            // Worker 2 does two DoNothing steps while worker 1 turns twice, so both reach
            // SyncWorkers in the third step and it returns true. The first ThrowItem throws the
            // held red coin, and the second is logged as failed.
            Assert.Equal(
                "TurnRight | TurnLeft | SyncWorkers | synced true | MoveForward | GetWorkerInventoryItems | holding redCoin | TurnRight | ThrowItem | " +
                "ThrowItem - failed |  | Worker #1 finished running",
                scene.console);
            Assert.Equal("Restart", scene.Text("PlayButton/Label"));
            // The thrown red coin is still on tile (1, 1) after the run ends.
            Assert.Equal("redCoin", scene.game.currentStageData.tiles[1, 1].collectableData.id);

            // Clicking Restart reloads the stage: the label goes back to Play and the thrown coin
            // is gone.
            scene.Do("click PlayButton");
            scene.WaitUntilReady();
            Assert.Equal("Play", scene.Text("PlayButton/Label"));
            Assert.Null(scene.game.currentStageData.tiles[1, 1].collectableData);

            // Worker 1 never ends, so the second click stops the run mid-way. The label reads
            // Restart at once, and the abort must finish within 3 s.
            scene.WriteScripts("while (true) { MoveForward(); }", "");
            scene.Do("click PlayButton");
            UnityEngine.FrameLoop.RunFor(1);
            scene.Do("click PlayButton");
            Assert.Equal("Restart", scene.Text("PlayButton/Label"));
            Assert.True(UnityEngine.FrameLoop.RunUntil(() => !scene.game.isAbortingPlay, 3));
        }
    }

    [Fact]
    public void AThrowOutOfTheGridFails()
    {
        using (var scene = new GameScene())
        {
            // On this 2 by 1 stage the worker moves onto the coin's tile (1, 0) and still faces
            // right, so the throw would land outside the grid.
            scene.LoadStage(2, 1, (x, y) => 0, "worker 0 0 right", "coin 1 0");
            scene.Unlock("ThrowItem");
            scene.WriteScripts("MoveForward();\nThrowItem(0);\n");
            scene.Play();

            Assert.Equal("MoveForward | ThrowItem - failed |  | Worker #1 finished running", scene.console);
            Assert.Equal("Restart", scene.Text("PlayButton/Label"));
        }
    }

    [Fact]
    public void ACommandNotBoughtStopsEveryScript()
    {
        using (var scene = new GameScene())
        {
            // A new save has only MoveForward, so the run stops at TurnRight. The worker ends at
            // (1, 1), one tile on from its start at (0, 1).
            scene.WriteScripts("MoveForward();\nTurnRight();\nMoveForward();\n");
            scene.Play();

            Assert.Equal("MoveForward | <color=#ff0000> | Command TurnRight cannot be used until bought</color>", scene.console);
            Assert.Equal(new UnityEngine.Vector2Int(1, 1), scene.game.currentStageData.characters[0]);
        }
    }

    /// <summary>
    /// Each case pairs a script with the error that must appear in red. The worker must still be at
    /// its start (0, 1), even in the cases whose first line is a valid MoveForward().
    /// </summary>
    [Theory]
    [InlineData("moveforward();", "'moveforward' is not defined. Did you mean to use 'MoveForward' instead?")]
    [InlineData("jump();", "jump is not defined")]
    [InlineData("MoveForward();\nMoveForward\n", "Error: The command MoveForward was written without brackets. Please write it as MoveForward() instead")]
    [InlineData("MoveForward();\nfoo bar", "Unexpected code structure. Make sure your command names are accurate and end with (). For example: MoveForward()")]
    [InlineData("while (true) { }", "a script thread is stuck. aborting all scripts being run")]
    public void ScriptMistakesAreReported(string script, string error)
    {
        using (var scene = new GameScene())
        {
            scene.WriteScripts(script);
            scene.Play();

            Assert.Contains("<color=#ff0000> | " + error + "</color>", scene.console);
            Assert.Equal(new UnityEngine.Vector2Int(0, 1), scene.game.currentStageData.characters[0]);
        }
    }

    [Fact]
    public void WorkerTogglesSwitchTheConsoleShown()
    {
        using (var scene = new GameScene())
        {
            scene.LoadStage(2);
            scene.Unlock("ConsoleLog");
            scene.WriteScripts("ConsoleLog('first');", "ConsoleLog('second');");
            scene.Play();

            // After the run the console shows worker 1. WorkerToggle 2 switches it to worker 2,
            // and the toggles' labels end in #1 and #2.
            Assert.StartsWith("first", scene.console);
            scene.Do("click WorkerToggle 2");
            Assert.StartsWith("second", scene.console);
            Assert.Equal(new[] { "#1", "#2" }, scene.Look().Split('\n').Where(l => l.Contains("WorkerToggle")).Select(l => l.Split(' ').Last()));
            scene.Do("click WorkerToggle 1");
            Assert.StartsWith("first", scene.console);

            // Scripts that end at once keep their indices, so a later script still logs to its own worker.
            for (int run = 0; run < 3; run++)
            {
                // Each pass reloads the stage in the same scene, so the fourth worker's own
                // console is checked over three runs.
                scene.LoadStage(4, 1, (x, y) => 0, "worker 0 0 up", "worker 1 0 up", "worker 2 0 up", "worker 3 0 up");
                scene.WriteScripts("", "", "", "ConsoleLog('fourth');");
                scene.Play();
                scene.Do("click WorkerToggle 4");
                Assert.StartsWith("fourth", scene.console);
            }
        }
    }
}

/*
 * Drives the in-game stage editor and the editor menu items through GameScene command strings. The
 * first test places, drags, removes, rotates and zone-paints objects, then saves the stage as file
 * 7 and reloads it after a new empty stage. The second test checks the save-file menu entries,
 * winning-script generation and a panel toggle. Each test builds its own scene in a fresh
 * temporary folder and deletes it on dispose.
 */
using System.IO;
using System.Linq;
using Xunit;
using Object = UnityEngine.Object;

public class EditorTests
{
    [Fact]
    public void TheStageBuilderPlacesRemovesRotatesPaintsZonesAndSavesAndLoadsStages()
    {
        using (var scene = new GameScene())
        {
            var stage = scene.game.currentStageData;
            scene.Do("click Buildcoin");
            // Clicking a buildable before the editor is opened selects nothing, so the builder's
            // index is still -1.
            Assert.Equal(-1, Object.FindObjectsOfType<StageBuilder>(false).Single().currentBuildIndex);
            scene.Do("click EditorButton");
            scene.Do("click Buildcoin");

            // Stage 1 is 5 by 3: tile (i, j) lies at x = i - 1.5, z = j - 0.5.
            scene.Do("mouse -0.5 -0.5");
            // x = -0.5 gives i = 1 and z = -0.5 gives j = 0, so both presses land on tile (1, 0).
            scene.Do("press");
            scene.Do("press");
            Assert.Equal("coin", stage.tiles[1, 0].collectableData.id);
            Assert.Equal(3, stage.collectables.Count);
            // Holding button 0 while the cursor crosses x = 0.5 and 1.5 places coins on tiles (2,
            // 0) and (3, 0), raising the count from 3 to 5.
            scene.Do("hold 0");
            scene.Do("mouse 0.5 -0.5");
            scene.Do("mouse 1.5 -0.5");
            scene.Do("release 0");
            Assert.Equal(5, stage.collectables.Count);
            // The first right press only drops the selection back to -1. The second, with nothing
            // selected, removes the coin under the cursor at (3, 0).
            scene.Do("press 1");
            Assert.Equal(-1, Object.FindObjectsOfType<StageBuilder>(false).Single().currentBuildIndex);
            scene.Do("press 1");
            Assert.Null(stage.tiles[3, 0].collectableData);

            // x = -1.5, z = 0.5 is tile (0, 1), where a character stands. One scroll step turns it
            // to face down.
            scene.Do("mouse -1.5 0.5");
            scene.Do("scroll 1");
            Assert.Equal(GridObjectData.LookDirection.down, stage.tiles[0, 1].character.lookDirection);
            scene.Do("key Alpha2");
            Assert.Equal(1, stage.tiles[0, 1].zoneIndex);
            // The renderer, and a border on each side that meets zone 0.
            Assert.Equal(4, scene.game.physicalStage.tiles[0, 1].transform.childCount);

            // The file lands at stages/7.txt under streaming assets. The new stage is 30 by 24, so
            // the checks after loading index 7 can only pass if the file brought back zone 1 and
            // the dragged coin at (2, 0).
            scene.Do("type StageIndexField 7");
            scene.Do("click SaveStageButton");
            Assert.True(File.Exists(Path.Combine(UnityEngine.Application.streamingAssetsPath, "stages", "7.txt")));
            scene.Do("click NewStageButton");
            scene.WaitUntilReady();
            Assert.Equal((30, 24), (scene.game.currentStageData.tiles.GetLength(0), scene.game.currentStageData.tiles.GetLength(1)));

            scene.Do("type StageIndexField 7");
            scene.Do("click LoadStageButton");
            scene.WaitUntilReady();
            Assert.Equal(1, scene.game.currentStageData.tiles[0, 1].zoneIndex);
            Assert.Equal("coin", scene.game.currentStageData.tiles[2, 0].collectableData.id);
        }
    }

    [Fact]
    public void EditorMenuItemsSaveOpenAndDeleteTheSaveWriteWinningScriptsAndToggleAPanel()
    {
        using (var scene = new GameScene())
        {
            // free.me under persistent data is the file the SaveManager menu items delete and
            // rewrite.
            var save = Path.Combine(UnityEngine.Application.persistentDataPath, "free.me");
            scene.Do("menu SaveManager Delete save file");
            Assert.False(File.Exists(save));
            scene.Do("menu SaveManager Save game");
            Assert.True(File.Exists(save));
            // Nothing is asserted for opening the folder; the command only has to run.
            scene.Do("menu SaveManager Open save folder");

            scene.Do("menu GridIdleGame Generate winning scripts");
            // On the first stage the generated worker 1 script is three forward moves.
            Assert.Equal("MoveForward();\nMoveForward();\nMoveForward();\n", File.ReadAllText(Path.Combine(scene.scriptsFolder, "worker1.txt")));

            // The menu target names an object and a component type. The store counts as open once
            // the panel is toggled.
            scene.Do("menu StorePanel:UIFadeable Toggle UIFadeable");
            Assert.True(Object.FindObjectsOfType<StoreManager>(false).Single().isOpen);
        }
    }
}

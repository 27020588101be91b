/*
 * Checks data rules: how CSV text is split into a grid of cells, and how the stage data,
 * localization and store cards behave in a loaded scene.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class DataRulesTests
{
    [Fact]
    public void CsvCellsMayBeQuotedHoldCommasAndQuotesOrBeEmpty()
    {
        // The grid is indexed [column, row] and row 0 is the header, so "Hi, you" sits in column 0
        // of row 1; inside a quoted cell a doubled quote becomes one quote.
        var grid = LocalizationManager.SplitCsvGrid("Key,Translation\n\"Hi, you\",\"Say \"\"hi\"\"\"\nEmpty,,x");

        Assert.Equal("Hi, you", grid[0, 1]);
        Assert.Equal("Say \"hi\"", grid[1, 1]);
        Assert.Equal("", grid[1, 2]);
        Assert.Equal("x", grid[2, 2]);
        // The upper bound of the row dimension is 3, one more than the last row read, 2.
        Assert.Equal(3, grid.GetUpperBound(1));
    }

    [Fact]
    public void UpgradeKindsStageCountsAndTheStageOneCoin()
    {
        using (var scene = new GameScene())
        {
            var turnRight = (ScriptUpgradeDataObject)scene.game.progressionDataObject.stageData[1].purchaseableUpgrades[1];
            Assert.Equal(("TurnRight command", "TurnRight()"), (turnRight.displayName, turnRight.functionName));
            var localization = Object.FindObjectsOfType<LocalizationManager>(false).Single();
            // A missing key throws an exception that names the key, instead of giving a fallback
            // text.
            Assert.Equal("Missing key: TurnRight", Assert.Throws<System.Exception>(() => localization.GetTranslation("TurnRight")).Message);

            int StageCards() => Object.FindObjectsOfType<StageUI>(false).Length;
            FrameLoop.Frame();
            Assert.Equal(3, StageCards());

            // Stage 1 gives a player without coins one; unlocking a stage without loading it clears the stage.
            scene.LoadStage(1);
            Assert.Equal("Coins: 1", scene.Text("CoinsText"));
            var nextStage = (StageUpgradeDataObject)scene.game.progressionDataObject.stageData[1].purchaseableUpgrades[0];
            nextStage.loadStageOnUnlock = false;
            nextStage.Unlock(scene.game);
            FrameLoop.Frame();
            // The stage index moves to 2 even though the stage is not loaded, and the game is left
            // not ready to play.
            Assert.Equal((2, GridIdleGame.PlayState.notReadyToPlay), (scene.game.currentGameData.progressData.stageIndex, scene.game.playState));
            Assert.Empty(Object.FindObjectsOfType<Character>(false));
            // The next coins refresh the store: the new stage's cards are no longer gray.
            scene.Do("key LeftShift Backspace");
            Assert.DoesNotContain(Object.FindObjectsOfType<UpgradeUI>(true), card => card.upgradeData?.stageIndex == 2 && card.GetComponent<UnityEngine.UI.Image>().color.Equals(Color.gray));

            // Loading stage 3 adds a fourth stage card.
            scene.LoadStage(3);
            FrameLoop.Frame();
            Assert.Equal(4, StageCards());
        }
    }
}

/*
 * Checks the store, stage progression and the tutorials window. It covers the texts on locked,
 * available and purchased cards, what each purchase changes in progress data, a stage bought
 * during a run, and the tutorials listed after unlocks. Purchases are clicks on PurchaseButton
 * with a position number. Results are read back from progress data, from stage state, or from the
 * lines Look returns.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class StoreTests
{
    /// <summary>
    /// Returns the texts of upgrade cards in on-screen order, leaving out description lines. Each
    /// text is what follows the first ": " on its line.
    /// </summary>
    static string[] Cards(GameScene scene)
    {
        return scene.Look().Split('\n').Where(l => l.Contains("/UpgradeCard(Clone)/") && !l.Contains("Description"))
            .Select(l => l.Split(new[] { ": " }, 2, System.StringSplitOptions.None)[1]).ToArray();
    }

    [Fact]
    public void CardsAreLockedAvailableOrPurchasedAndBuyingAppliesEachUpgrade()
    {
        using (var scene = new GameScene())
        {
            var progress = scene.game.currentGameData.progressData;
            scene.Do("click StoreButton");
            FrameLoop.RunFor(0.5f);
            // Three stage cards. "Stage " is put before each title's last word, so a title ending
            // in #2 gives "Stage #2".
            Assert.Equal(new[] { "Stage #1", "Stage #2", "Stage #3" }, scene.Look().Split('\n').Where(l => l.Contains("StageCard(Clone)/Title")).Select(l => l.Split(' ').Last().Insert(0, "Stage ")));
            // The MoveForward card reads Purchased, and the first next-stage card shows a cost of
            // 2 with Purchase.
            Assert.Equal(new[] { "MoveForward command", "Purchased", "Next stage", "2 | Purchase", "Next stage", "TurnRight command" }, Cards(scene).Take(6));
            Object.FindObjectsOfType<LocalizationManager>(false).Single().SetLanguage("en-US");
            Assert.Equal("Purchased", Cards(scene)[1]);
            // With 0 coins, clicking purchase button 2 leaves the coins at 0.
            scene.Do("click PurchaseButton 2");
            Assert.Equal(0u, progress.collectedCoins);

            // After the 1000-coin cheat, the 2-coin stage purchase leaves 998 coins and moves to
            // stage index 1. It also closes the store, writes a three-move worker1.txt and unlocks
            // ConsoleLog.
            scene.Do("key LeftShift Backspace");
            scene.Do("click PurchaseButton 2");
            scene.WaitUntilReady();
            Assert.Equal((1, 998u), (progress.stageIndex, progress.collectedCoins));
            Assert.Equal("Stage #2", scene.Text("StageText"));
            Assert.False(Object.FindObjectsOfType<StoreManager>(false).Single().isOpen);
            Assert.Equal("MoveForward();\nMoveForward();\nMoveForward();\n", File.ReadAllText(Path.Combine(scene.scriptsFolder, "worker1.txt")));
            Assert.Contains("ConsoleLog", progress.activatedFunctions.Keys);
            // The folder is kept, and the next scene must show the saved 998 coins.
            scene.Close(true);

            using (var next = new GameScene(scene.folder))
            {
                progress = next.game.currentGameData.progressData;
                Assert.Equal("Coins: 998", next.Text("CoinsText"));
                next.Do("click StoreButton");
                FrameLoop.RunFor(0.5f);
                // The first next-stage card now reads Purchased. The second costs 3, and the
                // TurnRight card costs 1.
                Assert.Equal(new[] { "MoveForward command", "Purchased", "Next stage", "Purchased", "Next stage", "3 | Purchase", "TurnRight command", "1 | Purchase" }, Cards(next).Take(8));
                next.Do("click PurchaseButton 4");
                next.Do("click PurchaseButton 6");
                // Buttons 4 and 6 cost 3 in all (998 to 995). They unlock TurnRight and raise
                // maxItemsPerWorker to 6.
                Assert.Equal(995u, progress.collectedCoins);
                Assert.Contains("TurnRight", progress.activatedFunctions.Keys);
                Assert.Equal(6, progress.maxItemsPerWorker);
                Assert.Equal(new[] { "Moving", "Turning", "Console" }, Object.FindObjectsOfType<TutorialsDatabase>(false).Single().visibleTutorials.Select(t => t.titleKey));

                // Button 3 buys the next stage, which reloads the scene's stage, so the store is
                // reopened to list its cards.
                next.Do("click PurchaseButton 3");
                next.WaitUntilReady();
                next.Do("click StoreButton");
                FrameLoop.RunFor(0.5f);
                // The lives upgrade's bonus is set to 2 before the purchases, so extraLives ends
                // at 2. After the other purchase stepTime is 0.4.
                next.game.progressionDataObject.stageData.SelectMany(s => s.purchaseableUpgrades).OfType<PlayerLivesBonusDataObject>().Single().bonus = 2;
                next.Do("click PurchaseButton 11");
                next.Do("click PurchaseButton 12");
                Assert.Equal(0.4f, next.game.stepTime, 3);
                Assert.Equal(2, next.game.currentGameData.extraLives);

                next.Do("click PurchaseButton 8");
                next.WaitUntilReady();
                next.Do("click StoreButton");
                FrameLoop.RunFor(0.5f);
                // After another stage purchase, four stage cards are listed. Button 15 queues the
                // GridMaster achievement.
                Assert.Equal(4, next.Look().Split('\n').Count(l => l.Contains("StageCard(Clone)/Title")));
                next.Do("click PurchaseButton 15");
                Assert.Equal(new[] { "GridMaster" }, next.game.currentGameData.achievementsToUnlock);
            }
        }
    }

    [Fact]
    public void ARunEndsOnTheNextStageBoughtWhileAWorkerUnloads()
    {
        using (var scene = new GameScene())
        {
            scene.WriteScripts("MoveForward();\nMoveForward();\nMoveForward();");
            scene.Do("click PlayButton");
            // A stage bought while locks is above 0 during a run must still load Stage #2, and a
            // full run afterwards must end on Restart.
            Assert.True(FrameLoop.RunUntil(() => scene.game.locks > 0, 10), "no worker unloaded");
            scene.Do("key LeftShift Backspace");
            scene.Do("click StoreButton");
            scene.Do("click PurchaseButton 2");
            scene.WaitUntilReady();
            Assert.Equal("Stage #2", scene.Text("StageText"));

            scene.Play();
            Assert.Equal("Restart", scene.Text("PlayButton/Label"));
        }
    }

    /// <summary>
    /// Inactive objects are searched too, because the tutorial image is hidden for some tutorials.
    /// </summary>
    static GameObject Image() => Object.FindObjectsOfType<UnityEngine.UI.Image>(true).Single(i => i.name == "TutorialImage").gameObject;

    [Fact]
    public void TheTutorialsWindowListsVisibleTutorialsInPriorityOrderAndShowsOne()
    {
        var first = new GameScene();
        // The two unlocks are made with 2 coins on the first scene. The second scene over the same
        // folder must list their tutorials.
        first.game.currentGameData.progressData.collectedCoins = 2;
        first.game.UnlockUpgrade(1, 2);
        first.game.UnlockUpgrade(1, 1);
        first.Close(true);

        using (var scene = new GameScene(first.folder))
        {
            scene.Do("click TutorialsButton");
            FrameLoop.RunFor(0.5f);
            // The list order is Moving, Turning, Console.
            Assert.Equal(new[] { "Moving", "Turning", "Console" }, scene.Look().Split('\n').Where(l => l.Contains("TutorialButton(Clone)")).Select(l => l.Split(' ').Last()));

            scene.Do("click TutorialButton 2");
            FrameLoop.RunFor(0.5f);
            Assert.Equal("Turning", scene.Text("TutorialTitle"));
            Assert.Equal("TurnRight(); turns the worker without moving it, and takes one step.", scene.Text("TutorialDescription"));
            // The Turning tutorial shows the image, and Moving hides it again.
            Assert.True(Image().activeSelf);
            scene.Do("click TutorialButton 1");
            Assert.Equal("Moving", scene.Text("TutorialTitle"));
            Assert.False(Image().activeSelf);
        }
    }
}

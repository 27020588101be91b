using System.Linq;
using UnityEngine;

/// <summary>
/// What the game's .asset files would hold: the progression data, its stages and their upgrades,
/// initial and winning scripts, and the tutorials that upgrades unlock.
/// </summary>
public static class GameData
{
    public static ProgressionData CreateProgressionData()
    {
        var progression = ScriptableObject.CreateInstance<ProgressionData>();
        progression.mandatoryStages = 3;
        progression.stageData = new[]
        {
            Stage(2,
                new[] { "MoveForward();\n" },
                new[] { "MoveForward();\nMoveForward();\nMoveForward();\n" },
                Command("MoveForward", 0, Tutorial("Moving", "MovingTutorial", 1, false)),
                NextStage(2)),
            Stage(3,
                new[] { "MoveForward();\nMoveForward();\nMoveForward();\n" },
                new[] { "MoveForward();\nMoveForward();\nMoveForward();\nTurnRight();\nMoveForward();\nMoveForward();\n" },
                NextStage(3),
                Command("TurnRight", 1, Tutorial("Turning", "TurningTutorial", 2, true)),
                Command("ConsoleLog", 0, Tutorial("Console", "ConsoleTutorial", 3, false)),
                Upgrade<WorkerCoinCountDataObject>("BiggerInventory", 2),
                Command("TurnLeft", 1)),
            Stage(100,
                new[] { "MoveForward();\n", "MoveForward();\n" },
                new[]
                {
                    "MoveForward();\nMoveForward();\nTurnRight();\nMoveForward();\nMoveForward();\n",
                    "MoveForward();\nMoveForward();\nMoveForward();\nTurnLeft();\nMoveForward();\nMoveForward();\n",
                },
                NextStage(50),
                Command("DoNothing", 5),
                Command("SyncWorkers", 5),
                Bonus<StepTimeBonusDataObject>("FasterSteps", 10, 0.2f),
                Bonus<PlayerLivesBonusDataObject>("ExtraLife", 10, 1)),
            Stage(20,
                new[] { "MoveForward();\n" },
                new[]
                {
                    "MoveForward();\nMoveForward();\nMoveForward();\nMoveForward();\nTurnLeft();\nMoveForward();\nTurnRight();\n" +
                    "MoveForward();\nMoveForward();\nTurnRight();\nMoveForward();\nTurnLeft();\nTurnLeft();\nMoveForward();\nMoveForward();\n",
                },
                Command("ThrowItem", 5),
                Command("GetWorkerInventoryItems", 5),
                Achievement("GridMaster", 15)),
        };
        return progression;
    }

    static StageDataObject Stage(uint maximumCoins, string[] initialScripts, string[] winningScripts, params UpgradeDataObjectBase[] upgrades)
    {
        var stage = ScriptableObject.CreateInstance<StageDataObject>();
        stage.maximumCoins = maximumCoins;
        stage.purchaseableUpgrades = upgrades;
        stage.initialScripts = initialScripts.Select(s => new TextAsset(s)).ToArray();
        stage.winningScripts = winningScripts.Select(s => new TextAsset(s)).ToArray();
        return stage;
    }

    static T Upgrade<T>(string nameKey, uint price) where T : UpgradeDataObjectBase
    {
        var upgrade = ScriptableObject.CreateInstance<T>();
        Scene.Set(upgrade, "_displayName", nameKey);
        Scene.Set(upgrade, "_description", nameKey + "Description");
        Scene.Set(upgrade, "_price", price);
        upgrade.localizedName = true;
        upgrade.localizedDescription = true;
        return upgrade;
    }

    static ScriptUpgradeDataObject Command(string functionName, uint price, params TutorialsDatabase.Tutorial[] tutorials)
    {
        var upgrade = Upgrade<ScriptUpgradeDataObject>(functionName, price);
        upgrade.localizedName = false;
        upgrade.functionName = functionName + "()";
        upgrade.tutorialsOnUnlock = tutorials;
        return upgrade;
    }

    static StageUpgradeDataObject NextStage(uint price) => Upgrade<StageUpgradeDataObject>("UnlockNextStage", price);

    static T Bonus<T>(string nameKey, uint price, float bonus) where T : UpgradeDataObjectBase
    {
        var upgrade = Upgrade<T>(nameKey, price);
        Scene.Set(upgrade, "bonus", upgrade is PlayerLivesBonusDataObject ? (object)(int)bonus : bonus);
        return upgrade;
    }

    static AchievementUnlockDataObject Achievement(string achievementName, uint price)
    {
        var upgrade = Upgrade<AchievementUnlockDataObject>("Achievement", price);
        upgrade.achivementName = achievementName;
        return upgrade;
    }

    static TutorialsDatabase.Tutorial Tutorial(string titleKey, string descriptionKey, int priority, bool withImage)
    {
        return new TutorialsDatabase.Tutorial
        {
            titleKey = titleKey,
            descriptionKey = descriptionKey,
            priority = priority,
            sprite = withImage ? new Sprite(titleKey) : null,
        };
    }
}

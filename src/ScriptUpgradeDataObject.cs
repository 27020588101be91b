/*
 * Upgrade that unlocks a script command: its display name gains " command", and unlocking strips
 * "()" from functionName, so "move()" unlocks "move".
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "Script upgrade data", menuName = "Game data/Script upgrade data")]
public class ScriptUpgradeDataObject : UpgradeDataObjectBase
{
    public string functionName;

    public override string displayName
    {
        get
        {
            return base.displayName + " command";
        }
    }

    public override void Unlock(GridIdleGame game)
    {
        base.Unlock(game);

        game.UnlockFunction(functionName.Replace("()", ""), stageIndex, upgradeIndex);
    }
}

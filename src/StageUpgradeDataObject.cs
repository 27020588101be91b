/*
 * Upgrade that unlocks the next stage, passing loadStageOnUnlock, which defaults to true, to
 * UnlockNextStage.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Unlock stage data", menuName = "Game data/Unlock stage data")]
public class StageUpgradeDataObject : UpgradeDataObjectBase
{
    public bool loadStageOnUnlock = true;

    public override void Unlock(GridIdleGame game)
    {
        base.Unlock(game);

        game.UnlockNextStage(loadStageOnUnlock);
    }
}

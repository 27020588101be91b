/*
 * Upgrade that raises the game's maximum items per worker by one on each unlock.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Worker coin count upgrade data", menuName = "Game data/Worker coin count upgrade data")]
public class WorkerCoinCountDataObject : UpgradeDataObjectBase
{
    public override void Unlock(GridIdleGame game)
    {
        base.Unlock(game);

        game.IncreaseMaximumItemsPerWorkerByOne();
    }
}

/*
 * Upgrade that adds its bonus to the game's bonusStepTime; each unlock adds again, so bonuses
 * stack.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Step time bonus data", menuName = "Game data/Step time bonus data")]
public class StepTimeBonusDataObject : UpgradeDataObjectBase
{
    public float bonus;

    public override void Unlock(GridIdleGame game)
    {
        base.Unlock(game);

        game.bonusStepTime += bonus;
    }
}

using UnityEngine;

[CreateAssetMenu(fileName = "Player lives bonus", menuName = "Game data/Player lives bonus data")]
public class PlayerLivesBonusDataObject : UpgradeDataObjectBase
{
    public int bonus;

    public override void Unlock(GridIdleGame game)
    {
        base.Unlock(game);

        // Each unlock adds exactly one extra life to the current game data.
        game.currentGameData.extraLives++;
        game.outcoreCommunicationManager.SendLivesIncreasedMessage(bonus);
    }
}

using UnityEngine;

[CreateAssetMenu(fileName = "Player lives bonus", menuName = "Game data/Player lives bonus data")]
public class PlayerLivesBonusDataObject : UpgradeDataObjectBase
{
    public int bonus;

    public override void Unlock(GridIdleGame game)
    {
        base.Unlock(game);

        // Each unlock adds bonus extra lives to the current game data.
        game.currentGameData.extraLives += bonus;
        game.outcoreCommunicationManager.SendLivesIncreasedMessage(bonus);
    }
}

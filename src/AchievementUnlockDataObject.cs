/*
 * Upgrade asset whose unlock runs the base unlock, reports achivementName to the external process,
 * and records it in achievementsToUnlock.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Achievement unlock data", menuName = "Game data/Achievement unlock data")]
public class AchievementUnlockDataObject : UpgradeDataObjectBase
{
    public string achivementName;

    public override void Unlock(GridIdleGame game)
    {
        base.Unlock(game);
        game.outcoreCommunicationManager.SendAchivementEarned(achivementName);
        game.currentGameData.achievementsToUnlock.Add(achivementName);
    }
}

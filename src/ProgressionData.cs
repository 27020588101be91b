/*
 * Asset listing the stage assets in order, with a count of mandatory stages.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Progression data", menuName = "Game data/Progression data")]
public class ProgressionData : ScriptableObject
{
    public int mandatoryStages;
    public StageDataObject[] stageData;
}

/*
 * Per-stage asset: coin cap, purchasable upgrades, and initial and winning scripts as text.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Stage data", menuName = "Game data/Stage data")]
public class StageDataObject : ScriptableObject
{
    public uint maximumCoins;
    public UpgradeDataObjectBase[] purchaseableUpgrades;
    public TextAsset[] initialScripts;
    public TextAsset[] winningScripts;
}

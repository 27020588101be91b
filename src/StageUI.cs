/*
 * Panel for one stage in the store: a localized title plus one UpgradeUI per purchaseable upgrade,
 * each shown as locked, purchased or available. Initialize must run first. It builds the upgrade
 * widgets, subscribes to localization refreshes (undone in OnDestroy) and does a first refresh.
 * RefreshUI derives each widget's state from the shared progression state and can be called again
 * whenever that state changes. Selecting a widget calls back with the widget and its upgrade
 * index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class StageUI : MonoBehaviour
{
    [SerializeField] private RectTransform _mainUpgradeParent;
    [SerializeField] private RectTransform _freeUpgradesParent;
    [SerializeField] private RectTransform _purchaseableUpgradeParent;
    [SerializeField] private RectTransform _lockedStageUI;
    [SerializeField] private SuperTextMesh _title;
    [SerializeField] private UpgradeUI _upgradeUIPrefab;
    [Inject] private LocalizationManager _localizationManager;
    [SerializeField] private RectTransform _goalTutorialMarker;
    [SerializeField] private RectTransform _upgradesTutorialMarker;

    IdleGameSave.ProgressionState _progressionState;
    List<UpgradeUI> _purchaseableUpgradesUI = new List<UpgradeUI>();
    int _stageIndex;

    public void Initialize(IdleGameSave.ProgressionState progressionState, int stageIndex, IdleGameSave gameSave, UpgradeDataObjectBase[] purchaseableUpgrades, Action<UpgradeUI, int> onUpgradeUISelected)
    {
        _progressionState = progressionState;
        _stageIndex = stageIndex;

        // Stage numbers are shown one-based: stageIndex 0 displays the translated prefix followed
        // by 1.
        _title.text = _localizationManager.GetTranslation("Stage #") + (stageIndex + 1).ToString();
        StateStageLockedStatus();

        // Upgrade 0 goes under the main parent and is flagged as main through upgradeIndex == 0 in
        // CreateUpgradeUI. An empty array creates no widgets. List positions match upgrade
        // indices, which RefreshUI and ToggleUpgradeTutorialMarker rely on.
        if(purchaseableUpgrades.Length > 0)
            _purchaseableUpgradesUI.Add(CreateUpgradeUI(0, purchaseableUpgrades[0], gameSave, _mainUpgradeParent, onUpgradeUISelected));
        
        for (int i = 1; i < purchaseableUpgrades.Length; i++) //Starting as 1 to allow a main upgrade to exist
        {
            _purchaseableUpgradesUI.Add(CreateUpgradeUI(i, purchaseableUpgrades[i], gameSave, _purchaseableUpgradeParent, onUpgradeUISelected));
        }

        // The title is set again whenever translations refresh. The listener is removed in
        // OnDestroy so the manager drops its reference to a destroyed panel.
        _localizationManager.onLocalizationRefreshLate.AddListener(OnLocalizationChange);

        OnLocalizationChange();
        RefreshUI();
    }

    private void OnDestroy() {
        _localizationManager.onLocalizationRefreshLate.RemoveListener(OnLocalizationChange);
    }

    private void OnLocalizationChange() {
        _title.text = _localizationManager.GetTranslation("Stage #") + (_stageIndex + 1).ToString();
    }


    private void StateStageLockedStatus()
    {
    }

    private UpgradeUI CreateUpgradeUI(int upgradeIndex, UpgradeDataObjectBase upgradeUIData, IdleGameSave gameSave, RectTransform parent, Action<UpgradeUI, int> onPurchase)
    {
        UpgradeUI upgradeUI = Instantiate(_upgradeUIPrefab, parent);
        // The closure captures this widget and its index; the argument the widget passes back is
        // ignored.
        upgradeUI.Initialize(upgradeIndex == 0, upgradeUIData, gameSave, _ => {
            onPurchase(upgradeUI, upgradeIndex);
        }, _localizationManager);
        return upgradeUI;
    }

    public void RefreshUI()
    {
        StateStageLockedStatus();

        IdleGameSave.StageProgressionState stageProgressionState = _progressionState.stagesData[_stageIndex];

        // Stages after the player's current stage are locked. Example: progression stageIndex 1
        // locks stage 2 and beyond, while stage 1 with activated indices {0} shows upgrade 0 as
        // purchased and the rest as available.
        bool isStageLocked = _stageIndex > _progressionState.stageIndex;

        for (int i = 0; i < _purchaseableUpgradesUI.Count; i++)
        {
            UpgradeUI.State targetState = isStageLocked ? UpgradeUI.State.locked : stageProgressionState.activatedUpgradesIndices.Contains(i) ? UpgradeUI.State.purchased : UpgradeUI.State.available;
            _purchaseableUpgradesUI[i].RefreshState(targetState);
        }
    }

    public void ToggleGoalTutorialMarker(bool enabled)
    {
        _goalTutorialMarker.gameObject.SetActive(enabled);
    }

    public void ToggleUpgradesTutorialMarker(bool enabled) {
        _upgradesTutorialMarker.gameObject.SetActive(enabled);
    }

    public void ToggleUpgradeTutorialMarker(int index, bool enabled)
    {
        // index is the upgrade index within this stage, since widgets are stored in that order.
        _purchaseableUpgradesUI[index].ToggleTutorialMarker(enabled);
    }

}

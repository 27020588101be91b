/*
 * Drives the upgrade store screen: it builds one StageUI per visible stage, records which upgrade
 * was picked, forwards purchases to GridIdleGame and steps through the store tutorial.
 * BuildUIFromData must run before the other methods, since they index the stage panels it creates,
 * and each rebuild destroys the previous panels. Picking an upgrade records its stage and index,
 * fires upgradeSelected and buys it at once. Tutorial steps either finish immediately or register
 * event handlers that later push the waiting message back through the process communication
 * manager.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ProcessCommunication;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class StoreManager : MonoBehaviour
{
    [SerializeField] private StageUI stageUIPrefab;
    [SerializeField] private GridIdleGame gridIdleGame;
    [SerializeField] private UIFadeable uiFadeable;
    [SerializeField] private RectTransform stageUIHolder;
    [SerializeField] private RectTransform selectedUI;
    [SerializeField] private RectTransform notSelectedUI;
    [SerializeField] private TextMeshProUGUI selectedUpgradeTitleText;
    [SerializeField] private TextMeshProUGUI selectedUpgradeDescriptionText;
    [SerializeField] private TextMeshProUGUI selectedUpgradePriceText;
    [SerializeField] private Button buyButton;
    [SerializeField] private RectTransform _allStagesMarker;
    [SerializeField] private RectTransform _sideMarker;
    [SerializeField] private ScrollRect _stagesScrollrect;

    [Inject] private EventMessenger _eventMessenger;
    [Inject] private DiContainer _diContainer;

    ProgressionData _progressionData;
    IdleGameSave.ProgressionState _progressionState;
    List<StageUI> _stagesUI = new List<StageUI>();

    public bool isOpen => uiFadeable.isVisible;
    public UpgradeUI currentlySelectedUpgrade { get; private set; }

    /// <summary>
    /// Indexes the panels by the game's current stage, so it throws if that stage has no panel yet,
    /// for example a stage beyond the mandatory ones before tutorial step 9 adds them.
    /// </summary>
    public StageUI currentStageUI
    {
        get
        {
            return _stagesUI[gridIdleGame.currentGameData.progressData.stageIndex];
        }
    }

    public int currentlySelectedUpgradeStage { get; private set; }
    public int currentlySelectedUpgradeIndex { get; private set; }

    public void BuildUIFromData(ProgressionData progressionData, IdleGameSave.ProgressionState progressionState)
    {
        _progressionData = progressionData;
        _progressionState = progressionState;

        ClearUI();

        // Until the player's stage index reaches mandatoryStages, only those stages are shown.
        // Example: mandatoryStages 3 with stageIndex 1 shows stages 0 to 2, while stageIndex 3
        // shows every stage in stageData.
        int numberOfStagesToShow = progressionState.stageIndex < progressionData.mandatoryStages ? progressionData.mandatoryStages : progressionData.stageData.Length;
        AddStagesUI(0, numberOfStagesToShow);
    }

    void AddStagesUI(int startIndex, int numberOfStagesToShow)
    {
        for (int i = startIndex; i < numberOfStagesToShow; i++)
        {
            // A copy per iteration is needed because the lambda runs later and C# shares one
            // for-loop variable across iterations; capturing i would give every callback its final
            // value.
            int iterator = i;
            StageDataObject currentStage = _progressionData.stageData[i];
            // Instantiated through the Zenject container so StageUI's [Inject] fields, such as the
            // localization manager, are filled before Initialize uses them.
            StageUI newStageUI = _diContainer.InstantiatePrefabForComponent<StageUI>(stageUIPrefab, stageUIHolder);
            _stagesUI.Add(newStageUI);
            newStageUI.Initialize(_progressionState, i, gridIdleGame.currentGameData, currentStage.purchaseableUpgrades, (upgradeUI, upgradeIndex) => {
                currentlySelectedUpgrade = upgradeUI;
                currentlySelectedUpgradeStage = iterator;
                currentlySelectedUpgradeIndex = upgradeIndex;
                _eventMessenger.InvokeEvent("upgradeSelected");

                // Selecting an upgrade buys it straight away; UnlockUpgrade receives the stage and
                // index recorded just above.
                BuyCurrentlySelectedUpgrade();
            });
        }

        // The panel holder is rebuilt, switched off and on, then rebuilt again, forcing the newly
        // added panels to be measured and laid out now rather than on a later frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(stageUIHolder);

        stageUIHolder.gameObject.SetActive(false);
        stageUIHolder.gameObject.SetActive(true);
        
        LayoutRebuilder.ForceRebuildLayoutImmediate(stageUIHolder);
    }

    public void ClearUI()
    {
        foreach (StageUI stageUI in _stagesUI)
        {
            // Unity destroys the objects at the end of the frame, but the list is cleared now so
            // new panels start again at index 0.
            Destroy(stageUI.gameObject);
        }
        _stagesUI.Clear();
    }

    public void Open()
    {
        // The event fires before the fade-in starts; showing and hiding both take 0.3 seconds.
        _eventMessenger.InvokeEvent("storeOpened");
        uiFadeable.Show(0.3f);
    }

    public void Close()
    {
        uiFadeable.Hide(0.3f);
    }

    public void DeselectUpgrade()
    {
        // Only the reference is cleared; currentlySelectedUpgradeStage and
        // currentlySelectedUpgradeIndex keep their last values.
        if (currentlySelectedUpgrade != null)
        {
            currentlySelectedUpgrade = null;
            selectedUI.gameObject.SetActive(false);
            notSelectedUI.gameObject.SetActive(true);
        }
    }

    public void BuyCurrentlySelectedUpgrade()
    {
        // Uses the recorded stage and index, not the widget reference, so it still acts after
        // DeselectUpgrade.
        gridIdleGame.UnlockUpgrade(currentlySelectedUpgradeStage, currentlySelectedUpgradeIndex);
    }

    public void RefreshStageUI(int stageIndex)
    {
        // Ignores stages whose panels were not built, for example index 5 when only 3 panels
        // exist.
        if(_stagesUI.Count - 1 < stageIndex)
        {
            return;
        }
        _stagesUI[stageIndex].RefreshUI();
    }

    public void OnCoinsUpdated()
    {
        for (int i = 0; i < _stagesUI.Count; i++)
        {
            RefreshStageUI(i);
        }
    }

    /// <summary>
    /// Returns true when the step completes at once. False means the step waits, and the same
    /// message is queued through comManager when the awaited event fires. Steps 2, 7 and 8 write 1
    /// or 0 as JSON into message.data, and any stepIndex outside 0 to 9 throws.
    /// </summary>
    public bool ProcessStoreTutorialStep(ProcessCommunicationManager comManager, MessageToClient message, int stepIndex)
    {
        switch (stepIndex)
        {
            case 0:
                _stagesUI[0].ToggleUpgradeTutorialMarker(0, true);
                return true;
            case 1:
                _stagesUI[0].ToggleUpgradeTutorialMarker(0, false);
                return true;
            case 2:
                // Only the first upgrade of stage 0 counts as the one the tutorial asked for.
                bool wasFirstUpgradeSelected = currentlySelectedUpgrade != null && currentlySelectedUpgradeStage == 0 && currentlySelectedUpgradeIndex == 0;
                message.data = JsonConvert.SerializeObject(wasFirstUpgradeSelected? 1 : 0);
                return true;
            case 3:
                if (currentlySelectedUpgrade != null && currentlySelectedUpgradeStage == 0 && currentlySelectedUpgradeIndex == 0)
                {
                    _stagesUI[0].ToggleGoalTutorialMarker(false);
                    return true;
                }
                // Hides the goal marker and releases the message on the next upgradeSelected
                // event, whichever upgrade was picked.
                _eventMessenger.RegisterEvent("upgradeSelected", () => {
                    _stagesUI[0].ToggleGoalTutorialMarker(false);
                    comManager.AddCallbackToTheSendingQueue(message);                    
                }, true);
                return false;
            case 4:
                _stagesUI[0].ToggleGoalTutorialMarker(false);
                _sideMarker.gameObject.SetActive(true);
                return true;
            case 5:
                _sideMarker.gameObject.SetActive(false);
                return true;
            case 6:
                _stagesUI[1].ToggleUpgradeTutorialMarker(1, true);
                return true;
            case 7:
                // Reports the state without waiting; step 8 repeats the check and waits if needed.
                bool wasTurnRightUpgradePurchased_ = gridIdleGame.currentGameData.progressData.stagesData[1].activatedUpgradesIndices.Contains(1);
                message.data = JsonConvert.SerializeObject(wasTurnRightUpgradePurchased_ ? 1 : 0);
                return true;
            case 8:
                bool wasTurnRightUpgradePurchased = gridIdleGame.currentGameData.progressData.stagesData[1].activatedUpgradesIndices.Contains(1);
                message.data = JsonConvert.SerializeObject(wasTurnRightUpgradePurchased? 1 : 0);
                if(wasTurnRightUpgradePurchased)
                {
                    _stagesUI[1].ToggleUpgradeTutorialMarker(1, false);
                    return true;
                }
                // Waits until upgrade 1 of stage 1 is bought; other purchases keep the wait going.
                WaitForTurnRightUpgradePurchase(comManager, message);
                return false;
            case 9:
                // Adds the panels beyond the mandatory stages that BuildUIFromData held back, then
                // scrolls to normalized position 0, which is the bottom of a Unity ScrollRect.
                AddStagesUI(_progressionData.mandatoryStages, _progressionData.stageData.Length);
                SetScrollPos(GetComponentInParent<Canvas>().transform, 0);
                return true;
        }

        throw new Exception("This line shouldn't be reached");
    }

    private void WaitForTurnRightUpgradePurchase(ProcessCommunicationManager comManager, MessageToClient message)
    {
        // Each firing checks the purchase. If a different upgrade was bought, the handler
        // registers itself again, so the message is queued only once upgrade 1 of stage 1 is
        // owned.
        _eventMessenger.RegisterEvent("upgradePurchased", () => {
            bool wasTurnRightUpgradePurchased = gridIdleGame.currentGameData.progressData.stagesData[1].activatedUpgradesIndices.Contains(1);
            if(wasTurnRightUpgradePurchased)
            {
                _stagesUI[1].ToggleUpgradeTutorialMarker(1, false);
                comManager.AddCallbackToTheSendingQueue(message);
                return;
            }
            WaitForTurnRightUpgradePurchase(comManager, message);
        }, true);
    }

    /// <summary>
    /// Dereferences currentlySelectedUpgrade, so an upgrade must be selected. Equal coins and price
    /// count as affordable (50 coins for a 50-coin upgrade), and an index that is already activated
    /// is never purchaseable.
    /// </summary>
    private bool isCurrentSelectedUpgradePurchaseable()
    {
        bool hasMoneyToPurchase = gridIdleGame.currentGameData.progressData.collectedCoins >= currentlySelectedUpgrade.upgradeData.price;
        bool wasAlreadyBought = gridIdleGame.currentGameData.progressData.stagesData[currentlySelectedUpgradeStage].activatedUpgradesIndices.Contains(currentlySelectedUpgradeIndex);
        return hasMoneyToPurchase && !wasAlreadyBought;
    }

    #region Layout resolver
    public void SetScrollPos(Transform xform, float scrollPos)
    {
        // Pending canvas updates are flushed, then layouts are recomputed bottom-up so the scroll
        // content has its final size before the normalized position is applied.
        Canvas.ForceUpdateCanvases();

        //Update layout shenanigans
        UpdateLayout_Internal(xform);

        _stagesScrollrect.verticalNormalizedPosition = scrollPos;

        LayoutRebuilder.ForceRebuildLayoutImmediate(_stagesScrollrect.GetComponent<RectTransform>());
    }


    static void UpdateLayout_Internal(Transform xform)
    {
        // Returns on a real null, where the ?. yields null and null is not false, and also on a
        // destroyed Unity object, whose Equals(null) is true.
        if (xform?.Equals(null) != false) return;

        // Children are done before their parents.
        for (int i = 0; i < xform.childCount; ++i)
            UpdateLayout_Internal(xform.GetChild(i));

        // Layout inputs are calculated before the content size fitters resize the transform from
        // them.
        foreach (var layoutGroup in xform.GetComponents<LayoutGroup>())
        {
            layoutGroup.CalculateLayoutInputVertical();
            layoutGroup.CalculateLayoutInputHorizontal();
        }

        foreach (var fitter in xform.GetComponents<ContentSizeFitter>())
        {
            fitter.SetLayoutVertical();
            fitter.SetLayoutHorizontal();
        }
    }
    #endregion
}

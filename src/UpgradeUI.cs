/*
 * Drives one upgrade card: its texts, its look for the locked, available or purchased state, and
 * its purchase click. Initialize stores the save and localization source, fills the texts and
 * subscribes to language refreshes, which OnDestroy undoes; RefreshState then sets the state,
 * recolors the card and decides whether the button reacts. Clicks only reach onClick listeners
 * while the state is available.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UpgradeUI : MonoBehaviour
{
    public enum State
    {
        locked,
        available,
        purchased
    }

    public UpgradeDataObjectBase upgradeData { get; private set; }

    [SerializeField]
    private Image _lockedIcon;

    [SerializeField]
    private Button _purchaseButton;

    [SerializeField]
    private SuperTextMesh _title;

    [SerializeField]
    private SuperTextMesh _descriptionText;

    [SerializeField]
    private SuperTextMesh _purchaseText;
    
    [SerializeField]
    private Color _purchasedButtonTextColor;
    
    [SerializeField]
    private GameObject _tutorialMarker;
    
    [SerializeField]
    private Font _normalFont;

    [SerializeField]
    private Font _boldFont;

    [SerializeField]
    private Sprite goldenFrame;
    [SerializeField]
    private Sprite goldenTopFrame;
    [SerializeField]
    private Sprite goldenButton;

    public UnityEvent<UpgradeUI> onClick;

    private IdleGameSave _currentGameSave;

    private Color _originalTitleColor;
    private Color _originalDescriptionColor;

    private LocalizationManager _localizationManager;

    /// <summary>
    /// Starts as locked, the enum's default, until RefreshState runs.
    /// </summary>
    private State _state;


    public void Initialize(bool isPrimary, UpgradeDataObjectBase upgradeData, IdleGameSave currentGameSave, Action<UpgradeUI> onClickCallback, LocalizationManager localizationManager)
    {
        _currentGameSave = currentGameSave;
        _localizationManager = localizationManager;
        this.upgradeData = upgradeData;
        // Captured once so RefreshState can darken and later restore the inspector colors.
        _originalTitleColor = _title.color;
        _originalDescriptionColor = _descriptionText.color;

        _localizationManager.onLocalizationRefreshLate.AddListener(OnLocalizationChange);
        // Runs with the state still at its default, so the price label is shown until RefreshState
        // marks the card purchased.
        OnLocalizationChange();

        // Primary cards swap in the golden sprites for frame, title bar and button.
        if (isPrimary) {
            GetComponent<Image>().sprite = goldenFrame;
            _title.transform.parent.GetComponent<Image>().sprite = goldenTopFrame;
            _purchaseButton.GetComponent<Image>().sprite = goldenButton;
        }
        
        // The callback receives this card when OnClick passes the available check.
        onClick.AddListener(onClickCallback.Invoke);
    }

    private void OnDestroy()
    {
        _localizationManager.onLocalizationRefreshLate.RemoveListener(OnLocalizationChange);
    }

    private void OnLocalizationChange()
    { 
        _title.text = upgradeData.localizedName ? _localizationManager.GetTranslation(upgradeData.displayName) : upgradeData.displayName;
        _descriptionText.text = upgradeData.localizedDescription ? _localizationManager.GetTranslation(upgradeData.description) : upgradeData.description;
        // A purchased card keeps its "Purchased" label; the others show the price.
        _purchaseText.text = _state == State.purchased ? _localizationManager.GetTranslation("Purchased") : $"{upgradeData.price}\n{_localizationManager.GetTranslation("Purchase")}";
        // All three texts follow the current language's hyphenation setting.
        _title.insertHyphens = _localizationManager.currentLanguage.languageConfig.useHyphens;
        _descriptionText.insertHyphens = _localizationManager.currentLanguage.languageConfig.useHyphens;
        _purchaseText.insertHyphens = _localizationManager.currentLanguage.languageConfig.useHyphens;
    }

    public void RefreshState(State state)
    {
        _state = state;
        switch (state)
        {
            case State.locked:
                _lockedIcon.gameObject.SetActive(true);
                _purchaseText.gameObject.SetActive(false);
                // Disabling the Button component stops it responding to clicks.
                _purchaseButton.enabled = false;
                GetComponent<Image>().color = Color.gray;
                _title.transform.parent.GetComponent<Image>().color = Color.gray;
                // Halves each channel and resets alpha to 1: a title of (0.8, 0.6, 0.4) becomes
                // (0.4, 0.3, 0.2).
                _title.color = new Color(_originalTitleColor.r * 0.5f, _originalTitleColor.g * 0.5f,
                    _originalTitleColor.b * 0.5f);
                _descriptionText.color = new Color(_originalDescriptionColor.r * 0.5f,
                    _originalDescriptionColor.g * 0.5f, _originalDescriptionColor.b * 0.5f);
                _purchaseText.font = _boldFont;

                break;
            case State.available:
                AvailableState();
                // Available keeps the button enabled but only interactable when the player can
                // afford it.
                SetAvailableButtonColor();
                _purchaseText.font = _boldFont;
                break;
            case State.purchased:
                AvailableState();
                // Color is a struct, so the copy is edited and assigned back; zero alpha hides the
                // button image while its label stays.
                Color buttonColor = _purchaseButton.GetComponent<Image>().color;
                buttonColor.a = 0;
                _purchaseButton.GetComponent<Image>().color = buttonColor;
                _purchaseText.color = _purchasedButtonTextColor;
                // Overrides the price text set by OnLocalizationChange without waiting for a
                // language change.
                _purchaseText.text = _localizationManager.GetTranslation("Purchased");
                _purchaseText.font = _normalFont;
                break;
        }

        void AvailableState()
        {
            _lockedIcon.gameObject.SetActive(false);
            _purchaseText.gameObject.SetActive(true);
            _purchaseButton.enabled = true;
            // Undoes the locked state's gray frames and darkened texts.
            GetComponent<Image>().color = Color.white;
            _title.transform.parent.GetComponent<Image>().color = Color.white;
            _title.color = _originalTitleColor;
            _descriptionText.color = _originalDescriptionColor;
        }
    }

    private void SetAvailableButtonColor()
    {
        // Compares coins at the time of the call: with price 100, 99 coins give false and 100 give
        // true.
        _purchaseButton.interactable = _currentGameSave.progressData.collectedCoins >= upgradeData.price;
    }

    public void OnClick()
    {
        // Locked and purchased cards swallow the click, including a purchased card whose button
        // stays enabled.
        if (_state != State.available)
        {
            return;
        }
        
        onClick.Invoke(this);
    }

    public void ToggleTutorialMarker(bool enabled)
    {
        _tutorialMarker.SetActive(enabled);
    }
}

/*
 * Binds the HUD to GridIdleGame and LocalizationManager events: the stage title, the play button
 * label, the coin texts, and one worker toggle per stage character. Listeners are attached in
 * Awake, so stage events raised before then are missed. The play button both shows and changes
 * GridIdleGame's play state. Its last localization key is remembered so a language refresh can
 * translate it again. Worker toggles are only added, never removed, and each one adds a console to
 * PlayerScriptConsole.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Zenject;
using System;
using Debug = UnityEngine.Debug;

public class GameUI : MonoBehaviour
{
    [SerializeField] GridIdleGame _gridIdleGame;

    [SerializeField] SuperTextMesh _stageText;
    [SerializeField] SuperTextMesh _coinsCount;

    [SerializeField] RectTransform gameUI;
    [SerializeField] RectTransform stageEditorUI;

    [SerializeField] SuperTextMesh playButtonText;
    [SerializeField] SuperTextMesh maximumCoinsText;

    [SerializeField] UIFadeable _sideUIFadeable;

    [SerializeField] PlayerScriptConsole _playerScriptConsole;

    [SerializeField] RectTransform _workerButtonsParent;
    [SerializeField] Toggle _workerTogglePrefab;

    [SerializeField] Toggle _musicEnabledToggle;
    [SerializeField] Toggle _sfxEnabledToggle;

    /// <summary>
    /// Filled by Zenject injection rather than the inspector.
    /// </summary>
    [Inject] LocalizationManager _localizationManager;

    List<Toggle> _workerToggles = new List<Toggle>();

    /// <summary>
    /// Null until the first label change. While it is null, a localization refresh leaves both
    /// texts untouched.
    /// </summary>
    string _playButtonCurrentKey;

    int _stageIndex;

    void Awake()
    {
        _gridIdleGame.onStageLoadStarted.AddListener(stageIndex =>
        {
            _stageIndex = stageIndex;
            UpdateStageText(_stageIndex);
            ChangePlayButtonTextToLoadingStage();
        });
        _gridIdleGame.onStageLoadComplete.AddListener(() =>
        {
            ChangePlayButtonTextToPlay();
            // Adds toggles until their count equals the stage's character count. For example, with
            // 1 toggle and 3 characters, indices 1 and 2 are created. A later stage with fewer
            // characters keeps the extra toggles.
            while (_workerToggles.Count < _gridIdleGame.currentStageData.characters.Count)
            {
                // Copied into a local on each pass, so each toggle's listener selects its own
                // console index.
                int index = _workerToggles.Count;
                // Hidden while index 0 is created, so a single-worker stage shows no selector. It
                // becomes visible once index 1 is added.
                _workerButtonsParent.gameObject.SetActive(index > 0);
                var tog = Instantiate(_workerTogglePrefab, _workerButtonsParent.transform);
                tog.group = _workerButtonsParent.GetComponent<ToggleGroup>();
                tog.group.RegisterToggle(tog);
                tog.onValueChanged.AddListener(enabled =>
                {
                    if (enabled) _playerScriptConsole.currentConsoleIndex = index;
                });
                // Labels are 1-based, so index 0 shows "#1".
                tog.GetComponentInChildren<TextMeshProUGUI>().text = "#" + (index + 1);
                _workerToggles.Add(tog);
                _playerScriptConsole.AddNewConsole();
                // Turning the first toggle on fires its listener, which sets the console index to
                // 0.
                if (index == 0)
                {
                    tog.isOn = true;
                    tog.Select();
                }
            }
        });
        _localizationManager.onLocalizationRefreshLate.AddListener(() =>
        {
            if (_playButtonCurrentKey != null)
            {
                playButtonText.text = _localizationManager.GetTranslation(_playButtonCurrentKey);
                UpdateStageText(_stageIndex);
            }
        });
    }

    void UpdateStageText(int stageIndex)
    {
        // Stage numbers are shown 1-based after the translated prefix, so index 0 appears as 1.
        _stageText.text = _localizationManager.GetTranslation("Stage #") + (stageIndex + 1);
    }

    void Update()
    {
    }

    public void SetTogglesFromSave(bool musicEnabled, bool sfxEnabled)
    {
        // Sets the toggles without notification, so restoring saved settings does not fire their
        // listeners.
        _musicEnabledToggle.SetIsOnWithoutNotify(musicEnabled);
        _sfxEnabledToggle.SetIsOnWithoutNotify(sfxEnabled);
    }

    public void OnPlayButtonPressed()
    {
        // notReadyToPlay ignores the press, and both finishedPlaying and encounteredError restart
        // the stage.
        switch (_gridIdleGame.playState)
        {
            case GridIdleGame.PlayState.readToPlay: _gridIdleGame.RunGame(); break;
            case GridIdleGame.PlayState.playing: _gridIdleGame.StopGame(); break;
            case GridIdleGame.PlayState.finishedPlaying: _gridIdleGame.RestartStage(); break;
            case GridIdleGame.PlayState.encounteredError: _gridIdleGame.RestartStage(); break;
            case GridIdleGame.PlayState.notReadyToPlay: break;
        }
    }

    public void OnScriptsButtonPressed()
    {
        Application.OpenURL(_gridIdleGame.scriptsFolderAddress);
    }

    public void OnSaveLoaded()
    {
        UpdateCoinsCount();
    }

    public void UpdateCoinsCount()
    {
        // Replaces "{0}" in the translated template with the collected coin total.
        var text = _localizationManager.GetTranslation("TotalCoins").Replace("{0}", _gridIdleGame.currentGameData.progressData.collectedCoins.ToString());
        _coinsCount.text = text;
        UpdateMaximumCoinsText();
    }

    public void ChangePlayButtonTextToStop()
    {
        _playButtonCurrentKey = "Stop";
        playButtonText.text = _localizationManager.GetTranslation(_playButtonCurrentKey);
    }

    public void ChangePlayButtonTextToRestart()
    {
        _playButtonCurrentKey = "Restart";
        playButtonText.text = _localizationManager.GetTranslation(_playButtonCurrentKey);
    }

    public void ChangePlayButtonTextToPlay()
    {
        _playButtonCurrentKey = "Play";
        playButtonText.text = _localizationManager.GetTranslation(_playButtonCurrentKey);
    }

    public void ChangePlayButtonTextToLoadingStage()
    {
        _playButtonCurrentKey = "Loading stage...";
        playButtonText.text = _localizationManager.GetTranslation(_playButtonCurrentKey);
    }


    void UpdateMaximumCoinsText()
    {
        // Shown only when collected coins exactly equal the maximumCoins stored for the saved
        // stage index.
        maximumCoinsText.gameObject.SetActive
        (
            _gridIdleGame.currentGameData.progressData.collectedCoins ==
            _gridIdleGame.progressionDataObject.stageData[_gridIdleGame.currentGameData.progressData.stageIndex].maximumCoins
        );
    }

    public void ShowGameSideUI()
    {
        _sideUIFadeable.Show(0.3f);
    }
}

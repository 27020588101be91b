/*
 * Links the game to an external process named "Outcore" through a ProcessCommunicationManager.
 * Initialize must run first: it starts the channel, sets isRunning, and subscribes to
 * "stageGoalReached" so that reaching a stage goal sends message 1 with the current stage index.
 * Update ticks the channel every frame. ProcessInput is the handler given to the channel. It
 * switches on the incoming message id, calls tutorial, store, stage, stats or localization code,
 * and may overwrite message.data with a JSON reply. It returns KeepMessage when the reply must
 * wait for a later event. The public Send methods push outgoing messages with ids 3, 4 and 5.
 */
using Newtonsoft.Json;
using ProcessCommunication;
using UnityEngine;
using Zenject;

public class OutcoreCommunicationManager : MonoBehaviour
{
    [SerializeField] private ProcessCommunicationManager.Settings _communicationSettings;

    [Inject] private GridIdleGame _gridIdleGame;
    [Inject] private TutorialManager _tutorialManager;
    [Inject] private EventMessenger _eventMessenger;
    [Inject] private StatsTracker _statsTracker;
    [Inject] private StoreManager _storeManager;
    [Inject] private TutorialUI _tutorialUI;
    [Inject] private LocalizationManager _localizationManager;

    private ProcessCommunicationManager _outcoreComManager = new ProcessCommunicationManager();

    public bool isRunning { get; set; } = false;

    public void Initialize()
    {
        // ProcessInput is registered here as the handler for incoming messages, so nothing is
        // processed before Initialize is called.
        _outcoreComManager.Initialize("Outcore", _communicationSettings, ProcessInput, new ConsoleLogger(), false, null);
        _outcoreComManager.StartRunning();
        isRunning = true;

        _eventMessenger.RegisterEvent("stageGoalReached", () =>
        {
            // Outgoing id 1 carries the stage index read at the moment the event fires, not at
            // registration time.
            _outcoreComManager.SendMessage<int, bool>(1,
                _gridIdleGame.currentGameData.progressData.stageIndex, null);
        }, false);
    }

    private void OnApplicationQuit()
    {
        // Guards shutdown so that Deinitialize is only called on a channel that Initialize
        // actually started.
        if (isRunning)
        {
            _outcoreComManager.Deinitialize();
        }
    }

    void Update()
    {
        _outcoreComManager.Tick();
    }

    public void SendLivesIncreasedMessage(int livesBonus)
    {
        _outcoreComManager.SendMessage<int, int>(3, livesBonus, null);
    }

    public void SendAchivementEarned(string achivement)
    {
        _outcoreComManager.SendMessage<string, string>(4, achivement, null);
    }

    public void SendPlayDialogueMessage(string dialogueNodeName)
    {
        _outcoreComManager.SendMessage<string, string>(5, dialogueNodeName, null);
    }

    /// <summary>
    /// Every message.data is JSON. Cases that assign message.data replace the request payload with
    /// their answer and fall through to Default. Cases that return KeepMessage hold the message for
    /// a later reply.
    /// </summary>
    private ProcessCommunicationManager.MessageProcessResult ProcessInput(ProcessCommunicationManager manager,
        MessageToClient message)
    {
        switch (message.messageId)
        {
            case 0:
                break;
            // Messages To Manager are handled here
            case 1:
                _tutorialManager.AddTutorialMarkerAtTile(JsonConvert.DeserializeObject<Vector2Int>(message.data));
                break;
            case 2:
                _tutorialManager.RemoveTutorialMarkerAtTilePosition(JsonConvert.DeserializeObject<Vector2Int>(message.data));
                break;
            case 3:
                // The payload names an event to wait for. When that event fires, the same message
                // object is queued back for sending, so the response is delayed until then.
                var eventName = JsonConvert.DeserializeObject<string>(message.data);
                _eventMessenger.RegisterEvent(eventName, () =>
                {
                    manager.AddCallbackToTheSendingQueue(message);
                }, true);
                return ProcessCommunicationManager.MessageProcessResult.KeepMessage;
            case 4:
                message.data = JsonConvert.SerializeObject(_statsTracker.gameStats);
                break;
            case 5:
                var meetsWinningCondition = _gridIdleGame.AutoGenerateWinningScriptForCurrentStage();
                message.data = JsonConvert.SerializeObject(meetsWinningCondition);
                break;
            case 6:
                message.data = JsonConvert.SerializeObject(_gridIdleGame.currentGameData.progressData.stageIndex);
                break;
            // Store Messages
            case 7:
                // When the store is already open, the message completes at once with Default.
                // Otherwise it is kept and queued back on "storeOpened".
                if (!_storeManager.isOpen)
                {
                    _eventMessenger.RegisterEvent("storeOpened", () =>
                    {
                        manager.AddCallbackToTheSendingQueue(message);
                    }, true);
                    return ProcessCommunicationManager.MessageProcessResult.KeepMessage;
                }

                break;
            case 8:
                // The payload is a tutorial step number. StoreManager receives the manager and the
                // message as well, so it can answer later itself; while it reports unfinished, the
                // message stays kept.
                var step = JsonConvert.DeserializeObject<int>(message.data);
                
                var finished = _storeManager.ProcessStoreTutorialStep(manager, message, step);
                if (!finished)
                {
                    return ProcessCommunicationManager.MessageProcessResult.KeepMessage;
                }

                break;
            
            // Misc.
            case 9:
                // Reloads the stage the save says the player is on, which restarts the current
                // stage.
                _gridIdleGame.LoadStageByIndex(_gridIdleGame.currentGameData.progressData.stageIndex, null);
                break;
            
            case 10:
                var tutorialId = JsonConvert.DeserializeObject<string>(message.data);
                _tutorialUI.OpenTutorialById(tutorialId);
                break;
            case 11:
                var language = JsonConvert.DeserializeObject<string>(message.data);
                // The payload is a JSON string holding the language passed to LocalizationManager.
                _localizationManager.SetLanguage(language);
                break;
        }

        return ProcessCommunicationManager.MessageProcessResult.Default;
    }
}

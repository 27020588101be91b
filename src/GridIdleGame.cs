/*
 * Runs a grid puzzle in which each worker on a stage follows its own text script, executed by
 * `_scriptGameRunner`, and tracks the player's coins, upgrades and unlocked commands. `Initialize`
 * must run first: it registers the script commands and step processors, then loads the save and
 * the first stage. Each command called from a script changes the stage model (`StageData` and its
 * `TileData` grid) and the scene objects in `physicalStage`. Commands that depend on other
 * workers, such as walking and syncing, defer their work into three action queues. `SimulateStep`
 * drains those queues in a fixed order on every tick of the `OnGameUpdate` coroutine. Progress
 * lives in `currentGameData` and is written through `_saveManager` after most changes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using Newtonsoft.Json;
using UnityEngine.Events;
using TMPro;
using DG.Tweening;
using System.IO;
using System.Linq;
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

public class GridIdleGame : MonoBehaviour {

    [Header("References")]
    [SerializeField] private JintGameRunner _scriptGameRunner;
    [SerializeField] private SaveManager _saveManager;
    [SerializeField] private StoreManager _storeManager;
    [SerializeField] private PhysicalStage _physicalStage;
    [Header("Settings")]
    [SerializeField] private float _baseStepTime = .5f;
    [Header("SFX")]
    [SerializeField] private AudioClip _coinPickupSFX;
    [SerializeField] private AudioClip _walkSFX;
    [SerializeField] private AudioClip _rotateSFX;
    [SerializeField] private AudioClip _backgroundMusic;

    /// <summary>
    /// Filled by `RegisterStepProcessors` and initialized again on every stage load. `SimulateStep`
    /// calls each processor twice per step, in list order: the walk resolver first, then the sync
    /// manager.
    /// </summary>
    private List<IStepProcessor> _stepProcessors = new List<IStepProcessor>();
    /// <summary>
    /// Built from `buildables` in `Initialize`, skipping entries with a null or empty id. A
    /// repeated id makes `Dictionary.Add` throw. `ThrowItem` uses it to instantiate the prefab that
    /// matches a held collectable's id.
    /// </summary>
    private Dictionary<string, GridObject> _buildableObjectsByID = new Dictionary<string, GridObject>();
    /// <summary>
    /// Actions queued by commands during a step. They run in `SimulateStep` after every processor's
    /// `BeforeWorkerPrepareStep` and before `BeforeWorkerStepStart`, so processors see all requests
    /// made in the step. The queue is cleared when a run ends.
    /// </summary>
    private Queue<Action> _prepareWorkerStepQueue = new Queue<Action>();
    /// <summary>
    /// Drained after the processors' `BeforeWorkerStepStart`, so actions here can read results the
    /// processors computed from the prepare phase.
    /// </summary>
    private Queue<Action> _workerBeforeStepQueue = new Queue<Action>();
    /// <summary>
    /// Drained once the runner signals the next tick, just before `SimulateStepEnd`. Coin pickups
    /// and building finish callbacks are placed here.
    /// </summary>
    private Queue<Action> _workerAfterStep = new Queue<Action>();

    /// <summary>
    /// Prefab table. `ThrowItem` indexes it by a building's `prefabIndex`, and `Initialize` indexes
    /// it by id.
    /// </summary>
    public GridObject[] buildables;

    /// <summary>
    /// Per-stage progression entries (upgrades, initial and winning scripts), indexed by stage
    /// index throughout this class.
    /// </summary>
    public ProgressionData progressionDataObject;

    public UnityEvent onSaveLoaded;
    public UnityEvent<int> onStageLoadStarted;
    public UnityEvent onStageLoadComplete;
    public UnityEvent onStageRunStarted;
    //EVENT
    public UnityEvent onStageRunAborted;
    public UnityEvent<string, int> onConsoleMessage;
    public UnityEvent<string, int> onConsoleError;
    public UnityEvent onCoinChanged;
    public UnityEvent<Vector2Int> onCoinCollected;
    public UnityEvent<int> onStageUnlocked;
    public UnityEvent<int, int> onUpgradeUnlocked;
    public UnityEvent<int> onMaximumItemsPerWorkerChanged;
    public UnityEvent<string> onCommandAdded;

    //Auto wired
    [Inject][HideInInspector] public OutcoreCommunicationManager outcoreCommunicationManager;
    [Inject] private EventMessenger _eventMessenger;
    [Inject] private GameUI _gameUI;
    [Inject] private TutorialsDatabase _tutorialsDatabase;
    [Inject] private DiContainer _diContainer;
    [Inject] private AudioManager _audioManager;
    [Inject] private TutorialManager _tutorialManager;
    
    public PhysicalStage physicalStage {
        get {
            return _physicalStage;
        }
    }

    public PlayState playState { get; set; }

    public IdleGameSave currentGameData { get; private set; }
    public StageData currentStageData { get; private set; }

    /// <summary>
    /// While above zero, the run does not end when the script engine stops, and a step waits for
    /// the runner's tick. `ClearStage` resets it to zero.
    /// </summary>
    public int locks { get; set; } = 0;

    /// <summary>
    /// Same folder as `GetWorkerDirectoryPath`, where the worker script files are read and written.
    /// </summary>
    public string scriptsFolderAddress {
        get {
            return Path.Combine(Application.dataPath, "StreamingAssets", "scripts");
        }
    }

    /// <summary>
    /// Example: a base of 0.5 with a bonus of 0.2 gives 0.5 × 0.8 = 0.4 seconds per step.
    /// </summary>
    public float stepTime {
        get {
            return _baseStepTime * (1f - currentGameData.progressData.stepTimeBonus);
        }
    }

    /// <summary>
    /// The setter stores the bonus and pushes the recomputed `stepTime` into the runner.
    /// `LoadStageData` assigns the value to itself only to resync the runner.
    /// </summary>
    public float bonusStepTime {
        get {
            return currentGameData.progressData.stepTimeBonus;
        }
        set {
            currentGameData.progressData.stepTimeBonus = value;
   
            _scriptGameRunner.stepTime = this.stepTime;
        }
    }

    /// <summary>
    /// True from `StopGame` until the `OnGameUpdate` coroutine finishes its cleanup.
    /// </summary>
    public bool isAbortingPlay { get; private set; } = false;


    [Serializable]
    public class CharacterData {
        public int zoneIndex;
        public List<GridObjectData> collectablesBeingHeld = new List<GridObjectData>();
    }

    [Serializable]
    public class TileData {
        public GridObjectData buildingData;
        public GridObjectData collectableData;
        public GridObjectData character;
        public int zoneIndex;
    }

    [Serializable]
    public class StageData {
        public TileData[,] tiles;

        public HashSet<Vector2Int> collectables = new HashSet<Vector2Int>();
        public HashSet<Vector2Int> buildings = new HashSet<Vector2Int>();
        /// <summary>
        /// The list index is the worker index used by scripts, so index 0 is driven by worker1.txt.
        /// </summary>
        public List<Vector2Int> characters = new List<Vector2Int>();
        /// <summary>
        /// Linear scan that returns the first matching worker index, or -1 when no worker stands on
        /// the position.
        /// </summary>
        public int GetCharacterIndexFromPosition(Vector2Int position) {
            for (int i = 0; i < characters.Count; i++) {
                if (characters[i].x == position.x) {
                    if (characters[i].y == position.y) {
                        return i;
                    }
                }
            }
            return -1;
        }

        public void SetTileZone(Vector2Int position, int zoneIndex) {
            this.tiles[position.x, position.y].zoneIndex = zoneIndex;
        }
        /// <summary>
        /// Registers the object on its main tile and on each `additionalPositions` offset. For
        /// example, an object at (2,3) with offset (1,0) also fills (3,3). A position outside the
        /// grid throws from the array access.
        /// </summary>
        public void AddGridObject(GridObjectData gridObjectData) {
            _AddGridObject(gridObjectData, gridObjectData.gridPosition);
            foreach (var offset in gridObjectData.additionalPositions) {
                _AddGridObject(gridObjectData, gridObjectData.gridPosition + offset);
            }
        }
        /// <summary>
        /// Object types other than the three listed are ignored here.
        /// </summary>
        private void _AddGridObject(GridObjectData gridObjectData, Vector2Int gridPosition) {
            var tileData = tiles[gridPosition.x, gridPosition.y];

            switch (gridObjectData.objectType) {
                case GridObjectData.ObjectType.collectable:
                    tileData.collectableData = gridObjectData;
                    collectables.Add(gridPosition);
                    break;
                case GridObjectData.ObjectType.building:
                    tileData.buildingData = gridObjectData;
                    buildings.Add(gridPosition);
                    break;
                case GridObjectData.ObjectType.character:
                    tileData.character = gridObjectData;
                    characters.Add(gridPosition);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Clears every covered tile but returns only the data found on the main tile.
        /// </summary>
        public GridObjectData RemoveGridObjectAndReturnData(GridObjectData gridObjectData) {
            var removedData = _RemoveGridObjectAndReturnData(gridObjectData, gridObjectData.gridPosition);
            foreach (var offset in gridObjectData.additionalPositions) {
                _RemoveGridObjectAndReturnData(gridObjectData, gridObjectData.gridPosition + offset);
            }
            return removedData;
        }
        /// <summary>
        /// Throws on an unknown object type, whereas adding ignores it. `characters.Remove` drops
        /// the first entry equal to the position.
        /// </summary>
        private GridObjectData _RemoveGridObjectAndReturnData(GridObjectData gridObjectData, Vector2Int gridPosition) {
            GridObjectData ret;
            var tileData = tiles[gridPosition.x, gridPosition.y];

            switch (gridObjectData.objectType) {
                case GridObjectData.ObjectType.collectable:
                    ret = tileData.collectableData;
                    collectables.Remove(gridPosition);
                    tileData.collectableData = null;
                    break;
                case GridObjectData.ObjectType.building:
                    ret = tileData.buildingData;
                    buildings.Remove(gridPosition);
                    tileData.buildingData = null;
                    break;
                case GridObjectData.ObjectType.character:
                    ret = tileData.character;
                    characters.Remove(gridPosition);
                    tileData.character = null;
                    break;

                default:
                    throw new Exception("Should never be reached");
            }
            return ret;
        }

        /// <summary>
        /// Floors the world coordinates, then shifts by half the grid size using integer division.
        /// For a 10-wide grid, x = -0.3 floors to -1, and -1 + 5 gives column 4. This is the
        /// inverse of `GetWorldPositionForTile`, which maps column 4 to -0.5.
        /// </summary>
        public Vector2Int GetGridIndexFromWorldPosition(float x, float z) {
            var position = new Vector2Int(Mathf.FloorToInt(x), Mathf.FloorToInt(z));
            position.x += tiles.GetLength(0) / 2;
            position.y += tiles.GetLength(1) / 2;
            return position;
        }

        /// <summary>
        /// Returns the in-bounds neighbours in the order right, left, up, down. Tile contents are
        /// not checked.
        /// </summary>
        public List<Vector2Int> GetAlignedTilesAround(Vector2Int tilePosition) {
            List<Vector2Int> adjacent = new List<Vector2Int>();

            Vector2Int pos = new Vector2Int(tilePosition.x + 1, tilePosition.y);
            if (IsValidAdjacentTile(tilePosition, pos.x, pos.y))
                adjacent.Add(pos);

            pos = new Vector2Int(tilePosition.x - 1, tilePosition.y);
            if (IsValidAdjacentTile(tilePosition, pos.x, pos.y))
                adjacent.Add(pos);

            pos = new Vector2Int(tilePosition.x, tilePosition.y + 1);
            if (IsValidAdjacentTile(tilePosition, pos.x, pos.y))
                adjacent.Add(pos);

            pos = new Vector2Int(tilePosition.x, tilePosition.y - 1);
            if (IsValidAdjacentTile(tilePosition, pos.x, pos.y))
                adjacent.Add(pos);

            return adjacent;
        }

        /// <summary>
        /// Rejects positions outside the grid and the centre tile itself.
        /// </summary>
        private bool IsValidAdjacentTile(Vector2Int centerTile, int x, int y) {
            if (x < 0 || x >= tiles.GetLength(0))
                return false;
            if (y < 0 || y >= tiles.GetLength(1))
                return false;
            if (x == centerTile.x && y == centerTile.y)
                return false;
            return true;
        }
    }

    public enum PlayState {
        notReadyToPlay,
        readToPlay,
        playing,
        finishedPlaying,
        encounteredError,
    }


    /// <summary>
    /// Holding LeftShift and pressing Backspace adds 1000 coins, then notifies listeners, which
    /// also saves.
    /// </summary>
    private void Update() {
        if (Input.GetKey(KeyCode.LeftShift)){
            if (Input.GetKeyDown(KeyCode.Backspace)) {
                currentGameData.progressData.collectedCoins += 1000;
                NotifyCoinsChanged();
            }
        }
    }


    /// <summary>
    /// Order matters: commands and step processors are set up before the save loads, because the
    /// load callback unlocks upgrades and loads a stage that rely on them. `currentGameData` stays
    /// unset until that callback runs, and the volume listeners below read it.
    /// </summary>
    public void Initialize() {
        // Each name is the identifier scripts call. The `RegisterFunction` overload is picked by
        // the callback's parameters: worker index alone, or with a string or an int argument.
        RegisterFunction("ConsoleLog", ConsoleLog);
        RegisterFunction("ThrowItem", ThrowItem);
        RegisterFunction("DoNothing", DoNothing);
        RegisterFunction("MoveForward", MoveForward);
        RegisterFunction("TurnRight", TurnRight);
        RegisterFunction("TurnLeft", TurnLeft);
        RegisterFunction("SyncWorkers", SyncWorkers);
        RegisterFunction("GetWorkerInventoryItems", GetWorkerInventoryItems);

        // Worker indices are zero-based, so index 0 prints "Worker #1".
        _scriptGameRunner.onScriptFinished.AddListener((index) => {
            onConsoleMessage.Invoke("\nWorker #" + (index + 1) + " finished running", index);
        });
        _scriptGameRunner.onError.AddListener((scriptIndex, errorMessage, errorType) => {
            onConsoleError.Invoke(errorMessage, scriptIndex);
        });

        RegisterStepProcessors();

        //Extract buildable elements array into a dictionary for fast lookup
        foreach (var buildable in buildables) {
            if (!string.IsNullOrEmpty(buildable.id)) {
                _buildableObjectsByID.Add(buildable.id, buildable);
            }
        }

        // Any volume above zero counts as enabled. Each change is saved immediately.
        _audioManager.onMusicVolumeMultiplierChanged.AddListener((volume) => {
            currentGameData.musicEnabled = volume > 0f;
            _saveManager.Save();
        });
        _audioManager.onSFXVolumeMultiplierChanged.AddListener((volume) => {
            currentGameData.sfxEnabled = volume > 0f;
            _saveManager.Save();
        });

        _saveManager.Load((saveData, stageData, isNewSaveFile) => {
            this.currentGameData = saveData;

            _gameUI.SetTogglesFromSave(saveData.musicEnabled, saveData.sfxEnabled);
            _audioManager.musicVolumeMultiplier = saveData.musicEnabled ? 1f : 0f;
            _audioManager.SFXVolumeMultiplier = saveData.sfxEnabled ? 1f : 0f; 
            _audioManager.ChangeMusic(_backgroundMusic, .7f, 0f);

            //Assign indices to the data objects
            for (int i = 0; i < progressionDataObject.stageData.Length; i++) {
                var stageDataObject = progressionDataObject.stageData[i];
                for (int j = 0; j < stageDataObject.purchaseableUpgrades.Length; j++) {
                    var upgrade = stageDataObject.purchaseableUpgrades[j];
                    upgrade.stageIndex = i;
                    upgrade.upgradeIndex = j;
                }
            }

            // On a fresh save, stage 0 upgrades priced at zero go through `UnlockUpgrade`, which
            // deducts nothing and records them. `j` tracks the upgrade index, since `foreach`
            // gives none.
            if (isNewSaveFile) {
                int j = 0;
                foreach (var upgrade in progressionDataObject.stageData[0].purchaseableUpgrades) {
                    if (upgrade.price == 0) {
                        UnlockUpgrade(0, j);
                    }
                    j++;
                }

                // Overwrites the worker files with stage 0's starting scripts.
                SetInitialScriptForStage(0);
            }

            _tutorialsDatabase.Initialize(saveData, progressionDataObject);

            // If the loaded stage data is null, `LoadStageData` clears the stage and stops before
            // building anything.
            LoadStageData(stageData);

            onSaveLoaded.Invoke();
        });
    }

    /// <summary>
    /// Only `readToPlay` starts a run. Any other state goes to `StopGame`, which does nothing
    /// unless the state is `playing`.
    /// </summary>
    public void ToggleGameRun() {
        switch (playState) {
            case PlayState.readToPlay:
                RunGame();
                break;
            default:
                StopGame();
                break;
        }
    }

    /// <summary>
    /// Worker files are regenerated first, so every worker has a script. Paths are built as
    /// worker1.txt, worker2.txt and so on, one per character, and `AnalyzeScript` is passed as the
    /// pre-check for each script text. The step coroutine starts last.
    /// </summary>
    public void RunGame() {
        playState = PlayState.playing;

        RegenerateMissingWorkerFiles();

        string[] scriptPaths = new string[currentStageData.characters.Count];
        for (int i = 0; i < scriptPaths.Length; i++) {
            scriptPaths[i] = "worker" + (i + 1) + ".txt";
        }
        onStageRunStarted.Invoke();
        _scriptGameRunner.RunGame(scriptPaths, AnalyzeScript);
        physicalStage.InvokeSimulationStarted();

        _eventMessenger.InvokeEvent("sessionStarted");

        StartCoroutine(OnGameUpdate());
    }

    /// <summary>
    /// Setting `finishedPlaying` ends the `OnGameUpdate` loop at its next check, and the coroutine
    /// then clears the queues and resets `isAbortingPlay`.
    /// </summary>
    public void StopGame() {
        if (playState != PlayState.playing)
            return;

        isAbortingPlay = true;

        playState = PlayState.finishedPlaying;
        _audioManager.DestroyAllChannels();
        _scriptGameRunner.AbortRunning();
        
        onStageRunAborted.Invoke();
    }

    /// <summary>
    /// Reloads the current stage from disk. The callback runs once the physical stage has been
    /// built.
    /// </summary>
    public void RestartStage() {
        LoadStageByIndex(currentGameData.progressData.stageIndex, () => { 
            _gameUI.ChangePlayButtonTextToPlay();
        });
    }

    /// <summary>
    /// Reloads the current stage, then starts a run as soon as the scene is ready.
    /// </summary>
    public void RestartStageAndRunGame() {
        LoadStageByIndex(currentGameData.progressData.stageIndex, () => {
            RunGame();
        });
    }

    /// <summary>
    /// Runs once per frame while playing. With scripts running, it waits until the runner signals a
    /// tick and all commands are waiting to return. Locks also hold it until a tick. It then
    /// advances the runner one frame and plays a full step. When the engine has stopped and no
    /// locks remain, it waits for one more tick, plays one more step, and ends the run.
    /// </summary>
    IEnumerator OnGameUpdate() {
        while (playState == PlayState.playing) {
            if (_scriptGameRunner.scriptsRunningAmount > 0 && (!_scriptGameRunner.shouldStepRunThisFrame || _scriptGameRunner.commandsPhase != JintGameRunner.CommandsPhase.waitingToReturn)) {
                yield return null;
                continue;
            }

            if (locks > 0 && !_scriptGameRunner.shouldStepRunThisFrame) {
                yield return null;
                continue;
            }

            _scriptGameRunner.ProcessFrame();
            yield return SimulateStep();

            if (!_scriptGameRunner.isEngineRunning && locks == 0) {
                do {
                    yield return null;
                } while (!_scriptGameRunner.shouldStepRunThisFrame);

                // This extra step gives step processors, queued actions and the physical stage one
                // last start and end pass after the scripts finish.
                yield return SimulateStep();

                _eventMessenger.InvokeEvent("finishedRunningSession");

                StopGame();
                break;
            }
        }

        // Actions left over from the run must not run during the next one.
        _prepareWorkerStepQueue.Clear();
        _workerBeforeStepQueue.Clear();
        _workerAfterStep.Clear();

        _scriptGameRunner.StopMetronome();

        isAbortingPlay = false;
        _audioManager.DestroyAllChannels();
    }

    /// <summary>
    /// Order of one step: processors prepare, prepare queue, processors start, step-start queue,
    /// physical step start, release of command returns, wait for the next tick, post-step queue,
    /// physical step end, wait for all returns, then commands may run again.
    /// </summary>
    IEnumerator SimulateStep() {
        //Queue actions
        foreach (var stepProcessor in _stepProcessors) {
            stepProcessor.BeforeWorkerPrepareStep();
        }

        //Prepare step
        ExecuteActionQueue(_prepareWorkerStepQueue);

        //Step start
        foreach (var stepProcessor in _stepProcessors) {
            stepProcessor.BeforeWorkerStepStart();

        }
        ExecuteActionQueue(_workerBeforeStepQueue);

        physicalStage.SimulateStepStart();
        // With no script running, no command is waiting to be released.
        if (_scriptGameRunner.scriptsRunningAmount > 0) {
            _scriptGameRunner.AllowCommandsToReturn();
        }

        // Waits for the runner's next tick, so a step lasts as long as the runner's timing allows.
        do {
            yield return null;
        } while (!_scriptGameRunner.shouldStepRunThisFrame);
        //^For Slow multiplier

        ExecuteActionQueue(_workerAfterStep);
        physicalStage.SimulateStepEnd();

        // With scripts still running, it waits until each one has received its command's return.
        // With none running, it marks the phase as finished directly so `AllowCommandsToRun` sees
        // the same state.
        if (_scriptGameRunner.scriptsRunningAmount > 0) {
            do {
                yield return null;
            } while (_scriptGameRunner.commandsPhase != JintGameRunner.CommandsPhase.finishedReturning);
        } else {
            _scriptGameRunner.SetPhaseAsFinishedReturning();
        }

        _scriptGameRunner.AllowCommandsToRun();
    }

    /// <summary>
    /// Drains until empty, so an action that enqueues onto the same queue runs in the same pass.
    /// Actions enqueued onto a later queue run later in the same step. For example, `MoveForward`'s
    /// step-start action adds a post-step pickup that runs within that step.
    /// </summary>
    private void ExecuteActionQueue(Queue<Action> actionQueue) {
        while (actionQueue.Count > 0) {
            var action = actionQueue.Dequeue();
            action.Invoke();
        }
    }

    /// <summary>
    /// Sets `playState` to `notReadyToPlay` and resets `locks` to zero, then destroys the scene
    /// objects. Nothing can run until a stage is built again.
    /// </summary>
    public void ClearStage() {
        playState = PlayState.notReadyToPlay;
        locks = 0;
        physicalStage.DestroyStage();
    }

    //Created so ad popup can restart levels
    public void LoadStageByIndex(int index, Action onComplete = null) {
        _audioManager.DestroyAllChannels();

        var filename = index.ToString() + ".txt";

        var stageData = JsonConvert.DeserializeObject<StageData>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "stages", filename)));
        LoadStageData(stageData, onComplete);
    }

    //Create a different load stage overload and not overwrite this one so we can test levels based on the json object
    //but still save them under the same name that the game knows how to load them later
    public void LoadStageData(StageData stageData, Action onComplete = null) {
        ClearStage();
        _tutorialManager.RemoveAllTutorialMarkers();

        currentStageData = stageData;

        // On stage index 1, a balance below one coin is raised by one. For example, 0 becomes 1.
        if (currentGameData.progressData.stageIndex == 1) {
            if (currentGameData.progressData.collectedCoins < 1) {
                currentGameData.progressData.collectedCoins++;
                NotifyCoinsChanged();
            }
        }

        bonusStepTime = currentGameData.progressData.stepTimeBonus;

        _storeManager.BuildUIFromData(progressionDataObject, currentGameData.progressData);

        // Processors are initialized before the null check, so they receive null when no stage
        // data is given.
        foreach (var stepProcessor in _stepProcessors) {
            stepProcessor.Initialize(currentGameData, currentStageData);
        }

        if (stageData != null) {

            //EVENT
            onStageLoadStarted.Invoke(currentGameData.progressData.stageIndex);

            RegenerateMissingWorkerFiles();

            _physicalStage.CreateStage(stageData, () => {
                playState = PlayState.readToPlay;
                onStageLoadComplete.Invoke();
                onComplete?.Invoke();
            });
        }
    }

    /// <summary>
    /// Raises the collected event with the tile position, then the general coin change, which
    /// saves.
    /// </summary>
    public void NotifyCoinsCollected(Vector2Int position) {
        onCoinCollected.Invoke(position);
        _eventMessenger.InvokeEvent("coinCollected");
        NotifyCoinsChanged();
    }

    /// <summary>
    /// At stage index 3, every notification made while coins equal exactly 15 sends the dialogue
    /// message. Each call saves.
    /// </summary>
    public void NotifyCoinsChanged() {
        if (currentGameData.progressData.stageIndex == 3) {
            if (currentGameData.progressData.collectedCoins == 15) {
                outcoreCommunicationManager.SendPlayDialogueMessage("WaitingForIdleGameLastStage");
            }
        }
        onCoinChanged.Invoke();
        _saveManager.Save();
    }

    /// <summary>
    /// The callback runs in the next `SimulateStep`, in the prepare phase, before processors handle
    /// the step start.
    /// </summary>
    public void ExecuteOnPrepareStep(Action callback) {
        _prepareWorkerStepQueue.Enqueue(callback);
    }

    /// <summary>
    /// The callback runs after processors resolve the step start, so it can read their results.
    /// </summary>
    public void ExecuteOnStepStart(Action callback) {
        _workerBeforeStepQueue.Enqueue(callback);
    }

    /// <summary>
    /// The callback runs after the runner's next tick, before `SimulateStepEnd`.
    /// </summary>
    public void ExecuteOnPostStep(Action callback) {
        _workerAfterStep.Enqueue(callback);
    }

    /// <summary>
    /// Wraps the callback so that each call first checks whether the command has been bought.
    /// </summary>
    void RegisterFunction(string functionName, Action<int> callback) {
        var function = new JintGameRunner.Function();
        function.Initialize(functionName, (int characterIndex) => {
            _HandleFunctionCalled(functionName, characterIndex, () => {
                callback(characterIndex);
            });
        });
        _scriptGameRunner.RegisterFunction(function);
    }
    void RegisterFunction(string functionName, Action<int, string> callback) {
        var function = new JintGameRunner.Function();
        function.Initialize(functionName, (int characterIndex, string stringParam) => {
            _HandleFunctionCalled(functionName, characterIndex, () => {
                callback(characterIndex, stringParam);
            });
        });
        _scriptGameRunner.RegisterFunction(function);
    }
    void RegisterFunction(string functionName, Action<int, int> callback) {
        var function = new JintGameRunner.Function();
        function.Initialize(functionName, (int characterIndex, int intParam) => {
            _HandleFunctionCalled(functionName, characterIndex, () => {
                callback(characterIndex, intParam);
            });
        });
        _scriptGameRunner.RegisterFunction(function);
    }
    /// <summary>
    /// A command absent from `activatedFunctions` logs an error for that worker and aborts the
    /// whole runner, so every worker stops and the callback never runs.
    /// </summary>
    void _HandleFunctionCalled(string functionName, int characterIndex, Action onCanBeCalled) {
        if (currentGameData.progressData.activatedFunctions.ContainsKey(functionName) == false) {

            onConsoleError.Invoke("Command " + functionName + " cannot be used until bought", characterIndex);

            _scriptGameRunner.AbortRunning();
            return;
        }
        onCanBeCalled();
    }

    /// <summary>
    /// Returns null when the script looks acceptable, otherwise an error message for the first
    /// problem. Lines are compared whole and untrimmed: a line that is exactly "MoveForward"
    /// matches, while "  MoveForward" or "MoveForward()" does not.
    /// </summary>
    string AnalyzeScript(string scriptString) {
        var separateStrings = scriptString.Replace("\r", "").Split('\n');
        var methodStringSet = new HashSet<string>();

        foreach (var method in _scriptGameRunner.functions) {
            methodStringSet.Add(method.name);
        }

        foreach (var str in separateStrings) {
            if (methodStringSet.Contains(str)) {
                return "Error: The command " + str + " was written without brackets. Please write it as " + str + "() instead";
            }
        }

        return null;
    }

    /// <summary>
    /// Sends the script's text to the console of the worker that called it.
    /// </summary>
    void ConsoleLog(int characterIndex, string message) {
        onConsoleMessage.Invoke(message, characterIndex);
    }

    /// <summary>
    /// Throws from the character's tile into the tile it faces. Fails, logging "ThrowItem -
    /// failed", when the target is outside the grid, holds a non-walkable building or already a
    /// collectable, or when the slot index is outside the held items.
    /// </summary>
    void ThrowItem(int characterIndex, int inventorySlotIndex) {
        // Takes effect at once rather than through the step queues, so the thrown item is on the
        // grid before other workers' actions in this step.
        var characterPos = currentStageData.characters[characterIndex];
        var gridObjectData = currentStageData.tiles[characterPos.x, characterPos.y].character;
        var characterData = gridObjectData.data as CharacterData;

        Vector2Int targetTilePos = characterPos;

        // The target is the tile one step in the facing direction.
        switch (gridObjectData.lookDirection) {
            case GridObjectData.LookDirection.up:
                targetTilePos += Vector2Int.up;
                break;
            case GridObjectData.LookDirection.right:
                targetTilePos += Vector2Int.right;
                break;
            case GridObjectData.LookDirection.down:
                targetTilePos += Vector2Int.down;
                break;
            case GridObjectData.LookDirection.left:
                targetTilePos += Vector2Int.left;
                break;
            default:
                throw new System.NotImplementedException();
        }

        if (targetTilePos.x < 0 || targetTilePos.x >= currentStageData.tiles.GetLength(0) || targetTilePos.y < 0 || targetTilePos.y >= currentStageData.tiles.GetLength(1)) {
            onConsoleMessage.Invoke("ThrowItem - failed", characterIndex);
            return;
        }
        var targetTile = currentStageData.tiles[targetTilePos.x, targetTilePos.y];

        if (targetTile.buildingData != null) {
            // Walkability is read from the prefab in `buildables`, selected by the building's
            // `prefabIndex`.
            bool isWalkable = (buildables[targetTile.buildingData.prefabIndex] as TileBuilding).isWalkable;
            if (isWalkable == false) {
                onConsoleMessage.Invoke("ThrowItem - failed", characterIndex);
                return;
            }
        }
        // An occupied target and a slot index outside the inventory both fail with the same
        // console message.
        if (targetTile.collectableData != null || inventorySlotIndex < 0 || inventorySlotIndex >= characterData.collectablesBeingHeld.Count) {
            onConsoleMessage.Invoke("ThrowItem - failed", characterIndex);
            return;
        }

        //Create instance in scene
        GridObject itemInstance = Instantiate(_buildableObjectsByID[characterData.collectablesBeingHeld[inventorySlotIndex].id]);

        var currentTile = physicalStage.tiles[characterPos.x, characterPos.y];
        Character character = currentTile.character.GetComponent<Character>();
        // The item starts 0.1 above the worker and glides to the target over `stepTime`. `SetLink`
        // ties the tween to the item's lifetime.
        itemInstance.transform.position = character.transform.position + new Vector3(0, .1f, 0);
        itemInstance.transform.DOMove(GetWorldPositionForTile(targetTilePos), stepTime).SetLink(itemInstance.gameObject);

        //Add collectable
        var gridObjectToAdd = characterData.collectablesBeingHeld[inventorySlotIndex];
        gridObjectToAdd.gridPosition = targetTilePos;
        currentStageData.AddGridObject(gridObjectToAdd);
        physicalStage.AddGridObject(gridObjectToAdd, itemInstance);
        characterData.collectablesBeingHeld.RemoveAt(inventorySlotIndex);
        itemInstance.transform.parent = physicalStage.transform;
        character.NotifyItemsChange();
        onConsoleMessage.Invoke("ThrowItem", characterIndex);

        //Collect coin if a new coin was created at our current position
        ExecuteOnPostStep(() => {
            CharacterCollectCoin(targetTilePos);
        });
    }

    void DoNothing(int characterIndex) {
        onConsoleMessage.Invoke("DoNothing", characterIndex);
    }

    /// <summary>
    /// The static check runs immediately. Real movement is deferred: the prepare phase tells the
    /// resolver the wanted tile, and the step-start phase asks whether the walk succeeded.
    /// </summary>
    void MoveForward(int characterIndex) {
        bool canWalk = false;
        var oldPosition = currentStageData.characters[characterIndex];
        var gridObjectData = currentStageData.tiles[oldPosition.x, oldPosition.y].character;
        var currentTile = physicalStage.tiles[oldPosition.x, oldPosition.y];
        Character character = currentTile.character.GetComponent<Character>();

        // The start position comes from the character's data rather than from the `characters`
        // list. An unlisted direction leaves the position unchanged.
        Vector2Int newPosition = gridObjectData.gridPosition;

        switch (gridObjectData.lookDirection) {
            case GridObjectData.LookDirection.up:
                newPosition += Vector2Int.up;
                break;
            case GridObjectData.LookDirection.right:
                newPosition += Vector2Int.right;
                break;
            case GridObjectData.LookDirection.down:
                newPosition += Vector2Int.down;
                break;
            case GridObjectData.LookDirection.left:
                newPosition += Vector2Int.left;
                break;
        }

        //Dynamic check
        if (StaticCanCharacterMoveToPos(character, newPosition)) {
            // Resolved once here, so both queued actions use the same resolver instance bound in
            // `RegisterStepProcessors`.
            var dynamicWalkResolver = _diContainer.Resolve<DynamicWalkResolver>();
            ExecuteOnPrepareStep(() => {
                dynamicWalkResolver.UpdateWorkerNewPosition(characterIndex, newPosition);
            });
            ExecuteOnStepStart(() => {
                var result = dynamicWalkResolver.DidWorkerSuccessfullyWalk(characterIndex);
                canWalk = result.Item1;

                if (canWalk) {
                    var newTile = currentStageData.tiles[newPosition.x, newPosition.y];
                    var physicalTile = physicalStage.tiles[gridObjectData.gridPosition.x, gridObjectData.gridPosition.y];
                    var newPhysicalTile = physicalStage.tiles[newPosition.x, newPosition.y];

                    var oldTile = currentStageData.tiles[gridObjectData.gridPosition.x, gridObjectData.gridPosition.y];
                    // The old tile is cleared only if it still points to this worker. Another
                    // worker may already have moved onto it earlier in the same pass.
                    if (oldTile.character == gridObjectData) {
                        oldTile.character = null;
                    }
                    newTile.character = gridObjectData;
                    currentStageData.characters[characterIndex] = newPosition;

                    if (physicalTile.character == character) {
                        physicalTile.character = null;
                    }
                    newPhysicalTile.character = character;

                    gridObjectData.gridPosition = newPosition;

                    var characterData = gridObjectData.data as CharacterData;

                    // The worker tweens over the runner's step time. Buildings get their "started"
                    // callbacks now and their "finished" callbacks in the post-step queue.
                    character.MoveToPosition(GetWorldPositionForTile(newPosition), _scriptGameRunner.stepTime);
                    if (physicalTile.building != null) {
                        physicalTile.building.OnCharacterExitedStartedTile();
                    }
                    if (newPhysicalTile.building != null) {
                        newPhysicalTile.building.OnCharacterEnteredStartedTile();
                    }
                    _audioManager.PlaySoundOneShot(_walkSFX);

                    //Collect coins
                    ExecuteOnPostStep(() => {
                        //Finish building behaviours
                        if (physicalTile.building != null) {
                            physicalTile.building.OnCharacterExitedFinishedTile();
                        }
                        if (newPhysicalTile.building != null) {
                            newPhysicalTile.building.OnCharacterEnteredFinishedTile();
                        }

                        // A worker already holding `maxItemsPerWorker` items leaves the
                        // collectable on the tile.
                        if (newTile.collectableData != null) {
                            if (characterData.collectablesBeingHeld.Count < currentGameData.progressData.maxItemsPerWorker) {
                                CharacterCollectCoin(characterIndex, character, newPosition, newTile, characterData);
                            }
                        }
                    });
                    
                    onConsoleMessage.Invoke("MoveForward", characterIndex);
                    return;
                }
                onConsoleMessage.Invoke("MoveForward - failed", characterIndex);
                var failReason = result.Item2;
                // The fail animation uses 0.25 when the resolver reports `crossedTiles` and 0.75
                // for any other reason.
                character.PlayFailToMoveAnimation(newPosition, failReason == DynamicWalkResolver.FailReason.crossedTiles ? .25f : .75f, _scriptGameRunner.stepTime);
            });
            return;
        }

        onConsoleMessage.Invoke("MoveForward - failed", characterIndex);
        // A static failure uses the 0.25 fail animation immediately, without queueing anything.
        character.PlayFailToMoveAnimation(newPosition, .25f, _scriptGameRunner.stepTime);
    }
    /// <summary>
    /// Looks up whichever worker stands on the position and picks up for it if it has room. Nothing
    /// happens if the tile has no worker or the worker is full.
    /// </summary>
    public void CharacterCollectCoin(Vector2Int position) {
        var newTile = currentStageData.tiles[position.x, position.y];
        if (newTile.character != null) {
            if ((newTile.character.data as CharacterData).collectablesBeingHeld.Count < currentGameData.progressData.maxItemsPerWorker) {
                var characterIndex = currentStageData.GetCharacterIndexFromPosition(position);
                var physicalCharacter = physicalStage.tiles[position.x, position.y].character.GetComponent<Character>();
                CharacterCollectCoin(characterIndex, physicalCharacter, position, newTile, newTile.character.data as CharacterData);
            }
        }
    }
    /// <summary>
    /// Moves the collectable's data from the tile into the inventory, plays the collect effect and
    /// removes the scene object. The event name uses the zero-based index, for example
    /// "worker0CollectedAnItem".
    /// </summary>
    private void CharacterCollectCoin(int characterIndex, Character character, Vector2Int newPosition, TileData newTile, CharacterData characterData) {
        _audioManager.PlaySoundOneShot(_coinPickupSFX);
        var collectable = newTile.collectableData;
        newTile.collectableData = null;
        characterData.collectablesBeingHeld.Add(collectable);
        character.NotifyItemsChange();
        (physicalStage.tiles[newPosition.x, newPosition.y].collectable as CollectableGridItem).Collect();
        physicalStage.RemoveCollectable(newPosition, false);

        _eventMessenger.InvokeEvent("worker" + characterIndex + "CollectedAnItem");
    }

    /// <summary>
    /// Turns clockwise in the cycle up, right, down, left, then back to up. The change applies at
    /// once, not through the step queues.
    /// </summary>
    void TurnRight(int characterIndex) {
        onConsoleMessage.Invoke("TurnRight", characterIndex);
        _audioManager.PlaySoundOneShot(_rotateSFX);

        var characterPos = currentStageData.characters[characterIndex];
        var gridObjectData = currentStageData.tiles[characterPos.x, characterPos.y].character;

        switch (gridObjectData.lookDirection) {
            case GridObjectData.LookDirection.up:
                gridObjectData.lookDirection = GridObjectData.LookDirection.right;
                break;
            case GridObjectData.LookDirection.right:
                gridObjectData.lookDirection = GridObjectData.LookDirection.down;
                break;
            case GridObjectData.LookDirection.down:
                gridObjectData.lookDirection = GridObjectData.LookDirection.left;
                break;
            case GridObjectData.LookDirection.left:
                gridObjectData.lookDirection = GridObjectData.LookDirection.up;
                break;
        }

        ((Character)physicalStage.tiles[characterPos.x, characterPos.y].character).PlayRotateAnimation(_scriptGameRunner.stepTime);
    }

    /// <summary>
    /// Turns counter-clockwise in the cycle up, left, down, right, then back to up.
    /// </summary>
    void TurnLeft(int characterIndex) {
        onConsoleMessage.Invoke("TurnLeft", characterIndex);
        _audioManager.PlaySoundOneShot(_rotateSFX);

        var characterPos = currentStageData.characters[characterIndex];
        var gridObjectData = currentStageData.tiles[characterPos.x, characterPos.y].character;

        switch (gridObjectData.lookDirection) {
            case GridObjectData.LookDirection.up:
                gridObjectData.lookDirection = GridObjectData.LookDirection.left;
                break;
            case GridObjectData.LookDirection.right:
                gridObjectData.lookDirection = GridObjectData.LookDirection.up;
                break;
            case GridObjectData.LookDirection.down:
                gridObjectData.lookDirection = GridObjectData.LookDirection.right;
                break;
            case GridObjectData.LookDirection.left:
                gridObjectData.lookDirection = GridObjectData.LookDirection.down;
                break;
        }

        ((Character)physicalStage.tiles[characterPos.x, characterPos.y].character).PlayRotateAnimation(_scriptGameRunner.stepTime);
    }

    /// <summary>
    /// The sync request is made in the prepare phase. At step start, the manager's `isSynced`
    /// becomes the value the script's call returns.
    /// </summary>
    void SyncWorkers(int characterIndex) {
        onConsoleMessage.Invoke("SyncWorkers", characterIndex);

        var syncController = _diContainer.Resolve<SyncCommandManager>();
        ExecuteOnPrepareStep(() => {
            syncController.RequestSync(characterIndex);
        });
        ExecuteOnStepStart(() => {
            _scriptGameRunner.GetScriptByIndex(characterIndex).currentCommandReturnValue = syncController.isSynced;
        });
    }

    /// <summary>
    /// Reads the inventory at step start and returns the held items' ids in order, or an empty
    /// array when nothing is held.
    /// </summary>
    void GetWorkerInventoryItems(int characterIndex) {
        onConsoleMessage.Invoke("GetWorkerInventoryItems", characterIndex);
        ExecuteOnStepStart(() => {
            var characterPos = currentStageData.characters[characterIndex];
            var data = (currentStageData.tiles[characterPos.x, characterPos.y].character.data as CharacterData);

            var resultArray = new string[data.collectablesBeingHeld.Count];
            for (int i = 0; i < data.collectablesBeingHeld.Count; i++) {
                resultArray[i] = data.collectablesBeingHeld[i].id;
            }

            _scriptGameRunner.GetScriptByIndex(characterIndex).currentCommandReturnValue = resultArray;
        });
    }

    void GetGridInformation(int characterIndex) {
        onConsoleMessage.Invoke("GetGridInformation", characterIndex);
    }

    /// <summary>
    /// Returns the tile centre at height 0.5, shifted by half the grid size. For a 10-wide grid,
    /// tile (0,0) maps to (-4.5, 0.5, -4.5).
    /// </summary>
    public Vector3 GetWorldPositionForTile(Vector2Int tilePos) {
        var ret = new Vector3(tilePos.x + .5f, .5f, tilePos.y + .5f);

        ret.x -= currentStageData.tiles.GetLength(0) / 2;
        ret.z -= currentStageData.tiles.GetLength(1) / 2;

        return ret;
    }

    /// <summary>
    /// Entry of `progressionDataObject` for the stage the save is on.
    /// </summary>
    public StageDataObject GetCurrentStageProgressionData() {
        return progressionDataObject.stageData[currentGameData.progressData.stageIndex];
    }


    //Method to check if character can walk to position which might return a false positive if 
    //While checking character might be moving to that position, or it might have finished the transition
    //Use DynamicWalkResolver instead and check this and CharacterDynamicCanWalk() before actual walk happens to solve than
    bool StaticCanCharacterMoveToPos(Character character, Vector2Int position) {
        // Checks, in order: inside the grid, no non-walkable building on the scene tile, and the
        // same zone as the worker.
        if (position.x < 0 || position.x >= currentStageData.tiles.GetLength(0) || position.y < 0 || position.y >= currentStageData.tiles.GetLength(1)) {
            return false;
        }

        var tileBuildingBehaviour = (TileBuilding)physicalStage.tiles[position.x, position.y].building;

        //If a building is present at position, or the character is at a different zone, return false
        if (tileBuildingBehaviour != null && tileBuildingBehaviour.isWalkable == false) {
            return false;
        }

        if (character.data.zoneIndex != currentStageData.tiles[position.x, position.y].zoneIndex) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Deducts the price, runs the upgrade's own `Unlock`, and records the upgrade index once per
    /// stage. It then adds any tutorials and saves. Store refresh, events and the coin notification
    /// (which saves again) follow.
    /// </summary>
    public void UnlockUpgrade(int stageIndex, int upgradeIndex) {
        {
            var purchase = progressionDataObject.stageData[stageIndex].purchaseableUpgrades[upgradeIndex];
            currentGameData.progressData.collectedCoins -= purchase.price;

            purchase.Unlock(this);
        }
        if (currentGameData.progressData.stagesData[stageIndex].activatedUpgradesIndices.Contains(upgradeIndex) == false) {
            currentGameData.progressData.stagesData[stageIndex].activatedUpgradesIndices.Add(upgradeIndex);
        }

        if (progressionDataObject.stageData[stageIndex].purchaseableUpgrades[upgradeIndex].tutorialsOnUnlock != null) {
            foreach (var newTutorial in progressionDataObject.stageData[stageIndex].purchaseableUpgrades[upgradeIndex].tutorialsOnUnlock) {
                _tutorialsDatabase.AddNewTutorial(newTutorial);
            }
        }

        _saveManager.Save();
        _storeManager.RefreshStageUI(stageIndex);
        _eventMessenger.InvokeEvent("upgradePurchased");
        NotifyCoinsChanged();
        onUpgradeUnlocked.Invoke(stageIndex, upgradeIndex);
    }

    /// <summary>
    /// Free upgrades of the new stage call `Unlock` directly, without the coin deduction, index
    /// bookkeeping, tutorials and save that `UnlockUpgrade` does. The worker files are then
    /// overwritten with the new stage's starting scripts before the stage is loaded or cleared.
    /// </summary>
    public void UnlockNextStage(bool loadStageOnUnlock) {
        StopGame();

        currentGameData.progressData.stageIndex++;

        foreach (var upgrade in progressionDataObject.stageData[currentGameData.progressData.stageIndex].purchaseableUpgrades) {
            if (upgrade.price == 0) {
                upgrade.Unlock(this);
            }
        }

        _storeManager.Close();
        _gameUI.ShowGameSideUI();



        SetInitialScriptForStage(currentGameData.progressData.stageIndex);

        if (loadStageOnUnlock) {
            LoadStageByIndex(currentGameData.progressData.stageIndex);
        }
        else {
            ClearStage();
        }

        _eventMessenger.InvokeEvent("stageGoalReached");
        onStageUnlocked.Invoke(currentGameData.progressData.stageIndex);
    }

    /// <summary>
    /// Once the name is stored, `_HandleFunctionCalled` lets scripts call it. Unlocking the same
    /// name twice throws, since `Dictionary.Add` rejects duplicate keys.
    /// </summary>
    public void UnlockFunction(string functionName, int stageIndex, int upgradeIndex) {
        //Store activated function
        var data = new IdleGameSave.ActivatedFunctionInfo();
        data.stageIndex = stageIndex;
        data.upgradeIndex = upgradeIndex;
        currentGameData.progressData.activatedFunctions.Add(functionName, data);

        if (currentGameData.progressData.stagesData[stageIndex].activatedUpgradesIndices.Contains(upgradeIndex) == false) {
            currentGameData.progressData.stagesData[stageIndex].activatedUpgradesIndices.Add(upgradeIndex);
        }

        onCommandAdded.Invoke(functionName);
    }

    /// <summary>
    /// Raises the inventory limit by one, saves, and reports the new limit to listeners.
    /// </summary>
    public void IncreaseMaximumItemsPerWorkerByOne() {
        currentGameData.progressData.maxItemsPerWorker++;
        _saveManager.Save();
        //EVENT
        onMaximumItemsPerWorkerChanged.Invoke(currentGameData.progressData.maxItemsPerWorker);
    }

    //This is useful for when player goes to main menu and unlocks new stage, so when the game generates worked files based on the
    //active save, by default they will be empty
    public bool SetInitialScriptForStage(int stageIndex) {
        // Script i is written to worker(i+1).txt. It returns false, leaving the files untouched,
        // when the stage has no starting scripts. It also returns false when a write fails, which
        // stops further writes; files written before the failure remain.
        var stageData = progressionDataObject.stageData[stageIndex];
        if (stageData.initialScripts == null || stageData.initialScripts.Length == 0)
            return false;

        for (int i = 0; i < stageData.initialScripts.Length; i++) {
            var defaultData = stageData.initialScripts[i];

            var filePath = GetWorkerFilePath(i);

            if (FillFileWithData(filePath, defaultData.bytes) == false) {
                return false;
            }
        }

        return true;
    }

    private static string GetWorkerDirectoryPath() {
        return Path.Combine(Application.dataPath, "StreamingAssets", "scripts");
    }
    /// <summary>
    /// For example, i = 0 gives the path ending in scripts/worker1.txt.
    /// </summary>
    private static string GetWorkerFilePath(int i) {
        return Path.Combine(Application.dataPath, "StreamingAssets", "scripts", "worker" + (i + 1) + ".txt");
    }

    /// <summary>
    /// Only missing files are created, so existing scripts are kept. A worker beyond the stage's
    /// starting scripts gets an empty file.
    /// </summary>
    public void RegenerateMissingWorkerFiles() {
        //Generate folder if it doesn't exist
        var directoryPath = GetWorkerDirectoryPath();
        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);

        var stageData = progressionDataObject.stageData[currentGameData.progressData.stageIndex];

        for (int i = 0; i < currentStageData.characters.Count; i++) {

            var filePath = GetWorkerFilePath(i);

            if (!File.Exists(filePath)) {

                var data = stageData.initialScripts.Length > i ? stageData.initialScripts[i].bytes : new byte[0];
                FillFileWithData(filePath, data);
            }
        }
    }

    [ContextMenu("Generate winning scripts")]
    public bool AutoGenerateWinningScriptForCurrentStage() {
        bool ret = true;

        var stageData = progressionDataObject.stageData[currentGameData.progressData.stageIndex];
        if (stageData.winningScripts.Length == 0) {
            return true;
        }

        for (int i = 0; i < currentStageData.characters.Count; i++) {
            var data = stageData.winningScripts[i];
            var filePath = GetWorkerFilePath(i);

            ret = ret && FillFileWithData(filePath, data.bytes);
        }

        return ret;
    }

    /// <summary>
    /// Overwrites the whole file. Any exception is logged and reported as false.
    /// </summary>
    bool FillFileWithData(string workerFilePath, byte[] data) {
        try {
            File.WriteAllBytes(workerFilePath, data);
        }
        catch (System.Exception e) {
            Debug.Log(e.Message);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Binding the instances lets `MoveForward` and `SyncWorkers` resolve the same objects that
    /// `SimulateStep` drives. The order of adding sets the call order.
    /// </summary>
    void RegisterStepProcessors() {
        var dynamicWalkResolver = new DynamicWalkResolver();
        _diContainer.BindInstance(dynamicWalkResolver);
        _stepProcessors.Add(dynamicWalkResolver);

        var syncCommandManager = new SyncCommandManager();
        _diContainer.BindInstance(syncCommandManager);
        _stepProcessors.Add(syncCommandManager);
    }
}

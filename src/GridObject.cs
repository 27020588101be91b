using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Zenject;

public abstract class GridObject : MonoBehaviour
{
    public string id;
    [SerializeField] AnimationCurve _entranceAnimationCurve;

    [SerializeField] private bool _alignCameraRotation;
    public GridObjectData gridObjectData { get => _gridObjectData; set => _gridObjectData = value; }

    /// <summary>
    /// Hidden in Awake when the stage builder is not editing.
    /// </summary>
    [SerializeField] private bool _visibleInEditorModeOnly; // If this is true, and we are not inside the editor, then the object is not visible at all (mainly for corruptor)
    public GameObject rendererGameObject { get => _rendererGameObject; }
    [SerializeField] private GameObject _rendererGameObject; // This is the object that is going to have its renderer enabled when the entrance animation starts (this is so that the animation can finish before the object is visible).
    [SerializeField] private GridObjectData _gridObjectData;
    [SerializeField] private bool _canProcessSteps;

    public virtual bool alignCameraRotation { get => _alignCameraRotation; }
    public virtual bool visibleInEditorModeOnly { get => _visibleInEditorModeOnly; }
    public virtual bool canProcessSteps { get => _canProcessSteps; } // This is used to stop gridobjects being rendered in the stage but not being steppable in certain execution mode Stage Simulating during GridIdle

    [Inject] protected StageBuilder _stageBuilder;
    [Inject] protected GridIdleGame _gridIdleGame;

    /// <summary>
    /// Actions queued during a step, run once each and then dropped at OnStepEnd.
    /// </summary>
    protected Queue<Action> _lateStepOneOffCallbacks = new();


    private void Awake()
    {
        if (alignCameraRotation)
        {
            // Copy Camera Rotation
            transform.localEulerAngles = new Vector3(Camera.main.transform.eulerAngles.x, 0, 0);
        }

        if (visibleInEditorModeOnly && !_stageBuilder.isEditing)
        {
            // Hide all the renderer
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
                renderer.enabled = false;
        }
    }

    public virtual void Initialize(GridObjectData gridObjectData)
    {
        this.gridObjectData = gridObjectData;
    }

    public void RunEntranceAnimation(Vector3 initialPosition, float delay)
    {
        transform.position = initialPosition;
        // Starts flattened so the scale tween makes it grow in; the renderer object appears only
        // when the delayed tween begins.
        transform.localScale = new Vector3(1, 0, 0);

        transform.DOScale(Vector3.one, 0.5f)
            .SetLink(gameObject)
            .SetEase(_entranceAnimationCurve)
            .SetDelay(delay)
            .OnStart(() =>
            {
                _rendererGameObject.SetActive(true);
            });
    }

    public string GetSpecialDataAsString()
    {
        // An empty saved string means there is no data yet, so defaults are created instead of
        // reading existing data.
        if (string.IsNullOrEmpty(gridObjectData.dataAsString))
        {
            return CreateNewSpecialDataAsString();
        }
        else
        {
            return GetExistingDataAsString();
        }
    }

    /// <summary>
    /// Should save the component current data into a string.
    /// </summary>
    protected virtual string CreateNewSpecialDataAsString()
    {
        return "";
    }

    /// <summary>
    /// Should save the component current data into a string.
    /// </summary>
    public virtual string GetExistingDataAsString()
    {
        return "";
    }


    /// <summary>
    /// This should simply deserealize the component, and NOT instanciate anything else (like the assets) in this function, so this can be used in the inspector to check deserealization data. Instanciate the data in the other public functions below instead.
    /// </summary>
    public virtual void SetSpecialData(string data)
    {
        // Nothing here
    }

    /// <summary>
    /// Called when the simulation is started
    /// </summary>
    public virtual void OnSimulationStarted()
    {
        // Nothing here
    }

    /// <summary>
    /// List of things to execute everytime the grid idle step is just started
    /// </summary>
    public virtual void OnStepStart()
    {
        // Nothing here
    }

    /// <summary>
    /// List of things to execute at the end of the gameplay step
    /// </summary>
    public virtual void OnStepEnd()
    {
        // Execute queued callbacks
        while (_lateStepOneOffCallbacks.Count > 0)
        {
            _lateStepOneOffCallbacks.Dequeue().Invoke();
        }
    }

    /// <summary>
    /// Triggers when a character steps above this gridObject, is triggered in the same step if the game speed is different from step to step, in Unity scene.
    /// </summary>
    public virtual void OnCharacterEnteredStartedTile()
    {
        // Nothing here
    }

    /// <summary>
    /// Triggers when a character steps above this gridObject, is triggered in the same step if the game speed is different from step to step, in Unity scene.
    /// </summary>
    public virtual void OnCharacterEnteredFinishedTile()
    {
        // Nothing here
    }

    /// <summary>
    /// Triggers when a charcter is exitting this gridObject but has not reached the end yet, is triggered in the same step if the game speed is different from step to step, in Unity scene.
    /// </summary>
    public virtual void OnCharacterExitedStartedTile()
    {
        // Nothing here
    }

    /// <summary>
    /// Triggers when a charcter just entered this gridObject and has reached the end, is triggered in the same step if the game speed is different from step to step, in Unity scene.
    /// </summary>
    public virtual void OnCharacterExitedFinishedTile()
    {
        // Nothing here
    }

    /// <summary>
    /// Get correspondent tile data from current game data
    /// </summary>
    public GridIdleGame.TileData GetTileData()
    {
        // Indexed by grid position, x then y; a position outside the grid throws.
        return _gridIdleGame.currentStageData.tiles[gridObjectData.gridPosition.x, gridObjectData.gridPosition.y];
    }

    public Tile GetTile()
    {
        return _gridIdleGame.physicalStage.tiles[gridObjectData.gridPosition.x, gridObjectData.gridPosition.y];
    }
}

/*
 * In-game stage editor that turns mouse and key input into edits of both the current stage data
 * and the physical stage objects. Update works only while the editor UI is active, raycasting from
 * the mouse each frame; the hit collider's position becomes the grid index used by building,
 * removal, rotation and zone painting, so those methods depend on _hit from the latest raycast.
 * SetBuildIndex creates a ghost that follows the cursor until cleared. Stages are saved as JSON
 * and loaded by the index typed in the input field.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using TMPro;
using UnityEngine;
using Zenject;

public class StageBuilder : MonoBehaviour
{
    [SerializeField] private GridIdleGame gridIdleGame;
    [SerializeField] private TMP_InputField _stageIndexInputField;
    [SerializeField] private RectTransform _stageBuilderUI;

    [Inject] private DiContainer _diContainer;

    /// <summary>
    /// -1 means nothing is selected; any other value indexes gridIdleGame.buildables and means
    /// _buildableGhost exists.
    /// </summary>
    public int currentBuildIndex { get; private set; } = -1;

    /// <summary>
    /// Filled by the raycast in Update and read by the position-based methods, so they act on the
    /// last tile under the cursor.
    /// </summary>
    private RaycastHit _hit;

    private GridObject _buildableGhost;

    /// <summary>
    /// Reads the editor UI's active state; assigning true does nothing, while assigning false drops
    /// any selected buildable and its ghost.
    /// </summary>
    public bool isEditing
    {
        get
        {
            return _stageBuilderUI.gameObject.activeInHierarchy;
        }

        set
        {
            if (value == false && currentBuildIndex != -1)
            {
                ClearBuildingIndex();
            }
        }
    }

    private void Start()
    {
        // Keeps the input field showing the index of each stage that starts loading, so
        // SaveCurrentStage writes back to that stage's file.
        gridIdleGame.onStageLoadStarted.AddListener((int index) =>
        {
            _stageIndexInputField.text = index.ToString();
        });
    }

    private void Update()
    {
        if (!isEditing)
            return;

        if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out _hit))
        {
            if (currentBuildIndex != -1)
            {
                _buildableGhost.transform.position = new Vector3(_hit.collider.transform.position.x, _hit.collider.transform.position.y + 0.5f, _hit.collider.transform.position.z);

                // Right-click cancels the selection and ends the frame, since the ghost is gone.
                if (Input.GetMouseButtonDown(1))
                {
                    ClearBuildingIndex();
                    return;
                }
                else if (Input.GetMouseButton(0))
                {
                    // Runs every frame the left button is held, so dragging places a copy on each
                    // free tile passed.
                    BuildCurrentItem();
                }
            }
            else if (Input.GetMouseButton(1))
            {
                // With nothing selected, holding the right button clears tiles instead.
                RemoveItemAtCurrentPosition();
            }


            if (Input.mouseScrollDelta.y != 0)
            {
                RotateItemsAtCurrentPosition();
            }

            // Keys 1, 2 and 3 paint zones 0, 1 and 2; if keys 2 and 3 are both held, zone 1 wins.
            if (Input.GetKey(KeyCode.Alpha1) || Input.GetKey(KeyCode.Alpha2) || Input.GetKey(KeyCode.Alpha3))
            {
                GridIdleGame.StageData stageData = gridIdleGame.currentStageData;

                Vector2Int position = stageData.GetGridIndexFromWorldPosition(_hit.collider.transform.position.x, _hit.collider.transform.position.z);

                int zoneIndex = 0;

                if (Input.GetKey(KeyCode.Alpha2))
                {
                    zoneIndex = 1;
                }
                else if (Input.GetKey(KeyCode.Alpha3))
                {
                    zoneIndex = 2;
                }

                stageData.SetTileZone(position, zoneIndex);

                PhysicalStage physicalStage = gridIdleGame.physicalStage;

                physicalStage.tiles[position.x, position.y].Refresh();

                foreach (Tile tile in physicalStage.GetAlignedTilesAround(position))
                {
                    tile.Refresh();
                }
            }
        }
    }

    private void ClearBuildingIndex()
    {
        currentBuildIndex = -1;
        // Every caller checks currentBuildIndex first, so a ghost exists here.
        Destroy(_buildableGhost.gameObject);
    }

    public void SetBuildIndex(int index)
    {
        if (currentBuildIndex != -1)
        {
            ClearBuildingIndex();
        }

        // Created through the DI container so injected fields are filled, as BuildItem does for
        // real objects.
        _buildableGhost = _diContainer.InstantiatePrefabForComponent<GridObject>(gridIdleGame.buildables[index]);

        Collider collider = _buildableGhost.GetComponent<Collider>();
        if (collider != null)
        {
            // Disabled so the raycast in Update does not hit the ghost under the cursor.
            collider.enabled = false;
        }

        currentBuildIndex = index;
    }

    private void RotateItemsAtCurrentPosition()
    {
        GridIdleGame.StageData stageData = gridIdleGame.currentStageData;
        Vector2Int position = stageData.GetGridIndexFromWorldPosition(_hit.collider.transform.position.x, _hit.collider.transform.position.z);
        GridIdleGame.TileData tileData = stageData.tiles[position.x, position.y];

        // Turns one object a quarter clockwise, up to right to down to left; null slots are
        // skipped.
        void RotateItem(GridObjectData gridObjectData)
        {
            if (gridObjectData == null)
            {
                return;
            }

            switch (gridObjectData.lookDirection)
            {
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
        }

        RotateItem(tileData.buildingData);
        RotateItem(tileData.collectableData);
        RotateItem(tileData.character);
    }

    public void RemoveItemAtCurrentPosition()
    {
        GridIdleGame.StageData stageData = gridIdleGame.currentStageData;

        // Removes the object from the stage data and from the physical stage at its anchor
        // position, then clears the building reference on each extra tile a multi-tile building
        // covers.
        void RemoveItem(GridObjectData gridObjectData)
        {
            if (gridObjectData == null)
            {
                return;
            }

            stageData.RemoveGridObjectAndReturnData(gridObjectData);
            gridIdleGame.physicalStage.RemoveAllGridObjectAtTile(gridObjectData.gridPosition);

            foreach (Vector2Int additionalPosition in gridObjectData.additionalPositions)
            {
                Vector2Int coveredPosition = gridObjectData.gridPosition + additionalPosition;
                Tile tile = gridIdleGame.physicalStage.tiles[coveredPosition.x, coveredPosition.y];

                if (gridObjectData.objectType == GridObjectData.ObjectType.building)
                {
                    tile.building = null;
                }
            }
        }

        Vector2Int position = stageData.GetGridIndexFromWorldPosition(_hit.collider.transform.position.x, _hit.collider.transform.position.z);
        GridIdleGame.TileData tileData = stageData.tiles[position.x, position.y];

        RemoveItem(tileData.buildingData);
        RemoveItem(tileData.collectableData);
        RemoveItem(tileData.character);
    }

    public void BuildCurrentItem()
    {
        GridIdleGame.StageData gridState = gridIdleGame.currentStageData;
        Vector2Int gridPosition = gridState.GetGridIndexFromWorldPosition(_hit.collider.transform.position.x, _hit.collider.transform.position.z);

        // The anchor and every additional offset must be free: additionalPositions {(1,0)} at
        // (4,5) checks (4,5) and (5,5), and the loop stops at the first blocked tile.
        bool canBuild = IsTileBuildable(gridState, gridPosition);

        foreach (Vector2Int additionalPosition in _buildableGhost.gridObjectData.additionalPositions)
        {
            if (!canBuild)
                break;

            canBuild = IsTileBuildable(gridState, gridPosition + additionalPosition);
        }

        if (canBuild)
        {
            BuildItem(gridPosition, currentBuildIndex);
        }
    }

    /// <summary>
    /// A tile has separate building, collectable and character slots, so only the slot matching the
    /// ghost's object type must be empty; other types can share the tile.
    /// </summary>
    private bool IsTileBuildable(GridIdleGame.StageData currentStageData, Vector2Int gridPosition)
    {
        switch (_buildableGhost.gridObjectData.objectType)
        {
            case GridObjectData.ObjectType.building:
                return currentStageData.tiles[gridPosition.x, gridPosition.y].buildingData == null;
            case GridObjectData.ObjectType.collectable:
                return currentStageData.tiles[gridPosition.x, gridPosition.y].collectableData == null;
            case GridObjectData.ObjectType.character:
                return currentStageData.tiles[gridPosition.x, gridPosition.y].character == null;
        }

        throw new Exception("what");
    }

    /// <summary>
    /// Also used during play by CoinSpawner, so it relies on neither the ghost nor _hit.
    /// </summary>
    public GridObject BuildItem(Vector2Int gridPosition, int buildIndex)
    {
        GridObject prefab = gridIdleGame.buildables[buildIndex];

        // Footprint, type and id come from the prefab, and buildIndex is recorded as prefabIndex.
        GridObjectData data = new GridObjectData
        {
            gridPosition = gridPosition,
            additionalPositions = prefab.gridObjectData.additionalPositions,
            prefabIndex = buildIndex,
            objectType = prefab.gridObjectData.objectType,
            id = prefab.id
        };

        data.dataAsString = prefab.GetSpecialDataAsString();

        // Registered in the stage data first, then instantiated and registered in the physical
        // stage with the same data object.
        gridIdleGame.currentStageData.AddGridObject(data);

        PhysicalStage physicalStage = gridIdleGame.physicalStage;

        GridObject gridObject = _diContainer.InstantiatePrefabForComponent<GridObject>(prefab);
        gridObject.transform.parent = physicalStage.transform;
        gridObject.transform.position = gridIdleGame.GetWorldPositionForTile(gridPosition);

        physicalStage.AddGridObject(data, gridObject);

        // Extra tiles of a building point their building reference at this one object; RemoveItem
        // clears them again.
        foreach (Vector2Int additionalPosition in data.additionalPositions)
        {
            Vector2Int coveredPosition = gridPosition + additionalPosition;
            Tile tile = physicalStage.tiles[coveredPosition.x, coveredPosition.y];

            if (data.objectType == GridObjectData.ObjectType.building)
            {
                tile.building = gridObject;
            }
        }

        return gridObject;
    }

    public void CreateNewStage()
    {
        GridIdleGame.StageData stageData = new GridIdleGame.StageData();
        stageData.tiles = new GridIdleGame.TileData[30, 24];

        // Every tile gets an empty TileData, so later lookups never meet a null entry.
        for (int y = 0; y < stageData.tiles.GetLength(1); y++)
        {
            for (int x = 0; x < stageData.tiles.GetLength(0); x++)
            {
                stageData.tiles[x, y] = new GridIdleGame.TileData();
            }
        }

        gridIdleGame.LoadStageData(stageData, null);
    }

    public void SaveCurrentStage()
    {
        GridIdleGame.StageData stageStateData = gridIdleGame.currentStageData;

        string fileName = _stageIndexInputField.text + ".txt";
        // With index text 3 this writes stages/3.txt under StreamingAssets, replacing any existing
        // file.
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "stages", fileName), JsonConvert.SerializeObject(stageStateData));
    }

    public void LoadCurrentStage()
    {
        // int.Parse throws if the field does not hold a whole number.
        gridIdleGame.LoadStageByIndex(int.Parse(_stageIndexInputField.text), null);
    }
}

/*
 * Builds and owns a stage's tile grid and the grid objects placed on it. CreateStage starts a
 * coroutine that clears the step set and instantiates tiles with staggered entrance animations.
 * After waiting for the tiles, it spawns buildings, collectables and characters from the stage
 * data and finally calls onComplete. AddGridObject links an object to its tile or tiles, records
 * its anchor position in the buildings, collectables or characters set, and adds step-processing
 * objects to the set that the three Simulate/Invoke methods iterate. The removal methods clear
 * tile references and the step set, and the tile queries return in-bounds neighbours of a
 * position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class PhysicalStage : MonoBehaviour
{
    [Header("Settings")] public float stageEntranceTime = 0.5f;

    [Header("Prefabs")] [SerializeField] private Tile _tilePrefab;

    [Header("References")] public GridIdleGame gridIdleGame;
    public Material[] tileMaterials;
    /// <summary>
    /// Indexed [x, y] with the same coordinates as grid positions; it is rebuilt by each
    /// CreateStage.
    /// </summary>
    [NonSerialized] public Tile[,] tiles;
    [Inject] private DiContainer _diContainer;

    /// <summary>
    /// These hold the anchor positions of spawned objects; extra tiles covered by a multi-tile
    /// building are not listed.
    /// </summary>
    [NonSerialized] public HashSet<Vector2Int> buildings = new HashSet<Vector2Int>();
    [NonSerialized] public HashSet<Vector2Int> collectables = new HashSet<Vector2Int>();
    [NonSerialized] public List<Vector2Int> characters = new List<Vector2Int>(); //Should always be of size 1

    private HashSet<GridObject>
        _gridObjectsThatProcessSteps =
            new HashSet<GridObject>(); //Objects that need to have their OnStepStart and OnStepEnd functions invoked

    private GameObject _gridHolder;

    #region Creation and destruction

    public void CreateStage(GridIdleGame.StageData stageData, Action onComplete)
    {
        StartCoroutine(_CreateStage(stageData, onComplete));
    }

    IEnumerator _CreateStage(GridIdleGame.StageData stageData, Action onComplete)
    {
        _gridObjectsThatProcessSteps.Clear();
        
        // Tiles hang under this holder, which is a child of this transform, so DestroyStage also
        // removes them.
        _gridHolder = new GameObject("Grid holder");
        _gridHolder.transform.parent = transform;

        // The stage entrance time is split evenly across all tiles; for example, a 4x3 grid with
        // 0.5 s gives 0.5 / 12, about 0.042 s per step.
        var entranceDelayStep = stageEntranceTime / stageData.tiles.Length;
        var x = stageData.tiles.GetLength(0);
        var y = stageData.tiles.GetLength(1);
        // Set from the row's parity at each row start and flipped once per tile, so colours form a
        // checkerboard whatever the row width.
        var useAlternativeMaterial = true;
        var cornerDelay = 0f;

        tiles = new Tile[x, y];

        for (var j = 0; j < y; j++)
        {
            useAlternativeMaterial = j % 2 != 0;

            for (var i = 0; i < x; i++)
            {
                var newTile = Instantiate(_tilePrefab, _gridHolder.transform);
                // -x / 2 is integer division; for x = 4 the columns land at -1.5, -0.5, 0.5 and
                // 1.5, centred on the origin.
                var positionX = -x / 2 + 0.5f + i;
                var positionY = -y / 2 + 0.5f + j;
                newTile.transform.position = new Vector3(positionX, 10, positionY);

                useAlternativeMaterial = !useAlternativeMaterial;
                // In row 0 the flag starts false and is flipped before use, so tile (0,0) gets
                // tileMaterials[0] and tile (1,0) gets tileMaterials[1].
                newTile.Initialize(
                    useAlternativeMaterial ? tileMaterials[0] : tileMaterials[1],
                    new Vector2Int(i, j),
                    gridIdleGame.currentStageData);

                // In the 4x3 example, tile (1,2) waits 0.042 × (1 × 3 + 2), about 0.21 s. After
                // the loops this holds the last tile's delay, which is the largest: step × (x·y −
                // 1).
                cornerDelay = entranceDelayStep * (i * stageData.tiles.GetLength(1) + j);
                newTile.RunEntranceAnimation(cornerDelay);

                // Only tiles on the outer ring of the grid get an outline.
                if (i == 0 || i == x - 1 || j == 0 || j == y - 1)
                {
                    newTile.CreateOutline();
                }

                tiles[i, j] = newTile;
            }
        }

        // Waits until the last tile has started its entrance and has had a full stageEntranceTime
        // to play it.
        yield return new WaitForSeconds(cornerDelay + stageEntranceTime);

        // Grid objects of each kind have their entrance starts spread across this many seconds.
        float additionalEntranceDelay = 0.75f;

        SpawnStageGridObjects(
            collection: stageData.buildings,
            getDataCallback: tile => tile.buildingData
        );
        SpawnStageGridObjects(
            collection: stageData.collectables,
            getDataCallback: tile => tile.collectableData
        );
        SpawnStageGridObjects(
            collection: stageData.characters,
            getDataCallback: tile => tile.character,
            objectSpecificActionsCallback: (workerGridObject, workerIndex) =>
            {
                var worker = workerGridObject as Character;
                worker.rendererGameObject.GetComponent<Renderer>().sharedMaterial = worker.materials[workerIndex];
                worker.data.zoneIndex = stageData.tiles[
                    workerGridObject.gridObjectData.gridPosition.x,
                    workerGridObject.gridObjectData.gridPosition.y].zoneIndex;
            });

        // Spawns every object listed in collection. shouldCreateCallback can filter by index, but
        // none of the calls here pass it. objectSpecificActionsCallback receives each spawned
        // object with its spawn index. All three calls run in the same frame, so the three kinds
        // animate in together.
        YieldInstruction SpawnStageGridObjects(
            ICollection<Vector2Int> collection,
            Func<GridIdleGame.TileData, GridObjectData> getDataCallback,
            Func<int, bool> shouldCreateCallback = null,
            Action<GridObject, int> objectSpecificActionsCallback = null)
        {
            var objectIndex = 0;

            var entranceDelay = 0f;
            foreach (var objectPosition in collection)
            {
                if (shouldCreateCallback != null && !shouldCreateCallback(objectIndex))
                    continue;

                var data = getDataCallback.Invoke(stageData.tiles[objectPosition.x, objectPosition.y]);

                // A tile whose data reports a different gridPosition is skipped, so an object
                // listed under several tiles is spawned once, from the tile that matches its own
                // gridPosition.
                if (objectPosition != data.gridPosition)
                    continue; //Should only spawn at first instance

                // The prefab comes from buildables by the data's prefabIndex and is created
                // through the DI container, so its [Inject] fields are filled.
                var objectSpawned = _diContainer.InstantiatePrefabForComponent<GridObject>(
                    gridIdleGame.buildables[data.prefabIndex],
                    transform);

                objectSpawned.transform.position = gridIdleGame.GetWorldPositionForTile(objectPosition);

                objectSpawned.Initialize(data);
                AddGridObject(data, objectSpawned);

                // objectIndex counts only spawned objects, while Count includes skipped ones; for
                // example, 4 buildings start at 0, 0.1875, 0.375 and 0.5625 s.
                entranceDelay = additionalEntranceDelay *
                                ((float)objectIndex /
                                 collection.Count); //Spawn timing is based on the object order in the collection.
                objectSpawned.RunEntranceAnimation(gridIdleGame.GetWorldPositionForTile(objectPosition),
                    entranceDelay);

                // For characters, this index chooses the material from worker.materials and must
                // stay within that array.
                objectSpecificActionsCallback?.Invoke(objectSpawned, objectIndex);

                objectIndex++;
            }

            return new WaitForSeconds(entranceDelay);
        }

        yield return new WaitForSeconds(0.5f);

        // onComplete fires 0.5 s after the grid objects were spawned.
        onComplete?.Invoke();
    }

    public void InvokeSimulationStarted()
    {
        // Objects must not be added to or removed from this set during this loop, or the HashSet
        // enumerator throws InvalidOperationException; the same holds for both step methods.
        foreach (var gridObject in _gridObjectsThatProcessSteps)
        {
            gridObject.OnSimulationStarted();
        }
    }

    public void SimulateStepStart()
    {
        foreach (var gridObject in _gridObjectsThatProcessSteps)
        {
            gridObject.OnStepStart();
        }
    }

    public void SimulateStepEnd()
    {
        foreach (var gridObject in _gridObjectsThatProcessSteps)
        {
            gridObject.OnStepEnd();
        }
    }

    #endregion

    #region Zones

    public void SetZoneIndex(Vector2Int position, int zoneIndex)
    {
        var tile = tiles[position.x, position.y];
    }

    #endregion

    #region Grid Objects

    /// <summary>
    /// The tile at the anchor position must already exist, so this can only run after the tile grid
    /// is built.
    /// </summary>
    public void AddGridObject(GridObjectData gridObjectData, GridObject gridObject)
    {
        var gridPosition = gridObjectData.gridPosition;
        var tile = tiles[gridPosition.x, gridPosition.y];


        // Applied before the object is linked, for every object type.
        gridObject.SetSpecialData(gridObjectData.dataAsString);

        switch (gridObjectData.objectType)
        {
            case GridObjectData.ObjectType.building:
                buildings.Add(gridPosition);
                tile.building = gridObject;

                if (gridObjectData.additionalPositions != null)
                {
                    foreach (var relativePosition in gridObjectData.additionalPositions)
                    {
                        // Additional positions are offsets from the anchor; for example, anchor
                        // (2,3) with offset (1,0) also makes tile (3,3) point to the same
                        // building.
                        var storedPosition = gridObjectData.gridPosition + relativePosition;
                        tiles[storedPosition.x, storedPosition.y].building = gridObject;
                    }
                }

                break;
            case GridObjectData.ObjectType.collectable:
                collectables.Add(gridPosition);
                tile.collectable = gridObject;
                break;
            case GridObjectData.ObjectType.character:
                characters.Add(gridPosition);
                tile.character = gridObject;
                break;
        }

        // Only objects that report canProcessSteps receive the OnSimulationStarted, OnStepStart
        // and OnStepEnd calls.
        if (gridObject.canProcessSteps)
        {
            _gridObjectsThatProcessSteps.Add(gridObject);
        }
    }

    /// <summary>
    /// Clears the building, collectable and character slots of a single tile. Unity defers Destroy
    /// to the end of the frame, so the references are nulled here so that later queries in this
    /// frame already see the tile as empty.
    /// </summary>
    public void RemoveAllGridObjectAtTile(Vector2Int tilePosition)
    {
        var tile = tiles[tilePosition.x, tilePosition.y];

        var storedGridObject = tile.building;
        if (storedGridObject != null)
        {
            Destroy(storedGridObject.gameObject);
            tile.building = null;
            RemoveGridObjectFromStepSimulation(storedGridObject);
        }

        storedGridObject = tile.collectable;
        if (storedGridObject != null)
        {
            Destroy(storedGridObject.gameObject);
            tile.collectable = null;
            RemoveGridObjectFromStepSimulation(storedGridObject);
        }

        storedGridObject = tile.character;
        if (storedGridObject != null)
        {
            Destroy(storedGridObject.gameObject);
            tile.character = null;
            RemoveGridObjectFromStepSimulation(storedGridObject);
        }
    }

    /// <summary>
    /// With destroyGameObject false, the object survives while the tile and the step set forget it,
    /// which leaves its GameObject to the caller.
    /// </summary>
    public void RemoveCollectable(Vector2Int tilePosition, bool destroyGameObject)
    {
        var tile = tiles[tilePosition.x, tilePosition.y];

        var storedGridObject = tile.collectable;
        if (storedGridObject != null)
        {
            if (destroyGameObject)
            {
                Destroy(storedGridObject.gameObject);
            }

            tile.collectable = null;
            RemoveGridObjectFromStepSimulation(storedGridObject);
        }
    }

    private void RemoveGridObjectFromStepSimulation(GridObject gridObject)
    {
        if (gridObject.canProcessSteps)
        {
            _gridObjectsThatProcessSteps.Remove(gridObject);
        }
    }

    /// <summary>
    /// Destroy is deferred, so children stay in place during this loop and the index walk reaches
    /// each of them.
    /// </summary>
    public void DestroyStage()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Destroy(transform.GetChild(i).gameObject);
        }
    }

    #endregion

    #region Tile Queries

    /// <summary>
    /// Returns up to 8 neighbours, scanning columns left to right and rows bottom to top within
    /// each; corner tile (0,0) yields 3.
    /// </summary>
    public List<Tile> GetAllTilesAround(Vector2Int tilePosition)
    {
        var returnList = new List<Tile>();

        for (int xx = tilePosition.x - 1; xx <= tilePosition.x + 1; xx++)
        {
            for (int yy = tilePosition.y - 1; yy <= tilePosition.y + 1; yy++)
            {
                if (IsValidAdjacentTile(tilePosition, xx, yy))
                {
                    returnList.Add(tiles[xx, yy]);
                }
            }
        }

        return returnList;
    }

    /// <summary>
    /// Returns at most 4 tiles, in the order right, left, up, down; edge tiles get fewer.
    /// </summary>
    public List<Tile> GetAlignedTilesAround(Vector2Int tilePosition)
    {
        var returnList = new List<Tile>();

        //Check tiles to the right, left, up and down
        if (IsValidAdjacentTile(tilePosition, tilePosition.x + 1, tilePosition.y))
        {
            returnList.Add(tiles[tilePosition.x + 1, tilePosition.y]);
        }

        if (IsValidAdjacentTile(tilePosition, tilePosition.x - 1, tilePosition.y))
        {
            returnList.Add(tiles[tilePosition.x - 1, tilePosition.y]);
        }

        if (IsValidAdjacentTile(tilePosition, tilePosition.x, tilePosition.y + 1))
        {
            returnList.Add(tiles[tilePosition.x, tilePosition.y + 1]);
        }

        if (IsValidAdjacentTile(tilePosition, tilePosition.x, tilePosition.y - 1))
        {
            returnList.Add(tiles[tilePosition.x, tilePosition.y - 1]);
        }

        return returnList;
    }

    /// <summary>
    /// Rejects positions outside the current tiles array and the centre tile itself.
    /// </summary>
    private bool IsValidAdjacentTile(Vector2Int centerTile, int x, int y)
    {
        if (x < 0 || x >= tiles.GetLength(0)) return false;
        if (y < 0 || y >= tiles.GetLength(1)) return false;
        if (x == centerTile.x && y == centerTile.y) return false; //This position is the center position.

        return true;
    }

    #endregion
}

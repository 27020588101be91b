/*
 * Grid object for buildings that may cover several tiles, with a serialized walkability flag that
 * subclasses can override. Both methods collect the stage tiles around the anchor position and
 * around each extra covered position, keeping each tile only once.
 */
using UnityEngine;
using System.Collections.Generic;

public class TileBuilding : GridObject
{
    [SerializeField] private bool _isWalkable;
    public virtual bool isWalkable => _isWalkable;

    public List<Tile> GetAllTilesAroundBuilding()
    {
        // The anchor's neighbours come first in the result, followed by new tiles from each
        // additional position in order; the HashSet only speeds up the duplicate check.
        var tiles = _gridIdleGame.physicalStage.GetAllTilesAround(gridObjectData.gridPosition);
        HashSet<Tile> addedTiles = new HashSet<Tile>(tiles);

        foreach (Vector2Int additionalPosition in gridObjectData.additionalPositions)
        {
            // additionalPositions are offsets from gridPosition: anchor (2,3) with offset (1,0)
            // checks around (3,3).
            var additionalTiles = _gridIdleGame.physicalStage.GetAllTilesAround(gridObjectData.gridPosition + additionalPosition);
            foreach (Tile additionalTile in additionalTiles)
            {
                if(!addedTiles.Contains(additionalTile))
                {
                    tiles.Add(additionalTile);
                    addedTiles.Add(additionalTile);
                }
            }
        }

        return tiles;
    }

    public List<Tile> GetNonDiagonalTilesAroundBuilding()
    {
        // Same merge as above, but using the stage's aligned-neighbour lookup.
        var tiles = _gridIdleGame.physicalStage.GetAlignedTilesAround(gridObjectData.gridPosition);
        HashSet<Tile> addedTiles = new HashSet<Tile>(tiles);

        foreach (Vector2Int additionalPosition in gridObjectData.additionalPositions)
        {
            var additionalTiles = _gridIdleGame.physicalStage.GetAlignedTilesAround(gridObjectData.gridPosition + additionalPosition);
            foreach (Tile additionalTile in additionalTiles)
            {
                if(!addedTiles.Contains(additionalTile))
                {
                    tiles.Add(additionalTile);
                    addedTiles.Add(additionalTile);
                }
            }
        }

        return tiles;
    }
}

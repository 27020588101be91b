/*
 * Makes every coin spawner wired to it spawn a coin when OnCharacterEnteredFinishedTile fires. At
 * simulation start it walks outward from its tile through neighbouring cables and spawners,
 * collecting each spawner reached; the checked-tile set stops revisits, so cable loops end. The
 * sprite shows pressed until the character's exit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TileButton : TileBuilding
{
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private Sprite pressedSprite, unpressedSprite;

    private List<CoinSpawner> _spawners = new List<CoinSpawner>();

    public override void OnSimulationStarted()
    {
        base.OnSimulationStarted();

        HashSet<Tile> checkedTiles = new HashSet<Tile>();

        GetSpawnersConnectedToTile(gridObjectData.gridPosition, checkedTiles);
    }

    private void GetSpawnersConnectedToTile(Vector2Int tilePosition, HashSet<Tile> checkedTiles)
    {
        foreach (Tile tile in _gridIdleGame.physicalStage.GetAllTilesAround(tilePosition))
        {
            if (checkedTiles.Contains(tile))
                continue;

            checkedTiles.Add(tile);

            if (tile.building is CoinSpawner)
            {
                _spawners.Add(tile.building as CoinSpawner);
            }
            if (tile.building is TileCable || tile.building is CoinSpawner)
            {
                // Recursion continues from the building's own grid position, which for a
                // multi-tile building is its anchor.
                GetSpawnersConnectedToTile(tile.building.gridObjectData.gridPosition, checkedTiles);
            }
        }
    }

    public override void OnCharacterEnteredFinishedTile()
    {
        base.OnCharacterEnteredFinishedTile();

        foreach (CoinSpawner spawner in _spawners)
        {
            spawner.SpawnCoin();
        }

        _spriteRenderer.sprite = pressedSprite;
    }

    public override void OnCharacterExitedFinishedTile()
    {
        base.OnCharacterExitedFinishedTile();

        _spriteRenderer.sprite = unpressedSprite;
    }
}

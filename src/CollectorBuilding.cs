/*
 * A tile building that accepts held items whose id appears in the list set by Initialize. When a
 * worker carrying such an item finishes entering the tile, the building raises the game's shared
 * lock count. Leaving the tile, or running out of matching items, drops the count again.
 * SuckCollectableFromCharacter pulls matching items off the worker one at a time, first match
 * first.
 */
using SharedOutcoreLibraries.Log;
using UnityEngine;
using Zenject;

public class CollectorBuilding : TileBuilding
{
    [Inject] private GridIdleGame gridIdleGame;

    private bool _shouldLock;
    public bool shouldLock
    {
        get => _shouldLock;
        set
        {
            // Returning when nothing changes keeps each building's contribution to the shared
            // counter at zero or one.
            if (_shouldLock == value)
                return;
            _shouldLock = value;

            if (_shouldLock)
                gridIdleGame.locks++;
            else
                gridIdleGame.locks--;
        }
    }

    private string[] _validItemsId;

    public void Initialize(string[] validItemsId)
    {
        _validItemsId = validItemsId;
    }

    public override void OnCharacterEnteredFinishedTile()
    {
        base.OnCharacterEnteredFinishedTile();

        Character character = (Character)GetTile().character;

        if (DoesCharacterContainValidItem(character))
        {
            shouldLock = true;
        }
    }

    public override void OnCharacterExitedStartedTile()
    {
        base.OnCharacterExitedStartedTile();

        if (shouldLock)
        {
            shouldLock = false;
        }
    }

    public GridObjectData SuckCollectableFromCharacter(Character character)
    {
        GridObjectData validItem = null;
        int itemIndex = 0;
        // Example: holding ids [A, B, B] with B valid returns the item at index 1 and leaves [A,
        // B].
        foreach (var item in character.data.collectablesBeingHeld)
        {
            if (IsValidItem(item))
            {
                validItem = item;
                break;
            }
            itemIndex++;
        }

        if (validItem != null)
        {
            character.data.collectablesBeingHeld.RemoveAt(itemIndex);
            character.NotifyItemsChange();
            return validItem;
        }
        else
        {
            // No match means the worker holds nothing acceptable, so this building stops holding
            // the lock.
            if (!DoesCharacterContainValidItem(character))
            {
                shouldLock = false;
            }

            return null;
        }
    }

    public bool DoesCharacterContainValidItem(Character character)
    {
        foreach (var item in character.data.collectablesBeingHeld)
        {
            if (IsValidItem(item))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsValidItem(GridObjectData gridObjectData)
    {
        // Requires Initialize to have run. Ids match by exact string equality.
        foreach (var validId in _validItemsId)
        {
            if (gridObjectData.id == validId)
            {
                return true;
            }
        }

        return false;
    }
}

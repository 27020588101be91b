/*
 * Serializable holder for an array of integer tile positions.
 */
using UnityEngine;

[System.Serializable]
public class BuildingData
{
    public Vector2Int[] localTilePositions;
}

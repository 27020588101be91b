/*
 * Serializable description of one grid object: its kind, cell, facing, prefab index, extra covered
 * cells, id, and a payload as text or object. Unity's serializer stores public fields but not
 * auto-properties, so only objectType and additionalPositions persist through it.
 */
using UnityEngine;

[System.Serializable]
public class GridObjectData
{
    public ObjectType objectType;
    public Vector2Int gridPosition { get; set; }
    public int prefabIndex { get; set; }
    public LookDirection lookDirection { get; set; }
    public Vector2Int[] additionalPositions;
    public string id { get; set; }
    public string dataAsString { get; set; }
    public object data { get; set; }

    /// <summary>
    /// Direction of where object looks
    /// </summary>
    public enum LookDirection
    {
        up, right, down, left
    }
    public enum ObjectType
    {
        building, collectable, character
    }
}

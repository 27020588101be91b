/*
 * Behaviourless building; TileButton follows chains of these to find coin spawners.
 */
using UnityEngine;

public class TileCable : TileBuilding
{
}

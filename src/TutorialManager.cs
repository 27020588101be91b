/*
 * Keeps at most one marker object per stage tile, keyed by grid coordinate. Adding instantiates
 * the prefab and moves it onto the matching tile's world position; removal destroys the object and
 * drops its key, either for one tile or for all of them.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialManager : MonoBehaviour
{
    [SerializeField]
    private PhysicalStage _physicalStage;
    
    [SerializeField]
    private GameObject _tutorialMarkerPrefab;

    private Dictionary<Vector2Int, GameObject> _tutorialMarkers = new Dictionary<Vector2Int, GameObject>();

    public void AddTutorialMarkerAtTile(Vector2Int tilePosition)
    {
        GameObject tutorialMarker = Instantiate(_tutorialMarkerPrefab);
        // A tile that already has a marker makes Dictionary.Add throw on the duplicate key.
        _tutorialMarkers.Add(tilePosition, tutorialMarker);
        tutorialMarker.transform.position = _physicalStage.tiles[tilePosition.x, tilePosition.y].transform.position;
    }

    public void RemoveTutorialMarkerAtTilePosition(Vector2Int tilePosition)
    {
        if (!_tutorialMarkers.ContainsKey(tilePosition))
        {
            return;
        }

        Destroy(_tutorialMarkers[tilePosition]);
        _tutorialMarkers.Remove(tilePosition);
    }

    public void RemoveAllTutorialMarkers()
    {
        foreach (KeyValuePair<Vector2Int, GameObject> tutorialMarkerEntry in _tutorialMarkers)
        {
            Destroy(tutorialMarkerEntry.Value);
        }

        _tutorialMarkers.Clear();
    }
}

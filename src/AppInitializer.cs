/*
 * Initializes several scene managers in a fixed order from a single Start call, sizes the DOTween
 * pool, and then checks the window size every frame against a windowed 1280x720 target.
 */
using DG.Tweening;
using UnityEngine;

public class AppInitializer : MonoBehaviour
{
    [SerializeField] private OutcoreCommunicationManager _outcoreComManager;
    [SerializeField] private GridIdleGame _gridIdleGameFunctions;
    [SerializeField] private StatsTracker _statsTracker;
    [SerializeField] private AudioManager _audioManager;
    [SerializeField] private LocalizationManager _localizationManager;
    private Vector2Int targetResolution;

    void Start()
    {
        // The order is fixed: stats tracking, then communication, then the game, then
        // localization.
        _statsTracker.Initialize();
        _outcoreComManager.Initialize();
        _gridIdleGameFunctions.Initialize();
        _localizationManager.Initialize();
        // Reserves room for 3125 tweens and 50 sequences up front, so DOTween does not have to
        // grow its pools while the game runs.
        DOTween.SetTweensCapacity(3125, 50);
        targetResolution = new Vector2Int(1280, 720);
    }

    void Update()
    {
        // Both width and height must differ for SetResolution to run. For example, a 1280x900
        // window matches on width and is left unchanged.
        if (Screen.width != targetResolution.x && Screen.height != targetResolution.y)
        {
            Screen.SetResolution(targetResolution.x, targetResolution.y, false);
        }
    }
}

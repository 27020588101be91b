/*
 * Places a coin item on its own tile through StageBuilder.BuildItem with buildIndex, hides its
 * sprite, and shows it again once a character leaves while the stage data tile has no collectable.
 */
using UnityEngine;
using Zenject;

public class CoinSpawner : TileBuilding
{
    public int buildIndex;

    [SerializeField] private SpriteRenderer _spriteRenderer;

    [Header("SFX")]
    [SerializeField] private AudioClip _spawnSFX;

    [Inject] private AudioManager _audioManager;
    
    public void SpawnCoin()
    {
        if (GetTile().collectable == null)
        {
            _stageBuilder.BuildItem(gridObjectData.gridPosition, buildIndex);
            _gridIdleGame.CharacterCollectCoin(gridObjectData.gridPosition);
        }

        // The sprite is hidden and the sound played even when nothing was built.
        _spriteRenderer.enabled = false;

        _audioManager.PlaySoundOneShot(_spawnSFX, 0.5f);
    }

    public override void OnCharacterExitedStartedTile()
    {
        base.OnCharacterExitedStartedTile();

        if (_gridIdleGame.currentStageData.tiles[gridObjectData.gridPosition.x, gridObjectData.gridPosition.y].collectableData == null)
        {
            _spriteRenderer.enabled = true;
        }
    }
}

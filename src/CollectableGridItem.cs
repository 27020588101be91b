/*
 * Gives grid collectables a pickup effect: Collect floats the object 3 units up while fading its
 * sprite, then destroys it when the fade ends.
 */
using UnityEngine;
using DG.Tweening;

public abstract class CollectableGridItem : GridObject
{
    [Header("References")]
    [SerializeField] private SpriteRenderer _renderer;

    [Header("Settings")]
    [SerializeField] private float collectCoinAnimationTime = 0.5f;

    public void Collect()
    {
        // Moving up
        transform
            .DOLocalMoveY(3, collectCoinAnimationTime)
            .SetRelative()
            .SetEase(Ease.OutQuart);

        // Fading out
        _renderer
            .DOFade(0f, collectCoinAnimationTime)
            .SetEase(Ease.InSine)
            .OnComplete(() =>
            {
                Destroy(gameObject);
            });
    }
}

/*
 * Drives a worker's on-screen motion with DOTween. Moves, failed-move bumps and rotations each
 * clear earlier tweens, start their own, and queue a one-off callback. The base class's OnStepEnd
 * runs that callback, which clears the busy flag and returns the worker to a looping idle sway.
 * Tweens are tagged with per-instance ids so that kills touch only this worker. Held items live as
 * JSON in the shared grid data, and a count label is refreshed from them whenever the items or the
 * game's per-worker maximum change.
 */
using System.Collections;
using UnityEngine;
using DG.Tweening;
using Newtonsoft.Json;
using SharedOutcoreLibraries.Log;
using TMPro;
using UnityEngine.Events;

public class Character : GridObject
{
    /// <summary>
    /// The cast assumes the payload was stored as a CharacterData, as SetSpecialData does.
    /// </summary>
    public GridIdleGame.CharacterData data
    {
        get => (GridIdleGame.CharacterData)gridObjectData.data;
        set => gridObjectData.data = value;
    }
    /// <summary>
    /// Set when a move or failed move starts, and cleared only by the queued end-of-step callback,
    /// not when the tween itself finishes.
    /// </summary>
    public bool isMoving { get; private set; }
    public bool isRotating { get; private set; }

    /// <summary>
    /// Length of each sway half. The squash tween loops twice, so it runs 2 × idleSwingTime, which
    /// is 0.4 s at the default.
    /// </summary>
    public float idleSwingTime = 0.2f;
    /// <summary>
    /// Doubled between sways: at 0.3, each sway starts 0.6 s after the previous one, so a full
    /// left-right cycle lasts 1.2 s.
    /// </summary>
    public float idleWaitTime = 0.3f;

    [SerializeField] private SpriteRenderer _renderer;
    [SerializeField] private TextMeshPro _itemsCountText;

    [SerializeField] private Animator _spriteAnimator;

    public Material[] materials;
    public AnimationCurve idleSwingAnimationCurve;
    public AnimationCurve idleSwingStretchAnimationCurve;
    public AnimationCurve moveAnimationCurve;

    string _idleAnimationId;
    string _walkAnimationId;
    string _rotateAnimationId;

    private void Awake()
    {
        // The instance id makes each tag unique per worker, so killing by id never stops another
        // worker's tweens.
        _idleAnimationId = gameObject.GetInstanceID().ToString() + "idle";
        _walkAnimationId = gameObject.GetInstanceID().ToString() + "walk";
        _rotateAnimationId = gameObject.GetInstanceID().ToString() + "rotate";

        // Unsubscribed in OnDestroy so the game event does not call into a destroyed worker.
        _gridIdleGame.onMaximumItemsPerWorkerChanged.AddListener(OnMaxItemsChanged);
    }

    private void OnDestroy()
    {
        _gridIdleGame.onMaximumItemsPerWorkerChanged.RemoveListener(OnMaxItemsChanged);

        // Clear any pending late step actions
        _lateStepOneOffCallbacks.Clear();

        // Clean up any active tweens when destroyed
        CleanupAnimations();
    }

    /// <summary>
    /// Stops all DOTween tweens targeting this character or its animator
    /// </summary>
    private void CleanupAnimations()
    {
        // Completes the tweens targeted at this worker's transform, such as a move, and kills every
        // id-tagged walk, idle and rotate tween, so a new animation never fights an old one on the
        // same transform.
        DOTween.Kill(transform, true);
        DOTween.Kill(_idleAnimationId);
        DOTween.Kill(_walkAnimationId);
        DOTween.Kill(_rotateAnimationId);
    }

    protected override string CreateNewSpecialDataAsString()
    {
        // Used when no saved data exists: a fresh CharacterData serialized to JSON.
        return JsonConvert.SerializeObject(new GridIdleGame.CharacterData());
    }

    public override string GetExistingDataAsString()
    {
        return JsonConvert.SerializeObject(data);
    }

    public override void SetSpecialData(string dataString)
    {
        base.SetSpecialData(dataString);

        // Parse data from the string
        gridObjectData.data = JsonConvert.DeserializeObject<GridIdleGame.CharacterData>(dataString);

        // Refreshing here makes a loaded worker show its held count and its facing idle pose
        // straight away.
        UpdateItemsCountText();
        PlayIdleAnimation();
    }

    public void MoveToPosition(Vector3 position, float time)
    {
        isMoving = true;

        // Clean up any existing animations before starting new ones
        CleanupAnimations();

        // Animating the root gameobject       
        transform.DOMove(position, time).SetEase(moveAnimationCurve).SetLink(gameObject);
        // The move tween ends on its own, but the flag reset and the idle restart wait for the
        // next OnStepEnd, which drains this queue in order.
        _lateStepOneOffCallbacks.Enqueue(() =>
        {
            isMoving = false;
            PlayIdleAnimation();
        });

        // Straightens the sprite from any idle tilt over the move. It is tagged as walk so that
        // the next cleanup kills it.
        _spriteAnimator.transform.DOLocalRotate(new Vector3(0, 0, 0), time).SetLink(gameObject).SetId(_walkAnimationId);

        transform.DOScale(new Vector3(0.8f, 1.2f, 1f), time).SetEase(idleSwingStretchAnimationCurve).SetLink(gameObject).SetId(_walkAnimationId);
    }

    public void PlayFailToMoveAnimation(Vector2Int targetTilePos, float howFarToWalkPercent, float time)
    {
        Vector3 destinationWorldPosition = _gridIdleGame.GetWorldPositionForTile(targetTilePos);
        // Example: a howFarToWalkPercent of 0.3 stops 30% of the way toward the tile. The move
        // below goes out in half of time and comes back in the other half via the two-loop yoyo,
        // so with time 1 the worker turns at 0.5 s and is home at 1 s.
        destinationWorldPosition = Vector3.Lerp(transform.position, destinationWorldPosition, howFarToWalkPercent);

        isMoving = true;

        // Clean up any existing animations before starting new ones
        CleanupAnimations();

        // Animating the root gameobject       
        transform.DOMove(destinationWorldPosition, time * 0.5f).SetEase(Ease.InSine).SetLoops(2, LoopType.Yoyo).SetLink(gameObject);
        _lateStepOneOffCallbacks.Enqueue(() =>
        {
            isMoving = false;
            PlayIdleAnimation();
        });

        _spriteAnimator.transform.DOLocalRotate(new Vector3(0, 0, 0), time).SetLink(gameObject).SetId(_walkAnimationId);

        transform.DOScale(new Vector3(0.8f, 1.2f, 1f), time).SetEase(idleSwingStretchAnimationCurve).SetLink(gameObject).SetId(_walkAnimationId);
    }

    public void PlayRotateAnimation(float time)
    {
        // Set before the coroutine starts, because ForceSpriteAnimation keeps looping only while
        // this is true.
        isRotating = true;
        // Clean up any existing animations before starting new ones
        CleanupAnimations();

        StartCoroutine(ForceSpriteAnimation("rotate"));

        // Squashes the sprite child rather than the root, and the opposite way to walking: wide
        // and short.
        _spriteAnimator.transform.DOScale(new Vector3(1.2f, 0.8f, 1f), time).SetEase(idleSwingStretchAnimationCurve).SetLink(gameObject).SetId(_rotateAnimationId);

        _lateStepOneOffCallbacks.Enqueue(() =>
        {
            // Idle starts before the flag clears. Clearing it also ends the ForceSpriteAnimation
            // loop if the clip never matched.
            PlayIdleAnimation();
            isRotating = false;
        });
    }

    /// <summary>
    /// Calls Play at least once, then again each frame while the first clip on layer 0 is not named
    /// "Worker_" plus the name and isRotating holds. With "rotate" it stops on "Worker_rotate".
    /// </summary>
    private IEnumerator ForceSpriteAnimation(string animationName)
    {
        do
        {
            _spriteAnimator.Play(animationName);
            yield return null;
        }
        while (_spriteAnimator.GetCurrentAnimatorClipInfo(0)[0].clip.name != "Worker_" + animationName && isRotating);
    }

    private void PlayIdleAnimation()
    {
        CleanupAnimations();

        // Resets the tilt and the root scale that the killed tweens may have left part-way.
        _spriteAnimator.transform.localEulerAngles = Vector3.zero;
        transform.localScale = Vector3.one;

        // The state name is idle plus the direction, for example idleUp when looking up.
        _spriteAnimator.Play("idle" + GetDirectionString());

        _StartDOTweenIdleAnim();
    }

    private void _StartDOTweenIdleAnim()
    {
        // The sequence only fires callbacks and waits; the tweens it spawns are separate, so each
        // carries the idle id itself and a cleanup can kill it.
        Sequence idleAnimationSequence = DOTween.Sequence();
        idleAnimationSequence.AppendCallback(() =>
        {
            _spriteAnimator.transform.DOLocalRotate(new Vector3(0, 0, 10), idleSwingTime).SetEase(idleSwingAnimationCurve).SetLink(gameObject).SetId(_idleAnimationId);
            _spriteAnimator.transform.DOScale(new Vector3(0.8f, 1.2f, 1f), idleSwingTime).SetEase(idleSwingStretchAnimationCurve).SetLink(gameObject).SetId(_idleAnimationId).SetLoops(2, LoopType.Restart);
        });
        idleAnimationSequence.AppendInterval(idleWaitTime + idleWaitTime);
        idleAnimationSequence.AppendCallback(() =>
        {
            _spriteAnimator.transform.DOLocalRotate(new Vector3(0, 0, -10), idleSwingTime).SetEase(idleSwingAnimationCurve).SetLink(gameObject).SetId(_idleAnimationId);
            _spriteAnimator.transform.DOScale(new Vector3(0.8f, 1.2f, 1f), idleSwingTime).SetEase(idleSwingStretchAnimationCurve).SetLink(gameObject).SetId(_idleAnimationId).SetLoops(2, LoopType.Restart);
        });

        // OnComplete builds a fresh sequence, giving an endless sway until a cleanup kills the
        // idle id.
        idleAnimationSequence.AppendInterval(idleWaitTime + idleWaitTime).OnComplete(_StartDOTweenIdleAnim).SetId(_idleAnimationId).SetLink(gameObject);
        // Killing mid-squash would otherwise leave the sprite stretched.
        idleAnimationSequence.OnKill(() =>
        {
            _spriteAnimator.transform.localScale = Vector3.one;
        });
    }

    private string GetDirectionString()
    {
        switch (gridObjectData.lookDirection)
        {
            case GridObjectData.LookDirection.up:
                return "Up";
            case GridObjectData.LookDirection.right:
                return "Right";
            case GridObjectData.LookDirection.left:
                return "Left";
            case GridObjectData.LookDirection.down:
                return "Down";
        }
        // Any other LookDirection value falls back to Left.
        return "Left";
    }

    public void NotifyItemsChange()
    {
        UpdateItemsCountText();
    }

    private void OnMaxItemsChanged(int newMaxItemsCount)
    {
        UpdateItemsCountText();
    }

    public void UpdateItemsCountText()
    {
        if (_itemsCountText == null)
            return;

        // Example: 2 held with a maximum of 5 shows "2/5". With none held, the label is hidden.
        int itemsCount = data.collectablesBeingHeld.Count;
        int maxItemsCount = _gridIdleGame.currentGameData.progressData.maxItemsPerWorker;

        _itemsCountText.text = $"{itemsCount}/{maxItemsCount}";

        _itemsCountText.gameObject.SetActive(itemsCount > 0);
    }
}

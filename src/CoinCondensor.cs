/*
 * Collects coins that characters carry onto orthogonally adjacent collector tiles and, once enough
 * are held, spends coinsNeededToCondense of them over several steps to make the first adjacent
 * coin spawner produce a coin. OnSimulationStarted must run first, since it fills the collector
 * and spawner lists that every step reads. Each OnStepStart either collects while idle or counts
 * down while condensing. Collecting starts one CollectCoinAnimation coroutine per coin and queues
 * a late-step check that switches to condensing. _coinsHeld and the _coins graphics list grow
 * together per coin and shrink together on each condense.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Zenject;

public class CoinCondensor : TileBuilding
{
    [SerializeField] private Transform _coinGraphicPrefab, _redCoinGraphicPrefab, _whiteCoinGraphicPrefab;
    [SerializeField] private Transform[] coinPositions;
    [SerializeField] private string condenseAnimationName;

    [Header("SFX")]
    [SerializeField] private AudioClip _collectCoinSFX;
    [SerializeField] private AudioClip _condenseLoopSFX, _condenseDoneSFX;

    public int amountOfStepsToCondense;
    public int coinsNeededToCondense;
    public string[] validInputItems;

    [Inject] private AudioManager _audioManager;

    private List<(Tile, CollectorBuilding)> _collectors = new List<(Tile, CollectorBuilding)>();
    private List<(Tile, CoinSpawner)> _coinSpawners = new List<(Tile, CoinSpawner)>();

    private int _coinsSuckedThisStep;
    private int _stepsLeftUntilCondensed;
    /// <summary>
    /// Coins taken but not yet spent on a condense; also the index the next coin uses for its delay
    /// and slot.
    /// </summary>
    private int _coinsHeld;
    private Vector3 _originalRendererScale;
    private List<Transform> _coins = new List<Transform>();

    private AudioManager.Channel _condenseSFXChannel;

    public State state { get; private set; }

    public enum State
    {
        idle,
        condensing,
        waitingForOutputTileToBeCleared
    }

    private void Awake()
    {
        // Captured once, so each squash in AnimateBaseCoinCollection returns to the same resting
        // scale rather than to whatever a running tween left.
        _originalRendererScale = rendererGameObject.transform.localScale;
    }

    private void OnDestroy()
    {
        _condenseSFXChannel?.Destroy();
    }

    public override void OnSimulationStarted()
    {
        base.OnSimulationStarted();

        // A neighbouring collector is initialized with validInputItems before it is recorded.
        foreach (Tile tile in GetNonDiagonalTilesAroundBuilding())
        {
            if (tile.building is CollectorBuilding)
            {
                CollectorBuilding collectorBuilding = tile.building as CollectorBuilding;
                collectorBuilding.Initialize(validInputItems);

                _collectors.Add((tile, collectorBuilding));
            }

            if (tile.building is CoinSpawner)
            {
                _coinSpawners.Add((tile, tile.building as CoinSpawner));
            }
        }
    }

    public override void OnStepStart()
    {
        base.OnStepStart();

        _coinsSuckedThisStep = 0;

        // Coins are only drawn from collectors while idle, so nothing is collected during a
        // condense.
        switch (state)
        {
            case State.idle:
                AttemptToCollectCoins();
                break;
            case State.condensing:
                CondenseStep();
                break;
        }
    }

    private void AttemptToCollectCoins()
    {
        //attempt to collect
        foreach ((Tile, CollectorBuilding) pair in _collectors)
        {
            Tile collectorTile = pair.Item1;

            //exit if no one has entered this tile
            if (collectorTile.character == null)
                continue;

            //exit if character is not walking onto tile, unless the collector's lock waits for the
            //coins it still holds
            if(collectorTile.character is Character character && character.isMoving == false && pair.Item2.shouldLock == false)
                continue;


            CollectorBuilding collector = pair.Item2;
            GridObjectData collectible = collector.SuckCollectableFromCharacter(collectorTile.character as Character);

            if (collectible == null)
                continue;

            _coinsSuckedThisStep++;

            // The index is the count held before this coin, so coins arriving in one step get
            // staggered delays: with two held, two new coins use indices 2 and 3. StartCoroutine
            // runs the coroutine up to its first yield at once, so the graphic is in _coins before
            // the queued check can destroy graphics.
            StartCoroutine(CollectCoinAnimation(_coinsHeld, collectible.id));

            _coinsHeld++;
        }
       
        //If enough coins, start condensing
        _lateStepOneOffCallbacks.Enqueue(() =>
        {
            // This check is queued on every idle step, even when no coin arrived. With
            // coinsNeededToCondense 3, holding 2 and receiving 2 gives 4: 1 stays held, the first
            // three graphics are destroyed and the fourth becomes _coins[0].
            if (_coinsHeld >= coinsNeededToCondense)
            {
                // Coins above the threshold carry over to the next cycle, and so do their graphics.
                _coinsHeld -= coinsNeededToCondense;
                _stepsLeftUntilCondensed = amountOfStepsToCondense;
                state = State.condensing;
                GetComponentInChildren<Animator>().Play(condenseAnimationName);

                for (int i = 0; i < coinsNeededToCondense; i++)
                {
                    Destroy(_coins[i].gameObject);
                }
                _coins.RemoveRange(0, coinsNeededToCondense);

                _condenseSFXChannel = _audioManager.CreateNewChannel(_condenseLoopSFX, true, true, false);
                _condenseSFXChannel.audioSource.loop = true;
            }
        });
    }

    private void CondenseStep()
    {
        //Create item after abit
        if (_stepsLeftUntilCondensed > 0)
        {
            // With amountOfStepsToCondense 3, the next three step starts leave 2, 1 and 0,
            // finishing on the third. With a value of 0 this guard never passes and the state
            // stays condensing.
            _stepsLeftUntilCondensed--;

            if (_stepsLeftUntilCondensed == 0)
            {
                // Only the first adjacent spawner is used, so one must exist; if its tile already
                // holds a collectable, the coins are spent without a new one.
                if (_coinSpawners[0].Item1.collectable == null)
                {
                    _coinSpawners[0].Item2.SpawnCoin();
                }

                _condenseSFXChannel?.Destroy();
                _audioManager.PlaySoundOneShot(_condenseDoneSFX);

                state = State.idle;

                GetComponentInChildren<Animator>().Play("idle");
            }
        }
    }

    private IEnumerator CollectCoinAnimation(int index, string coinId)
    {
        // Both durations scale with the step time: with stepTime 1 a coin drops for 0.35 s and
        // waits 0.2 s per index, so index 2 starts after 0.4 s.
        float animationTime = _gridIdleGame.stepTime * 0.35f;
        float singleCoinDelay = _gridIdleGame.stepTime * 0.2f;

        //create coin graphics instance
        Transform prefab = null;
        switch (coinId)
        {
            case "coin":
                prefab = _coinGraphicPrefab;
                break;
            case "redCoin":
                prefab = _redCoinGraphicPrefab;
                break;
            case "whiteCoin":
                prefab = _whiteCoinGraphicPrefab;
                break;
            default:
                Debug.LogError("shouldn't happen");
                break;
        }

        Transform coin = Instantiate(prefab, rendererGameObject.transform);
        // Graphics are kept in arrival order, so the first coinsNeededToCondense of them are the
        // ones a condense uses.
        _coins.Add(coin);

        coin.gameObject.SetActive(false);

        _lateStepOneOffCallbacks.Enqueue(() =>
        {
            _audioManager.PlaySoundOneShot(_collectCoinSFX);

            //animate core transform
            StartCoroutine(AnimateBaseCoinCollection(singleCoinDelay));

            // The null check skips graphics already destroyed by a condense. coinPositions needs
            // at least coinsNeededToCondense entries for the modulo slot to stay in range.
            if (coin != null)
            {
                // A coin carried over to the next cycle takes the slot it keeps there.
                coin.parent = coinPositions[index % coinsNeededToCondense];
                coin.transform.localPosition = Vector3.zero;
                coin.transform.localScale = new Vector3(0.65f, 0.65f, 0.65f);
            }
        });

        //To the correct position
        yield return new WaitForSeconds(index * singleCoinDelay);

        // The coin may have been destroyed during the wait. The drop from y 2 to 0.9 is local to
        // the coin's parent at this point, and SetLink ends both tweens if the coin is destroyed.
        if (coin != null)
        {
            coin.gameObject.SetActive(true);
            coin.transform.localPosition = new Vector3(0.1f, 2f, -0.01f);
            
            coin.DOScale(new Vector3(0.75f, 1.25f, 1f), animationTime).SetLink(coin.gameObject);
            coin.DOLocalMoveY(0.9f, animationTime).SetEase(Ease.Linear).SetLink(coin.gameObject).WaitForCompletion();
        }
    }

    private IEnumerator AnimateBaseCoinCollection(float time)
    {
        // Squashes wide and short, then restores, each half taking half of time; z is set to 1 in
        // both steps rather than kept.
        yield return rendererGameObject.transform.DOScale(new Vector3(_originalRendererScale.x * 1.25f, _originalRendererScale.y * 0.75f, 1f), time * 0.5f).SetLink(gameObject).WaitForCompletion();

        yield return rendererGameObject.transform.DOScale(new Vector3(_originalRendererScale.x, _originalRendererScale.y, 1f), time * 0.5f).SetLink(gameObject).WaitForCompletion();
    }
}

/*
 * Turns coins that adjacent collector buildings take from characters into the stage's
 * collected-coin total and plays the matching effects. OnSimulationStarted records each
 * neighbouring CollectorBuilding and sets the coin ids it accepts. Each OnStepStart then asks
 * every collector with a standing character for one collectable, adds its value capped at the
 * stage maximum and starts a staggered animation. SpawnCoin drops the coin graphic, then plays the
 * sound, shows the amount through CreateText and squashes the base.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using Zenject;

public class MainBaseBuilding : TileBuilding
{
	[SerializeField]
	private Transform _coinGraphicPrefab;
	
	[SerializeField]
	private Transform _redCoinGraphicPrefab;
	
	[SerializeField]
	private Transform _whiteCoinGraphicPrefab;

	[SerializeField]
	private TextMeshPro _coinEarnedTextPrefab;
	
	private List<(Tile, CollectorBuilding)> _collectors = new List<(Tile, CollectorBuilding)>();

	private HashSet<TextMeshPro> _texts=new HashSet<TextMeshPro>();

	[Inject]
	private GridIdleGame gridIdleGame;

	[Header("SFX")]
	[SerializeField]
	private AudioClip _collectCoinSFX;
	
	[Inject]
	private AudioManager _audioManager;

	/// <summary>
	/// Counts coins taken in the current step; each coin's count is its place in the animation
	/// stagger.
	/// </summary>
	private int _coinsSuckedThisStep;
	
	public override void OnSimulationStarted()
	{
		base.OnSimulationStarted();

		// Only collectors present when the simulation starts are remembered.
		foreach (Tile tile in gridIdleGame.physicalStage.GetAllTilesAround(gridObjectData.gridPosition))
		{
			if (tile.building is CollectorBuilding)
			{
				(tile.building as CollectorBuilding).Initialize(new []{"coin","redCoin","whiteCoin"});
				_collectors.Add((tile,tile.building as CollectorBuilding));
			}
		}
	}

	public override void OnStepStart()
	{
		base.OnStepStart();
		_coinsSuckedThisStep = 0;

		foreach ((Tile tile, CollectorBuilding collector) in _collectors)
		{
			if (tile.character != null)
			{
				var character = (Character)tile.character;

				// A character still moving is skipped and can be collected from on a later step.
				if (character.isMoving)
				{
					continue;
				}

				var collectableGridObjectData = collector.SuckCollectableFromCharacter(character);

				if (collectableGridObjectData != null)
				{
					var stageData = gridIdleGame.progressionDataObject.stageData[gridIdleGame.currentGameData.progressData.stageIndex];

					uint coinAmount = 0;
					// Each kind is worth 15 of the previous one: 1, 15 and 225; any other id adds
					// 0.
					switch (collectableGridObjectData.id)
					{
						case "coin":
							coinAmount = 1;
							break;
						case "redCoin":
							coinAmount = 15;
							break;
						case "whiteCoin":
							coinAmount = 15*15;
							break;
					}
				
					// Capped at the stage's maximumCoins, so coins past the cap are taken but not
					// counted.
					gridIdleGame.currentGameData.progressData.collectedCoins = Math.Min(gridIdleGame.currentGameData.progressData.collectedCoins + coinAmount, stageData.maximumCoins);
					gridIdleGame.NotifyCoinsCollected(gridObjectData.gridPosition);
				
					StartCoroutine(SpawnCoin(_coinsSuckedThisStep, collectableGridObjectData.id, coinAmount));

					_coinsSuckedThisStep++;
				}
			}
		}
	}

	private IEnumerator SpawnCoin(int index, string coinId, uint coinWorth)
	{
		float animationTime = _gridIdleGame.stepTime * 0.4f;
		float singleCoinDelay = _gridIdleGame.stepTime * 0.2f;

		// With stepTime 0.5 the delay is 0.1 s per coin, so the third coin of a step (index 2)
		// starts after 0.2 s and lands 0.2 s later.
		yield return new WaitForSeconds(index*singleCoinDelay);
		
		Transform coinPrefab=null;
		Color textColor=Color.yellow;
		switch (coinId)
		{
			case "coin":
				coinPrefab = _coinGraphicPrefab;
				break;
			case "redCoin":
				coinPrefab = _redCoinGraphicPrefab;
				textColor = Color.red;
				break;
			case "whiteCoin":
				coinPrefab = _whiteCoinGraphicPrefab;
				textColor = Color.white;
				break;
			default:
				Debug.LogError("shouldn't happen");
				break;
		}
		
		Transform coin = Instantiate(coinPrefab, rendererGameObject.transform);
		coin.transform.localPosition = new Vector3(0, 2, -0.01f);
		coin.DOScale(new Vector3(0.75f, 1.25f, 1), animationTime);

		// SetLink ties the tween to this building's lifetime; the coroutine waits for the fall
		// before the sound and text.
		yield return coin.DOLocalMoveY(0.35f, animationTime).SetEase(Ease.Linear).SetLink(gameObject)
			.WaitForCompletion();
		
		_audioManager.PlaySoundOneShot(_collectCoinSFX,0.6f);
		
		CreateText(coinWorth.ToString(),textColor);

		StartCoroutine(AnimateBaseCoinCollection(singleCoinDelay));
		
		Destroy(coin.gameObject);
	}

	private void CreateText(string text, Color color)
	{
		TextMeshPro textRenderer=Instantiate(_coinEarnedTextPrefab, rendererGameObject.transform);
		textRenderer.text = text;
		textRenderer.color = color;

		textRenderer.transform.localPosition = new Vector3(0, 1, -0.603f);
		
		Sequence textTrail = DOTween.Sequence();

		// The text rises for 0.55 of a step, then rises further while fading over 1.25 steps; with
		// stepTime 0.5 it lasts 0.9 s.
		float firstPartTime = _gridIdleGame.stepTime*0.55f;
		float secondPartTime = _gridIdleGame.stepTime*1.25f;
		
		textTrail.SetLink(textRenderer.gameObject);
		
		textTrail.Append(textRenderer.transform.DOLocalMoveY(2.5f, firstPartTime).SetLink(textRenderer.gameObject));

		textTrail.AppendCallback(() =>
		{
			textRenderer.transform.DOLocalMoveY(3, secondPartTime).SetLink(textRenderer.gameObject);
			textRenderer.DOFade(0, secondPartTime);
		});

		// Keeps the sequence alive until the fade ends, so OnComplete destroys the text only then.
		textTrail.AppendInterval(secondPartTime);
		textTrail.OnComplete(() =>
		{
			if (textRenderer != null)
			{
				Destroy(textRenderer.gameObject);
			}
		});
	}
	
	private IEnumerator AnimateBaseCoinCollection(float time)
	{
		// Squash and recovery each take half of time, which equals the gap between two coins, so
		// consecutive coins squash the base one after another.
		yield return rendererGameObject.transform.DOScale(new Vector3(1.25f, 0.75f, 1), time * 0.5f).SetLink(gameObject)
			.WaitForCompletion();
		yield return rendererGameObject.transform.DOScale(new Vector3(1f, 1f, 1), time * 0.5f).SetLink(gameObject)
			.WaitForCompletion();
	}
}

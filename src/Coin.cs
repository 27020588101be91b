/*
 * A collectable with no behaviour beyond CollectableGridItem's.
 */
using DG.Tweening;
using UnityEngine;

public class Coin : CollectableGridItem
{
}

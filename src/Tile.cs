/*
 * One grid tile in the scene. It holds the objects standing on it, plays an entrance tween, can
 * add a sprite outline, and shows border pieces on sides that face a different zone. Initialize
 * stores the tile's coordinates and stage data, then Refresh places the borders; Refresh can run
 * again later to add or remove them. Tweens are tagged with the tile so that OnDestroy can kill
 * them.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;

public class Tile : MonoBehaviour
{
    [SerializeField] private AnimationCurve _entranceAnimationCurve;
    [SerializeField] private Renderer _renderer;
    [SerializeField] private Material _outlineMaterial;
    [SerializeField] private Sprite _outlineSprite;
    [SerializeField] private Transform _leftBorderPrefab;
    [SerializeField] private Transform _rightBorderPrefab;
    [SerializeField] private Transform _topBorderPrefab;
    [SerializeField] private Transform _bottomBorderPrefab;


    private Vector2Int tilePosition { get; set; }
    public GridObject building { get; set; }
    public GridObject collectable { get; set; }
    public GridObject character { get; set; }

    GridIdleGame.StageData _stageData;
    Transform _leftBorder;
    Transform _rightBorder;
    Transform _topBorder;
    Transform _bottomBorder;

    /// <summary>
    /// Must run before Refresh, which reads both the position and the stage data.
    /// </summary>
    public void Initialize(Material material, Vector2Int tilePosition, GridIdleGame.StageData stageData)
    {
        this.tilePosition = tilePosition;
        _renderer.material = material;
        _stageData = stageData;

        Refresh();
    }

    public void Refresh()
    {
        SetZoneBorders();
    }

    void OnDestroy()
    {
        // Kills every tween whose id is this tile; RunEntranceAnimation sets that id on both of
        // its tweens, so they stop along with the tile.
        DOTween.Kill(this);
    }

    public void RunEntranceAnimation(float delay)
    {
        // Both tweens share one random duration between 0.75 and 1 seconds and the same delay, so
        // the drop and the spin end together.
        float targetDuration = UnityEngine.Random.Range(0.75f, 1f);
        transform.DOMoveY(0, targetDuration).SetEase(_entranceAnimationCurve).SetDelay(delay).SetId(this);
        // A relative rotation of 360 degrees on each axis is one full turn that ends at the
        // starting orientation.
        transform.DORotate(new Vector3(360, 360, 360), targetDuration).SetRelative(true).SetDelay(delay).SetId(this);
    }

    public void CreateOutline()
    {
        SpriteRenderer[] outlines = new SpriteRenderer[4];
        // The first outline is fully set up before cloning (sprite, parent, and a 90-degree X
        // rotation so it lies flat), so the three copies inherit those settings.
        outlines[0] = new GameObject("Outline").AddComponent<SpriteRenderer>();
        outlines[0].sprite = _outlineSprite;
        outlines[0].transform.parent = _renderer.transform;
        outlines[0].transform.localEulerAngles = new Vector3(90, 0, 0);
        outlines[1] = Instantiate(outlines[0], outlines[0].transform.parent);
        outlines[2] = Instantiate(outlines[0], outlines[0].transform.parent);
        outlines[3] = Instantiate(outlines[0], outlines[0].transform.parent);

        // The size of one pixel in world units, taken from the pixel-perfect camera's assets PPU;
        // for example, 16 PPU gives 0.0625.
        float pixel = 1f / Camera.main.GetComponent<PixelPerfectCamera>().assetsPPU;
        for (int i = 0; i < outlines.Length; i++)
        {
            var proxyOutline = outlines[i];
            proxyOutline.sharedMaterial = _outlineMaterial;
            // All four start from the same order because the clones were made before this loop, so
            // each ends one below that value.
            proxyOutline.sortingOrder -= 1;
        }

        // Outlines sit half a unit below the tile, one pixel to the left or right. The first pair
        // sits one pixel back in Z and the second pair 20 pixels forward, e.g. 1.25 units at 16
        // PPU.
        outlines[0].transform.localPosition = new Vector3(-pixel, -.5f, -pixel);
        outlines[1].transform.localPosition = new Vector3(pixel, -.5f, -pixel);
        outlines[2].transform.localPosition = new Vector3(-pixel, -.5f, pixel * 20);
        outlines[3].transform.localPosition = new Vector3(pixel, -.5f, pixel * 20);
    }    

    void SetZoneBorders()
    {
        //Gather positions around me
        var positionsAroundMe = _stageData.GetAlignedTilesAround(tilePosition);

        //Check if me and my neighbors belong to a different zone
        var myTile = _stageData.tiles[tilePosition.x, tilePosition.y];
        // A side is updated only when its neighbour position is returned. The if chain picks the
        // side by which coordinate differs from this tile's, testing x before y.
        foreach (var positionAroundMe in positionsAroundMe)
        {
            var otherTile = _stageData.tiles[positionAroundMe.x, positionAroundMe.y];
            bool belongToDifferentZones = myTile.zoneIndex != otherTile.zoneIndex;

            //Spawn/Despawn border to be visible to the player
            if(positionAroundMe.x == tilePosition.x + 1) {
                SetZoneBorder(belongToDifferentZones, ref _rightBorder, _rightBorderPrefab);
            } else if(positionAroundMe.x == tilePosition.x - 1) {
                SetZoneBorder(belongToDifferentZones, ref _leftBorder, _leftBorderPrefab);
            } else if(positionAroundMe.y == tilePosition.y + 1) {
                SetZoneBorder(belongToDifferentZones, ref _topBorder, _topBorderPrefab);
            } else if(positionAroundMe.y == tilePosition.y - 1) {
                SetZoneBorder(belongToDifferentZones, ref _bottomBorder, _bottomBorderPrefab);
            }
        }
    }

    /// <summary>
    /// Passing the field by ref lets one helper create or clear the border for the right side. A
    /// border is created only when none exists and destroyed only when one does, so repeated
    /// Refresh calls leave at most one border per side.
    /// </summary>
    void SetZoneBorder(bool belongToDifferentZones, ref Transform existingBorder, Transform prefab)
    {
        if(belongToDifferentZones)
        {
            if(existingBorder == null)
            {
                existingBorder = Instantiate(prefab, this.transform);
                existingBorder.localPosition = Vector3.zero;
            }
        } else {
            if(existingBorder != null)
            {
                Destroy(existingBorder.gameObject);
                // Cleared so a later call can create a fresh border, even though Destroy itself
                // waits until the end of the frame.
                existingBorder = null;
            }
        }
    }
}

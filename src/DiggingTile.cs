using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

/// <summary>
/// Turned into a breakable block that will spawn particles depending on what the tile type it was. This handles spawning them as well.
/// </summary>

public class DiggingTile : MonoBehaviour
{
    /// <summary>
    /// Only valid after Initialzie, because IsDiggable and Dig depend on these values.
    /// </summary>
    public Vector2Int coordinates { get; private set; }
    public int digsLeft { get; private set; }
    public bool isHollow { get; private set; }
    public int tileType { get; private set; } // tileType 0 & 1 = dirt, 2 = stone, 3 = energy

    [SerializeField] private Sprite _hollowSprite;
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private ParticleSystem[] diggingParticles;
    [SerializeField] private ParticleSystem _diggingDoneParticles;
    public UnityEvent onSuborbsReachedTarget;

    private int _horizontalBlocks; // for assigning the index when checking diggables
    private EnergyOrb _energyOrb;

    /// <summary>
    /// Type 3 needs a non-null orb. The orb is parented to this tile, so it moves and is destroyed
    /// with it.
    /// </summary>
    public void Initialzie(int tileType, Sprite sprite, Vector2Int coordinates, int horizontalBlocks, EnergyOrb energyOrb)
    {
        this.tileType = tileType;
        this._spriteRenderer.sprite = sprite;
        this.coordinates = coordinates; // for checking diggables
        this._horizontalBlocks = horizontalBlocks; // for assigning the index when checking diggables

        switch (tileType)
        {
            case 0:
            case 1:
                digsLeft = 4; // 4 digs for dirt
                break;
            case 2:
                digsLeft = 8; // 8 digs for stone
                break;
            case 3:
                digsLeft = 8; // 8 digs for energy
                this._energyOrb = energyOrb;
                this._energyOrb.TurnOffGraphics(); // energy is behind a tile initially, so no need to see it. 
                // disable its collider as well.
                this._energyOrb.GetComponent<Collider2D>().enabled = false;

                // attach the energy orb to the tile so it stays with it.
                this._energyOrb.transform.SetParent(transform);
                this._energyOrb.transform.position = transform.position;

                break;
        }
    }

    public void Dig()
    {
        // Hollow tiles ignore further digs, so digsLeft stops at zero.
        if (isHollow) return;

        digsLeft--;

        // Every dig of an energy tile, not only the last, releases suborbs and later fires
        // onSuborbsReachedTarget. An 8-dig energy tile therefore fires it 8 times.
        if (_energyOrb != null)
        {
            StartCoroutine(_energyOrb.MoveSuborbsToPlayer());
            StartCoroutine(OrbFlyEventDelay());
        }

        // diggingParticles is indexed by tileType, so it needs entries 0 to 3.
        Instantiate(diggingParticles[tileType]).transform.position = transform.position + new Vector3(0, 0, -2f);

        if (digsLeft == 0)
        {
            isHollow = true;
            _spriteRenderer.sprite = _hollowSprite;

            Instantiate(_diggingDoneParticles).transform.position = transform.position + new Vector3(0, 0, -2f);
        }
    }

    IEnumerator OrbFlyEventDelay()
    {
        // For example, 5 suborbs with a 1 s fly time wait 0.05 × 5 + 1 = 1.25 s.
        yield return new WaitForSeconds(_energyOrb.timeUntilLastSuborbReachesTarget);
        onSuborbsReachedTarget.Invoke();
    }

    public void SelfDestruct()
    {
        transform.DOScale(Vector3.zero, Random.Range(0.3f, 0.6f)).SetEase(Ease.InElastic).SetLink(gameObject).OnComplete(() => Destroy(gameObject));
    }

    /// <summary>
    /// A tile is diggable if it is in the top row or if any orthogonal neighbour is hollow.
    /// </summary>
    public bool IsDiggable(ref DiggingTile[] tiles)
    {
        if (isHollow)
            return false;

        if (coordinates.y == 7) return true; // top of the terrain, no check

        if (coordinates.x - 1 >= 0 && tiles[GetArrayIndexFromCoordinates(coordinates.x - 1, coordinates.y)].isHollow) // check to the left diggable
            return true;

        if (coordinates.x + 1 < _horizontalBlocks && tiles[GetArrayIndexFromCoordinates(coordinates.x + 1, coordinates.y)].isHollow) // check to the right diggable
            return true;

        // No bounds check is needed because row 7 returned above. This assumes exactly 8 rows.
        if (tiles[GetArrayIndexFromCoordinates(coordinates.x, coordinates.y + 1)].isHollow) // check above diggable
            return true;

        if (coordinates.y - 1 >= 0 && tiles[GetArrayIndexFromCoordinates(coordinates.x, coordinates.y - 1)].isHollow) // check below diggable
            return true;

        return false;
    }

    private int GetArrayIndexFromCoordinates(int x, int y) { return y * _horizontalBlocks + x; }

}

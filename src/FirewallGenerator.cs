/*
 * Builds a wall of staggered brick rows around this object. Each cell passes through ShapeSDF,
 * which subclasses can override to carve a shape. Every created brick's onDestroyed listener
 * counts it. When the count reaches the number created, onAllBricksDestroyed fires and both
 * counters reset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Component that generates bricks for firewall.
/// </summary>
public class FirewallGenerator : MonoBehaviour
{
    [Header("Base settings"), SerializeField]
    private Vector2Int _rectSize;

    [Header("References"), SerializeField]
    private FirewallBrick _brickPrefab;

    [SerializeField]
    private FirewallBrick _halfBrickPrefab;

    /// <summary>
    /// Bricks of the generator.
    /// </summary>
    private HashSet<FirewallBrick> _bricks = new HashSet<FirewallBrick>();

    [Header("SFX"), SerializeField]
    private PlaySoundMonoCommand _wallCreatedSFX;

    public UnityEvent onGenerate;

    public UnityEvent<FirewallGenerator> onAllBricksDestroyed;

    /// <summary>
    /// If generator is generating wall right now.
    /// </summary>
    public bool isCreating { get; private set; }

    protected float _currentInstantiateXPos = 0f;
    private int _totalBricks;
    private int _bricksDestroyed;
    
    /// <summary>
    /// Executes wall creation.
    /// </summary>
    [ContextMenu("Create brick wall")]
    public void CreateBrickWall()
    {
        isCreating = true;

        _bricksDestroyed = 0;
        _totalBricks = 0;

        _currentInstantiateXPos = 0f;
        for (int y = 0; y < _rectSize.y; y++)
        {
            _currentInstantiateXPos = -_rectSize.x * 0.25f;
            // Even rows get one extra slot, with half bricks at both ends, which staggers the
            // rows.
            for (int x = 0; x < _rectSize.x + (y % 2f != 0 ? 0 : 1); x++)
            {
                CreateBrick(x, y);
            }
        }

        _wallCreatedSFX.PlaySound();

        isCreating = false;

        onGenerate.Invoke();
    }

    /// <summary>
    /// Destroys wall.
    /// </summary>
    public void DestroyBrickWall()
    {
        foreach (var brick in _bricks)
            brick.AnimatedDestroy();

        _bricks.Clear();
    }

    /// <summary>
    /// Signed distance function, which describes shape of the wall.
    /// </summary>
    protected virtual bool ShapeSDF(Vector2 position)
    {
        return true;
    }

    private void CreateBrick(int indexX, int indexY)
    {
        FirewallBrick prefab;
        float moveAmount;

        // With x size 4, an odd row places full bricks at -1, -0.5, 0 and 0.5; an even row places
        // a half brick at -1.125, full bricks at -0.75, -0.25 and 0.25, and a half brick at 0.625.
        if (indexY % 2f == 0 && ((indexX == 0) || (indexX == _rectSize.x)))
        {
            prefab = _halfBrickPrefab;
            moveAmount = 0.5f * 0.75f;
            _currentInstantiateXPos -= 0.25f * 0.5f;
        }
        else
        {
            prefab = _brickPrefab;
            moveAmount = 0.5f;
        }

        // Rows are 0.25 apart and centred vertically on the generator.
        Vector2 desiredPosition = new Vector2(_currentInstantiateXPos, (-_rectSize.y * 0.5f * 0.25f) + (indexY * 0.25f));
        var realPosition = desiredPosition + (Vector2)transform.localPosition;

        // The base shape accepts every cell; rejected cells still advance the x position.
        if (ShapeSDF(realPosition))
        {
            var brick = Instantiate(prefab, transform);
            brick.transform.localPosition = desiredPosition;
            brick.Initialize();
            brick.onDestroyed.AddListener(() => {
                _bricksDestroyed++;
                _bricks.Remove(brick);

                // Counters reset after firing so the next wall counts from zero. DestroyBrickWall
                // uses AnimatedDestroy, which never invokes onDestroyed, so clearing a wall does
                // not count here.
                if (_bricksDestroyed == _totalBricks && !isCreating)
                {
                    onAllBricksDestroyed.Invoke(this);
                    _bricksDestroyed = 0;
                    _totalBricks = 0;
                }
            });

            _bricks.Add(brick);

            _totalBricks++;
        }

        _currentInstantiateXPos += moveAmount;
    }
}

/*
 * Runs a digging minigame on a block of tiles read from the tilemap, 8 rows high and as wide as
 * the screen. StartAttack raises the grid above the taskbar and creates one DiggingTile per cell.
 * The intro then places visible tiles one per frame while the file marker draws a line to each.
 * After that the tutorial dialogue and the boss's generic attack start, and a per-frame loop lets
 * the player dig tiles under the mouse. Energy tiles report each suborb arrival to a shared
 * counter, and reaching the required energy clears the terrain. ForceStop tears down the same
 * state from outside.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Yarn.Unity;
using DG.Tweening;
using Zenject;

/// <summary>
/// Minigame where the player digs through a terrain of tiles to free energy orbs. Once enough energy has reached its target, the terrain disappears.
/// </summary>

public class DiggingGame : MonoBehaviour
{
    /// <summary>
    /// The grid is shifted up when an attack starts; the tilemap supplies the 8-row layout whose
    /// tile names encode each cell's type.
    /// </summary>
    public Grid grid;
    public Tilemap tilemap;
    [SerializeField] private DesktopBossFirstPhase _firstPhase;
    [SerializeField] private DiggingTile _tilePrefab;
    [SerializeField] private Sprite[] _tileSprites;
    /// <summary>
    /// _highlighter follows the hovered diggable tile, while _diggingHighlighter flashes at half
    /// alpha on each dig and fades out.
    /// </summary>
    [SerializeField] private SpriteRenderer _highlighter, _diggingHighlighter;
    [SerializeField] private EnergyOrb _energyOrbPrefab;
    /// <summary>
    /// energyRequired sets how many suborb arrivals end the game; the same data drives the boss's
    /// generic attack.
    /// </summary>
    [SerializeField] private DesktopBossFirstPhase.AttackData _attackData;

    [Header("SFX")]
    [SerializeField] private PlaySoundMonoCommand _tileCreatedSFX;
    /// <summary>
    /// One entry is picked at random for each dig of a matching tile type, so each array needs at
    /// least one sound.
    /// </summary>
    [SerializeField] private PlaySoundMonoCommand[] _dirtDigSFX;
    [SerializeField] private PlaySoundMonoCommand[] _stoneDigSFX;
    [SerializeField] private PlaySoundMonoCommand[] _energyDigSFX;
    [SerializeField] private PlaySoundMonoCommand _tileDestroyedSFX;
    [SerializeField] private PlaySoundMonoCommand _energyReachedTargetSFX;
    [SerializeField] private PlaySoundMonoCommand _terrainDisappear;

    public UnityEvent onDiggingGameStart;
    public UnityEvent onDiggingGameComplete;

    [Inject] DialogueRunner _dialogueRunner;
    [Inject] DiContainer _diContainer;
    [Inject] VirtualDesktopManager _virtualDesktopManager;

    private TileBase[] _tiles;
    private DiggingTile[] _diggingTiles;
    /// <summary>
    /// Edges are in block units, centred on zero: half the block count to each side.
    /// </summary>
    private int _horizontalBlocks, _leftEdge, _rightEdge;
    /// <summary>
    /// Raycast buffer, so at most 32 colliders under the cursor are examined per frame.
    /// </summary>
    private RaycastHit2D[] _hits;
    /// <summary>
    /// Counts suborb-arrival events from all energy tiles; compared against
    /// _attackData.energyRequired.
    /// </summary>
    private int _energyCollected;

    /// <summary>
    /// Seconds since the last dig; holding the button digs again only once this reaches 0.3.
    /// </summary>
    private float _timeSinceLastDig;

    /// <summary>
    /// Kept so ForceStop can clean up the marker handed to the intro.
    /// </summary>
    private FileMarker _fileMarker;


    private void Awake()
    {
        // For example, a 1920-pixel-wide screen gives 60 blocks, so _leftEdge is -30 and
        // _rightEdge is 30.
        _horizontalBlocks = (int)(Screen.width / 32f); // each block corresponds to 32 pixels of screen width. halving it gives the edges.
        _leftEdge = (int)(-_horizontalBlocks * 0.5f);
        _rightEdge = (int)(_horizontalBlocks * 0.5f);

        // GetTilesBlock returns cells x-first, so cell (x, y) sits at index y * _horizontalBlocks
        // + x, the same formula DiggingTile uses for neighbours.
        _tiles = tilemap.GetTilesBlock(new BoundsInt(_leftEdge, -12, 0, _horizontalBlocks, 8, 1));
        // Parallel to _tiles: the same index refers to the same cell in both arrays.
        _diggingTiles = new DiggingTile[_tiles.Length];
    }

    private void InstantiateTiles()
    {
        // A tile is created for every cell, including empty ones, so array indices stay aligned
        // with the grid.
        for (int i = 0; i < _diggingTiles.Length; i++)
        {
            DiggingTile digTilePrefab = Instantiate(_tilePrefab);
            _diggingTiles[i] = digTilePrefab;

            digTilePrefab.onSuborbsReachedTarget.AddListener(() =>
            {
                _energyCollected++;
                _energyReachedTargetSFX.PlaySound();

                // Uses ==, so the clearing block runs once, on the exact arrival that hits the
                // target; later arrivals only play the sound.
                if (_energyCollected == _attackData.energyRequired)
                {
                    foreach (DiggingTile tile in _diggingTiles)
                        tile.SelfDestruct();

                    _terrainDisappear.PlaySound();
                    _firstPhase.InvokeSubEnergyReached();
                    _firstPhase.StopGenericAttack();
                    onDiggingGameComplete.Invoke();
                }
            });
        }
    }

    public void StartAttack(FileMarker fileMarker)
    {
        StartCoroutine(_StartAttack(fileMarker));
    }

    private IEnumerator _StartAttack(FileMarker fileMarker)
    {
        onDiggingGameStart.Invoke();

        // A fresh buffer and counter for each run, so a repeated attack starts from zero energy.
        _hits = new RaycastHit2D[32];
        _energyCollected = 0;

        // raise the grid above the taskbar.
        grid.transform.position = new Vector3(0, grid.transform.position.y + _virtualDesktopManager.taskbarWorldSize, 0);

        // Must come before the intro, which positions and initializes the tiles by index.
        InstantiateTiles();
        // Digging only becomes possible after every tile has been spawned.
        yield return _AttackIntro(fileMarker);
        _dialogueRunner.StartDialogue("DiggingGameTutorial");
        _firstPhase.RunGenericAttackFromData(_attackData);

        while (true)
        {
            _timeSinceLastDig += Time.deltaTime; // if clicking too fast, don't dig.

            // A ray with zero direction returns the colliders lying under the cursor's world
            // point.
            int hitsCount = Physics2D.RaycastNonAlloc(Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue()), Vector2.zero, _hits);
            DiggingTile tile = null;
            bool anyDiggableTile = false;
            for (int i = 0; i < hitsCount; i++)
            {
                tile = _hits[i].collider.GetComponent<DiggingTile>();
                // The whole array is passed so the tile can test whether a neighbour is already
                // hollow.
                if (tile != null && tile.IsDiggable(ref _diggingTiles))
                {
                    _highlighter.transform.position = tile.transform.position - new Vector3(0, 0, 1);
                    anyDiggableTile = true;

                    // Without the button held, the tile is only highlighted.
                    if (!Mouse.current.leftButton.isPressed)
                        break;

                    // A fresh click digs at once; holding the button repeats a dig every 0.3
                    // seconds.
                    if (Mouse.current.leftButton.wasPressedThisFrame || _timeSinceLastDig >= 0.3f)
                    {
                        tile.Dig();
                        _timeSinceLastDig = 0f;

                        switch (tile.tileType) // tileType 0, 1 = dirt, 2 = stone, 3 = energy
                        {
                            case 0:
                            case 1: PlayRandomDiggingSFX(_dirtDigSFX); break;
                            case 2: PlayRandomDiggingSFX(_stoneDigSFX); break;
                            case 3: PlayRandomDiggingSFX(_energyDigSFX); break;
                        }

                        if (tile.digsLeft == 0) // destroyed tile
                        {
                            _tileDestroyedSFX.PlaySound();
                        }

                        _diggingHighlighter.gameObject.SetActive(true);
                        _diggingHighlighter.transform.position = tile.transform.position - new Vector3(0, 0, 1);
                        _diggingHighlighter.color = new Color(1, 1, 1, 0.5f);

                        // Kills the previous fade by its id, the highlighter itself, so a new dig
                        // restarts the fade from half alpha.
                        DOTween.Kill(_diggingHighlighter); // stop in case already fading
                        _diggingHighlighter.DOFade(0, 0.3f).SetLink(_diggingHighlighter.gameObject).SetId(_diggingHighlighter);
                        break;
                    }
                }
            }

            // The highlighter is hidden whenever no diggable tile was found under the cursor this
            // frame.
            _highlighter.gameObject.SetActive(anyDiggableTile);

            yield return null;
        }
    }

    private void PlayRandomDiggingSFX(PlaySoundMonoCommand[] sfxCollection)
    {
        sfxCollection[Random.Range(0, sfxCollection.Length)].PlaySound();
    }

    public void ForceStop()
    {
        // Ends both the intro and the digging loop, since both run inside the _StartAttack
        // coroutine.
        StopAllCoroutines();

        foreach (DiggingTile tile in _diggingTiles)
            tile.SelfDestruct();

        _firstPhase.StopGenericAttack();

        if (_fileMarker != null)
        {
            _fileMarker.lineRenderer.gameObject.SetActive(false);
            _fileMarker.SelfDestruct();
        }
    }

    private IEnumerator _AttackIntro(FileMarker fileMarker)
    {
        // Matches the 8 rows read in Awake.
        int height = 8;
        _fileMarker = fileMarker;
        fileMarker.lineRenderer.gameObject.SetActive(true);
        CameraController cameraController = Camera.main.GetComponent<CameraController>();

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < _horizontalBlocks; x++)
            {
                float xPos, yPos;
                int index = y * _horizontalBlocks + x;
                // Empty cells produce no tile and no frame delay.
                if (_tiles[index] == null) continue;
                // Cells are half a world unit wide; with _leftEdge -30, x = 0 gives -15 + 0.25 =
                // -14.75, the centre of the first cell.
                xPos = _leftEdge * 0.5f + (x * 0.5f) + 0.25f;
                yPos = _virtualDesktopManager.pointAboveBottomCollider + 0.25f + (y * 0.5f);

                Vector3 tilePosition = new Vector3(xPos, yPos, 0);

                // Off-screen cells are skipped, so their tiles are never positioned or
                // initialized.
                if (!cameraController.IsWorldPositionWithinCameraFrustum(tilePosition)) continue;

                DiggingTile tile = _diggingTiles[index];
                tile.transform.position = tilePosition;
                tile.gameObject.SetActive(true);

                TileBase tileBase = _tiles[index];

                // The type is the last character of the tile asset's name, read as a digit; it
                // then indexes _tileSprites and the tile's particle array.
                int tileType = (int)char.GetNumericValue(tileBase.name[tileBase.name.Length - 1]);
                // Energy orbs are created through the container so their injected fields, such as
                // the player, are filled in.
                tile.Initialzie(
                    tileType,
                    _tileSprites[tileType],
                    new Vector2Int(x, y),
                    _horizontalBlocks,
                    tileType == 3 ? _diContainer.InstantiatePrefabForComponent<EnergyOrb>(_energyOrbPrefab) : null
                    );

                // randomly rotate tile sprites, except tile type 0 and energy
                switch (tileType)
                {
                    case 0:
                        break;
                    case 3:
                        break;
                    default:
                        // Each branch flips a new coin, giving 0° with chance 1/2, 90° with 1/4,
                        // 180° with 1/8, 270° with 1/16, and 1/16 for leaving the rotation
                        // unchanged.
                        if (Random.Range(0, 2) > 0)
                        {
                            tile.transform.eulerAngles = new Vector3(0, 0, 0);
                        }
                        else if (Random.Range(0, 2) > 0)
                        {
                            tile.transform.eulerAngles = new Vector3(0, 0, 90);
                        }
                        else if (Random.Range(0, 2) > 0)
                        {
                            tile.transform.eulerAngles = new Vector3(0, 0, 180);
                        }
                        else if (Random.Range(0, 2) > 0)
                        {
                            tile.transform.eulerAngles = new Vector3(0, 0, 270);
                        }
                        break;
                }

                // Tiles pop in from zero scale with an elastic ease over one second.
                tile.transform.localScale = Vector3.zero;
                tile.transform.DOScale(Vector3.one, 1f).SetEase(Ease.OutElastic).SetLink(tile.gameObject);

                fileMarker.SetLinePos(tile.transform.position);
                // The glitch ball shrinks as spawning advances: index 0 gives 1.25, and the last
                // of 480 tiles gives about 0.50.
                float size = 0.25f + (1 - (float)index / _diggingTiles.Length * 0.75f);
                fileMarker.SetGlitchBallSize(new Vector3(size, size, size));

                _tileCreatedSFX.PlaySound();

                // One frame per placed tile, so the intro lasts as many frames as there are
                // visible tiles.
                yield return null; // a delay between each tile spawn.
            }
        }

        // Once all tiles are placed, the marker's line is hidden and the marker removes itself.
        fileMarker.lineRenderer.gameObject.SetActive(false);
        fileMarker.SelfDestruct();
    }
}

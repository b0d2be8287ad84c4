/*
 * Tracks desktop damage as a grid of per-cell hit counts, with one cell per world unit centred on
 * the camera. CreateNewMatrix must run first, because it builds the grid, the list of unbroken
 * cells and the random source. Hammer hits go through DestroyPoint and Lumi's hits through
 * DestroyMultipleRandomPoints. A cell cracks first and breaks once its count reaches
 * hitsUntilPointBreaks. Each counted break raises the subphase tally checked by
 * hasReachedNextGoal. Spawned cracks and pieces stay queued until one of the clear methods removes
 * them.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

public class DesktopBreakManager : MonoBehaviour
{
    [SerializeField] private SpriteRenderer[] _crackPrefabs;
    [SerializeField] private SpriteMask[] _breakMaskPrefabs;
    [SerializeField] private GameObject _breakParticleSystemPrefab;
    
    [Header("SFX")]
    [SerializeField] private PlaySoundMonoCommand[] _crackSFXs;
    [SerializeField] private PlaySoundMonoCommand[] _breakSFXs;
    
    public float pointsPerUnityUnit;
    public byte hitsUntilPointBreaks = 2;
    public int pointsToBreakDuringThisSubphase;
    public UnityEvent<Vector2> onPointHit;
    public UnityEvent<Vector2> onPointBreak;
    
    /// <summary>
    /// Hit count per cell, indexed [column, row].
    /// </summary>
    private byte[,] _matrix;
    /// <summary>
    /// Cells not yet broken, which are the pool for random breaks and for the final shatter
    /// particles.
    /// </summary>
    private List<Vector2Int> _nonBrokenPointsList;
    
    private int _verticalSize;
    private int _horizontalSize;

    private Queue<GameObject> _cracks = new Queue<GameObject>();
    private Queue<GameObject> _shatteredPieces = new Queue<GameObject>();

    private System.Random random;

    private int _amountOfAttacks;
    
    public bool hasReachedNextGoal => pointsBrokenDuringThisSubphase >= pointsToBreakDuringThisSubphase;
    public int pointsBrokenDuringThisSubphase { get; private set; }

    /// <summary>
    /// Sizes the grid from the camera view. For example, orthographic size 5 on a 1920 by 1080
    /// screen gives 10 rows and (int)(10 * 1.777) = 17 columns, so 170 cells are listed as
    /// unbroken.
    /// </summary>
    public void CreateNewMatrix(int amountOfAttacks)
    {
        _amountOfAttacks = amountOfAttacks;
        _nonBrokenPointsList = new List<Vector2Int>();
        random = new System.Random();
        
        _verticalSize = (int)(Camera.main.orthographicSize * 2);
        _horizontalSize = (int)(_verticalSize * ((float)Screen.width / Screen.height));
        _matrix = new byte[_horizontalSize, _verticalSize];

        for (int i = 0; i < _verticalSize; i++)
        {
            for (int j = 0; j < _horizontalSize; j++)
            {
                _nonBrokenPointsList.Add(new Vector2Int(j, i));
            }
        }
    }

    public void StartBreakSubphase()
    {
        pointsBrokenDuringThisSubphase = 0;
    }

    /// <summary>
    /// Maps a screen position to a cell. x gets the offset and both axes are truncated toward zero,
    /// then shifted by half the grid size. For example, world x 2.7 becomes 1.2, then 1, then 1 + 8
    /// = 9 on a 17-column grid. Positions outside the grid are ignored.
    /// </summary>
    public void DestroyPoint(Vector2 screenPosition)
    {
        var pos = Camera.main.ScreenToWorldPoint(screenPosition) + new Vector3(-1.5f, 0, 0); // hardcoded offset 
        pos.z = -.5f;
        var indexPos = new Vector2Int((int) pos.x, (int) pos.y);
        indexPos.x += (int) (_horizontalSize * .5f);
        indexPos.y += (int) (_verticalSize * .5f);

        if (indexPos.x < 0 || indexPos.x >= _matrix.GetLength(0) || 
            indexPos.y < 0 || indexPos.y >= _matrix.GetLength(1))
            return;
        
        // With the default of 2 hits, the first hit cracks the cell, the second breaks it and
        // counts it, and later hits only spawn an uncounted piece.
        if (_matrix[indexPos.x, indexPos.y] < hitsUntilPointBreaks)
        {
            if (_matrix[indexPos.x, indexPos.y] <= hitsUntilPointBreaks)
            {
                _matrix[indexPos.x, indexPos.y]++;
                if (_matrix[indexPos.x, indexPos.y] < hitsUntilPointBreaks)
                {
                    SpawnCrack(pos);
                    onPointHit.Invoke(pos);
                }
                else
                {
                    SpawnBrokenPiece(pos, indexPos);
                    onPointBreak.Invoke(pos);
                }
            }
        }
        else
        {
            SpawnBrokenPiece(pos, indexPos, false);
        }
    }

    /// <summary>
    /// Breaks 20 percent of the goal per call. For example, a goal of 50 breaks 10 random cells,
    /// stopping early once the goal is met or no unbroken cells remain. Setting the count to the
    /// break threshold makes later hammer hits there uncounted.
    /// </summary>
    public void DestroyMultipleRandomPoints()
    {
        var randomToGoalRatio = .2f; // how many random points we destroy from the amount of points to break

        var amountToBreak = (int)(pointsToBreakDuringThisSubphase * randomToGoalRatio);
        for (int i = 0; i < amountToBreak; i++)
        {
            var randomIndex = random.Next(_nonBrokenPointsList.Count);
            var indexPos = _nonBrokenPointsList[randomIndex];
            _matrix[indexPos.x, indexPos.y] = hitsUntilPointBreaks;
            var pos = GetWorldPosFromIndexPos(indexPos);

            SpawnCrack(pos);
            SpawnBrokenPiece(pos, indexPos, true);

            if (hasReachedNextGoal || _nonBrokenPointsList.Count == 0)
                break;
        }
    }
    
    /// <summary>
    /// Sends particles from every second unbroken cell, so 100 remaining cells give 50 bursts. It
    /// then removes all spawned damage at once.
    /// </summary>
    public void DestroyEntireDesktop()
    {
        for (int i = 0; i < _nonBrokenPointsList.Count; i++)
        {
            if (i % 2 == 0)
                SpawnBreakParticles(GetWorldPosFromIndexPos(_nonBrokenPointsList[i]));
        }
        
        ClearExistingScreenDamage();
    }

    public void ClearExistingScreenDamage()
    {
        while (_cracks.Count > 0)
            Destroy(_cracks.Dequeue());

        while (_shatteredPieces.Count > 0)
            Destroy(_shatteredPieces.Dequeue());
    }
    
    /// <summary>
    /// Shrinks each crack and piece to nothing over a random 3 to 4 seconds and then destroys it.
    /// The queues empty immediately, so a later clear will not touch these objects.
    /// </summary>
    public void ClearExistingScreenDamageAnimated()
    {
        while (_cracks.Count > 0)
        {
            var crack = _cracks.Dequeue();
            crack.transform.DOScale(Vector2.zero, Random.Range(3f, 4f)).SetEase(Ease.InSine).SetLink(crack).OnComplete(() => Destroy(crack));
        }

        while (_shatteredPieces.Count > 0)
        {
            var shatteredPiece = _shatteredPieces.Dequeue();
            shatteredPiece.transform.DOScale(Vector2.zero, Random.Range(3f, 4f)).SetEase(Ease.InSine).SetLink(shatteredPiece).OnComplete(() => Destroy(shatteredPiece));
        }
    }

    void SpawnCrack(Vector3 worldPos)
    {
        PlayRandomSound(_crackSFXs);
        var crack = Instantiate(_crackPrefabs[Random.Range(0, _crackPrefabs.Length)]);
        crack.transform.position = worldPos;
        crack.transform.eulerAngles = new Vector3(0, 0, Random.Range(0, 360));
        
        _cracks.Enqueue(crack.gameObject);
    }

    /// <summary>
    /// Only counted breaks remove the cell from the unbroken list and raise the subphase tally.
    /// </summary>
    void SpawnBrokenPiece(Vector3 worldPos, Vector2Int indexPos, bool increaseCount = true)
    {
        var brokenPiece = Instantiate(_breakMaskPrefabs[Random.Range(0, _breakMaskPrefabs.Length)]);
        brokenPiece.transform.position = worldPos;
        brokenPiece.transform.eulerAngles = new Vector3(0, 0, Random.Range(0, 360));

        _shatteredPieces.Enqueue(brokenPiece.gameObject);
        
        SpawnBreakParticles(brokenPiece.transform.position);

        if (increaseCount)
        {
            _nonBrokenPointsList.Remove(indexPos);
            pointsBrokenDuringThisSubphase++;
        }   
    }

    void SpawnBreakParticles(Vector3 pos)
    {
        PlayRandomSound(_breakSFXs);
        Instantiate(_breakParticleSystemPrefab).transform.position = pos + new Vector3(0, 0, -.1f); // hardcoded offset to prevent clipping
    }

    /// <summary>
    /// Inverse of the index shift in DestroyPoint, without its x offset. Column 9 on a 17-column
    /// grid gives world x 1.
    /// </summary>
    Vector3 GetWorldPosFromIndexPos(Vector2Int indexPos)
    {
        var pos = new Vector3(indexPos.x, indexPos.y, -.5f);
        pos.x -= (int) (_horizontalSize * .5f);
        pos.y -= (int) (_verticalSize * .5f);
        return pos;
    }

    void PlayRandomSound(PlaySoundMonoCommand[] collection)
    {
        collection[Random.Range(0, collection.Length)].PlaySound();
    }
}

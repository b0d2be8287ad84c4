/*
 * Sweeps one or two Instantiator spawners across the screen between their starting x positions,
 * spawning spawnAmount objects evenly over movementTime while each spawner moves. Starting
 * positions are captured in Awake, so each start puts the spawner back before tweening it toward
 * the other spawner's starting x.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

public class LaifuBoss_WrongAnswerPhase : MonoBehaviour
{
    [SerializeField] private Instantiator _leftToRight;
    [SerializeField] private Instantiator _rightToLeft;
    public float movementTime = 3f;
    public int spawnAmount = 6;

    private Vector2 _leftToRightInitialPos;
    private Vector2 _rightToLeftInitialPos;
    
    private Tween _ltrTween;
    private Tween _rtlTween;
    
    private void Awake()
    {
        _leftToRightInitialPos = _leftToRight.transform.position;
        _rightToLeftInitialPos = _rightToLeft.transform.position;
    }

    public void StartLeftToRight()
    {
        StartSpawner(ref _ltrTween, _leftToRight, _leftToRightInitialPos, _rightToLeftInitialPos.x, 0);
    }
    public void StartRightToLeft()
    {
        StartSpawner(ref _rtlTween, _rightToLeft, _rightToLeftInitialPos, _leftToRightInitialPos.x, 0.1f);
    }

    private void StartSpawner(ref Tween tween, Instantiator spawner, Vector2 startPos, float targetPos, float delay)
    {
        // The spawner's x and y are restored while it keeps its own z.
        spawner.transform.position = new Vector3(startPos.x, startPos.y, spawner.transform.position.z);
        
        tween = spawner.transform.DOMoveX(targetPos, movementTime).SetLink(spawner.gameObject);
        StartCoroutine(SpawnLoop(spawner, delay));
    }

    public void StartBothSides()
    {
        StartSpawner(ref _ltrTween, _leftToRight, _leftToRightInitialPos, _rightToLeftInitialPos.x, 0);
        StartSpawner(ref _rtlTween, _rightToLeft, _rightToLeftInitialPos, _leftToRightInitialPos.x, 0.2f);
    }
    
    private IEnumerator SpawnLoop(Instantiator spawner, float delay)
    {
        // Spawns are spread evenly over the move. With 3 s and 6 spawns there is one every 0.5 s,
        // and the first comes right after the start delay.
        var wait = new WaitForSeconds(movementTime/spawnAmount);
        yield return new WaitForSeconds(delay);
        
        for (int i = 0; i < spawnAmount; i++)
        {
            spawner.InstantiateObject();
            
            yield return wait;
        }
    }

    public void StopPhase()
    {
        // This stops every running spawn loop in this component and kills each movement tween that
        // exists.
        StopAllCoroutines();
        _ltrTween?.Kill();
        _rtlTween?.Kill();
    }
}

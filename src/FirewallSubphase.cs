/*
 * Runs one firewall round built from the `FirewallGenerator` children. `RunPhase` gathers the
 * generators, listens for each one's completion, builds their brick walls and raises
 * `onPhaseStart`. Each completion is counted, and when the count reaches the generator count,
 * `WinPhase` raises `onStop` and then `onAllBricksDestroyed`. `StopPhase` ends the round early and
 * tears the walls down; it relies on `_generators` having been filled by `RunPhase`. Helper
 * methods fade the cursor hitters and decorations in or out.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class FirewallSubphase : MonoBehaviour
{
    public UnityEvent onPhaseStart;
    public UnityEvent onAllBricksDestroyed;
    public UnityEvent onStop;
    
    private FirewallGenerator[] _generators;
    private int _wallsDestroyed;

    [SerializeField]
    private SpriteRenderer[] _decorationSpriteRenderers;

    public void RunPhase()
    {
        _generators = GetComponentsInChildren<FirewallGenerator>();
        // Reset here so a repeated run counts from zero.
        _wallsDestroyed = 0;
        foreach (var generator in _generators)
        {
            generator.onAllBricksDestroyed.AddListener(OnAllBricksDestroyed);
            generator.CreateBrickWall();
        }
        
        onPhaseStart.Invoke();
    }

    private void OnAllBricksDestroyed(FirewallGenerator generator)
    {
        _wallsDestroyed++;
        // Unsubscribing means a generator that fires again adds nothing, and a later `RunPhase`
        // does not attach a second listener. With three generators, the third completion wins the
        // phase.
        generator.onAllBricksDestroyed.RemoveListener(OnAllBricksDestroyed);

        // With no generators this never matches, so the phase can then only be won through the
        // context menu.
        if (_wallsDestroyed == _generators.Length)
        {
            WinPhase();
        }
    }

    [ContextMenu("Force win phase")]
    private void WinPhase()
    {
        onStop.Invoke();
        onAllBricksDestroyed.Invoke();
    }
    
    public void StopPhase()
    {
        onStop.Invoke();
        
        foreach (var generator in _generators)
        {
            generator.onAllBricksDestroyed.RemoveListener(OnAllBricksDestroyed);
            generator.DestroyBrickWall();
        }
    }

    public void FadeShowPlayerHitters()
    {
        // Passing true includes inactive hitters, so hidden ones can be faded in.
        foreach (var cursor in GetComponentsInChildren<CursorHitter>(true))
        {
            cursor.FadeShow();
        }

        foreach (var spriteRenderer in _decorationSpriteRenderers)
        {
            spriteRenderer.DOFade(1, 0.5f).SetLink(spriteRenderer.gameObject);
        }
    }
    
    public void FadeHidePlayerHitters()
    {
        foreach (var cursor in GetComponentsInChildren<CursorHitter>(true))
        {
            cursor.FadeHide();
        }

        foreach (var spriteRenderer in _decorationSpriteRenderers)
        {
            spriteRenderer.DOFade(0, 0.5f).SetLink(spriteRenderer.gameObject);
        }
    }

    public void ResetRotator(Transform rotator)
    {
        // Sets the rotator's z angle back to 45 degrees.
        rotator.transform.localEulerAngles = new Vector3(0, 0, 45);
    }
}

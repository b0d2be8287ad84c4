/*
 * Runs a timed parry window and its cooldown as a coroutine. Parry opens a window of 20 frames.
 * GetHit counts hits, pauses time for 0.2 seconds and raises onParryHit. When the window ends,
 * canParry comes back at once if anything was hit, or after 30 more frames if nothing was.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class Parrier : MonoBehaviour
{
    public UnityEvent onParryStart;
    public UnityEvent onParryEnd;
    public UnityEvent onParryHit;

    [Inject] private TimeManager _timeManager;

    public bool isParrying { get; private set; }
    public int hitsDuringParry { get; private set; }
    public bool canParry { get; private set; } = true;

    private WaitForEndOfFrame waitForFrame = new WaitForEndOfFrame();

    /// <summary>
    /// Does not check canParry, so gating on it is left to the caller.
    /// </summary>
    public void Parry()
    {
        StartCoroutine(_Parry());
    }

    private IEnumerator _Parry()
    {
        isParrying = true;
        canParry = false;
        hitsDuringParry = 0;
        onParryStart.Invoke();

        for (int i = 0; i < 20; i++)
        {
            yield return waitForFrame;
        }

        isParrying = false;
        onParryEnd.Invoke();
        yield return _ResetCanParry();
    }

    private IEnumerator _ResetCanParry()
    {
        if (hitsDuringParry == 0)
        {
            for (int i = 0; i < 30; i++)
            {
                yield return waitForFrame;
            }
        }
        canParry = true;
    }

    public void GetHit()
    {
        hitsDuringParry++;
        _timeManager.PauseTimeForDuration(0.2f, null);
        onParryHit.Invoke();
    }
}

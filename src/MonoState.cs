using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A state of a boss AI. Started, it raises onStart. A state with child states (the MonoStates on
/// its direct children, in order) runs them one after another from currentSequenceStartingPoint
/// and, when loop is set, starts over from there; a state without children lasts duration seconds.
/// Setting currentSequenceStartingPoint while the state runs switches to that child at once.
/// onStop is raised when the state stops or completes.
/// </summary>
public class MonoState : MonoBehaviour
{
    public float duration;
    public bool loop = true;
    public UnityEvent onStart;
    public UnityEvent onStop;

    [SerializeField] private MonoState _currentSequenceStartingPoint;

    private Coroutine _routine;
    private MonoState _runningChild;

    public bool isRunning { get; private set; }

    /// <summary>
    /// The child state the sequence starts from; the first child unless set.
    /// </summary>
    public MonoState currentSequenceStartingPoint
    {
        get
        {
            if (_currentSequenceStartingPoint != null)
            {
                return _currentSequenceStartingPoint;
            }

            List<MonoState> sequence = GetSequence();
            return sequence.Count > 0 ? sequence[0] : null;
        }
        set
        {
            _currentSequenceStartingPoint = value;
            if (isRunning && value != _runningChild)
            {
                StopSequence();
                _routine = StartCoroutine(RunSequence());
            }
        }
    }

    /// <summary>
    /// Starts the state, from the beginning if it is already running.
    /// </summary>
    public void StartCommand()
    {
        StopCommand();
        isRunning = true;
        onStart.Invoke();
        _routine = StartCoroutine(RunSequence());
    }

    public void StopCommand()
    {
        if (!isRunning)
        {
            return;
        }

        StopSequence();
        isRunning = false;
        onStop.Invoke();
    }

    // Unity ends the coroutines of a disabled object; the state ends with them.
    private void OnDisable()
    {
        StopCommand();
    }

    private IEnumerator RunSequence()
    {
        List<MonoState> sequence = GetSequence();
        if (sequence.Count == 0)
        {
            yield return new WaitForSeconds(duration);
        }
        else
        {
            do
            {
                for (int i = Mathf.Max(0, sequence.IndexOf(currentSequenceStartingPoint)); i < sequence.Count; i++)
                {
                    _runningChild = sequence[i];
                    _runningChild.StartCommand();
                    // A child's start can stop this state (its onStart may switch the sequence): this run ends there.
                    if (_runningChild != sequence[i])
                    {
                        yield break;
                    }
                    while (_runningChild.isRunning)
                    {
                        yield return null;
                    }
                }

                _runningChild = null;
            }
            while (loop);
        }

        _routine = null;
        isRunning = false;
        onStop.Invoke();
    }

    private void StopSequence()
    {
        if (_routine != null)
        {
            StopCoroutine(_routine);
            _routine = null;
        }

        if (_runningChild != null)
        {
            _runningChild.StopCommand();
            _runningChild = null;
        }
    }

    private List<MonoState> GetSequence()
    {
        var sequence = new List<MonoState>();
        foreach (Transform child in transform)
        {
            MonoState state = child.GetComponent<MonoState>();
            if (state != null)
            {
                sequence.Add(state);
            }
        }

        return sequence;
    }
}

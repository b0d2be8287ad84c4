/*
 * Reads the injected difficulty level and fires the one UnityEvent that matches it, so scene
 * objects can react differently per difficulty.
 */
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class DifficultyEventRelay : MonoBehaviour
{
    public UnityEvent onEasyMode;
    public UnityEvent onNormalMode;
    public UnityEvent onHardMode;

    #region INJECT

    [Inject] private DifficultyService difficultyService;

    #endregion

    public void RelayEvent()
    {
        // Each of the three enum values maps to exactly one event; no event fires for any other
        // value.
        switch (difficultyService.diffucultyLevel)
        {
            case DifficultyService.DifficultyLevel.easy:
                onEasyMode.Invoke();
                break;

            case DifficultyService.DifficultyLevel.normal:
                onNormalMode.Invoke();
                break;

            case DifficultyService.DifficultyLevel.hard:
                onHardMode.Invoke();
                break;
        }
    }
}

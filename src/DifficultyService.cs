/*
 * Holds the current difficulty, starting at normal. Each setter changes it and fires
 * onDifficultyChanged.
 */
using UnityEngine;
using UnityEngine.Events;

public class DifficultyService : MonoBehaviour
{
    public enum DifficultyLevel
    {
        easy,
        normal,
        hard
    }

    public UnityEvent onDifficultyChanged;

    public DifficultyLevel diffucultyLevel { get; private set; } = DifficultyLevel.normal;

    public void SetDifficultyToEasy()
    {
        diffucultyLevel = DifficultyLevel.easy;
        // The event fires even when the level was already easy.
        onDifficultyChanged.Invoke();
    }

    public void SetDifficultyToNormal()
    {
        diffucultyLevel = DifficultyLevel.normal;
        onDifficultyChanged.Invoke();
    }

    public void SetDifficultyToHard()
    {
        diffucultyLevel = DifficultyLevel.hard;
        onDifficultyChanged.Invoke();
    }
}

using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The way a character faces. onDirectionChanged lets its AnimationSystem refresh the animator and
/// the sprites' flip (AnimationSystem.RefreshAnimatorDirection).
/// </summary>
public class DirectionComponent : MonoBehaviour
{
    [SerializeField] private Vector2 _direction;

    public UnityEvent onDirectionChanged;

    public Vector2 direction
    {
        get => _direction;
        set
        {
            if (_direction == value)
            {
                return;
            }

            _direction = value;
            onDirectionChanged.Invoke();
        }
    }
}

/*
 * Each physics step, turns a DirectionComponent's direction toward a target by at most
 * degreesPerTick and copies the result onto objectToRotate's rotation. Start can set a default
 * direction and swap in the injected player as the target.
 */
using UnityEngine;
using Zenject;

public class RotateTowardsTarget : MonoBehaviour
{
    [System.Serializable]
    public class Data
    {
        public float degreesPerTick;
        public Transform objectToRotate;
        public Transform target;
        public bool usePlayerAsTarget;
        public bool setDefaultDirectionOnAwake;
        public Vector2 defaultDirection = Vector2.up;
    }

    [SerializeField] DirectionComponent _directionComponent;
    [Inject] PlayerInputController _player;
    [SerializeField] Data _data;

    public DirectionComponent directionComponent {
        get => _directionComponent;
        set => _directionComponent = value;
    }

    void Start()
    {
        if (_data.setDefaultDirectionOnAwake)
        {
            _directionComponent.direction = _data.defaultDirection;
        }

        if (_data.usePlayerAsTarget)
        {
            _data.target = _player.transform;
        }
    }

    void FixedUpdate()
    {
        Vector3 destination = _data.target.position - _data.objectToRotate.position;
        destination.z = 0;
        destination.Normalize();

        // This is the signed angle from the target direction to the current one, so rotating by
        // its negative moves the current direction toward the target.
        float angleToTarget = Vector2.SignedAngle(destination, _directionComponent.direction);
        float absAngleToTarget = Mathf.Abs(angleToTarget);

        if (absAngleToTarget > 0)
        {
            float angleSign = Mathf.Sign(angleToTarget);
            // The step is clamped to the remaining angle so it never overshoots: at 5 degrees per
            // tick, a 90° error turns 5° and a 3° error turns 3°.
            float rotatingAngle = -(absAngleToTarget > _data.degreesPerTick ? _data.degreesPerTick : absAngleToTarget) * angleSign;

            Vector2 newDirection = _directionComponent.direction.Rotate(rotatingAngle);
            ApplyDirection(newDirection);
        }
    }

    /// <summary>
    /// The value is used once per FixedUpdate step.
    /// </summary>
    public void SetRotationSpeed(float degreesPerFrame)
    {
        _data.degreesPerTick = degreesPerFrame;
    }

    public void ForceUpDirection()
    {
        // Sets the direction at once; the next physics step resumes turning toward the target from
        // there.
        ApplyDirection(Vector2.up);
    }

    public void ForceRightDirection()
    {
        ApplyDirection(Vector2.right);
    }

    public void ForceDownDirection()
    {
        ApplyDirection(Vector2.down);
    }

    public void ForceLeftDirection()
    {
        ApplyDirection(Vector2.left);
    }

    private void ApplyDirection(Vector2 direction)
    {
        _directionComponent.direction = direction;

        // The rotation is offset by 90°: up gives 180° and right gives 90°.
        float angle = 90.0f + Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        _data.objectToRotate.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
    }
}

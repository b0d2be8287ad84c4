/*
 * Each frame places _transformToMove on an ellipse with radii circleSize around this object,
 * pointing toward the target, and stores the angle from straight down.
 */
using UnityEngine;

public class CircleLookat : MonoBehaviour
{
    [SerializeField] private Transform _transformToMove;
    [SerializeField] private Transform _targetToFollow;

    public Vector2 circleSize;
    public float angleOffset;

    public Transform targetToFollow
    {
        get
        {
            return _targetToFollow;
        }
        set
        {
            _targetToFollow = value;
        }
    }

    public float lookAngle { get; private set; }

    void Update()
    {
        if(targetToFollow == null)
        {
            return;
        }

        Vector2 heading = ((targetToFollow.transform.position - transform.position) * 3).normalized;
        // A target directly to the right gives 90° plus angleOffset.
        lookAngle = Vector2.SignedAngle(Vector2.down, heading) + angleOffset;

        _transformToMove.localPosition = circleSize * heading.Rotate(angleOffset);
    }
}

/*
 * Drives a Rigidbody2D projectile and re-raises its 2D collision and trigger callbacks through
 * Action fields. It offers several launch modes: a straight shot with constant acceleration added
 * in FixedUpdate, a homing coroutine that turns the heading toward a target, a DOTween move to a
 * point, and a path driven by a caller-supplied function. _direction is shared state:
 * ShootInDirection sets it and the homing coroutine keeps turning it. Awake caches the rigidbody,
 * so the shot methods rely on Awake having run first.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Rigidbody2D))]
public class ProjectileObject : MonoBehaviour
{
    public Action<Collision2D> onCollisionEnter;
    public Action<Collision2D> onCollisionStay;
    public Action<Collision2D> onCollisionExit;
    public Action<Collider2D> onTriggerEnter;
    public Action<Collider2D> onTriggerStay;
    public Action<Collider2D> onTriggerExit;

    public UnityEvent onShot;

    public Vector2 velocity {
        get => _rigidbody.velocity;
        set => _rigidbody.velocity = value;
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        onCollisionEnter?.Invoke(collision);
    }

    private void OnCollisionStay2D(Collision2D collision)
    {
        onCollisionStay?.Invoke(collision);
    }

    private void OnCollisionExit2D(Collision2D collision)
    {
        onCollisionExit?.Invoke(collision);
    }

    private void OnTriggerEnter2D(Collider2D collider)
    {
        onTriggerEnter?.Invoke(collider);
    }

    private void OnTriggerStay2D(Collider2D collider)
    {
        onTriggerStay?.Invoke(collider);
    }

    private void OnTriggerExit2D(Collider2D collider)
    {
        onTriggerExit?.Invoke(collider);
    }

    /// <summary>
    /// The homing code reads this before rescaling the new heading, so the projectile turns while
    /// keeping its current speed.
    /// </summary>
    public float speed => _rigidbody.velocity.magnitude;


    protected IEnumerator _homingCoroutine;
    protected Vector2 _acceleration;
    protected Vector2 _direction;
    protected Rigidbody2D _rigidbody;

    private void Awake()
    {
        _rigidbody = GetComponent<Rigidbody2D>();
    }

    private void FixedUpdate()
    {
        // _acceleration is added on every physics step. It stays at zero unless a shot passed one,
        // and turning does not rotate it.
        _rigidbody.velocity = _rigidbody.velocity + _acceleration * Time.fixedDeltaTime;
    }


    public void ShootInDirection(Vector2 velocity, Vector2 acceleration = default)
    {
        _LookAtDirection(velocity);
        // Stores the launch heading so the homing coroutine turns from the real starting
        // direction.
        _direction = velocity.normalized;
        _rigidbody.velocity = velocity;
        _acceleration = acceleration;
    }

    public void ShootAtDirectionHoming(Transform objectToHomeAt, Vector2 velocity, Vector2 acceleration, float turnSpeed, float startHomingDelay = 0, float breakHoming = 0)
    {
        ShootInDirection(velocity, acceleration);
        // Kept in a field so BreakHoming can stop this particular coroutine.
        _homingCoroutine = _HomeToTarget(objectToHomeAt, turnSpeed, startHomingDelay, breakHoming);
        StartCoroutine(_homingCoroutine);
    }

    public void BreakHoming()
    {
        StopCoroutine(_homingCoroutine);
    }

    /// <summary>
    /// startHomingDelay postpones steering, and breakHoming, when positive, ends it once that many
    /// seconds have passed since the shot, delay included. A breakHoming of 0 keeps homing until
    /// the target becomes null.
    /// </summary>
    protected IEnumerator _HomeToTarget(Transform objectToHomeAt, float turnSpeed, float startHomingDelay, float breakHoming)
    {
        float timeSinceHomingStarted = 0;

        while (true)
        {
            if (timeSinceHomingStarted >= startHomingDelay)
            {
                if (objectToHomeAt == null) yield break;
                Vector3 targetDirection = (objectToHomeAt.position - transform.position);
                targetDirection.z = 0;
                targetDirection.Normalize();
                float targetAngle = Mathf.Atan2(targetDirection.y, targetDirection.x);

                float currentAngle = Mathf.Atan2(_direction.y, _direction.x);
                float angleToTarget = targetAngle - currentAngle;

                // Wraps the difference into the range -π to π so the turn takes the short way: a
                // target at 170° from a heading of -170° gives 340°, which becomes -20°.
                if (angleToTarget > Mathf.PI) angleToTarget -= 2 * Mathf.PI;
                if (angleToTarget < -Mathf.PI) angleToTarget += 2 * Mathf.PI;

                // Snaps straight onto the target once the remaining angle fits in this frame's
                // turn budget; at 180 degrees per second and a 0.02 s frame that budget is 3.6°.
                if (Mathf.Abs(angleToTarget * Mathf.Rad2Deg) <= turnSpeed * Time.deltaTime)
                {
                    _direction = new Vector2(Mathf.Cos(targetAngle), Mathf.Sin(targetAngle));
                    _LookAtDirection(_direction);
                    GetComponent<Rigidbody2D>().velocity = _direction * speed;
                    yield return new WaitForEndOfFrame();
                    timeSinceHomingStarted += Time.deltaTime;
                    if (breakHoming > 0)
                    {
                        if (timeSinceHomingStarted >= breakHoming)
                            yield break;
                    }
                    // Skips the shared wait at the bottom, since this branch has already yielded
                    // and checked breakHoming.
                    continue;
                }

                // Otherwise turns by a fixed step toward the sign of the error; 90 degrees per
                // second over 0.02 s gives 1.8°, about 0.0314 rad.
                float newAngle = currentAngle + (angleToTarget > 0 ? turnSpeed : -turnSpeed) * Time.deltaTime * Mathf.Deg2Rad;

                _direction = new Vector2(Mathf.Cos(newAngle), Mathf.Sin(newAngle));
                _LookAtDirection(_direction);
                GetComponent<Rigidbody2D>().velocity = _direction * speed;
            }
            
            if (breakHoming > 0)
            {
                if (timeSinceHomingStarted >= breakHoming)
                    yield break;
            }

            yield return new WaitForEndOfFrame();
            timeSinceHomingStarted += Time.deltaTime;
        }
    }

    public void ShootInPath(GameObject[] path)
    {

    }

    /// <summary>
    /// Faces the point, then hands movement to a DOTween tween on the rigidbody and returns it so
    /// the caller can chain easing or callbacks.
    /// </summary>
    public Tweener ShootAtPoint(Vector2 point, float time)
    {
        Vector2 localPoint = new Vector2(point.x - transform.position.x, point.y - transform.position.y).normalized;
        _LookAtDirection(localPoint);
        return GetComponent<Rigidbody2D>().DOMove(point, time);
    }

    public void ShootUsingFunction(Func<float, Vector2, object, Vector2> func, Vector2 direction, object funcParameter)
    {
        StartCoroutine(_ShootUsingFunction(func, funcParameter, direction));
    }

    /// <summary>
    /// func maps elapsed seconds, the direction and the parameter to a position offset. Velocity is
    /// set from the frame-to-frame difference of that offset, so the body follows the curve from
    /// its start point: if func gives (2t, 0), frames at t = 0 and 0.02 move it by 0.04 units,
    /// which is 2 units per second. The loop ends only when the coroutine is stopped or the object
    /// is destroyed.
    /// </summary>
    protected IEnumerator _ShootUsingFunction(Func<float, Vector2, object, Vector2> func, object funcParameter, Vector2 direction)
    {
        float timeSinceStart = 0;
        Vector2 lastLocalPosition = Vector2.zero;

        while (true)
        {
            Vector2 funcResult = func.Invoke(timeSinceStart, direction, funcParameter);

            // Guards against dividing by zero on frames where deltaTime is 0, such as when the
            // time scale is 0.
            if (Time.deltaTime > 0)
            {
                GetComponent<Rigidbody2D>().velocity = (funcResult - lastLocalPosition) / Time.deltaTime;
                _LookAtDirection(GetComponent<Rigidbody2D>().velocity.normalized);
            }

            lastLocalPosition = funcResult;

            timeSinceStart += Time.deltaTime;
            yield return null;
        }
    }

    protected void _LookAtDirection(Vector2 direction)
    {
        direction.Normalize();
        // The 90° offset makes the sprite's local up point along the direction; for (1,0), atan2
        // gives 0, which becomes -90°, turning up to face right.
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90;
        transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
    }

    public static Vector2 RotateVector(Vector2 vector, float angle)
    {
        return Quaternion.AngleAxis(angle, Vector3.forward) * vector;
    }

    /// <summary>
    /// Angles count counterclockwise from up: 0 gives up and 90 gives left.
    /// </summary>
    public Vector2 AngleToVector(float angle)
    {
        return RotateVector(Vector2.up, angle);
    }

    public static Vector2 GetDirectionFromObjToMouse(Transform obj)
    {
        // Casting to Vector2 drops z before normalizing. Requires a main camera.
        return ((Vector2)(Camera.main.ScreenToWorldPoint(Input.mousePosition) - obj.position)).normalized;
    }
}

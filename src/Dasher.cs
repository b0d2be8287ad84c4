using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The dash. A dash carries the body settings.dashDistance along a direction at
/// settings.dashSpeed, one physics step at a time. Each step casts activeCollider ahead: the
/// IDashCollisionHandlers of an object in the way decide what happens (bounce, pass through, stop
/// on it, or only take note), a solid collider without handlers that the dash runs into blocks it
/// (onCantComplete), and a trigger without handlers is passed. When the dash ends, the
/// IAfterDashCallbacks of the objects it reached are called. A dash spends one of
/// settings.numberOfDashes; GrantDash gives one back.
/// </summary>
public class Dasher : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public int numberOfDashes = 1;
        public float dashDistance = 4f;
        public float dashSpeed = 40f;
        // The body's speed once a dash is over. Until then the dash point's velocity is only the
        // direction; whatever ends the dash multiplies it by this.
        public float postDashSpeed = 10f;
    }

    /// <summary>
    /// Where a dash is: the body's position, the direction it travels (the velocity the body
    /// keeps, once the dash has ended) and the distance still to go.
    /// </summary>
    public struct DashPoint
    {
        public Vector2 position;
        public Vector2 velocity;
        public float distanceLeft;
    }

    private enum StepEnd { free, handled, blocked }

    private static readonly Comparer<RaycastHit2D> ByDistance =
        Comparer<RaycastHit2D>.Create((a, b) => a.distance.CompareTo(b.distance));

    public Settings settings;
    public Rigidbody2D rigidbodyToMove;
    public Collider2D activeCollider;

    public UnityEvent onDash;
    public UnityEvent onCanDash;
    public UnityEvent onCantComplete;
    // Raised before each step of a dash moves the body, with where the step starts and ends
    // (CharacterRenderer.OnPreDashCallback picks spriteOnDash, GhostClonesEffect draws it).
    public UnityEvent<Dasher, Vector3, Vector3> onPreDash;

    public RaycastHit2D[] pooledDashResults { get; } = new RaycastHit2D[16];
    public Sprite spriteOnDash { get; set; }
    public bool isDashing { get; private set; }
    public int numberOfDashesLeft { get; private set; }

    private DashPoint _dashPoint;
    private readonly List<Collider2D> _collidersReached = new List<Collider2D>();
    private readonly List<IAfterDashCallback> _afterDashCallbacks = new List<IAfterDashCallback>();

    private void Awake()
    {
        numberOfDashesLeft = settings.numberOfDashes;
    }

    /// <summary>
    /// Starts a dash from where the body is, replacing one under way. With no dash left it still
    /// dashes (a scripted dash, a dash off a hittable) and spends nothing.
    /// </summary>
    public void Dash(Vector2 direction)
    {
        if (numberOfDashesLeft > 0)
        {
            numberOfDashesLeft--;
        }

        _dashPoint = new DashPoint
        {
            position = rigidbodyToMove.position,
            velocity = direction.normalized,
            distanceLeft = settings.dashDistance
        };
        _collidersReached.Clear();
        _afterDashCallbacks.Clear();
        isDashing = true;
        onDash.Invoke();
    }

    /// <summary>
    /// Gives back one dash, up to settings.numberOfDashes. onCanDash fires when that makes a dash
    /// available again.
    /// </summary>
    public void GrantDash()
    {
        if (numberOfDashesLeft >= settings.numberOfDashes)
        {
            return;
        }

        numberOfDashesLeft++;
        if (numberOfDashesLeft == 1)
        {
            onCanDash.Invoke();
        }
    }

    private void FixedUpdate()
    {
        if (!isDashing)
        {
            return;
        }

        Vector2 start = _dashPoint.position;
        Vector2 direction = _dashPoint.velocity.normalized;
        float stepDistance = Mathf.Min(_dashPoint.distanceLeft, settings.dashSpeed * Time.fixedDeltaTime);
        StepEnd end = Step(direction, stepDistance);

        onPreDash.Invoke(this, start, _dashPoint.position);
        rigidbodyToMove.MovePosition(_dashPoint.position);

        if (end == StepEnd.blocked)
        {
            EndDash(Vector2.zero);
            onCantComplete.Invoke();
        }
        else if (_dashPoint.distanceLeft > 0f)
        {
            rigidbodyToMove.velocity = _dashPoint.velocity.normalized * settings.dashSpeed;
        }
        else
        {
            // A handler that ends the dash has already set the velocity to keep.
            EndDash(end == StepEnd.handled ? _dashPoint.velocity : _dashPoint.velocity * settings.postDashSpeed);
        }
    }

    /// <summary>
    /// Moves the dash point one step, or to where the first object in the way puts it.
    /// </summary>
    private StepEnd Step(Vector2 direction, float stepDistance)
    {
        int hitCount = activeCollider.Cast(direction, pooledDashResults, stepDistance);
        Array.Sort(pooledDashResults, 0, hitCount, ByDistance);

        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit2D hit = pooledDashResults[i];
            if (_collidersReached.Contains(hit.collider))
            {
                continue;
            }

            IDashCollisionHandler[] handlers = hit.collider.GetComponents<IDashCollisionHandler>();
            if (handlers.Length == 0)
            {
                // Triggers, and surfaces the dash only touches or moves away from, are not in the
                // way.
                if (hit.collider.isTrigger || Vector2.Dot(hit.normal, direction) >= 0f)
                {
                    continue;
                }

                _dashPoint.position += direction * hit.distance;
                _dashPoint.distanceLeft = 0f;
                return StepEnd.blocked;
            }

            DashPoint before = _dashPoint;
            bool processed = false;
            foreach (IDashCollisionHandler handler in handlers)
            {
                if (handler.CanProcessCollision(this, activeCollider, hit, direction, stepDistance))
                {
                    handler.HandleCollision(this, hit, ref _dashPoint);
                    processed = true;
                    if (handler.shouldProcessCallbacks)
                    {
                        _afterDashCallbacks.AddRange(hit.collider.GetComponents<IAfterDashCallback>());
                    }
                }
            }

            if (processed)
            {
                // Each object is dealt with once per dash.
                _collidersReached.Add(hit.collider);
            }

            if (before.position != _dashPoint.position || before.velocity != _dashPoint.velocity
                || before.distanceLeft != _dashPoint.distanceLeft)
            {
                return StepEnd.handled;
            }
        }

        _dashPoint.position += direction * stepDistance;
        _dashPoint.distanceLeft -= stepDistance;
        return StepEnd.free;
    }

    private void EndDash(Vector2 velocity)
    {
        isDashing = false;
        _dashPoint.velocity = velocity;
        rigidbodyToMove.velocity = velocity;

        // Copied first: a callback may start the next dash.
        IAfterDashCallback[] callbacks = _afterDashCallbacks.ToArray();
        _afterDashCallbacks.Clear();
        foreach (IAfterDashCallback callback in callbacks)
        {
            callback.OnAfterDash(this, _dashPoint);
        }
    }
}

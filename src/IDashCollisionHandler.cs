using UnityEngine;

/// <summary>
/// Decides what a dash does when it reaches this object's collider. Dasher asks every handler on
/// the hit collider's object; a handler that can process the hit may change the dash point
/// (position, velocity, distance left).
/// </summary>
public interface IDashCollisionHandler
{
    /// <summary>
    /// Whether the hit object's IAfterDashCallbacks run when this handler has processed the hit.
    /// </summary>
    bool shouldProcessCallbacks { get; }

    bool CanProcessCollision(Dasher dasher, Collider2D casterCollider, RaycastHit2D closestResult, Vector2 direction, float distance);

    void HandleCollision(Dasher dasher, RaycastHit2D closestResult, ref Dasher.DashPoint dashPoint);
}

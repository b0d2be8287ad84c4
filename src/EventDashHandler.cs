/*
 * A dash collision handler that accepts every hit, always allows callbacks and forwards each
 * handled collision to the onDash UnityEvent.
 */
using UnityEngine;
using UnityEngine.Events;

public class EventDashHandler : MonoBehaviour, IDashCollisionHandler
{
    public UnityEvent<Dasher, RaycastHit2D, Dasher.DashPoint> onDash;
    
    public bool CanProcessCollision(Dasher dasher, Collider2D casterCollider, RaycastHit2D closestResult, Vector2 direction, float distance)
    {
        return true;
    }

    public bool shouldProcessCallbacks => true;

    public void HandleCollision(Dasher dasher, RaycastHit2D closestResult, ref Dasher.DashPoint dashPoint)
    {
        // The dash point is passed to listeners as it is; this handler never changes it.
        onDash.Invoke(dasher, closestResult, dashPoint);
    }
}

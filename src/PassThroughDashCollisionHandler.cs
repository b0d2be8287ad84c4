/*
 * Lets a dash pass through a collider and come out on its far side. The dasher is placed where its
 * collider would leave the hit collider, and the dash then ends with a speed boost.
 */
using UnityEngine;

public class PassThroughDashCollisionHandler : MonoBehaviour, IDashCollisionHandler
{
    public bool placeOnEdge;
    public bool shouldProcessCallbacks { get { return true; } }
    
    public bool CanProcessCollision(Dasher dasher, Collider2D casterCollider, RaycastHit2D closestResult, Vector2 direction, float distance)
    {
        return placeOnEdge;
    }

    public void HandleCollision(Dasher dasher, RaycastHit2D closestResult, ref Dasher.DashPoint dashPoint)
    {
        Vector3 originalPosition = dasher.activeCollider.transform.position;
        Vector2 farAwayPos = (Vector2)originalPosition + (dashPoint.velocity * 100);
        dasher.activeCollider.transform.position = farAwayPos;

        // Pushes the moved transform to the physics engine; without this, the cast would still
        // start from the original position.
        Physics2D.SyncTransforms();

        int results = dasher.activeCollider.Cast(-dashPoint.velocity, dasher.pooledDashResults, float.PositiveInfinity);
        dasher.activeCollider.transform.position = originalPosition;

        float closestDistance = float.PositiveInfinity;
        // Keeps the nearest reverse hit on the same collider that stopped the dash, which is that
        // collider's far edge. If no hit matches, the original hit is kept.
        for (int i = 0; i < results; i++)
        {
            RaycastHit2D result = dasher.pooledDashResults[i];
            if(result.collider == closestResult.collider && result.distance < closestDistance)
            {
                closestDistance = result.distance;
                closestResult = result;
            }
        }
        
        // Subtracts the height of the collider's transform above the rigidbody, for example 0.5
        // when they sit at y 1.5 and 1.0. This way the rigidbody lands with its collider on the
        // exit point.
        dashPoint.position = closestResult.centroid - new Vector2(0, dasher.activeCollider.transform.position.y - dasher.rigidbodyToMove.position.y);
        dashPoint.velocity = dashPoint.velocity * dasher.settings.postDashSpeed;
        // Zero distance left ends the dash.
        dashPoint.distanceLeft = 0;
    }
}

/*
 * Sends both 2D trigger entries and collision entries through one check for a PointGranter on the
 * other collider.
 */
using UnityEngine;

public class PointsCollector : MonoBehaviour
{
    private void OnTriggerEnter2D(Collider2D collision)
    {
        CheckForPointFromCollider(collision);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        // collision.collider is the other object's collider, matching what the trigger callback
        // receives.
        CheckForPointFromCollider(collision.collider);
    }

    private void CheckForPointFromCollider(Collider2D collider)
    {
        PointGranter pointGranter = collider.GetComponent<PointGranter>();

        if (pointGranter != null)
        {

        }
    }
}

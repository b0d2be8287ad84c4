/*
 * Applies direction.normalized times strength as a force to the Rigidbody2D found up the hit
 * collider's parents. It then copies that rigidbody's velocity into the
 * CharacterMovementController found the same way.
 */
using UnityEngine;

public class ApplyForceToPlayer : MonoBehaviour
{
    public Vector2 direction;
    public float strength;

    public void ApplyForce(Collision2D collision)
    {
        collision.collider.GetComponentInParent<Rigidbody2D>().AddForce(direction.normalized * strength);
        collision.collider.GetComponentInParent<CharacterMovementController>().velocity = collision.collider.GetComponentInParent<Rigidbody2D>().velocity;
    }
}

/*
 * Relays each of the six 2D trigger and collision callbacks to a matching UnityEvent, so other
 * components can react to this object's contacts through inspector wiring without physics
 * callbacks of their own.
 */
using UnityEngine;
using UnityEngine.Events;

public class CollisionEventer : MonoBehaviour
{
    public UnityEvent<Collider2D> onTriggerEnter;
    public UnityEvent<Collider2D> onTriggerStay;
    public UnityEvent<Collider2D> onTriggerExit;
    public UnityEvent<Collision2D> onCollisionEnter;
    public UnityEvent<Collision2D> onCollisionStay;
    public UnityEvent<Collision2D> onCollisionExit;

    void OnTriggerEnter2D(Collider2D collision)
    {
        onTriggerEnter.Invoke(collision);
    }

    void OnTriggerStay2D(Collider2D collision)
    {
        onTriggerStay.Invoke(collision);
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        onTriggerExit.Invoke(collision);
    }

    /// <summary>
    /// Collision events pass the full Collision2D with its contacts and relative velocity; trigger
    /// events only get the other Collider2D.
    /// </summary>
    void OnCollisionEnter2D(Collision2D collision)
    {
        onCollisionEnter.Invoke(collision);
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        onCollisionStay.Invoke(collision);
    }

    void OnCollisionExit2D(Collision2D collision)
    {
        onCollisionExit.Invoke(collision);
    }
}

/*
 * Forwards 2D trigger and collision callbacks to UnityEvents, but only when the other collider
 * belongs to the player. Each callback passes two gates. CanInvoke checks the trigger state, looks
 * for a PlayerInputController in a parent, applies the once-only latch and checks the death
 * sequence. IsCorrectColliderType then picks which part of the player counts. Only the two Enter
 * handlers write hasInvoked. With invokeOnce set, the first successful enter blocks every later
 * callback, including stay and exit.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Use this script to check for collisions with the player.
/// </summary>
public class CollisionTriggerWithPlayer : MonoBehaviour
{
    /// <summary>
    /// When true, the first successful enter of either kind latches hasInvoked, and CanInvoke then
    /// rejects all callbacks.
    /// </summary>
    public bool invokeOnce;

    public ColliderType colliderType;

    /// <summary>
    /// When true, CanInvoke asks the player's PlayerDeathSequence and drops events while it reports
    /// isDying.
    /// </summary>
    public bool onlyInvokeIfPlayerIsAlive = true;

    public UnityEvent<Collider2D> onTriggerEnter;
    public UnityEvent<Collider2D> onTriggerStay;
    public UnityEvent<Collider2D> onTriggerExit;

    public UnityEvent<Collision2D> onCollisionEnter;
    public UnityEvent<Collision2D> onCollisionStay;
    public UnityEvent<Collision2D> onCollisionExit;

    /// <summary>
    /// Set only by the Enter handlers, to the value of invokeOnce, so it stays false for repeatable
    /// triggers.
    /// </summary>
    public bool hasInvoked { get; private set; }

    /// <summary>
    /// Shared first gate. Trigger callbacks pass true and collision callbacks pass false, and the
    /// other collider's isTrigger must match. The player is found with GetComponentInParent, so a
    /// collider on a child of the player also counts.
    /// </summary>
    private bool CanInvoke(Collider2D collision, bool shouldBeTrigger)
    {
        //Check the trigger states.
        if ((shouldBeTrigger && !collision.isTrigger) || (!shouldBeTrigger && collision.isTrigger))
        {
            return false;
        }

        //Check the collision specifics.
        PlayerInputController player = collision.GetComponentInParent<PlayerInputController>();
        if (player == null)
        {
            return false;
        }
        //Only invokes when it hasnt been yet.
        if(invokeOnce && hasInvoked)
        {
            return false;
        }

        if(onlyInvokeIfPlayerIsAlive)
        {
            var deathSequence = player.entity.properties.GetObjectOfType<PlayerDeathSequence>();
            if(deathSequence.isDying)
            {
                return false;
            }
        }

        return true;
    }

    void OnTriggerEnter2D(Collider2D collision)
    {
        if(!CanInvoke(collision, true))
        {
            return;
        }
        // Trigger callbacks ignore objects named Feet, so the feet collider type can only be
        // matched through the collision callbacks.
        if(collision.gameObject.name == "Feet")
        {
            return;
        }

        if(!IsCorrectColliderType(collision))
        {
            return;
        }

        // Assigning invokeOnce instead of true leaves hasInvoked false when repeats are allowed.
        hasInvoked = invokeOnce;
        onTriggerEnter.Invoke(collision);
    }

    void OnTriggerStay2D(Collider2D collision)
    {
        if (!CanInvoke(collision, true))
        {
            return;
        }
        if (collision.gameObject.name == "Feet")
        {
            return;
        }

        if(!IsCorrectColliderType(collision))
        {
            return;
        }

        onTriggerStay.Invoke(collision);
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        if (!CanInvoke(collision, true))
        {
            return;
        }
        if (collision.gameObject.name == "Feet")
        {
            return;
        }

        if (!IsCorrectColliderType(collision))
        {
            return;
        }

        onTriggerExit.Invoke(collision);
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        if (!CanInvoke(collision.collider, false))
        {
            return;
        }

        if (!IsCorrectColliderType(collision.collider))
        {
            return;
        }

        hasInvoked = invokeOnce;
        onCollisionEnter.Invoke(collision);
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        if (!CanInvoke(collision.collider, false))
        {
            return;
        }
        if (!IsCorrectColliderType(collision.collider))
        {
            return;
        }

        onCollisionStay.Invoke(collision);
    }

    void OnCollisionExit2D(Collision2D collision)
    {
        if (!CanInvoke(collision.collider, false))
        {
            return;
        }
        if (!IsCorrectColliderType(collision.collider))
        {
            return;
        }

        onCollisionExit.Invoke(collision);
    }

    /// <summary>
    /// Unlike CanInvoke, these GetComponent lookups only search the collider's own object.
    /// mainTrigger needs a PlayerHittable there, mainCollider needs a Hitter, and feet needs the
    /// object name Feet.
    /// </summary>
    bool IsCorrectColliderType(Collider2D collider)
    {
        switch (colliderType)
        {
            case ColliderType.mainTrigger:
                return collider.GetComponent<PlayerHittable>() != null;
                
            case ColliderType.mainCollider:
                return collider.GetComponent<Hitter>() != null;
                
            case ColliderType.feet:
                // This tests the name of the colliding object.
                return collider.gameObject.name == "Feet";
            default:
                throw new Exception("This line should not be reached");
                
        }
    }

    public enum ColliderType
    {
        mainTrigger, mainCollider, feet
    }
}

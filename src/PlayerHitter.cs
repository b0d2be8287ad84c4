/*
 * Damages the player when this trigger touches a collider marked with PlayerHittable. The hit is
 * skipped while the player is dying or in godmode. It is also skipped while the player is
 * invincible, unless ignoreInvincibility is set.
 */
using UnityEngine;
using DG.Tweening;
using Shadowstar;

public class PlayerHitter : MonoBehaviour
{
    public bool ignoreInvincibility;
    public bool ignoreParry;
    public Entity entity;

    private EntityTag playerEntityTag;
    private Damageable damageable;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        CheckForDeath(collision);
    }

    /// <summary>
    /// Checking on stay as well as on enter hits a player who is still inside the trigger when
    /// invincibility ends.
    /// </summary>
    private void OnTriggerStay2D(Collider2D collision)
    {
        CheckForDeath(collision);
    }

    private void CheckForDeath(Collider2D collision)
    {
        PlayerHittable hittable = collision.GetComponent<PlayerHittable>();
        if (hittable != null)
        {
            // The hittable collider may sit on a child object, so the entity is found through the
            // nearest EntityTag among its parents.
            playerEntityTag = collision.GetComponentInParent<EntityTag>();
            Entity playerEntity = playerEntityTag.GetComponent<Entity>();
            damageable = playerEntity.properties.GetObjectOfType<Damageable>();

            if (!hittable.deathSequence.isDying && !damageable.isGodmode)
            {
                if (!damageable.isInvincible || ignoreInvincibility == true)
                {
                    DamageData damageData = new DamageData();
                    damageData.damageApplier = entity;
                    damageData.damageSource = this;
                    // Normalized vector from the player toward this hitter.
                    damageData.direction = (transform.position - playerEntityTag.transform.position).normalized;
                    damageable.ReceiveDamage(damageData);
                }
            }
        }
    }
}

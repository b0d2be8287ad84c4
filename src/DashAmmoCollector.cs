/*
 * Gives dash ammo from DashAmmoPowerup objects to the assigned Dasher on a trigger or a solid
 * contact. Both paths share one check.
 */
using UnityEngine;

public class DashAmmoCollector : MonoBehaviour
{
    public Dasher dasher;

    void OnTriggerEnter2D(Collider2D collision)
    {
        CheckForDashPowerup(collision);
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        CheckForDashPowerup(collision.collider);
    }

    /// <summary>
    /// Only the collider's own object is searched. Powerups with grantOnTrigger off are ignored,
    /// and destruction happens only after the grant.
    /// </summary>
    void CheckForDashPowerup(Collider2D collider)
    {
        var power = collider.GetComponent<DashAmmoPowerup>();

        if(power != null && power.grantOnTrigger)
        {
            power.GrantDash(dasher);

            if (power.destroyOnCollection)
            {
                power.Destroy();
            }
        }
    }
}

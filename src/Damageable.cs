/*
 * Lowers an entity's health Stat by one per hit and raises UnityEvents for every hit and for
 * death. The damage amount in DamageData only reaches the listeners. It never scales the health
 * loss. ForceDeath skips the health check and always fires the death event unless godmode is on.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Use this for playerHitter, Hazard, Bullet(???) prefabs.
/// </summary>
public class Damageable : MonoBehaviour
{
    public Entity entity;
    public Stat healthStat;

    public UnityEvent<Damageable, DamageData> onDamaageReceived;
    public UnityEvent<Damageable, DamageData> onHealthReachedZero;

    public bool lowerHealthOnDamageRecieved = true;

    public bool isInvincible { get; set; }
    public bool isGodmode { get; set; }
    public bool isDying { get; private set; }

    [ContextMenu("ForceDeath")]
    public void ForceDeath()
    {
        if(isGodmode)
        {
            return;
        }

        DamageData damageData = new DamageData();
        damageData.damageApplier = entity;
        // This large value is only passed to the listeners. Health still drops by exactly 1.
        damageData.damage = 99999;
        if (lowerHealthOnDamageRecieved)
        {
            healthStat.baseValue -= 1;
        }
        onDamaageReceived.Invoke(this, damageData);
        isDying = true;
        onHealthReachedZero.Invoke(this, damageData);
    }

    public void ReceiveDamage(DamageData damageData)
    {
        if(lowerHealthOnDamageRecieved)
        {
            healthStat.baseValue -= 1;
        }
        onDamaageReceived.Invoke(this, damageData);

        // The check reads finalValue after the decrement. For example, a baseValue of 1 falls to 0
        // here, and if finalValue is then 0 or less, death is raised.
        if (healthStat.finalValue <= 0)
        {
            isDying = true;
            onHealthReachedZero.Invoke(this, damageData);
        }
    }
}

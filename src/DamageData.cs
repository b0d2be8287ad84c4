/*
 * Carries one hit's amount, source, applying entity, direction and critical flag.
 */
using UnityEngine;

public class DamageData
{
    public float damage;
    public PlayerHitter damageSource;
    public Entity damageApplier;
    public UnityEngine.Vector2 direction;
    public bool isCritical;
}

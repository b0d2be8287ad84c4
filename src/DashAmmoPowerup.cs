using UnityEngine;

/// <summary>
/// A pickup that gives a dasher back a dash: on touch (DashAmmoCollector, when grantOnTrigger is
/// set) or after a dash into it (GrantDashDashableCallback).
/// </summary>
public class DashAmmoPowerup : MonoBehaviour
{
    public bool grantOnTrigger;
    public bool destroyOnCollection;

    /// <summary>
    /// True while the dasher has fewer dashes than it can hold.
    /// </summary>
    public bool CanGrantDash(Dasher dasher)
    {
        return dasher.numberOfDashesLeft < dasher.settings.numberOfDashes;
    }

    public void GrantDash(Dasher dasher)
    {
        dasher.GrantDash();
    }

    public void Destroy()
    {
        Destroy(gameObject);
    }
}

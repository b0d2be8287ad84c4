/*
 * After a dash against this object, gives the dasher a dash back through the assigned powerup
 * whenever the powerup's CanGrantDash check allows it.
 */
using UnityEngine;
using Zenject;

public class GrantDashDashableCallback : MonoBehaviour, IAfterDashCallback
{
    public DashAmmoPowerup dashAmmoPowerup;

    [Inject]
    private TimeManager _timeManager;

    private Hittable _hittable;

    private void Awake()
    {
        _hittable = GetComponent<Hittable>();
    }

    public void OnAfterDash(Dasher dasher, Dasher.DashPoint dashPoint)
    {
        if (dashAmmoPowerup.CanGrantDash(dasher))
        {
            dashAmmoPowerup.GrantDash(dasher);
        }
    }
}

/*
 * Destroys each vertical phase floor whose collider leaves this trigger area.
 */
using UnityEngine;
using Zenject;

public class BootyDeathfloor : MonoBehaviour
{
    private void OnTriggerExit2D(Collider2D collision)
    {
        var flor = collision.GetComponent<BootyVerticalPhaseFloor>();
        if (flor != null)
            Destroy(flor.gameObject);
    }
}

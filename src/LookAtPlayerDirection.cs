/*
 * Every frame, turns this object's DirectionComponent horizontally toward the injected player and
 * keeps its vertical component.
 */
using UnityEngine;
using Zenject;

public class LookAtPlayerDirection : MonoBehaviour
{
    [SerializeField] DirectionComponent direction;
    [SerializeField] bool _reverse;

    /* ======================================================================== */
    // Injections

#pragma warning disable 0649

    [Inject] PlayerInputController player;

#pragma warning restore 0649

    /* ======================================================================== */
    // Unity methods

    void Update()
    {
        ForceLookAtPlayer();
    }

    public void ForceLookAtPlayer()
    {
        if (player != null)
        {
            // The x is 1 when this object is right of the player, else -1 (equal x gives -1), and
            // _reverse flips it. Object at 5 and player at 2 gives 1, or -1 reversed.
            direction.direction = new Vector2(
                (transform.position.x > player.transform.position.x ? 1f : -1f) * (_reverse ? -1 : 1),
                direction.direction.y);
        }
    }
}

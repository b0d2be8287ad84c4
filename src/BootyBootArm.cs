/*
 * Turns the arm into a loose physics body that is detached from its parent, no longer turned by
 * the carousel, and has its colliders disabled except those under a player.
 */
using UnityEngine;
using Zenject;

public class BootyBootArm : MonoBehaviour
{
    private int _randomSeed;

    public void Fallapart(int randomSeed)
    {
        _randomSeed = randomSeed;
        transform.SetParent(null);
        Destroy(GetComponent<CarousleRotator>());
        // Seed 0 gives a torque of -30, and any other seed gives +30.
        gameObject.AddComponent<Rigidbody2D>().AddTorque(30 * (randomSeed == 0 ? -1 : 1));
        foreach (var cc in GetComponentsInChildren<Collider2D>())
        {
            if (cc.GetComponentInParent<PlayerInputController>() == null)
                cc.enabled = false;
        }
    }
}

/*
 * Spins its transform by rotationPerFrame every physics step, scaled by the time scale.
 */
using UnityEngine;

public class Rotator : MonoBehaviour
{
    public Vector3 rotationPerFrame;

    void FixedUpdate()
    {
        transform.Rotate(rotationPerFrame * Time.timeScale, Space.Self);
    }
}

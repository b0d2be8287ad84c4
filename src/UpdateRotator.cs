/*
 * Spins the object each frame about its own axes, halting while time is paused.
 */
using UnityEngine;

public class UpdateRotator : MonoBehaviour
{
    public Vector3 rotationPerSecond;

    private void Update()
    {
        transform.Rotate(rotationPerSecond * Time.deltaTime * Time.timeScale, Space.Self);
    }
}

using UnityEngine;

/// <summary>
/// Carries its object round its parent's origin like a carousel seat: the position turns by
/// degreesPerSecond about the z axis while the object keeps its own rotation (Rotator spins the
/// object instead).
/// </summary>
public class CarousleRotator : MonoBehaviour
{
    public float degreesPerSecond;

    private void Update()
    {
        transform.localPosition = Quaternion.Euler(0f, 0f, degreesPerSecond * Time.deltaTime) * transform.localPosition;
    }
}

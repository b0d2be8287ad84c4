/*
 * Marker component that PointsCollector looks for on the colliders it touches.
 */
using UnityEngine;

public class PointGranter : MonoBehaviour
{
    private void Start()
    {
    }

    private void Update()
    {
    }
}

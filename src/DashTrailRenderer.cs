using UnityEngine;

/// <summary>
/// Drives the dash trail beside it: the trail emits while its entity's dasher is dashing.
/// Disabling this component leaves the trail's emitting as it was set, for scenes that show the
/// trail themselves.
/// </summary>
public class DashTrailRenderer : MonoBehaviour
{
    private Dasher _dasher;
    private TrailRenderer _trailRenderer;

    public TrailRenderer trailRenderer => _trailRenderer != null ? _trailRenderer : _trailRenderer = GetComponent<TrailRenderer>();

    private void Awake()
    {
        _dasher = GetComponentInParent<Entity>().properties.GetObjectOfType<Dasher>();
    }

    private void Update()
    {
        trailRenderer.emitting = _dasher.isDashing;
    }

    public void ClearTrail()
    {
        trailRenderer.Clear();
    }
}

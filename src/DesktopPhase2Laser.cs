/*
 * Casts a laser between the two points of a LineRenderer and cuts it short where it meets a window
 * owned by one of a given set of processes. InitializeLaser runs once to cache direction and
 * length and to push the origin past a screen edge. Tick then raycasts again on each call, moving
 * the beam's end, the marker and a hit effect, and setting isHittingLumi. Both methods take a
 * caller-owned hit buffer, so at most its length of hits is examined.
 */
using UnityEngine;
using System.Collections.Generic;

public class DesktopPhase2Laser : MonoBehaviour
{
    // The laser is always from one point to another, always going forwards
    // To make the laser go forwards, simply go from _targetPosition to _originPosition
    public LineRenderer lineRenderer;
    public LineRenderer marker;

    [SerializeField] private ParticleSystem _hitEffect;

    private Vector3 _targetPosition;
    private Vector3 _originPosition;

    private Vector3 _direction;
    private float _maxDistance;

    /// <summary>
    ///   Set to true when the laser has no window shards
    /// </summary>
    public bool isHittingLumi { get; private set; }

    /// <summary>
    ///   Return true if the laser values were correctly calculated for ticking
    /// </summary>
    public bool isInitialized { get; private set; }

    public void InitializeLaser(ref RaycastHit2D[] hits)
    {
        if (isInitialized)
            return;

        _targetPosition = lineRenderer.GetPosition(0);
        _originPosition = lineRenderer.GetPosition(1);

        _direction = (_targetPosition - _originPosition).normalized;
        _maxDistance = (_targetPosition - _originPosition).magnitude;

        var oppositeDirection = -_direction;

        // Cast from the target back past the origin. The first ScreenEdge among the hits moves the
        // origin 5 units beyond that edge point, and the length is then recomputed.
        var hitsFound = Physics2D.RaycastNonAlloc(_targetPosition, oppositeDirection, hits);
        for (var i = 0; i < hitsFound; i++)
        {
            if (hits[i].collider.GetComponent<ScreenEdge>() != null)
            {
                _originPosition = hits[i].point + (Vector2)(oppositeDirection) * 5f;
                _maxDistance = (_targetPosition - _originPosition).magnitude;
                lineRenderer.SetPosition(1, _originPosition);
                break;
            }
        }

        isInitialized = true;
    }

    public void Tick(ref RaycastHit2D[] hits, 
        HashSet<int> lumiDefenderProcessesIDs)
    {
        // Limited to _maxDistance so that nothing beyond the target counts; the first matching hit
        // in the buffer ends the beam.
        var hitsFound = Physics2D.RaycastNonAlloc(_originPosition, _direction, hits, _maxDistance);
        for (var i = 0; i < hitsFound; i++)
        {
            var desktopWindow = hits[i].collider.GetComponentInParent<DesktopWindow>();
            if (desktopWindow != null && desktopWindow.process != null &&
                lumiDefenderProcessesIDs.Contains(desktopWindow.process.Id))
            {
                lineRenderer.SetPosition(0, hits[i].point);
                isHittingLumi = false;

                marker.SetPosition(0, _targetPosition);
                marker.SetPosition(1, hits[i].point);
                _hitEffect.transform.position = hits[i].point;
                // Points the effect's up axis along the surface normal: normal (0,1) gives 90 - 90
                // = 0 degrees, and normal (1,0) gives -90.
                _hitEffect.transform.eulerAngles = new Vector3(0, 0, 
                    Mathf.Atan2(hits[i].normal.y, hits[i].normal.x) * Mathf.Rad2Deg- 90);
                return;
            }
        }

        // With no matching window, the beam and marker span the full length to the target.
        marker.SetPosition(0, _targetPosition);
        marker.SetPosition(1, _originPosition);
        _hitEffect.transform.position = _targetPosition;
        lineRenderer.SetPosition(0, _targetPosition);
        isHittingLumi = true;
    }
}

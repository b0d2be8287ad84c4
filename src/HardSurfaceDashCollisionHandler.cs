/*
 * Decides whether a dash hits this surface, then either bounces the dash off it or ends the dash
 * there.
 */
using UnityEngine;

public class HardSurfaceDashCollisionHandler : MonoBehaviour, IDashCollisionHandler
{
	public float reflectStrength = 1f;

	private PlatformEffector2D _platformEffector;

	public bool shouldProcessCallbacks => true;

	private void Awake()
	{
		_platformEffector = GetComponent<PlatformEffector2D>();
	}

	public bool CanProcessCollision(Dasher dasher, Collider2D casterCollider, RaycastHit2D closestResult, Vector2 direction, float distance)
	{
		// Without a PlatformEffector2D every hit counts; with one, only a hit on an upward-facing
		// surface from above counts. Either way, the dasher's position must lie outside the hit
		// collider.
		if (_platformEffector == null || (closestResult.normal == Vector2.up && dasher.transform.position.y > closestResult.point.y))
		{
			return hitIsOnColliderEdge();
		}
		return false;
		bool hitIsOnColliderEdge()
		{
			return !closestResult.collider.OverlapPoint(dasher.transform.position);
		}
	}

	public void HandleCollision(Dasher dasher, RaycastHit2D closestResult, ref Dasher.DashPoint dashPoint)
	{
		if (reflectStrength > 0f)
		{
			// Places the new dash point slightly back along the incoming velocity from the hit
			// centroid.
			dashPoint.position = closestResult.centroid - dashPoint.velocity * 0.005f;
			dashPoint.velocity = Vector2.Reflect(dashPoint.velocity * reflectStrength, closestResult.normal);
			if (dashPoint.velocity.y < -0.1f)
			{
				// Steep downward bounces are cut to a tenth but never go above -0.1: a y of -5
				// becomes -0.5, and -0.5 becomes -0.1.
				dashPoint.velocity.y = Mathf.Min(dashPoint.velocity.y * 0.1f, -0.1f);
			}
			dashPoint.distanceLeft = dashPoint.distanceLeft - closestResult.distance;
		}
		else
		{
			dashPoint.position = closestResult.centroid;
			dashPoint.velocity *= dasher.settings.postDashSpeed;
			dashPoint.distanceLeft = 0f;
		}
	}
}

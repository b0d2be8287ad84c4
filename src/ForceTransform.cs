/*
 * Each LateUpdate, overwrites the selected parts of a transform's world position, world rotation
 * and local scale with the stored values. With keepForcingEveryFrame off, it applies them once and
 * then disables itself.
 */
using UnityEngine;

public class ForceTransform : MonoBehaviour
{
	public Transform targetTransform;

	public Vector3 position;

	public Vector3 eulerAngles;

	public Vector3 scale = Vector3.one;

	public bool keepForcingEveryFrame = true;

	public bool forcePosition = true;

	public bool forceEulerAngles = true;

	public bool forceScale = true;

	private void LateUpdate()
	{
		ForceTransformNow();
	}

	[ContextMenu("Force transform")]
	public void ForceTransformNow()
	{
		// Falls back to this object's own transform when no target is assigned.
		Transform transform = ((!(targetTransform != null)) ? base.transform : targetTransform);
		if (forcePosition)
		{
			transform.position = position;
		}
		if (forceEulerAngles)
		{
			transform.eulerAngles = eulerAngles;
		}
		if (forceScale)
		{
			transform.localScale = scale;
		}
		if (!keepForcingEveryFrame)
		{
			base.enabled = false;
		}
	}
}

/*
 * Makes one transform replay another's pose with a lag counted in physics steps. StartFollowing
 * fills a buffer of framesDelay poses, then UpdateLoop, once per fixed update, pushes the target's
 * current pose into slot 0 and applies the oldest slot to the mover. StopFollowing ends the loop.
 */
using System;
using System.Collections;
using UnityEngine;

public class FollowTarget : MonoBehaviour
{
	[Serializable]
	public struct PositionInfo
	{
		public Vector2 position;

		public Vector3 euler;
	}

	public Transform transformToMove;

	public Transform targetToFollow;

	/// <summary>
	/// Read only by StartFollowing to size the buffer. It must be at least 1, because UpdateLoop
	/// reads slot Length - 1.
	/// </summary>
	public int framesDelay = 100;

	private PositionInfo[] _recordedFrame;

	public bool isFollowing { get; private set; }

	public void SetFramesDelay(int newValue)
	{
		framesDelay = newValue;
	}

	public void StartFollowing()
	{
		_recordedFrame = new PositionInfo[framesDelay];
		for (int i = 0; i < framesDelay; i++)
		{
			// With framesDelay 4, i = 0 writes the mover's own pose to slot 3 and i = 3 writes a
			// pose 75% of the way to the target into slot 0. The mover therefore glides toward the
			// target before it replays the recorded path.
			float t = (float)i / framesDelay;
			int slot = framesDelay - 1 - i;
			_recordedFrame[slot].position = Vector2.Lerp(transformToMove.position, targetToFollow.position, t);
			_recordedFrame[slot].euler = Quaternion.Lerp(transformToMove.rotation, targetToFollow.rotation, t).eulerAngles;
		}
		isFollowing = true;
		StartCoroutine(UpdateLoop());
	}

	public void StopFollowing()
	{
		isFollowing = false;
		StopAllCoroutines();
	}

	private IEnumerator UpdateLoop()
	{
		WaitForFixedUpdate wait = new WaitForFixedUpdate();
		while (isFollowing)
		{
			ShiftArrayRight(_recordedFrame);
			_recordedFrame[0].position = targetToFollow.transform.position;
			_recordedFrame[0].euler = targetToFollow.transform.eulerAngles;
			PositionInfo positionInfo = _recordedFrame[_recordedFrame.Length - 1];
			// Position is a Vector2, so this sets the mover's z to 0.
			transformToMove.position = positionInfo.position;
			transformToMove.eulerAngles = positionInfo.euler;
			yield return wait;
		}
	}

	public static void ShiftArrayRight<T>(T[] arr, int shifts = 1)
	{
		Array.Copy(arr, 0, arr, shifts, arr.Length - shifts);
		Array.Clear(arr, 0, shifts);
	}
}

/*
 * Scrolls the children of the bounding collider's transform to the left, once per fixed update. A
 * child that passes the box's left edge is moved right by the box width, so the row loops.
 * Initialize takes a one-time snapshot: the children sorted by distance from the left edge, and
 * their positions. StartScrolling initializes, restores that snapshot and then starts the
 * coroutine. StopScrolling ends it. _objects is rotated as children wrap, while
 * _untouchedObjectsArray keeps the snapshot order so it can be restored.
 */
using System;
using System.Collections;
using UnityEngine;

public class ScrollWorldObjects : MonoBehaviour
{
	[SerializeField]
	private BoxCollider2D _boundingBoxCollider;

	public float movementPerSecond;

	private Transform[] _objects;

	private Transform[] _untouchedObjectsArray;

	private float _movementPerTick;

	private Coroutine _onUpdateCoroutine;

	private Vector3[] _initialPositions;

	public bool isInitialized { get; private set; }

	public bool isRunning { get; private set; }

	public void Initialize()
	{
		// The snapshot is taken only once; children added or moved later are not picked up.
		if (isInitialized)
		{
			return;
		}
		float edge = _boundingBoxCollider.bounds.min.x;
		var objectsList = new System.Collections.Generic.List<Transform>();
		for (int i = 0; i < _boundingBoxCollider.transform.childCount; i++)
		{
			objectsList.Add(_boundingBoxCollider.transform.GetChild(i));
		}
		// Sorts nearest to the left edge first. For example, with edge -5 and children at x -4 and
		// 3, the distances are 1 and 8, so the child at -4 becomes index 0.
		objectsList.Sort((a, b) => Mathf.Abs(a.position.x - edge) < Mathf.Abs(b.position.x - edge) ? -1 : 1);
		_objects = objectsList.ToArray();
		_initialPositions = new Vector3[objectsList.Count];
		_untouchedObjectsArray = new Transform[objectsList.Count];
		for (int i = 0; i < _objects.Length; i++)
		{
			_untouchedObjectsArray[i] = _objects[i];
			_initialPositions[i] = _objects[i].position;
		}
		// Computed once per change, not per step, so assigning movementPerSecond directly has no
		// effect until SetMovementPerSecond is called. For example, 2 units/s at a fixed step of
		// 0.02 gives 0.04 per tick.
		_movementPerTick = movementPerSecond * Time.fixedDeltaTime;
		isInitialized = true;
	}
	
	public void RestoreInitialPositions()
	{
		for (int i = 0; i < _objects.Length; i++)
		{
			// Also resets the order of _objects, because OnUpdate rotates it as children wrap.
			_objects[i] = _untouchedObjectsArray[i];
			_untouchedObjectsArray[i].position = _initialPositions[i];
		}
	}

	public void SetMovementPerSecond(float newMovementPerSecond)
	{
		movementPerSecond = newMovementPerSecond;
		_movementPerTick = movementPerSecond * Time.fixedDeltaTime;
	}

	public void StartScrolling()
	{
		if (!isRunning)
		{
			Initialize();
			RestoreInitialPositions();
			isRunning = true;
			_onUpdateCoroutine = StartCoroutine(OnUpdate());
		}
	}

	public void StopScrolling()
	{
		if (isRunning)
		{
			StopCoroutine(_onUpdateCoroutine);
			_onUpdateCoroutine = null;
			isRunning = false;
		}
	}

	private IEnumerator OnUpdate()
	{
		WaitForFixedUpdate wait = new WaitForFixedUpdate();
		// The edge is read once when scrolling starts.
		float edge = _boundingBoxCollider.bounds.min.x;
		while (isRunning)
		{
			for (int i = 0; i < _objects.Length; i++)
			{
				_objects[i].Translate(-_movementPerTick, 0f, 0f);
			}
			// Only index 0 is tested, so at most one child wraps per tick.
			if (_objects[0].transform.position.x < edge)
			{
				Transform objWithIndex0 = _objects[0];
				// For example, with edge -5 and a box width of 10, a child at -5.04 moves to 4.96.
				// Translate with no Space argument moves along the child's own axes.
				objWithIndex0.transform.Translate(_boundingBoxCollider.bounds.size.x, 0f, 0f);
				// Shifts the rest one slot toward the front and puts the wrapped child last, so
				// the next leftmost child becomes index 0.
				Array.Copy(_objects, 1, _objects, 0, _objects.Length - 1);
				_objects[_objects.Length - 1] = objWithIndex0;
			}
			yield return wait;
		}
	}
}

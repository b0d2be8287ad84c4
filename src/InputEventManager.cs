/*
 * Keeps the set of currently enabled InputEventListeners that InputEventInvoker reads; as a
 * HashSet, it ignores duplicate adds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Zenject;
using Application = UnityEngine.Application;

public class InputEventManager : MonoBehaviour
{
	public HashSet<InputEventListener> events = new HashSet<InputEventListener>();

	public void AddListener(InputEventListener inputEventListener)
	{
		events.Add(inputEventListener);
	}

	public void RemoveListener(InputEventListener inputEventListener)
	{
		// Outside play mode, removal is skipped and the set is left unchanged.
		if (Application.isPlaying == false)
		{
			return;
		}

		events.Remove(inputEventListener);
	}
}

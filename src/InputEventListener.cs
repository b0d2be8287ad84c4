/*
 * Registers itself with InputEventManager while enabled, so that InputEventInvoker raises its
 * events, and unregisters on disable.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Zenject;

public class InputEventListener : MonoBehaviour
{
	public UnityEvent<InputAction.CallbackContext> onUIProceed;
	public UnityEvent<InputAction.CallbackContext> onUIMoveDown;
	public UnityEvent<InputAction.CallbackContext> onUIMoveUp;
	public UnityEvent<InputAction.CallbackContext> onUILeftUp;
	public UnityEvent<InputAction.CallbackContext> onUIRightUp;

	public UnityEvent<InputAction.CallbackContext> onPlayerLookAround;
	public UnityEvent<InputAction.CallbackContext> onPlayerFirstPersonWalk;
	public UnityEvent<InputAction.CallbackContext> onPlayerLeftClick;

	[Inject] private InputEventManager inputEventManager;

	private void OnEnable()
	{
		StartCoroutine(DelayedOnEnable());
	}

	/// <summary>
	/// OnEnable can run before Zenject has injected the manager, so registration waits one frame at
	/// a time until the field is set.
	/// </summary>
	private IEnumerator DelayedOnEnable()
	{
		while (inputEventManager == null)
		{
			yield return null;
		}

		inputEventManager.AddListener(this);
	}

	private void OnDisable()
	{
		// Removing a listener that was never added leaves the set unchanged.
		inputEventManager.RemoveListener(this);
	}
}

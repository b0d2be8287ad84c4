/*
 * Relays input-system callbacks to every registered InputEventListener. Each public method is
 * wired to one input action and invokes the matching UnityEvent on each listener in the manager's
 * set. The order of listeners is whatever the HashSet yields.
 */
using UnityEngine.InputSystem;
using UnityEngine;
using Zenject;
using System.Collections.Generic;

public class InputEventInvoker : MonoBehaviour
{
	[Inject] private InputEventManager inputEventManager;

	// ---------
	// Callbacks

	public void InvokeUI_Proceed(InputAction.CallbackContext context)
	{
		// Iterates over a copy of the set. A handler may enable or disable listeners, which adds
		// to or removes from the live set through InputEventManager, and changing a HashSet while
		// enumerating it throws. Listeners added during this pass are not called until the next
		// input.
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onUIProceed.Invoke(context);
		}
	}

	public void InvokeUI_MoveDown(InputAction.CallbackContext context)
	{
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onUIMoveDown.Invoke(context);
		}
	}

	public void InvokeUI_MoveUp(InputAction.CallbackContext context)
	{
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onUIMoveUp.Invoke(context);
		}
	}

	public void InvokeUI_MoveLeft(InputAction.CallbackContext context)
	{
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onUILeftUp.Invoke(context);
		}
	}

	public void InvokeUI_MoveRight(InputAction.CallbackContext context)
	{
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onUIRightUp.Invoke(context);
		}
	}

	public void InvokePlayer_LookAround(InputAction.CallbackContext context)
	{
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onPlayerLookAround.Invoke(context);
		}
	}

	public void InvokePlayer_FirstPersonWalk(InputAction.CallbackContext context)
	{
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onPlayerFirstPersonWalk.Invoke(context);
		}
	}

	public void InvokePlayer_LeftClick(InputAction.CallbackContext context)
	{
		var allListeners = new HashSet<InputEventListener>(inputEventManager.events);
		foreach (var listener in allListeners)
		{
			listener.onPlayerLeftClick.Invoke(context);
		}
	}
}

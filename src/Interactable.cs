/*
 * Target that an Interactor can trigger. Interact raises onInteract and then the subclass hook.
 * Subclasses override IsInteractable to exclude themselves from selection.
 */
using UnityEngine;
using UnityEngine.Events;

public class Interactable : MonoBehaviour
{
	public UnityEvent onInteract;
	public Vector2 interactIconOffset = new Vector2(0, 1.5f);

	public virtual bool IsInteractable => true;

	public void Interact(Interactor interactor)
	{
		onInteract.Invoke();

		OnInteractInternal(interactor);
	}

	protected virtual void OnInteractInternal(Interactor interactor)
	{
	}
}

/*
 * Tracks Interactables whose colliders overlap this object's trigger. It picks the nearest one
 * that lies on the side the character faces and shows a marker over it. Interact forwards to that
 * selection.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Zenject;
using Color = UnityEngine.Color;

public class Interactor : MonoBehaviour
{
	[SerializeField] private SpriteRenderer _characterSpriteRenderer;
	[SerializeField] private SpriteRenderer _interactableMarker;

	private HashSet<Interactable> _interactablesInRange = new HashSet<Interactable>();

	public Interactable closestInteractable { get; private set; }

	private void Start()
	{
		_interactableMarker.gameObject.SetActive(false);
	}

	private void OnTriggerEnter2D(Collider2D collision)
	{
		var interactable = collision.GetComponent<Interactable>();
		if (interactable != null)
		{
			_interactablesInRange.Add(interactable);
		}

		// The selection is refreshed after every enter, even from non-Interactable colliders.
		RefreshInteracablesUI();
	}

	/// <summary>
	/// Refreshing each physics step keeps the selection current as objects move or the character
	/// turns.
	/// </summary>
	private void OnTriggerStay2D(Collider2D collision)
	{
		var interactable = collision.GetComponent<Interactable>();

		if (interactable != null && _interactablesInRange.Contains(interactable))
		{
			RefreshInteracablesUI();
		}
	}

	private void OnTriggerExit2D(Collider2D collision)
	{
		var interactable = collision.GetComponent<Interactable>();

		if (interactable != null && _interactablesInRange.Contains(interactable))
		{
			_interactablesInRange.Remove(interactable);
		}

		RefreshInteracablesUI();
	}

	public void RefreshInteracablesUI()
	{
		closestInteractable = null;

		if (_interactablesInRange.Count > 0)
		{
			float closestDistance = Mathf.Infinity;

			foreach (var interactable in _interactablesInRange)
			{
				// Squared distance gives the same ordering as true distance without a square root.
				float distance = (interactable.transform.position - transform.position).sqrMagnitude;

				if (distance < closestDistance)
				{
					// flipX is treated as facing left, so objects to the right are skipped. For
					// example, with the character at x=0 and an object at x=2, 0-2 is below zero,
					// so the object is skipped while flipX is true. An object at exactly the same
					// x passes both checks.
					if (transform.position.x - interactable.transform.position.x < 0f && _characterSpriteRenderer.flipX)
					{
						continue;
					}

					if (transform.position.x - interactable.transform.position.x > 0f && !_characterSpriteRenderer.flipX)
					{
						continue;
					}

					// A non-interactable candidate does not take the closest slot, so farther
					// interactable ones can still win.
					if (interactable.IsInteractable)
					{
						closestDistance = distance;
						closestInteractable = interactable;
					}
				}
			}

			if (closestInteractable != null)
			{
				_interactableMarker.gameObject.SetActive(true);
				// The marker is placed on the interactable and follows it through refreshes;
				// interactIconOffset is applied in that object's local space.
				_interactableMarker.transform.position = closestInteractable.transform.TransformPoint(closestInteractable.interactIconOffset);
			}
			else
			{
				// No candidate passed the facing and IsInteractable checks, so the marker hides
				// even though objects are in range.
				_interactableMarker.gameObject.SetActive(false);
			}
		}
		else
		{
			_interactableMarker.gameObject.SetActive(false);
		}
	}

	public void Interact()
	{
		if (closestInteractable != null)
		{
			closestInteractable.Interact(this);
		}
	}
}

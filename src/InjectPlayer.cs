/*
 * Resolves the PlayerInputController from the DI container once a binding exists and hands it and
 * its transform to UnityEvent listeners. With injecAutomatically set, Update retries every frame
 * until this succeeds. After one success the component disables itself, which stops the retries.
 */
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class InjectPlayer : MonoBehaviour
{
	// Public

	public UnityEvent<PlayerInputController> injectPlayerControllerEvent;
	public UnityEvent<Transform> injectTransformEvent;
	public bool injecAutomatically;

	// Private

	[Inject] private DiContainer _diContainer;

	// Private methods

	private void Start() { }

	private void Update()
	{
		if (injecAutomatically)
		{
			Inject();
		}
	}

	// Public methods

	public void Inject()
	{
		if (_diContainer == null || _diContainer.HasBinding<PlayerInputController>() == false)
		{
			return;
		}

		var player = _diContainer.Resolve<PlayerInputController>();
		injectPlayerControllerEvent.Invoke(player);
		injectTransformEvent.Invoke(player.transform);

		enabled = false;
	}
}

/*
 * Sets the injected player's Despawner spawn point to spawnPoint, and can also set the stage entry
 * index for the session. Separately, it can move a player straight to that spawn point.
 */
using UnityEngine;
using Zenject;

public class SetSpawnPointCommand : MonoBehaviour
{
	public bool setSpawnpointOnce = true;

	public int playerIndex;

	public bool alsoSetStageEntry;

	public int stageEntryIndex;

	public Transform spawnPoint;

	[Inject]
	private DiContainer _container;

	[Inject]
	private PlayerInputController _player;

	private bool _hasSetSpawnPoint;

	public void SetSpawnPoint()
	{
		if (!setSpawnpointOnce || !_hasSetSpawnPoint)
		{
			if (alsoSetStageEntry)
			{
				// Only the session index is set; the game is not saved.
				_container.Resolve<StoryModeManager>().SetStageEntryForCurrentStageData(stageEntryIndex, isSessionIndex: true);
			}
			// When setSpawnpointOnce is false this stays false, so every call applies again.
			_hasSetSpawnPoint = setSpawnpointOnce;
			_player.entity.properties.GetObjectOfType<Despawner>().spawnPoint = spawnPoint;
		}
	}

	public void SetEntryIndexAndSave(int index)
	{
		_container.Resolve<StoryModeManager>().SetStageEntryForCurrentStageData(index, isSessionIndex: true);
	}

	public void PlacePlayerAtSpawn()
	{
		PlacePlayerControllerAtSpawn(_player);
	}

	public void PlacePlayerControllerAtSpawn(PlayerInputController player)
	{
		player.platformAttachable.DeattachPlatform();
		player.transform.position = spawnPoint.position;
		player.transform.eulerAngles = Vector3.zero;
		player.rigidbody.velocity = Vector3.zero;
		// Clearing the trail after the move keeps it from drawing a streak from the old position
		// to the spawn.
		player.characterRenderer.trailRendererController.trailRenderer.Clear();
	}
}

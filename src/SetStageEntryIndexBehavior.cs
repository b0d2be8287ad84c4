using UnityEngine;
using Zenject;

public class SetStageEntryIndexBehavior : MonoBehaviour
{
	public int entryIndex;

	public bool shouldSave;

	[Inject]
	private StoryModeManager _storyModeManager;

	public void SetStageEntryIndex()
	{
		// Only the session index is set; the game is not saved.
		_storyModeManager.SetStageEntryForCurrentStageData(entryIndex, isSessionIndex: true);
	}
}

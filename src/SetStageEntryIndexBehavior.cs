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
		// Guides are updated, and save is passed as false.
		_storyModeManager.SetStageEntryForCurrentStageData(entryIndex, shouldUpdateGuides: true, save: false);
	}
}

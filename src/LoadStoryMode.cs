/*
 * Starts story mode from a scene entry point. It makes sure a StoryModeManager exists, loading the
 * "Story mode" scene additively when none is found, and initializes it for the build type. It then
 * loads the game save and launches the stage through RunStage. With loadDataFromSave set, the
 * stage and entry come from the save and are adjusted by build type and editor state; otherwise
 * the serialized data is used unchanged.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// This script is used by a StoryModeManager scene as a _activeStage. It contains required data that is used to load and run the specific StoryModeManager.
/// </summary>
public class LoadStoryMode : MonoBehaviour
{
    /* ======================================================================== */
    // Fields

    public bool loadDataFromSave;
    public StoryModeManager.BuildType buildType;
    public StoryModeManager.StoryModeData data;

    /* ======================================================================== */
    // Start

    void Start()
    {
        DG.Tweening.DOTween.SetTweensCapacity(tweenersCapacity: 500, sequencesCapacity: 50);
        StartCoroutine(_LoadStoryMode());
    }

    /* ======================================================================== */
    // Internal

    IEnumerator _LoadStoryMode()
    {
        StoryModeManager storyModeManager = FindObjectOfType<StoryModeManager>();

        if (storyModeManager == null)
        {
            yield return SceneManager.LoadSceneAsync("Story mode", LoadSceneMode.Additive);
            // Waits to the end of the frame so the next search can find the loaded scene's
            // objects.
            yield return new WaitForEndOfFrame();

            storyModeManager = FindObjectOfType<StoryModeManager>();
        }

        storyModeManager.Initialize(buildType);

        var saveManager = FindObjectOfType<SaveManager>();
        // The festival demo build deletes the save on every launch, so it always starts from a new
        // save.
        if (buildType == StoryModeManager.BuildType.festivalDemo)
        {
            saveManager.DeleteGameSaveFile();
        }
        saveManager.LoadGameSave((saveData, isNewSave) =>
        {
            if (loadDataFromSave)
            {
                // In non-regular builds, a save that reached the "DemoEnd" node is replaced by a
                // new one.
                if (buildType != StoryModeManager.BuildType.regular && saveData.states.freeState.currentDialogueNodeName == "DemoEnd")
                {
                    saveManager.DeleteGameSaveFile();
                    saveData = saveManager.CreateNewGameSaveData();
                    saveManager.currentGameSave = saveData;
                }

                data.stageIndex = saveManager.currentGameSave.stageIndex;
                data.entryIndex = saveManager.currentGameSave.entryIndex;

                // Regular builds move stage 3 on to stage 4.
                if (data.stageIndex == 3 && buildType == StoryModeManager.BuildType.regular)
                {
                    data.stageIndex = 4;
                }

                // Outside the editor these stages restart at entry 0: a save at stage 6, entry 2
                // resumes at stage 6, entry 0, while the editor keeps entry 2. A regular-build
                // stage 3 becomes 4 first and so also starts at 0.
                if (!Application.isEditor)
                {
                    var stagesToSkipEntryIndexFrom = new int[] { 1, 3, 4, 6, 10, 11 };

                    if (System.Array.IndexOf(stagesToSkipEntryIndexFrom, data.stageIndex) >= 0)
                    {
                        data.entryIndex = 0;
                    }
                }

                RunStage(storyModeManager);
            }
            else
            {
                RunStage(storyModeManager);
            }
        }, data.stageIndex, data.entryIndex);
    }

    void RunStage(StoryModeManager storyModeManager)
    {
        // Records the entry the session began at before LoadStage runs.
        data.sessionEntryIndex = data.entryIndex;
        storyModeManager.LoadStage(data, false);
    }
}

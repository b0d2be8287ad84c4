using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// This script is used by a StoryModeManager scene as a _activeStage. It contains required data that is used to load the Boss PVP mode.
/// </summary>
public class LoadBossPVPMode : MonoBehaviour
{
    /* ======================================================================== */
    // Fields

    public BossPvpManager.BossPvpData data;

    /* ======================================================================== */
    // Start

    void Start()
    {
        StartCoroutine(_LoadStoryMode());
    }

    /* ======================================================================== */
    // Internal

    IEnumerator _LoadStoryMode()
    {
        var bossPvpManager = FindObjectOfType<BossPvpManager>();

        // The scene is loaded additively only when no manager exists yet, so an existing manager
        // is reused.
        if (bossPvpManager == null)
        {
            yield return SceneManager.LoadSceneAsync("Boss pvp mode", LoadSceneMode.Additive);
            // Gives the newly loaded scene until the end of the frame before the manager is
            // searched for again.
            yield return new WaitForEndOfFrame();

            bossPvpManager = FindObjectOfType<BossPvpManager>();
        }
        // Runs in both branches, so the scene name here must match the one loaded above.
        SceneManager.SetActiveScene(SceneManager.GetSceneByName("Boss pvp mode"));

        bossPvpManager.Initialize(data);
    }
}

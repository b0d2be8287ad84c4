/*
 * Runs the end-of-demo stage. InitializeStage first runs _InitializeStage, which registers two
 * Yarn commands. Outside the editor it also minimizes other windows and waits two frames. It then
 * sets up a small dialogue bubble that follows the player and loads the Yarn program. After that
 * it dissolves the screen, places Lumi, points the saved story state at the "IdleStageStart" node
 * and applies that state to the virtual desktop. The EndOfDemoScreen command plays a timed
 * sequence: it fades to black, shows the end screen, flashes the creepy eyes, switches the music
 * and reports analytics, then hands control back to Yarn.
 */
using System.Collections;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class DemoEndFunctions : StageFunctions
{
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] public UIFadeable _endScreen;
    [SerializeField] private ChangeBackgroundMusic _demoEndsceneMusic;
    [SerializeField] private SpriteRenderer _demoEndBackground;
    [SerializeField] private GameObject _creepyEyes;
    [SerializeField] private PlaySoundMonoCommand _staticSFX;

    [Inject] ExtendedWindowController _windowController;
    [Inject] AnalyticsManager _analyticsManager;
    [Inject] private AnalyticsManager analyticsManager;

    public void RunStage()
    {
        analyticsManager.ReportEvent("ReachedDemoEndStage");
    }

    public override IEnumerator InitializeStage(int entryIndex)
    {
        Debug.Log("Initializing demo stage part 1");
        // Yielding the nested enumerator makes Unity run it to the end, including the two-frame
        // wait, before part 2 starts.
        yield return _InitializeStage();

        Debug.Log("Initializing demo stage part 2");

        DissolveScreen();
        PlaceLumi();
        // The node name is written into the save's story state before SetState is called, so the
        // desktop manager receives state that already points at "IdleStageStart".
        _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "IdleStageStart";
        _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, true);

        Debug.Log("Initializing demo stage part 3");
    }

    private IEnumerator _InitializeStage()
    {
        Stage stage = GetComponentInParent<Stage>();
        // EndOfDemoScreen runs as its own coroutine and receives Yarn's onComplete. Yarn therefore
        // waits until that coroutine calls it, about 6 seconds later.
        stage.AddYarnCommand("EndOfDemoScreen", (parameters, onComplete) => StartCoroutine(EndOfDemoScreen(onComplete)));
        stage.AddYarnCommand("CreepyEyes", CreepyEyes);

        if (!Application.isEditor)
        {
            _windowController.MinimizeAllToDesktop();
            _windowController.BringThisToFront();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
        }

        dialogueUI.useSmallDialogueUI = true;
        dialogueUI.bubbleTransformToFollow = _player.transform;
        dialogueBubble.ForceRefresh();
        _startDialogue.LoadYarnProgram();
    }

    private IEnumerator EndOfDemoScreen(System.Action onComplete)
    {
        // Timeline from t=0: music and screen fade over 3 s. The fade callback parks the frozen
        // player at (0,100) behind the end screen. The eyes flash at t=1, the music changes at
        // t=3, and analytics and onComplete follow at t=6.
        _audioManager.FadeVMusicVolume(0, 3);
        _screenEffectsManager
            .FadeIn(Color.black, 3, 0, () =>
            {
                Cursor.visible = true;
                _player.rigidbody.isKinematic = true;
                _player.rigidbody.position = new Vector2(0, 100);
                _endScreen.gameObject.SetActive(true);
                _endScreen.Show(3);
                _demoEndBackground.gameObject.SetActive(true);
                _screenEffectsManager.FadeOut(Color.black, 2, 1);
            });

        yield return new WaitForSeconds(1);
        StartCoroutine(CreepyEyes(null));
        yield return new WaitForSeconds(2);
        _demoEndsceneMusic.ChangeMusic();

        yield return new WaitForSeconds(3);
        _analyticsManager.ReportEvent("ReachedDemoEndScreen");
        onComplete();
    }

    public void DeleteSaveFile()
    {
        _saveManager.DeleteGameSaveFile();
    }

    /// <summary>
    /// Saves the current animation, shows "horror" and the eyes for 0.4 s, then restores both.
    /// complete is null when EndOfDemoScreen calls this, hence the ?.Invoke.
    /// </summary>
    private IEnumerator CreepyEyes(System.Action complete)
    {
        _staticSFX.CreateChannelLooped();

        string playerExpression = _player.animationSystem.currentAnimation;
        _player.animationSystem.ForceSetAnimation("horror");
        _creepyEyes.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.4f);
        _creepyEyes.gameObject.SetActive(false);
        _player.animationSystem.ForceSetAnimation(playerExpression);

        _staticSFX.DestroyChannel();
        complete?.Invoke();
    }
}

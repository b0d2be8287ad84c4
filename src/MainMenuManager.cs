/*
 * Runs the main menu stage. A particle transform bobs sideways without end, and each play button
 * starts one coroutine that may look for running processes and show a warning instead, or else
 * fades the menu, stops the music and loads a story stage. Menu input is turned off while a screen
 * or transition is active and back on when the warning or language menu closes. InitializeStage
 * parks and freezes the player and switches its input to UI actions.
 */
using DG.Tweening;
using System.Collections;
using Zenject;
using System.Threading.Tasks;
using UnityEngine;

public class MainMenuManager : StageFunctions {
    [SerializeField] UIFadeable _canvasUIFadeable;
    [SerializeField] InputEventListener _inputEventListener;
    [SerializeField] Transform _playerParticleSystem;
    [SerializeField] AudioClip _backgroundMusic;
    [SerializeField] UIFadeable _streamerWarning;

    [Inject] ExtendedWindowController _windowController;

    void Awake() {
        // The tween id is the transform itself, so DOTween.Kill(_playerParticleSystem) later stops
        // this endless yoyo. SetRelative makes it swing 1 unit from its current x over 2 seconds.
        _playerParticleSystem.DOMoveX(1, 2)
            .SetEase(Ease.InOutSine)
            .SetId(_playerParticleSystem)
            .SetLoops(-1, LoopType.Yoyo)
            .SetRelative();
    }

    public void PlayPressedWithWarning() => StartCoroutine(_PlayGame(1, true));
    public void PlayPressed() => StartCoroutine(_PlayGame(1, false));
    /// <summary>
    /// The chapter 4 entry loads stage index 10 instead of 1.
    /// </summary>
    public void PlayPressedChapter4() => StartCoroutine(_PlayGame(10, false));

    IEnumerator _PlayGame(int index, bool showWarning) {
        _inputEventListener.enabled = false;

        if (showWarning) {
            bool isStreaming = false;

            // The process lookup runs off the main thread, and the coroutine polls each frame
            // until the task completes.
            Task task = new(() => {
                isStreaming = _windowController.GetProcessByNames("obs", "obs64") != null;
            });

            task.Start();
            while (!task.IsCompleted) {
                yield return null;
            }

            if (isStreaming) {
                _streamerWarning.GetComponentInChildren<InputEventListener>().enabled = true;
                _streamerWarning.Show(.3f);
                // The coroutine ends here with menu input still off; CloseStreamerWarning turns it
                // back on.
                yield break;
            }
        }

        CloseStreamerWarning();

        _canvasUIFadeable.Hide(.3f);
        Camera.main.GetComponent<Animator>().enabled = true;

        _audioManager.StopMusic(3);
        // Waits the same 3 seconds as the music fade before killing the tween and loading.
        yield return new WaitForSeconds(3);

        DG.Tweening.DOTween.Kill(_playerParticleSystem);

        // Reuses the current stage data but sets the stage index, entry 0 and one player.
        var data = _storyModeManager.currentStageData;
        data.stageIndex = index;
        data.entryIndex = 0;
        data.numberOfPlayers = 1;
        _storyModeManager.LoadStage(data);
        yield break;
    }

    public void CloseStreamerWarning() {
        _inputEventListener.enabled = true;

        if (_streamerWarning != null) {
            _streamerWarning.GetComponentInChildren<InputEventListener>().enabled = false;
            _streamerWarning.Hide(.3f);
        }
    }

    public void ChangeLanguagePressed() {
        _inputEventListener.enabled = false;
        var pauseMenu = FindObjectOfType<PauseMenu>();
        pauseMenu.screenGroup.onHide.AddListener(OnLanguageMenuClosed);
        pauseMenu.OpenLanguageSelectionScreen();
    }

    public void ExitPressed() => Application.Quit();

    void OnLanguageMenuClosed() {
        FindObjectOfType<PauseMenu>().screenGroup.onHide.RemoveListener(OnLanguageMenuClosed);
        _inputEventListener.enabled = true;
    }

    public override IEnumerator InitializeStage(int entryIndex) {
        _inputEventListener.enabled = true;

        _player.characterMovementController.rigidbody.isKinematic = true;
        _player.characterMovementController.rigidbody.simulated = false;

        _player.enabled = false;
        _player.transform.position = new Vector3(0, 100, 0);

        _player.entity.properties.GetObjectOfType<UnityEngine.InputSystem.PlayerInput>().SwitchCurrentActionMap("UI");

        _audioManager.ChangeMusic(_backgroundMusic);
        yield break;
    }
}

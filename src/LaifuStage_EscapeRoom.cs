/*
 * Runs the escape room sequence through Yarn commands that Initialize registers on the parent
 * Stage. Initialize freezes the player, locks the cursor and starts the first dialogue node.
 * Dialogue then switches between NPC and Laifu cameras and calls StartEscapeRoomGameplay. That
 * call hands control to a fixed camera with a crosshair and turns the pause-menu key into the way
 * out. Pressing it plays the win effects, restores pausing and, after 3 s, runs the escape
 * dialogue. EscapeRoomExit then sends the player back through the exit portal and returns physics
 * and the main camera to them.
 */
using System;
using System.Collections;
using Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;
using Debug = UnityEngine.Debug;

public class LaifuStage_EscapeRoom : MonoBehaviour
{
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private Camera _mainCamera;
    [SerializeField] private CinemachineVirtualCamera _npc1vcam;
    [SerializeField] private CinemachineVirtualCamera _npc2vcam;
    [SerializeField] private CinemachineVirtualCamera _laifuvcam;
    [SerializeField] private CinemachineVirtualCamera _playerVcam;
    [SerializeField] private CinemachineBrain _cameraBrain;
    [SerializeField] private EscapeRoomButtonInteractor _buttonInteractor;
    [SerializeField] private InputAction togglePauseMenuAction;
    [SerializeField] private GameObject _winParent;
    [SerializeField] private GameObject _baloonsParent;
    [SerializeField] private RoomPortal _exitPortal;
    [SerializeField] private GameObject _crosshair;

    public UnityEvent onEscapeRoomEnter;
    public UnityEvent onEscapeRoomExit;

    [Inject] private PlayerInputController _playerController;
    [Inject] private PlayerCommands playerCommands;
    [Inject] private StoryModeManager _storyMode;
    [Inject] private ScoreService _scoreService;
    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private VariableStorageBehaviour _variableStorage;
    
    private bool _isListeningToESC;

    public void Initialize()
    {
        Stage mystage = GetComponentInParent<Stage>();
        mystage.AddYarnCommand("NPC1Zoom", NPC1Zoom);
        mystage.AddYarnCommand("NPC2Zoom", NPC2Zoom);
        mystage.AddYarnCommand("LaifuZoom", LaifuZoom);
        mystage.AddYarnCommand("StartEscapeRoomGameplay", StartEscapeRoomGameplay);
        mystage.AddYarnCommand("CalculateScorePointsNeeded", CalculateScorePointsNeeded);
        mystage.AddYarnCommand("GrantExactAmountOfMoney", GrantExactAmountOfMoney);
        mystage.AddYarnCommand("EscapeRoomExit", EscapeRoomExit);

        // The rigidbody is made kinematic and its velocity zeroed so the player stays in place
        // while in the room; the portal listener in EscapeRoomExit undoes this.
        _playerController.rigidbody.isKinematic = true;
        _playerController.rigidbody.velocity = Vector2.zero;
        _playerController.inputEnabled = false;

        Cursor.lockState = CursorLockMode.Locked;
        _startDialogue.RunDialogueFromNode("EscapeRoom_1");
        onEscapeRoomEnter.Invoke();
    }

    public void NPC1Zoom(string[] parameters)
    {
        // Both NPC zooms re-enable the brain, which gameplay turns off, and leave only one NPC
        // camera active, so the brain follows that one.
        _cameraBrain.enabled = true;
        _npc1vcam.gameObject.SetActive(true);
        _npc2vcam.gameObject.SetActive(false);
    }

    public void NPC2Zoom(string[] parameters)
    {
        _cameraBrain.enabled = true;
        _npc2vcam.gameObject.SetActive(true);
        _npc1vcam.gameObject.SetActive(false);
    }

    public void LaifuZoom(string[] parameters)
    {
        _npc1vcam.gameObject.SetActive(false);
        _laifuvcam.gameObject.SetActive(true);
    }

    public void StartEscapeRoomGameplay(string[] parameters, Action onComplete)
    {
        StartCoroutine(_StartEscapeRoomGameplay(onComplete));
    }

    /// <summary>
    /// onComplete is called only after the one-second wait and full setup, so the dialogue resumes
    /// once gameplay input is live.
    /// </summary>
    IEnumerator _StartEscapeRoomGameplay(Action onComplete)
    {
        _laifuvcam.gameObject.SetActive(false);
        yield return new WaitForSeconds(1f);
        _playerVcam.gameObject.SetActive(false);
        // With the brain disabled, Cinemachine stops driving the camera, which then keeps its last
        // pose during gameplay.
        _cameraBrain.enabled = false;
        _buttonInteractor.enabled = true;
        _crosshair.SetActive(true);
        // Story pausing is turned off while the pause key is repurposed, so pressing it triggers
        // the escape and does not open the pause menu.
        _storyMode.DisablePausing();
        togglePauseMenuAction.started += OnEscapePressed;
        togglePauseMenuAction.Enable();
        // This flag lets StopListeningToESC unsubscribe only if the subscription was made.
        _isListeningToESC = true;
        onComplete();
    }

    void CalculateScorePointsNeeded()
    {
        // Example: with a score of 12500 the variable becomes 7500. It goes negative if the score
        // is above 20000.
        int score = 20000 - _scoreService.score;
        _variableStorage.SetValue("$scorePointsNeededForTreasure", score);
    }

    public void GrantExactAmountOfMoney(string[] parameters, Action onComplete)
    {
        StartCoroutine(_GrantExactAmountOfMoney(onComplete));
    }

    IEnumerator _GrantExactAmountOfMoney(Action onComplete)
    {
        playerCommands.TogglePlayerScoreUI(true);
        // The score is set to exactly 20000 rather than incremented, so it matches the target used
        // by CalculateScorePointsNeeded whatever it was before.
        _scoreService.score = 20000;
        yield return new WaitForSeconds(1.5f);
        playerCommands.TogglePlayerScoreUI(false);
        onComplete();
    }

    public void EscapeRoomExit(string[] parameters)
    {
        _variableStorage.SetValue("$escapeRoomBeaten", 1);
        Cursor.lockState = CursorLockMode.None;
        // The listener runs midway through the portal transition, so physics, the main camera and
        // the exit event switch over while the transition hides the change.
        _exitPortal.onMidSwitch.AddListener(() =>
        {
            _playerController.rigidbody.isKinematic = false;
            _mainCamera.gameObject.SetActive(true);
            _mainCamera.GetComponent<CameraController>().ForceMoveToPosition(_playerController.transform.position);
            onEscapeRoomExit.Invoke();
        });
        _exitPortal.StartRoomTransition();
    }

    private void OnDestroy()
    {
        StopListeningToESC();
    }

    void StopListeningToESC()
    {
        if (_isListeningToESC)
        {
            togglePauseMenuAction.started -= OnEscapePressed;
            togglePauseMenuAction.Disable();
            // A coroutine can only start on an active, enabled behaviour. During teardown, pausing
            // is restored at once; otherwise it is restored after a 0.5 s delay.
            if(isActiveAndEnabled)
                StartCoroutine(_DelayedActivatePausing());
            else
                _storyMode.EnablePausing();
        }
    }

    private IEnumerator _DelayedActivatePausing()
    {
        yield return new WaitForSeconds(.5f);
        _storyMode.EnablePausing();
    }

    private void OnEscapePressed(InputAction.CallbackContext context)
    {
        // The Started check keeps a single key press from running the win sequence more than once
        // within the same callback sequence.
        if (context.phase == InputActionPhase.Started)
        {
            _winParent.SetActive(true);
            _baloonsParent.SetActive(true);
            foreach (Rigidbody rb in _baloonsParent.GetComponentsInChildren<Rigidbody>())
            {
                // Each balloon gets a random horizontal push and spin, with each component between
                // -1 and 1, so they scatter differently every time.
                rb.AddForce(new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, UnityEngine.Random.Range(-1f, 1f)));
                rb.AddTorque(new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(-1f, 1f)));
            }

            _crosshair.SetActive(false);
            StopListeningToESC();
            StartCoroutine(EndingCutscene());
        }
    }

    IEnumerator EndingCutscene()
    {
        // The 3 s wait gives the win effects time to play before the escape dialogue starts.
        yield return new WaitForSeconds(3);
        _startDialogue.RunDialogueFromNode("EscapeRoom_Escape");
    }

}

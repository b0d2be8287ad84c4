/*
 * Runs a versus stage. Initialize stores the match data and loads the stage scene; once loaded,
 * players are spawned, bound in the container and the stage starts at the entry index. ResetStage
 * tears down the dialogue, tweens, pause, players, scene and bindings, then calls Initialize again
 * with the same data. A pause action toggles between the player's map and the UI map with time
 * stopped, and does nothing while isGameover is set.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Yarn.Unity;
using Zenject;

public class BossPvpManager : MonoBehaviour
{
    [System.Serializable]
    public class BossPvpData
    {
        public string stageName;

        [System.Serializable]
        public class PlayerData
        {
            public bool isUsingController;
            public int lives;
        }

        public PlayerData[] players;
        public int playerLives;
        public int entryIndex;
    }

    [SerializeField] PlayerInputController _playerPrefab;

    [SerializeField] UIScreenGroup _screenGroup;
    [SerializeField] UIScreen _pauseScreen;
    
    [SerializeField] DialogueRunner _dialogueRunner;
    [SerializeField] LivesUICounter _playerLivesUICounter;

    [SerializeField] InputAction togglePauseMenuAction;

    [Inject] DiContainer _container;
    [Inject] TimeManager _timeManager;
    [Inject] AudioManager _audioManager;
    [SerializeField] StageLoader _stageLoader;


    List<PlayerInputController> _players = new List<PlayerInputController>();

    BossPvpData _data;

    List<Stage> loadedStages = new List<Stage>();
    bool isPaused;
    public bool isBattleOngoing { get; set; }
    bool isGameover;

    private string playerInputMapBeforePause;

    private void Awake()
    {
        // Fixes the frame rate at 60 and the screen at 1280x720 fullscreen. The cursor is hidden
        // outside the editor.
        Application.targetFrameRate = 60;
        Screen.SetResolution(1280, 720, true);

        if(!Application.isEditor)
        {
            Cursor.visible = false;
        }

        // The pause action is enabled on its own, outside any PlayerInput map. This lets it keep
        // firing after the player is switched to the UI map.
        togglePauseMenuAction.performed += TogglePauseMenuActionPerformed;
        togglePauseMenuAction.Enable();
    }

    public void Initialize(BossPvpData data)
    {
        _data = data;
        _stageLoader.LoadStageScene(data.stageName, () => StartCoroutine(OnStageAssetLoaded()));
    }

    /// <summary>
    /// The same steps as story mode's stage load: the stage scene is made active and injected, the
    /// players are spawned with their lives, then the stage starts at the entry index.
    /// </summary>
    private System.Collections.IEnumerator OnStageAssetLoaded() {
        // FindObjectOfType returns a Stage from any loaded scene. That it finds the new stage
        // relies on only one Stage being present.
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(_data.stageName));
        Stage stage = FindObjectOfType<Stage>();
        loadedStages.Add(stage);

        // The stage and players are injected from a child container, while the players themselves
        // are bound in the parent _container.
        var stageContainer = _container.CreateSubContainer();
        stageContainer.InjectGameObject(stage.gameObject);

        for (int i = 0; i < _data.players.Length; i++)
        {
            var player = _stageLoader.InstantiateObject(_playerPrefab, stageContainer);
            // Each player is bound under its index as id. Player 0 is also bound without an id, so
            // an id-less inject of PlayerInputController receives player 0.
            _container.Bind<PlayerInputController>().WithId(i).FromInstance(player);
            if (i == 0) _container.Bind<PlayerInputController>().FromInstance(player);
            _players.Add(player);

            player.transform.position = stage.defaultSpawnPoint.position;
            // Lives become the base value of the health stat; for example, 3 lives give a base
            // health of 3. The UI counter shows only player 0's lives.
            player.entity.properties.GetObjectOfType<Damageable>().healthStat.baseValue = _data.players[i].lives;
        }
        _playerLivesUICounter.lives = _data.players[0].lives;

        stage.InitializeBindings();
        stage.Initialize();

        // StartStage runs at the end of this frame rather than straight after Initialize.
        yield return new WaitForEndOfFrame();

        stage.StartStage(_data.entryIndex);
    }

    public void SetStageEntryForCurrentStageData(int index)
    {
        // Without data the call only logs an error. Otherwise the new index is used by the next
        // Initialize, including the one a reset triggers.
        if(_data == null)
        {
            Debug.LogError("story mode data is null");
            return;
        }

        _data.entryIndex = index;
    }

    [ContextMenu("ResetStage")]
    public void ResetStage()
    {
        StartCoroutine(_ResetStage());
    }

    IEnumerator _ResetStage()
    {
        // The dialogue UI's coroutines are stopped and it is hidden instantly before the runner is
        // stopped and cleared.
        _dialogueRunner.dialogueUI.StopAllCoroutines();
        _dialogueRunner.dialogueUI.GetComponent<UIFadeable>().Hide(0);

        _dialogueRunner.Stop();
        _dialogueRunner.Clear();

        yield return new WaitForEndOfFrame();

        // KillAll(false) kills every tween without jumping it to its end.
        DOTween.KillAll(false);

        _screenGroup.Close();
        isPaused = false;
        _timeManager.ResumeTime();

        // Players are destroyed and the list is emptied before the scene unload.
        foreach(var player in _players)
        {
            Destroy(player.gameObject);
        }

        _players.Clear();

        // Yielding on the unload operation waits until the scene is gone before the bindings are
        // removed.
        yield return SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());

        // Dropped from the container, with and without their ids, so later resolves don't return a destroyed player.
        _container.Unbind<PlayerInputController>();
        for (int i = 0; i < _data.players.Length; i++) _container.UnbindId<PlayerInputController>(i);

        isGameover = false;

        // The stored data is reused, so lives, stage name and any updated entryIndex carry over to
        // the new run.
        Initialize(_data);
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    void TogglePauseMenuActionPerformed(InputAction.CallbackContext obj)
    {
        if (isGameover)
        {
            return;
        }

        // Map switching acts only on player 0's PlayerInput.
        PlayerInput input = _players[0].entity.properties.GetObjectOfType<PlayerInput>();
 
        if (isPaused)
        {
            input.SwitchCurrentActionMap(playerInputMapBeforePause);

            if (_dialogueRunner.IsDialogueRunning)
            {
                _audioManager.ResumeMusic();
            }

            _timeManager.ResumeTime();

            _screenGroup.Close();
        }
        else
        {
            // The current map name is saved so unpausing returns to that map rather than a fixed
            // one.
            playerInputMapBeforePause = input.currentActionMap.name;
            input.SwitchCurrentActionMap("UI");

            // Music is paused only if dialogue is running. On resume the dialogue state is checked
            // again at that moment.
            if (_dialogueRunner.IsDialogueRunning)
            {
                _audioManager.PauseMusic();
            }

            _timeManager.StopTime();
            _screenGroup.Open(_pauseScreen);
        }

        isPaused = !isPaused;
    }

    public void OnDifficultyChangedCallback()
    {
        // Restarts during a battle, or when player 0's final health value is exactly 0.
        if (isBattleOngoing || _players[0].entity.properties.GetObjectOfTypeWithTag<Stat>("healthStat").finalValue == 0)
        {
            ResetStage();
        }
    }

}

/*
 * Runs story mode: it sets up services and DLC flags, loads and unloads stages, spawns players and
 * handles pausing. LoadStage starts a coroutine that unloads any current stage first. It then
 * loads the game save, then the settings, through nested callbacks. Next it instantiates the stage
 * through StageLoader and hands it to OnStageAssetLoaded. That method spawns and binds players,
 * wires their damage, death and input listeners, waits for lumi files on desktop stages, saves and
 * starts the stage. UnloadCurrentStageCoroutine undoes this. The isLoadingStage and
 * isUnloadingStage flags block resets and pause toggles while either is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using Yarn;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Zenject;
using Random = UnityEngine.Random;

public class StoryModeManager : MonoBehaviour
{
    //managers
    [Inject] private DiContainer _container;
    [Inject] private TimeManager _timeManager;
    [Inject] private AudioManager _audioManager;
    [Inject] private SaveManager _saveManager;
    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private LumiFileManager _lumiFileManager;
    [Inject] private SettingsManager _settingsManager;
    [Inject] private VirtualDesktopManager _virtualDesktopManager;
    [Inject] private PlayerCommands _playerCommands;
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private LocalizationService _localizationService;
    [Inject] private InputFieldWindow _inputFieldWindow;
    [Inject] private DebugMenu _debugMenu;
    [Inject] private IGameStoreService _gameStore;

    [Header("Settings")]
    public int basePlayerLives;
    public bool forceClownDlcInEditor;
    public bool forceGamingClownDlcInEditor;
    public uint clownDlcAppId;
    public uint gamingClownDlcAppId;

    [Header("References")]
    [SerializeField] PlayerInputController _playerPrefab;
    [SerializeField] UIScreenGroup _screenGroup;
    [SerializeField] PauseMenu _pauseMenu;
    [SerializeField] UIScreen _pauseScreen;
    [SerializeField] Yarn.Unity.DialogueRunner _dialogueRunner;
    [SerializeField] YarnDialogueUIRouter _dialogueRouter;
    [SerializeField] LivesUICounter _playerLivesUICounter;
    [SerializeField] InputAction togglePauseMenuAction;
    [SerializeField] private StageLoader _stageLoader;
    [SerializeField] EventMessenger _eventMessenger;
    [SerializeField] MenuListButtonItem _continueMenulistItem;
    [SerializeField] WindowsUtilityCommunicationManager _desktopControllerMessenger;
    [SerializeField] StartDialogue _startGlobalDialogue;
    [SerializeField] MetaMenu _metaMenu;
    [SerializeField] Camera _desktopInputCamera;
    [SerializeField] ClownNoseColorChanger _clownNoseColorChanges;

    public bool isBattleOngoing { get; set; }
    public Stage currentStage { get; private set; }
    public bool isUnloadingStage { get; private set; }
    public bool isLoadingStage { get; private set; }

    /// <summary>
    /// Assigned together with currentStageData in _LoadStage, so other code can reach the same
    /// object without a reference to this manager.
    /// </summary>
    public static StoryModeData currentStageDataStatic; 
    public StoryModeData currentStageData { get; private set; }

    public BuildType buildType { get; private set; }
    public bool clownNoseEnabled { get; private set; }
    public bool gamingClownNoseEnabled { get; private set; }

    /// <summary>
    /// Set when a player's death sequence ends with no lives left. While set, the pause toggle is
    /// ignored. UnloadCurrentStageCoroutine clears it.
    /// </summary>
    bool isGameover;

    private List<PlayerInputController> _players = new List<PlayerInputController>();
    /// <summary>
    /// Written both by PauseGame and by each player's onInputMapChanged listener. UnpauseGame
    /// switches back to it, so pausing from any action map returns the player to that map.
    /// </summary>
    private string _playerInputMapBeforePause;
    public bool isPaused { get; private set; }

    [Serializable]
    public class StoryModeData
    {
        [Header("Entry")]
        public int stageIndex;
        [HideInInspector] public int numberOfPlayers;

        public int entryIndex;
        /// <summary>
        /// An auto-property, so Unity does not serialize it and it lives only in memory. ResetStage
        /// and SkipCurrentPhase use it to restart at a later entry than the saved entryIndex.
        /// </summary>
        public int sessionEntryIndex { get; set; }

        public bool stopMusicOnLoad;
    }

    public enum BuildType
    {
        demo,
        festivalDemo,
        regular,
        Web
    }

    public UnityEvent onStageLoaded;
    public UnityEvent onPause;
    public UnityEvent onUnpause;

    private void Awake()
    {
        Application.targetFrameRate = 60; //based on souls games
        if (!Application.isEditor)
        {
            Cursor.visible = false;
        }

        // Subscribed once here. The callback only fires while the action is enabled, which
        // EnablePausing and DisablePausing switch per stage.
        togglePauseMenuAction.performed += TogglePauseMenuActionPerformed;
    }

    /// <summary>
    /// The game store is initialized before the IsDLCEnabled checks below. Owning the gaming clown
    /// DLC also turns on the plain clown nose.
    /// </summary>
    public void Initialize(BuildType buildType)
    {
        this.buildType = buildType;
        _gameStore.Initialize();
        _settingsManager.Initialize();
        _windowController.Initialize(null, null);
        _localizationService.Initialize();
        _desktopControllerMessenger.windowsUtilityComManager.StartRunning();
        ListenToSettingsEvents();

        clownNoseEnabled = (Application.isEditor && forceClownDlcInEditor) || _gameStore.IsDLCEnabled(clownDlcAppId) || _gameStore.IsDLCEnabled(gamingClownDlcAppId);
        gamingClownNoseEnabled = (Application.isEditor && forceGamingClownDlcInEditor) || _gameStore.IsDLCEnabled(gamingClownDlcAppId);
        _dialogueRouter.bigDialogueUI.allowClownNose = clownNoseEnabled;
        _clownNoseColorChanges.gameObject.SetActive(clownNoseEnabled);
        _clownNoseColorChanges.shiftColors = gamingClownNoseEnabled;
    }

    void ListenToSettingsEvents()
    {
        // Both listeners reach _players[0], so they expect a stage with at least one spawned
        // player. Each change is applied to the live ShadowStarAbility and saved right away.
        _settingsManager.onStarAimTypeChanged.AddListener((value) =>
        {
            _players[0].entity.properties.GetObjectOfType<ShadowStarAbility>().aimAtCursor = value == 0; // 0 is normal mode
            _saveManager.currentSettingsData.starAimType = value;
            _saveManager.SaveSettings();
        });
        _settingsManager.onStarAimSensitivityChanged.AddListener((value) =>
        {
            _players[0].entity.properties.GetObjectOfType<ShadowStarAbility>().cursorMoveSettingsMultiplier = value;
            _saveManager.currentSettingsData.aimSensitivity = value;
            _saveManager.SaveSettings();
        });
    }
    
    
    public void LoadStage(StoryModeData data, bool useSessionEntryIndex = false, Action onLoadComplete = null)
    {
        // Returns at once. Completion is reported through onLoadComplete and the onStageLoaded
        // event.
        StartCoroutine(_LoadStage(data, useSessionEntryIndex, onLoadComplete));
    }

    private IEnumerator _LoadStage(StoryModeData data, bool useSessionEntryIndex, Action onLoadComplete = null)
    {
        if (currentStage != null)
        {
            //unload old scene first
            yield return UnloadCurrentStageCoroutine();
        }

        // Unloading clears loadedYarnPrograms and the haveBeenLoaded flag, so the Yarn program is
        // loaded again on every stage load.
        _startGlobalDialogue.LoadYarnProgram();
        
        currentStageData = data;
        currentStageDataStatic = data;
        isLoadingStage = true;
        int entryIndex;
        // Resets and skips pass true and reuse the in-memory session index. A plain load first
        // resets the session index to the saved entryIndex. Example: with entryIndex 2 and the
        // session moved to 4 by SkipCurrentPhase, ResetStage restarts at 4 while LoadStage(data)
        // starts at 2.
        if (useSessionEntryIndex)
        {
            entryIndex = data.sessionEntryIndex;
        }
        else
        {
            data.sessionEntryIndex = data.entryIndex;
            entryIndex = data.entryIndex;
        }

        Debug.Log($"Loading save data for stage {data.stageIndex}");
        // The steps run strictly in this order: game save, then settings, then stage
        // instantiation, then OnStageAssetLoaded. isLoadingStage stays true across the whole
        // chain.
        _saveManager.LoadGameSave(new Action<SaveManager.GameSaveData, bool>((gameSaveData, isNewSave) =>
        {
            _saveManager.LoadSettings(new Action<SaveManager.SettingsSaveData>((settingsData) =>
            {
                _settingsManager.SetAllKeybindingVariables();
                _settingsManager.SetStarControlValuesFromSave();
                Debug.Log($"instantiating stage {data.stageIndex}");
                StartCoroutine(_stageLoader.InstantiateStage(_container, data.stageIndex, true, new Action<DiContainer, Stage>((container, stage) =>
                {
                    Debug.Log($"Initializing stage {data.stageIndex}");
                    StartCoroutine(OnStageAssetLoaded(container, stage, entryIndex, gameSaveData, onLoadComplete));
                })));
            }));
        }), 0, 0);
    }

    private IEnumerator OnStageAssetLoaded(DiContainer stageContainer, Stage stage, int entryIndex, SaveManager.GameSaveData saveData, Action onLoadComplete)
    {
        currentStage = stage;
        // Making the stage scene active is what lets UnloadCurrentStageCoroutine later find and
        // unload it through GetActiveScene.
        SceneManager.SetActiveScene(currentStage.gameObject.scene);

        if (currentStage.allowPauseMenu)
        {
            EnablePausing();
        }
        else
        {
            DisablePausing();
        }
        // The continue item is reactivated and the pause list refreshed with its cursor on the
        // first entry. This undoes the changes the game-over listener makes to the same menu.
        var pauseScreenML = _pauseScreen.GetComponentInChildren<MenuList>();
        _continueMenulistItem.gameObject.SetActive(true);
        pauseScreenML.RefreshItems();
        pauseScreenML.listIndex = 0;

        if (currentStageData.stopMusicOnLoad)
        {
            _audioManager.StopMusic();
        }

        // Both demo build types count as a demo for the dialogue scripts.
        _dialogueRunner.variableStorage.SetValue("$isDemo", buildType == BuildType.demo || buildType == BuildType.festivalDemo);

        _virtualDesktopManager.SetState(saveData.states.freeState, false);
        for (int i = 0; i < currentStageData.numberOfPlayers; i++)
        {
            var player = _stageLoader.InstantiateObject(_playerPrefab, stageContainer);
            // Each player is bound twice: under its index as ID and without an ID. Unloading
            // removes an ID 0 binding and an unnamed one.
            this._container.Bind<PlayerInputController>().WithId(i).FromInstance(player);
            this._container.Bind<PlayerInputController>().FromInstance(player);

            _players.Add(player);

            player.transform.position = currentStage.defaultSpawnPoint.position;

            ResetPlayerLives(saveData, player);

            // The star ability is granted only when the Yarn variable says the story has reached
            // it. Aim mode and sensitivity then come from the settings loaded earlier, with aim
            // type 0 meaning aim at the cursor.
            if (_dialogueRunner.variableStorage.GetValue("$hasStarAbility").AsBool)
            {
                var shadowStarAbility = player.entity.properties.GetObjectOfType<ShadowStarAbility>();
                player.hasStarAbility = true;
                shadowStarAbility.aimAtCursor = _saveManager.currentSettingsData.starAimType == 0;
                shadowStarAbility.cursorMoveSettingsMultiplier = _saveManager.currentSettingsData.aimSensitivity;
                shadowStarAbility.CreateStar();
            }
            player.entity.properties.GetObjectOfType<DesktopCharacter>().gameObject.SetActive(currentStage.isDesktopStage);
            
            player.characterMovementController.SetCharacterAsBouncy(currentStage.isDesktopStage);

            if (!currentStage.isDesktopStage)
            {
                _virtualDesktopManager.SetResolution(false);
            }

            // The lives counter drops by one per hit only while the Damageable's
            // lowerHealthOnDamageRecieved is set.
            player.entity.properties.GetObjectOfType<Damageable>().onDamaageReceived.AddListener((damageable, damageData) =>
            {
                if (player.entity.properties.GetObjectOfType<Damageable>().lowerHealthOnDamageRecieved)
                {
                    _playerLivesUICounter.lives--;
                }
            });
            // Game over stops the stage, opens the pause screen in its out-of-lives state, stops
            // time and moves input to the UI map. The StopTime request is balanced by the
            // ResumeTime in UnloadCurrentStageCoroutine.
            player.entity.properties.GetObjectOfType<PlayerDeathSequence>().onSequenceEndNoLivesLeft.AddListener(() =>
            {
                isGameover = true;
                var pauseScreenML = _pauseScreen.GetComponentInChildren<MenuList>();
                _pauseMenu.OnOutOfLives();
                pauseScreenML.RefreshItems();
                pauseScreenML.listIndex = 0;
                currentStage.StopStage();
                _screenGroup.Open(_pauseScreen);
                _timeManager.StopTime();
                player.entity.properties.GetObjectOfType<PlayerInput>().SwitchCurrentActionMap("UI");
                _playerLivesUICounter.uiFadeable.Hide(0.3f);
            });
            player.onInputMapChanged.AddListener((inputMapName) =>
            {
                _playerInputMapBeforePause = inputMapName;
            });
            // God mode is applied again to each new player if it was active.
            if(_debugMenu.isGodModeActive)
                _debugMenu.ToggleGodMode(true);

            player.characterRenderer.mainSpriteRenderer.transform.GetChild(0).gameObject.SetActive(clownNoseEnabled);

            // Camera.main may lack a CameraController, so the target is added only when one is
            // found.
            var mainCamera = Camera.main.GetComponent<CameraController>();
            if (mainCamera)
                mainCamera.AddCameraTarget(player.transform);

            _virtualDesktopManager.Initialize(player);
        }


        _inputFieldWindow.Clear();

        _eventMessenger.InvokeEvent("GameplayEnd");

        if (currentStage.darkenSkinOnFirstFrame)
        {
            _screenEffectsManager.FadeIn(Camera.main.backgroundColor, 0, 0);
        }
        currentStage.InitializeBindings();

        // On desktop stages the loop below spins frame by frame until CreateFiles calls back. If
        // that callback never runs, loading never finishes and isLoadingStage stays true.
        bool wait = true;
        if (currentStage.isDesktopStage)
        {
            //look for more lumi files
            _lumiFileManager.CreateFiles(() =>
            {
                wait = false;
            });
            // Desktop stages set the screen dissolve to 1, use the small dialogue UI and enable
            // the desktop input camera. Other stages reverse all three.
            _screenEffectsManager.SetScreenDissolveValue(1);
            _dialogueRouter.useSmallDialogueUI = true;
            _desktopInputCamera.gameObject.SetActive(true);
        }
        else
        {
            wait = false;
            _screenEffectsManager.SetScreenDissolveValue(0);
            _dialogueRouter.useSmallDialogueUI = false;
            _desktopInputCamera.gameObject.SetActive(false);
        }

        Debug.Log("Waiting for lumi files to be created");
        while (wait)
        {
            yield return null;
        }
        Debug.Log("Finished creating lumi files");

        currentStage.Initialize();

        // The save and the stage start are pushed to the end of the frame, after
        // currentStage.Initialize has run.
        yield return new WaitForEndOfFrame();

        _saveManager.SaveGame();

        // Cleared before StartStage, so pausing and resetting are allowed as soon as the stage has
        // started.
        isLoadingStage = false;

        currentStage.StartStage(entryIndex);


        _eventMessenger.InvokeEvent("stageInitialized");

        onStageLoaded.Invoke();

        onLoadComplete?.Invoke();

        Debug.Log("Loading stage done");
    }

    public void ResetPlayerLives()
    {
        ResetPlayerLives(_saveManager.currentGameSave, _players[0]);
    }

    void ResetPlayerLives(SaveManager.GameSaveData saveData, PlayerInputController player)
    {
        // Example: basePlayerLives 3 and bonusLives 2 set the health stat's baseValue and the UI
        // counter to 5.
        int playerLives = basePlayerLives + saveData.bonusLives;
        player.entity.properties.GetObjectOfType<Damageable>().healthStat.baseValue = playerLives;
        _playerLivesUICounter.lives = playerLives;
    }

    public int GetMaximumPlayerLives()
    {
        return basePlayerLives + _saveManager.currentGameSave.bonusLives;
    }

    public void DisablePausing()
    {
        togglePauseMenuAction.Disable();
    }

    public void EnablePausing()
    {
        togglePauseMenuAction.Enable();
    }

    public void SetStageEntryForCurrentStageData(int index, bool isSessionIndex, bool saveOnlyIfNewIndexIsBiggerThanCurrent = false)
    {
        if (currentStageData == null)
        {
            Debug.LogError("story mode data is null");
            return;
        }

        // The check compares against the saved entryIndex even for session updates. With
        // entryIndex 3 and the flag set, an index of 2 or 3 changes nothing, while 5 is applied.
        if (saveOnlyIfNewIndexIsBiggerThanCurrent && currentStageData.entryIndex >= index) return;

        if (!isSessionIndex)
        {
            currentStageData.entryIndex = index;
            // Only the persistent index is written to disk. The session index below is updated in
            // both cases.
            _saveManager.SaveGame();
        }
        currentStageData.sessionEntryIndex = index;
    }

    public void SkipCurrentPhase()
    {
        // Skipping stops at the last entry point. With four entries in onStageStartedEntryIndex, a
        // session index of 3 returns here.
        if (currentStageData.sessionEntryIndex == currentStage.onStageStartedEntryIndex.Length - 1)
        {
            return;
        }
        _audioManager.StopMusic();
        currentStageData.sessionEntryIndex++;
        ResetStage();
    }

    [ContextMenu("ResetStage")]
    public void ResetStage()
    {
        StartCoroutine(_ResetStage());
    }

    private IEnumerator _ResetStage()
    {
        // A reset requested while a load or unload is running is dropped.
        if (isUnloadingStage || isLoadingStage) yield break;
        yield return UnloadCurrentStageCoroutine();
        // currentStage is null by now, so LoadStage does not unload a second time, and true makes
        // it start at the session index.
        LoadStage(currentStageData, true);
    }

    public IEnumerator UnloadCurrentStageCoroutine()
    {
        // Expects a loaded currentStage, because its fields are read right away.
        isUnloadingStage = true;

        Debug.Log("Unloading current stage");
        //unload old scene first
        if (currentStage.isDesktopStage)
        {
            _lumiFileManager.ToggleWatchFiles(false);
            if (_virtualDesktopManager.isDesktopModeActive)
            {
                _virtualDesktopManager.ExitDesktopMode();
            }
        }

        if (_metaMenu.isOpen)
        {
            _metaMenu.CloseMenuInstant();
        }
        _playerCommands.TogglePlayerScoreUI(false);
        _playerCommands.TogglePlayerUILives(false);

        //stop all coroutines from the ui
        _dialogueRunner.dialogueUI.StopAllCoroutines();
        //stop yarn and make the dialogue ui dissapear
        if(_dialogueRunner.dialogueUI is YarnDialogueUIRouter)
            ((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).Hide(0);
        _dialogueRunner.Stop();
        _dialogueRunner.Clear();

        // Lets _LoadStage load the Yarn program again on the next load.
        _startGlobalDialogue.haveBeenLoaded = false;

        _localizationService.loadedYarnPrograms.Clear();

        yield return new WaitForEndOfFrame();

        // Kills and clears every DOTween tween, including ones started by other objects such as
        // TimeManager's time ramps.
        DOTween.KillAll();
        DOTween.Clear();

        _screenGroup.Close();
        isPaused = false;

        // Resumes time after a pause or a game over. This also means the next stage begins at
        // normal speed.
        _timeManager.ResumeTime();

        foreach (var p in _players)
        {
            // Destroy takes effect at the end of the frame, and the following yield lets that
            // happen before the scene unloads.
            Destroy(p.gameObject);
        }
        _players.Clear();

        yield return null;

        // Unloads the active scene, which OnStageAssetLoaded made the stage's own scene.
        yield return SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());

        yield return null;

        _container.UnbindId<PlayerInputController>(0);
        _container.Unbind<PlayerInputController>();

        isGameover = false; 
        isUnloadingStage = false;
        // Cleared last. LoadStage and the pause toggle both check this field.
        currentStage = null;
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    void TogglePauseMenuActionPerformed(InputAction.CallbackContext obj)
    {
        // Toggling is ignored after game over, with no stage loaded, on desktop stages, and while
        // a load or unload runs.
        if (isGameover || currentStage == null || currentStage.isDesktopStage || isLoadingStage || isUnloadingStage)
        {
            return;
        }
        else if (isPaused)
        {
           UnpauseGame();
        }
        else
        {
            PauseGame();
        }
    }

    public void PauseGame()
    {
        var playerInput = _players[0].entity.properties.GetObjectOfType<PlayerInput>();
        // On stage 10 the input that matters belongs to the SpacePlayerInputController found in
        // the scene, not the first player. The same switch is made in UnpauseGame.
        if(_saveManager.currentGameSave.stageIndex == 10) //spaaaace
        {
            playerInput = FindObjectOfType<SpacePlayerInputController>().entity.properties.GetObjectOfType<PlayerInput>();
        }
        _playerInputMapBeforePause = playerInput.currentActionMap.name;
        playerInput.SwitchCurrentActionMap("UI");

        // Only stages that set pauseDuringPauseMenu stop audio and time. On other stages the game
        // keeps running behind the menu. Music is paused only when dialogue runs outside a battle.
        if (currentStage.pauseDuringPauseMenu)
        {
            if (_dialogueRunner.IsDialogueRunning && !isBattleOngoing)
            {
                _audioManager.PauseMusic();
            }
            _audioManager.PauseAllChannels();

            _timeManager.StopTime();
        }
        
        _screenGroup.Open(_pauseScreen);
        _pauseMenu.Open();

        _pauseScreen.GetComponentInChildren<MenuList>().listIndex = 0;

        isPaused = true;
        onPause.Invoke();
    }

    public void UnpauseGame()
    {
        UnpauseGame(true);
    }

    public void UnpauseGameWithoutInvokingScreenGroup()
    {
        UnpauseGame(false);
    }

    private void UnpauseGame(bool invokeScreenGroup)
    {
        // Does nothing when not paused, so a second unpause call has no effect.
        if (!isPaused)
        {
            return;
        }
        var playerInput = _players[0].entity.properties.GetObjectOfType<PlayerInput>();
        if (_saveManager.currentGameSave.stageIndex == 10) //spaaaace
        {
            playerInput = FindObjectOfType<SpacePlayerInputController>().entity.properties.GetObjectOfType<PlayerInput>();
        }
        //revert back to the old input map since pausing action was activated in a possibly different action map
        if(_playerInputMapBeforePause != null)
            playerInput.SwitchCurrentActionMap(_playerInputMapBeforePause);

        if(_dialogueRunner.IsDialogueRunning)
            _audioManager.ResumeMusic();
        // ResumeTime runs even when PauseGame did not stop time. The TimeManager request count is
        // floored at zero, so it cannot go negative.
        _audioManager.UnpauseAllChannels();

        _timeManager.ResumeTime();

        // Passing false leaves the screen group open for the caller to manage.
        if(invokeScreenGroup)
            _screenGroup.Close();
        _pauseMenu.Close();
        isPaused = false;

        onUnpause.Invoke();
    }

    public void OnDifficultyChangedCallback()
    {
        // A difficulty change restarts the stage only during a battle or when the first player's
        // health stat is at zero.
        if(isBattleOngoing || _players[0].entity.properties.GetObjectOfTypeWithTag<Stat>("healthStat").finalValue == 0)
        {
            ResetStage();
        }
    }

    public void RefreshPlayerLives()
    {
        int playerLives = basePlayerLives + _saveManager.currentGameSave.bonusLives;
        // Same result as ResetPlayerLives, but the player comes from PlayerCommands rather than
        // _players.
        _playerCommands.GetPlayer().entity.properties.GetObjectOfType<Damageable>().healthStat.baseValue = playerLives;
        _playerLivesUICounter.lives = playerLives;
    }

    private void OnApplicationQuit()
    {
        _desktopControllerMessenger.Deinitialize();
    }
}

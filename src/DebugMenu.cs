/*
 * Hidden debug menu with injected game services. Pressing Shift+Q once starts a three-second
 * window, and two more presses inside it open the menu. From there it can reload any stage entry
 * point on a fresh save that keeps the player name. It can also toggle desktop mode, delete the
 * save, and switch godmode on the player's Damageable.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Yarn.Unity;
using Zenject;

public class DebugMenu : MonoBehaviour
{
    public TMP_InputField _entryStageInputField;
    public TMP_Dropdown _stageDropDown;
    public UIScreenGroup _uiScreenGroup;
    public SuperTextMesh _versionText;

    [Inject] StoryModeManager _storyModeManager;
    [Inject] StageLoader _stageLoader;
    [Inject] SaveManager _saveManager;
    [Inject] VirtualDesktopManager _virtualDesktopmanager;
    [Inject] ScreenEffectsManager _screenEffectsManager;
    [Inject] AudioManager _audioManager;
    [Inject] VariableStorageBehaviour _variableStorage;

    public State state { get; private set; }
    public bool isGodModeActive { get; private set; }

    /// <summary>
    /// Counts down while in listeningToOpenSequence; at zero or below the state falls back to none.
    /// </summary>
    private float _timeLeftToListen;
    /// <summary>
    /// Press that opens the listening state is consumed on that frame, so two further presses are
    /// needed, for three in total.
    /// </summary>
    private int _requiredKeyHitsToActivate;

    public enum State
    {
        none,
        listeningToOpenSequence,
        open
    }

    private void Start()
    {        
        //Adds the stage names into the dropdown.
        _stageDropDown.ClearOptions();
        // The dropdown lists the names in stageSceneNames order, so its selected index is used
        // directly as the stage index.
        _stageDropDown.AddOptions(new System.Collections.Generic.List<string>(_stageLoader.stageSceneNames));

        //Loads in the version text.
        _versionText.text = "Build " + File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "build_version.txt"));
        Debug.Log(_versionText.text);
    }

    void Update()
    {
        switch(state)
        {
            case State.none:
                if(Keyboard.current.leftShiftKey.isPressed && Keyboard.current.qKey.wasPressedThisFrame)
                {
                    state = State.listeningToOpenSequence;
                    _timeLeftToListen = 3f;
                    _requiredKeyHitsToActivate = 2;
                }
                break;
            case State.listeningToOpenSequence:

                // The opening press is not counted again because wasPressedThisFrame is false on
                // the next frame.
                if (Keyboard.current.leftShiftKey.isPressed && Keyboard.current.qKey.wasPressedThisFrame)
                {
                    _requiredKeyHitsToActivate--;
                }

                if(_requiredKeyHitsToActivate == 0)
                {
                    Cursor.visible = true;
                    state = State.open;
                    _uiScreenGroup.Open(GetComponent<UIScreen>());
                }

                _timeLeftToListen -= Time.deltaTime;
                if(_timeLeftToListen <= 0)
                {
                    state = State.none;
                }
                break;
        }
    }

    public void Close()
    {
        _uiScreenGroup.Close();
        SetStateToNone();
    }

    public void SetStateToNone()
    {
        // Restores the cursor to whatever the current stage uses: shown on desktop stages, hidden
        // elsewhere.
        Cursor.visible = _storyModeManager.currentStage.isDesktopStage;
        state = State.none;
    }

    public void LoadEntryPoint()
    {
        // Text that is not a whole number makes the button do nothing.
        if(!int.TryParse(_entryStageInputField.text, out int entryPoint))
        {
            return;
        }
        LoadEntryPoint(_stageDropDown.value, entryPoint);
    }

    /// <summary>
    /// Order matters here. The player name is read before the save is deleted, then written back
    /// into a brand-new save. Only after that are the stage and both entry indices set and the
    /// stage reset.
    /// </summary>
    private void LoadEntryPoint(int stage, int entryPoint)
    {
        Close();
        _screenEffectsManager.ClearAllScreenEffects();
        _audioManager.ClearAllSoundsAndMusic();

        var playerName = _variableStorage.GetValue("$playerName").AsString;
        _saveManager.DeleteGameSaveFile();
        _saveManager.currentGameSave = _saveManager.CreateNewGameSaveData();
        _variableStorage.SetValue("$playerName", playerName);
        _saveManager.SaveGame();

        // Music pitch goes back to normal before the stage restarts.
        _audioManager.musicPlayer.pitch = 1f;
        _storyModeManager.currentStageData.stageIndex = stage;
        _storyModeManager.currentStageData.entryIndex = entryPoint;
        _storyModeManager.currentStageData.sessionEntryIndex = entryPoint;
        _storyModeManager.ResetStage();
    }

    public void ToggleDesktopMode()
    {
        if(_virtualDesktopmanager.isDesktopModeActive)
        {
            _virtualDesktopmanager.ExitDesktopMode();
        }
        else
        {
            _virtualDesktopmanager.EnterDesktopMode();
        }
        // The cursor is shown in either case so the menu stays usable.
        Cursor.visible = true;
    }

    public void DeleteSaveFile()
    {
        _saveManager.DeleteGameSaveFile();
        // Restarts at stage 0, entry 0; LoadEntryPoint then writes a fresh save that keeps the
        // player name.
        LoadEntryPoint(0, 0);
    }

    public void ToggleGodMode(bool enable)
    {
        isGodModeActive = enable;

        // Targets the Damageable found in the properties of the first PlayerInputController's
        // entity.
        FindObjectOfType<PlayerInputController>().entity.properties.GetObjectOfType<Damageable>().isGodmode = isGodModeActive;

        if (_storyModeManager.currentStageData.stageIndex == 10)
        {
            // Stage index 10 also uses a SpacePlayerInputController; passing true lets
            // FindObjectOfType find it even on an inactive object.
            FindObjectOfType<SpacePlayerInputController>(true).entity.GetComponentInChildren<Damageable>().isGodmode = isGodModeActive;
        }
    }
}

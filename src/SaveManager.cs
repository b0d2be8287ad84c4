using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Zenject;
using Newtonsoft.Json;
using System;
using Yarn.Unity;
using DG.Tweening;
using UnityEngine.InputSystem;
using UnityEngine.Events;

public partial class SaveManager : MonoBehaviour
{
    public bool ignoreSaveFile;
    public InputActionAsset playerInputActionAsset;

    [Inject]
    AudioManager _audioManager;
    [Inject]
    StoryModeManager _storyModeManager;
    [Inject] 
    DialogueRunner _dialogueRunner;
    [Inject]
    SettingsManager _settingsManager;
    [Inject]
    ScoreService _scoreService;
    [Inject]
    MetaMenu _metaMenu;
    [Inject]
    LocalizationService _localizationManager;
    [Inject]
    IGameStoreService _gameStore;

    SimpleAESEncryptor _encryptor = new SimpleAESEncryptor();

    [Serializable]
    public class GameSaveData
    {
        public int stageIndex;
        public int entryIndex;
        public Dictionary<string, int> numberOfTimesANodeHasBeenRun;
        [NonSerialized]
        public Dictionary<string, int> numberOfTimesANodeHasBeenRunThisSession = new();
        [NonSerialized]
        public int numberOfTimesAnyNodeHasBeenRunThisSession;
        [NonSerialized]
        public string? previousNodeNameThisSession;
        public int score;
        public int bonusLives;
        public VirtualDesktopManager.States states;

        public Dictionary<string, string> stringYarnVariables = new();
        public Dictionary<string, float> floatYarnVariables = new();
        public Dictionary<string, bool> boolYarnVariables = new();
    }
    [Serializable]
    public class SettingsSaveData
    {
        public float musicVolume = 1;
        public float sfxVolume = 1;
        public float aimSensitivity = 0.5f;
        public string? keybindingsJson;
        public string? languageCode;
        public int starAimType;
    }

    public GameSaveData currentGameSave { get; set; }
    public SettingsSaveData currentSettingsData { get; set; }
    public string idleGameSavePath => Application.persistentDataPath.Substring(0, Application.persistentDataPath.LastIndexOf("Outcore")) + "Idle Game/free.me";
    static string _gameSavePath => Application.persistentDataPath + "/save.me";
    static string _settingsSavePath => Application.persistentDataPath + "/help.me";

    [ContextMenu("Save game")]
    public void SaveGame()
    {
        SaveYarnVariablesFromCurrentSave();

        currentGameSave.stageIndex = _storyModeManager.currentStageData.stageIndex;
        currentGameSave.entryIndex = _storyModeManager.currentStageData.entryIndex;
        var writer = File.CreateText(_gameSavePath);
        string jsonData = JsonConvert.SerializeObject(currentGameSave);
        writer.Write(jsonData);
        writer.Flush();
        writer.Close();
    }

    /// <param name="onLoadComplete">isFreshGame determines whether the game had a save file or not</param>
    /// <param name="newSaveStageIndex">The index of the stage to put into the save file if it's a brand-new game</param>
    public void LoadGameSave(System.Action<GameSaveData, bool> onLoadComplete, int newSaveStageIndex, int newSaveEntryIndex)
    {
        StartCoroutine(_LoadGameSave(onLoadComplete, newSaveStageIndex, newSaveEntryIndex));
    }
    IEnumerator _LoadGameSave(System.Action<GameSaveData, bool> onLoadComplete, int newSaveStageIndex, int newSaveEntryIndex)
    {
        yield return new WaitForEndOfFrame();
        bool isFreshGame = false;
        GameSaveData loadedData;
        if (!ignoreSaveFile && File.Exists(_gameSavePath))
        {
            loadedData = JsonConvert.DeserializeObject<GameSaveData>(File.ReadAllText(_gameSavePath));
        }
        else
        {
            isFreshGame = true;
            loadedData = CreateNewGameSaveData();

            loadedData.stageIndex = newSaveStageIndex;
            loadedData.entryIndex = newSaveEntryIndex;
        }
        if (loadedData == null)
        {
            throw new Exception("Save file is corrupted!");
        }

        currentGameSave = loadedData;

        ProcessIdleGameSaveData();

        LoadYarnVariablesIntoSave(loadedData);

        _scoreService.score = loadedData.score;
        onLoadComplete?.Invoke(loadedData, isFreshGame);
    }
    void ProcessIdleGameSaveData()
    {
        try
        {
            if (File.Exists(idleGameSavePath))
            {
                var bytes = File.ReadAllBytes(idleGameSavePath);
                if (bytes != null && bytes.Length > 0)
                {
                    string json = _encryptor.Decrypt(bytes);
                    if (!string.IsNullOrEmpty(json))
                    {
                        var idleSavedata = JsonConvert.DeserializeObject<IdleGameSaveData>(json);
                        currentGameSave.bonusLives = idleSavedata.extraLives;

                        if (idleSavedata.achievementsToUnlock != null && idleSavedata.achievementsToUnlock.Count > 0)
                        {
                            Debug.Log("Unlocking achievements");
                            foreach (var achievementName in idleSavedata.achievementsToUnlock)
                            {
                                Debug.Log("Unlocking: " + achievementName);
                                _gameStore.UnlockAchievement(achievementName);
                            }
                        }
                    }

                }
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError(ex);
        }
    }

    public int GetIdleGameStageIndex()
    {
        if (File.Exists(idleGameSavePath))
        {
            var idleSaveData = JsonConvert.DeserializeObject<IdleGameSaveData>(_encryptor.Decrypt(File.ReadAllBytes(idleGameSavePath)));
            return idleSaveData.progressData.stageIndex;
        }
        return -1;
    }
    public GameSaveData CreateNewGameSaveData()
    {
        GameSaveData newGameSave = new();
        newGameSave.states = new();
        newGameSave.numberOfTimesANodeHasBeenRun = new Dictionary<string, int>();

        newGameSave.states.freeState = new();
        newGameSave.states.freeState.canOpenMenu = true;
        newGameSave.states.freeState.canDrag = true;
        newGameSave.states.freeState.currentDialogueNodeName = "Free1";
        newGameSave.states.freeState.menuDialogueNodeName = "FreeMenu1";

        newGameSave.states.storyState = new();
        newGameSave.states.storyState.canOpenMenu = false;
        newGameSave.states.storyState.canDrag = false;
        newGameSave.states.storyState.currentDialogueNodeName = "GlitchBall";

        newGameSave.states.sleepState = new();
        newGameSave.states.sleepState.canOpenMenu = true;
        newGameSave.states.sleepState.canDrag = false;
        newGameSave.states.sleepState.menuDialogueNodeName = "SleepMenu";
        
        return newGameSave;
    }
    public SettingsSaveData CreateNewSettingsSaveData()
    {
        SettingsSaveData output = new();

        return output;
    }
#if UNITY_EDITOR
    [ContextMenu("Save settings")]
#endif
    public void SaveSettings()
    {
        currentSettingsData.musicVolume = _audioManager.musicVolumeMultiplier;
        currentSettingsData.sfxVolume = _audioManager.SFXVolumeMultiplier;
        currentSettingsData.keybindingsJson = playerInputActionAsset.SaveBindingOverridesAsJson();

        var writer = File.CreateText(_settingsSavePath);
        string jsonData = JsonConvert.SerializeObject(currentSettingsData);
        writer.Write(jsonData);
        writer.Flush();
        writer.Close();
    }
    public void LoadSettings(System.Action<SettingsSaveData> onLoadComplete)
    {
        StartCoroutine(_LoadSettings(onLoadComplete));
    }
    IEnumerator _LoadSettings(System.Action<SettingsSaveData> onLoadComplete)
    {
        yield return new WaitForEndOfFrame();
        currentSettingsData = new();

        if (!ignoreSaveFile && File.Exists(_settingsSavePath))
        {
            var loadedData = JsonConvert.DeserializeObject<SettingsSaveData>(File.ReadAllText(_settingsSavePath));
            currentSettingsData = loadedData;
        }
        else
        {
            currentSettingsData = CreateNewSettingsSaveData();
        }

        _audioManager.musicVolumeMultiplier = currentSettingsData.musicVolume;
        _audioManager.SFXVolumeMultiplier = currentSettingsData.sfxVolume;

        if (!string.IsNullOrEmpty(currentSettingsData.keybindingsJson))
        {
            playerInputActionAsset.LoadBindingOverridesFromJson(currentSettingsData.keybindingsJson);
            _settingsManager.InvokeKeybindsResetEvent();
        }
        if (string.IsNullOrEmpty(currentSettingsData.languageCode))
        {
            currentSettingsData.languageCode = "en-us";
        }
        _metaMenu.SetLanguage(currentSettingsData.languageCode);
        _localizationManager.SetLanguage(currentSettingsData.languageCode);

        onLoadComplete.Invoke(currentSettingsData);
    }

    void LoadYarnVariablesIntoSave(GameSaveData save)
    {
        foreach (var yarnVariable in save.stringYarnVariables)
        {
            _dialogueRunner.variableStorage.SetValue(yarnVariable.Key, yarnVariable.Value);
        }
        foreach (var yarnVariable in save.boolYarnVariables)
        {
            _dialogueRunner.variableStorage.SetValue(yarnVariable.Key, yarnVariable.Value);
        }
        foreach (var yarnVariable in save.floatYarnVariables)
        {
            _dialogueRunner.variableStorage.SetValue(yarnVariable.Key, yarnVariable.Value);
        }
    }

    public void IncreaseNumberOfTimesNodeHasBeenRun(string nodeName)
    {
        currentGameSave.numberOfTimesAnyNodeHasBeenRunThisSession++;
        if (currentGameSave.numberOfTimesANodeHasBeenRun.ContainsKey(nodeName))
        {
            currentGameSave.numberOfTimesANodeHasBeenRun[nodeName]++;
        }
        else
        {
            currentGameSave.numberOfTimesANodeHasBeenRun.Add(nodeName, 1);
        }

        // Set the number for this session only as well
        if (currentGameSave.numberOfTimesANodeHasBeenRunThisSession.ContainsKey(nodeName))
        {
            currentGameSave.numberOfTimesANodeHasBeenRunThisSession[nodeName]++;
        }
        else
        {
            currentGameSave.numberOfTimesANodeHasBeenRunThisSession.Add(nodeName, 1);
        }
    }

    [ContextMenu("Open save folder")]
    public void OpenSaveFileFolder()
    {
        Application.OpenURL(Application.persistentDataPath);
    }

    [ContextMenu("Delete settings save file")]
    public void DeleteSettingsSaveFile(){
        if (File.Exists(_settingsSavePath)) {
            File.Delete(_settingsSavePath);
        }
    }
    [ContextMenu("Delete game save file")]
    public void DeleteGameSaveFile()
    {
        try
        {
            if (File.Exists(_gameSavePath)) {
                File.Delete(_gameSavePath);
                
                _dialogueRunner?.variableStorage.Clear();
                _dialogueRunner?.variableStorage.ResetToDefaults();                
            }

            var idleSavePath = _gameSavePath.Substring(0, _gameSavePath.LastIndexOf("/Outcore")) + "/Idle Game/free.me";
            if (File.Exists(idleSavePath))
            {
                File.Delete(idleSavePath); // Eventually this won't make sense as Idle Game will be within the same game, but Festival Demo build needs this
            }

            if (_storyModeManager != null && _storyModeManager.buildType == StoryModeManager.BuildType.festivalDemo)
            {
                var FirstPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Lumi_safe_key.png");
                if (File.Exists(FirstPath))
                {
                    File.Delete(FirstPath);
                }
            }
        }
        catch(System.Exception ex)
        {
            Debug.LogError("Failed deleting savefile: " + ex.Message);
        }
    }

}

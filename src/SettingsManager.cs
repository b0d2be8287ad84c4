/*
 * Holds game settings: keybindings, volume, the star ability's aim controls and language.
 * Initialize must run first. It links audio changes to the sliders, fills keybindingDataDic from
 * the inspector array, writes each key's readable name into a Yarn variable and fires the bind
 * events. Rebinds go through StartRebind, which calls PostKeybindingSet when finished so listeners
 * and dialogue variables see the new key. Volume, reset and language changes save through
 * SaveManager right away.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;

public class SettingsManager : MonoBehaviour
{
    [Serializable]
    public class RebindingData
    {
        public InputActionReference actionReference;
        public int actionBindingIndex;
    }
    /// <summary>
    /// Only jump, dash and starAbility have their own bind events in InvokeBindEvent. The other
    /// values are used only as dictionary keys.
    /// </summary>
    public enum ActionBindingType { jump, dash, up, down, left, right, uiUp, uiDown, uiLeft, uiRight, starAbility }
    [Serializable]
    public class KeybindingData
    {
        public InputActionReference actionReference;
        public int bindingIndex;
        /// <summary>
        /// Name of the Yarn variable that gets this key's readable name, without the leading "$".
        /// If it is empty, no variable is written.
        /// </summary>
        public string variableName;
        public ActionBindingType actionBindingType;
    }

    [Header("Data")]
    [SerializeField] KeybindingData[] _keybindingData;
    /// <summary>
    /// Keyed by actionBindingType. It is filled only in Initialize, so lookups before then throw.
    /// </summary>
    public Dictionary<ActionBindingType, KeybindingData> keybindingDataDic = new();
    public bool isInitialized { get; private set; } = false;

    [Header("References")]
    [SerializeField] InputActionAsset _playerInputActions;
    [SerializeField] MenuList _keybindingsMenuList;
    [SerializeField] Slider _musicVolumeSlider;
    [SerializeField] Slider _sfxVolumeSlider;
    [SerializeField] MenuListKeybindingItem _starRebindButton;
    [SerializeField] MenuListSliderItem _starSensitivitySlider;
    [SerializeField] MenuListValueSelectorItem _starControlTypeValueSelector;

    [Inject] SaveManager _saveManager;
    [Inject] EventMessenger _eventMessenger;
    [Inject] AudioManager _audioManager;
    [Inject] DialogueRunner _dialogueRunner;
    [Inject] LocalizationService _localizationManager;
    public bool starRebindingEnabled { get; private set; } = false;

    public UnityEvent onSettingsManagerInitialized;
    public UnityEvent<InputAction> onJumpKeyBind;
    public UnityEvent<InputAction> onDashKeyBind;
    public UnityEvent<InputAction> onStarKeyBind;
    public UnityEvent<int> onStarAimTypeChanged;
    public UnityEvent<float> onStarAimSensitivityChanged;
    public UnityEvent onKeybindsReset;

    InputActionRebindingExtensions.RebindingOperation _rebindOperation;

    /// <summary>
    /// Call only once. Adding a second entry with the same actionBindingType, whether from a repeat
    /// call or a duplicate in _keybindingData, makes Dictionary.Add throw. isInitialized is set
    /// only after every step has succeeded.
    /// </summary>
    public void Initialize()
    {
        _audioManager.onMusicVolumeMultiplierChanged.AddListener(value =>
        {
            // SetValueWithoutNotify moves the slider without raising its change event. This keeps
            // a volume change from the audio side from feeding back into ChangeMusicVolume and
            // saving again.
            _musicVolumeSlider.SetValueWithoutNotify(value);
        });
        _audioManager.onSFXVolumeMultiplierChanged.AddListener(value =>
        {
            _sfxVolumeSlider.SetValueWithoutNotify(value);
        });

        foreach (KeybindingData keybindingData in _keybindingData)
        {
            keybindingDataDic.Add(keybindingData.actionBindingType, keybindingData);
            string readableName = GetKeybindingReadableName(keybindingData.actionReference.action);
            SetKeybindingVariable(keybindingData.variableName, readableName);
            InvokeBindEvent(keybindingData);
        }

        // Reads the dialogue flag "$hasStarAbility". When it is true, the star controls are shown
        // at startup instead of waiting for EnableStarRebindButton to be called later.
        bool hasStarAbility = _dialogueRunner.variableStorage.GetValue("$hasStarAbility").AsBool;
        if (hasStarAbility)
            EnableStarRebindButton();

        _starControlTypeValueSelector.onValueChange.AddListener(value =>
        {
            onStarAimTypeChanged.Invoke(value);
        });
        _starSensitivitySlider.onValueChange.AddListener(value =>
        {
            onStarAimSensitivityChanged.Invoke(value);
        });

        isInitialized = true;
        onSettingsManagerInitialized.Invoke();
    }

    public void SetStarControlValuesFromSave()
    {

        // The order of these entries must match StarControlType. Index 0 is mouse and index 1 is
        // keyboard. A saved starAimType of 1 therefore selects the translated "Keyboard".
        string[] data = new string[]{
                _localizationManager.GetTranslation("Mouse"),
                _localizationManager.GetTranslation("Keyboard")
            };

        _starControlTypeValueSelector.values = data;
        _starControlTypeValueSelector.SetValue(_saveManager.currentSettingsData.starAimType);
        _starSensitivitySlider.SetValueWithoutNotify(_saveManager.currentSettingsData.aimSensitivity);
    }

    public void SetAllKeybindingVariables()
    {
        // Set Key Mouse dialogue variables
        foreach (KeybindingData keybindingData in _keybindingData)
        {
            string readableName = GetKeybindingReadableName(keybindingData.actionReference.action);
            SetKeybindingVariable(keybindingData.variableName, readableName);
        }
    }
    /// <summary>
    /// Sets the multiplier and saves immediately. Each slider move writes the settings once.
    /// </summary>
    public void ChangeMusicVolume(float value)
    {
        _audioManager.musicVolumeMultiplier = value;
        _saveManager.SaveSettings();
    }
    public void ChangeSFXVolume(float value)
    {
        _audioManager.SFXVolumeMultiplier = value;
        _saveManager.SaveSettings();
    }
    /// <summary>
    /// The guard makes repeat calls harmless. Without it, the three star items would be inserted
    /// into the menu list again.
    /// </summary>
    public void EnableStarRebindButton()
    {
        if (starRebindingEnabled) return;

        _starRebindButton.gameObject.SetActive(true);
        _starSensitivitySlider.gameObject.SetActive(true);
        // Puts the star rebind, sensitivity and control-type items at positions 0, 1 and 2 of the
        // keybindings list. listIndex is then reset to the first item.
        _keybindingsMenuList.AddItem(_starRebindButton, 0);
        _keybindingsMenuList.AddItem(_starSensitivitySlider, 1);
        _keybindingsMenuList.AddItem(_starControlTypeValueSelector, 2);
        _keybindingsMenuList.listIndex = 0;
        starRebindingEnabled = true;
    }
    public enum StarControlType { mouse, keyboard }
    public void SetStarControlType(StarControlType starControlType)
    {
        _saveManager.currentSettingsData.starAimType = (int)starControlType;
        _starControlTypeValueSelector.SetValue(_saveManager.currentSettingsData.starAimType);
    }
    /// <summary>
    /// actionToRebind decides which action and binding index get the new control. actionBindingType
    /// decides which entry is refreshed afterwards, and it must already be in keybindingDataDic or
    /// the lookup throws.
    /// </summary>
    public void StartRebind(RebindingData actionToRebind, ActionBindingType actionBindingType, string[] excludedControls = null, Action onBindingCanceled = null, Action onBindingComplete = null)
    {
        var keybindingData = keybindingDataDic[actionBindingType];
        var primaryAction = actionToRebind.actionReference.action;
        int bindingIndex = actionToRebind.actionBindingIndex;

        void CleanUp()
        {
            _rebindOperation?.Dispose();
            _rebindOperation = null;
        }

        // Escape cancels the rebind. Pointer position, delta and primary action are excluded so
        // that moving the mouse or clicking is not captured as the new binding.
        _rebindOperation = primaryAction.PerformInteractiveRebinding(bindingIndex)
            .WithCancelingThrough("<Keyboard>/escape")
            .WithControlsExcluding("<Pointer>/position")
            .WithControlsExcluding("<Pointer>/delta")
            .WithControlsExcluding("<Pointer>/{PrimaryAction}")
            .OnCancel(operation =>
            {
                // Cancel and complete both dispose the operation and clear the field before
                // running the callers' callbacks.
                CleanUp();
                onBindingCanceled?.Invoke();
            })
            .OnComplete(operation =>
            {
                CleanUp();
                PostKeybindingSet(primaryAction, actionBindingType);
                onBindingComplete?.Invoke();
            });

        // Extra exclusions are added to the same operation before Start, so they count from the
        // first input.
        if (excludedControls != null)
        {
            foreach (string excludedControl in excludedControls)
            {
                _rebindOperation.WithControlsExcluding(excludedControl);
            }
        }
        _rebindOperation.Start();
    }
    public void SetKeybinding(InputAction action, int actionBindingIndex, string keyPath, ActionBindingType actionBindingType)
    {
        action.ApplyBindingOverride(actionBindingIndex, keyPath);
    }

    /// <summary>
    /// Fires the matching bind event first and then updates the Yarn variable with the action's
    /// current display name.
    /// </summary>
    public void PostKeybindingSet(InputAction action, ActionBindingType actionBindingType)
    {
        var keybindingData = keybindingDataDic[actionBindingType];
        InvokeBindEvent(keybindingData);

        string readableName = GetKeybindingReadableName(action);
        SetKeybindingVariable(keybindingData.variableName, readableName);
    }

    void InvokeBindEvent(KeybindingData keybindingData)
    {
        switch (keybindingData.actionBindingType)
        {
            case ActionBindingType.jump:
                onJumpKeyBind.Invoke(keybindingData.actionReference.action);
                break;
            case ActionBindingType.dash:
                onDashKeyBind.Invoke(keybindingData.actionReference.action);
                break;
            case ActionBindingType.starAbility:
                onStarKeyBind.Invoke(keybindingData.actionReference.action);
                break;
        }
    }

    /// <summary>
    /// Writes to "$" plus the given name after removing square brackets and trimming. For example,
    /// the name jumpKey with "[Space]" stores "Space" in $jumpKey.
    /// </summary>
    void SetKeybindingVariable(string variableNameToHoldKeyName, string keyReadableName)
    {
        if (!string.IsNullOrEmpty(variableNameToHoldKeyName))
        {
            // Settings start before localization, so the abbreviation stays until a stage load sets
            // the variables again.
            if (keyReadableName == "LMB" && _localizationManager.isInitialized)
            {
                keyReadableName = _localizationManager.GetTranslation("LeftMouseButton");
            }
            if (keyReadableName == "RMB" && _localizationManager.isInitialized)
            {
                keyReadableName = _localizationManager.GetTranslation("RightMouseButton");
            }
            _dialogueRunner.variableStorage.SetValue("$" + variableNameToHoldKeyName, keyReadableName.Replace("[", "").Replace("]", "").Trim());

        }
    }

    public string GetKeybindingNameByType(ActionBindingType type, bool removeSquareBraces)
    {
        // Throws if the type was never configured. The braces are removed only when the caller
        // asks for it.
        var keybindingData = keybindingDataDic[type];
        string name = GetKeybindingReadableName(keybindingData.actionReference.action);
        if (removeSquareBraces)
        {
            name = name.Replace("[", "").Replace("]", "").Trim();
        }
        return name;
    }

    string GetKeybindingReadableName(InputAction action)
    {
        return action.GetBindingDisplayString().ToHumanReadableString();
    }
    /// <summary>
    /// Clears overrides across every action map. For a composite binding, its part bindings are
    /// cleared and the composite entry itself is skipped. Every other binding, parts included, is
    /// cleared by its own index. Afterwards it saves, posts "keybindingsReset" through
    /// EventMessenger and raises onKeybindsReset.
    /// </summary>
    public void ResetKeybindings()
    {
        foreach (var map in _playerInputActions.actionMaps)
        {
            var actions = map.actions;

            foreach (var action in actions)
            {
                for (int i = 0; i < action.bindings.Count; ++i)
                {
                    if (action.bindings[i].isComposite)
                    {
                        for (var j = i + 1; j < action.bindings.Count && action.bindings[j].isPartOfComposite; ++j)
                            action.RemoveBindingOverride(j);
                    }
                    else
                        action.RemoveBindingOverride(i);
                }
            }
        }
        _saveManager.SaveSettings();
        _eventMessenger.InvokeEvent("keybindingsReset");
        InvokeKeybindsResetEvent();
    }

    public void InvokeKeybindsResetEvent()
    {
        onKeybindsReset.Invoke();
    }

    /// <summary>
    /// The code stores and saves the language code first and applies it after.
    /// </summary>
    public void SetLanguageByCode(string languageCode)
    {
        _saveManager.currentSettingsData.languageCode = languageCode;
        _saveManager.SaveSettings();
        _localizationManager.SetLanguage(languageCode);
    }
}

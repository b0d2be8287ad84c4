/*
 * A settings menu row that rebinds one input action. Activating it starts a rebind through
 * SettingsManager. When the rebind completes, the new binding path is copied to each secondary
 * action unless that path is on the ignore list, then a sound plays and settings are saved. The
 * key label is refreshed on start, on the keybindingsReset event and when the settings manager
 * finishes initializing.
 */
using Zenject;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class MenuListKeybindingItem : MenuListItemBase {
    [SerializeField] SuperTextMesh _title;
    [SerializeField] SuperTextMesh _currentKeyTitle;
    [SerializeField] SettingsManager.RebindingData primaryActionToRebind;
    [SerializeField] SettingsManager.ActionBindingType _primaryActionType;
    [SerializeField] SettingsManager.RebindingData[] _actionsToBind;
    [SerializeField] string[] bindingPathsToIgnoreForSecondaryActions;
    [SerializeField] string[] _excludeKeys;
    [SerializeField] AudioClip _audioOnRebind;

    [Inject] EventMessenger _eventMessenger;
    [Inject] SettingsManager _settingsManager;
    [Inject] AudioManager _audioManager;
    [Inject] SaveManager _saveManager;

    public UnityEvent<MenuListKeybindingItem, InputActionRebindingExtensions.RebindingOperation>
        onRebindingCanceled;

    public UnityEvent<MenuListKeybindingItem, InputActionRebindingExtensions.RebindingOperation>
        onRebindingComplete;

    bool _selected;

    public override bool selected {
        get => _selected;
        set {
            _selected = value;

            if (_title != null) {
                // Selected rows use the colour parsed in Awake and others turn gray; Rebuild
                // redraws the text.
                _title.color = _selected ? _selectedColor : Color.gray;
                _title.Rebuild();
            }
        }
    }

    Color _selectedColor;

    /// <summary>
    /// It has no initializer, so it is always false.
    /// </summary>
    public override bool canReceiveHorizontalInput { get; }

    public override bool canBeActivated { get; } = true;

    public override bool canBeActivatedByGamepad => false;

    void Awake() {
        ColorUtility.TryParseHtmlString("#ffc90e", out _selectedColor);
    }

    void Start() {
        // This covers both orders: the label is set now if settings are ready, and otherwise on
        // the initialization event.
        if (_settingsManager.isInitialized)
            SetBindingText();

        _eventMessenger.RegisterEvent("keybindingsReset", SetBindingText);
        _settingsManager.onSettingsManagerInitialized.AddListener(SetBindingText);
    }

    void SetBindingText() {
        _currentKeyTitle.text = GetKeyName(_settingsManager.keybindingDataDic[_primaryActionType].actionReference
            .action);
    }

    public override void ActivateEvent() {
        isActivated = true;
        _currentKeyTitle.color = Color.white;
        _currentKeyTitle.Rebuild();

        // Both callbacks end activation and refresh the label; only the second copies the binding,
        // plays the sound and saves.
        _settingsManager.StartRebind(primaryActionToRebind, _primaryActionType, _excludeKeys, OnFinishedRebind,
            () => {
                OnFinishedRebind();

                _ = _settingsManager.keybindingDataDic[_primaryActionType];

                foreach (var action in _actionsToBind) {
                    bool proceed = true;

                    // The check tests the primary action's new path, not each secondary action, so
                    // one match in the list skips every secondary action.
                    foreach (var binding in bindingPathsToIgnoreForSecondaryActions)
                        if (binding == primaryActionToRebind.actionReference.action
                            .bindings[primaryActionToRebind.actionBindingIndex].effectivePath) {
                            proceed = false;
                            break;
                        }

                    if (proceed)
                        _settingsManager.SetKeybinding(action.actionReference.action, action.actionBindingIndex,
                            primaryActionToRebind.actionReference.action
                                .bindings[primaryActionToRebind.actionBindingIndex].effectivePath,
                            _primaryActionType);
                }

                _audioManager.PlaySoundOneShot(_audioOnRebind);
                _saveManager.SaveSettings();
            });
    }

    void OnFinishedRebind() {
        isActivated = false;
        _currentKeyTitle.text = GetKeyName(_settingsManager.keybindingDataDic[_primaryActionType].actionReference
            .action);
        // White marks the label while a rebind is in progress and gray marks it idle again.
        _currentKeyTitle.color = Color.gray;
        _currentKeyTitle.Rebuild();
    }

    public override void SetText(string text) {
        _title.text = text;
    }

    /// <summary>
    /// The display string uses the binding index stored for this action type and is then made human
    /// readable.
    /// </summary>
    string GetKeyName(InputAction action) => InputControlPath.ToHumanReadableString(
        action.GetBindingDisplayString(_settingsManager.keybindingDataDic[_primaryActionType].bindingIndex));
}

/*
 * Turns keybinding changes from SettingsManager into display strings for UI listeners.
 * StartListening subscribes to jump, dash and reset events. Each key name has its square brackets
 * stripped and is trimmed, and dash names LMB and RMB become localized mouse-button names. A
 * keybinding reset re-emits only the dash string.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zenject;

public class SettingsEvents : MonoBehaviour
{
    [Inject]
    SettingsManager _settingsManager;
    [Inject]
    LocalizationService _localizationManager;


    public UnityEvent<string> onJumpRebindReadableKey;
    public UnityEvent<string> onDashRebindReadableKey;

    public RectTransform aaa;

    /// <summary>
    /// Call after SettingsManager exists. Bind events that fired before this subscription are not
    /// replayed.
    /// </summary>
    public void StartListening()
    {
        _settingsManager.onJumpKeyBind.AddListener(action =>
        {
            onJumpRebindReadableKey.Invoke(action.GetBindingDisplayString().ToHumanReadableString().Replace("[", "").Replace("]", "").Trim());
        });
        _settingsManager.onDashKeyBind.AddListener(OnDashKeybindCallback);
        _settingsManager.onKeybindsReset.AddListener(OnKeybindsResetCallback);
    }

    void OnDashKeybindCallback(InputAction action)
    {
        string key = action.GetBindingDisplayString().ToHumanReadableString().Replace("[", "").Replace("]", "").Trim();
        // Only the exact strings LMB and RMB are translated. Any other key name passes through as
        // it is.
        if (key == "LMB")
        {
            key = _localizationManager.GetTranslation("LeftMouseButton");
        }
        if (key == "RMB")
        {
            key = _localizationManager.GetTranslation("RightMouseButton");
        }

        onDashRebindReadableKey.Invoke(key);
    }

    void OnKeybindsResetCallback()
    {
        ForceDashRebindEvent();
    }

    /// <summary>
    /// Reads keybindingDataDic, which is filled in SettingsManager.Initialize. Before that, or when
    /// no dash entry is configured, the dictionary lookup throws.
    /// </summary>
    public void ForceDashRebindEvent()
    {
        var action = _settingsManager.keybindingDataDic[SettingsManager.ActionBindingType.dash].actionReference.action;
        OnDashKeybindCallback(action);
    }

    /// <summary>
    /// Forces aaa's layout to be recalculated at once instead of waiting for the next layout pass.
    /// </summary>
    public void ForceCanvasRebuild()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(aaa);
    }
}

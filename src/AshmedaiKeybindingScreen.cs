/*
 * Offers a choice between two keyboard layouts. Show fades the screen in, enables the choice
 * listener and switches player input to the UI map. Choosing arrows or WASD overrides bindings on
 * eight actions and sets the star control type. ChoiceShared then posts seven of those actions to
 * the settings manager, disables the listener, saves the settings, fades the screen out and raises
 * onChosen.
 */
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using Zenject;

public class AshmedaiKeybindingScreen : MonoBehaviour
{
    public InputActionReference upInputRef;
    public InputActionReference downInputRef;
    public InputActionReference leftInputRef;
    public InputActionReference rightInputRef;
    public InputActionReference jumpInputRef;
    public InputActionReference dashInputRef;
    public InputActionReference starInputRef;
    public InputActionReference interactInputRef;

    public InputEventListener _choiceInputEventListener;

    public UnityEvent onChosen;

    [Inject] SaveManager _saveManager;
    [Inject] PlayerCommands playerCommands;
    [Inject] SettingsManager _settingsManager;

    [ContextMenu("Show")]
    public void Show()
    {
        GetComponent<UIFadeable>().Show(0.5f);
        _choiceInputEventListener.enabled = true;
        playerCommands.SetPlayerInputMap("UI");
    }

    [ContextMenu("Choose arrows")]
    public void ChooseArrows()
    {
        // ApplyBindingOverride(int, string) replaces the path of the binding at that index in the
        // action's bindings list. Each index must match the layout of the action asset: the
        // directions use indices 6 to 9, and the buttons use index 0.
        upInputRef.action.ApplyBindingOverride(6, "<Keyboard>/upArrow");
        downInputRef.action.ApplyBindingOverride(7, "<Keyboard>/downArrow");
        leftInputRef.action.ApplyBindingOverride(8, "<Keyboard>/leftArrow");
        rightInputRef.action.ApplyBindingOverride(9, "<Keyboard>/rightArrow");

        jumpInputRef.action.ApplyBindingOverride(0, "<Keyboard>/c");
        dashInputRef.action.ApplyBindingOverride(0, "<Keyboard>/x");
        starInputRef.action.ApplyBindingOverride(0, "<Keyboard>/z");
        // Interact shares its key with up in this layout. In the WASD layout it shares its key
        // with down.
        interactInputRef.action.ApplyBindingOverride(0, "<Keyboard>/upArrow");

        // The star control type follows where star is bound: keyboard here, where star is on Z,
        // and mouse in the WASD layout, where star is on the right mouse button.
        _settingsManager.SetStarControlType(SettingsManager.StarControlType.keyboard);

        ChoiceShared();
    }

    [ContextMenu("Choose wasd")]
    public void ChooseWASD()
    {
        upInputRef.action.ApplyBindingOverride(6, "<Keyboard>/w");
        downInputRef.action.ApplyBindingOverride(7, "<Keyboard>/s");
        leftInputRef.action.ApplyBindingOverride(8, "<Keyboard>/a");
        rightInputRef.action.ApplyBindingOverride(9, "<Keyboard>/d");

        jumpInputRef.action.ApplyBindingOverride(0, "<Keyboard>/space");
        dashInputRef.action.ApplyBindingOverride(0, "<Mouse>/leftButton");
        starInputRef.action.ApplyBindingOverride(0, "<Mouse>/rightButton");
        interactInputRef.action.ApplyBindingOverride(0, "<Keyboard>/s");

        _settingsManager.SetStarControlType(SettingsManager.StarControlType.mouse);

        ChoiceShared();
    }

    private void ChoiceShared()
    {
        // These calls run after the overrides, so each action passed in already carries its new
        // path.
        _settingsManager.PostKeybindingSet(upInputRef.action, SettingsManager.ActionBindingType.up);
        _settingsManager.PostKeybindingSet(downInputRef.action, SettingsManager.ActionBindingType.down);
        _settingsManager.PostKeybindingSet(leftInputRef.action, SettingsManager.ActionBindingType.left);
        _settingsManager.PostKeybindingSet(rightInputRef.action, SettingsManager.ActionBindingType.right);
        _settingsManager.PostKeybindingSet(jumpInputRef.action, SettingsManager.ActionBindingType.jump);
        _settingsManager.PostKeybindingSet(dashInputRef.action, SettingsManager.ActionBindingType.dash);
        _settingsManager.PostKeybindingSet(starInputRef.action, SettingsManager.ActionBindingType.starAbility);

        _choiceInputEventListener.enabled = false;
        // Saving happens after the star control type is set and the bindings are posted.
        _saveManager.SaveSettings();
        GetComponent<UIFadeable>().Hide(0.3f);
        onChosen.Invoke();
    }
}

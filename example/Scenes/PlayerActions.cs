using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>The player's input actions asset: a gameplay map and a menu map, with keyboard and mouse bindings.</summary>
    public static class PlayerActions
    {
        public static InputActionAsset Create()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "PlayerInputActions";

            InputActionMap player = asset.AddActionMap("Player");
            // Move as the game's asset orders it: the pad and stick bindings first, then the keyboard composite whose up,
            // down, left and right parts are bindings 6 to 9 (the keyboard presets override those indexes).
            InputAction move = player.AddAction("Move", InputActionType.Value, "<Gamepad>/leftStick");
            foreach (string path in new[] { "<Gamepad>/dpad", "<Joystick>/stick", "<Gamepad>/rightStick", "<Pen>/tilt" }) move.AddBinding(path);
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            player.AddAction("Jump", InputActionType.Button, "<Keyboard>/z");
            player.AddAction("Dash", InputActionType.Button, "<Keyboard>/x");
            player.AddAction("Parry", InputActionType.Button, "<Keyboard>/v");
            player.AddAction("StarAbility", InputActionType.Button, "<Mouse>/leftButton");
            player.AddAction("Interact", InputActionType.Button, "<Keyboard>/c");
            player.AddAction("MouseMove", InputActionType.PassThrough, "<Mouse>/delta");

            InputActionMap ui = asset.AddActionMap("UI");
            ui.AddAction("Proceed", InputActionType.Button, "<Keyboard>/enter");
            ui.AddAction("MoveUp", InputActionType.Button, "<Keyboard>/upArrow");
            ui.AddAction("MoveDown", InputActionType.Button, "<Keyboard>/downArrow");
            ui.AddAction("MoveLeft", InputActionType.Button, "<Keyboard>/leftArrow");
            ui.AddAction("MoveRight", InputActionType.Button, "<Keyboard>/rightArrow");
            return asset;
        }

        /// <summary>The keybinding rows the settings keep as dialogue variables.</summary>
        public static SettingsManager.KeybindingData[] Keybindings(InputActionAsset asset)
        {
            SettingsManager.KeybindingData Row(string action, int binding, string variable, SettingsManager.ActionBindingType type) =>
                new SettingsManager.KeybindingData
                {
                    actionReference = InputActionReference.Create(asset.FindAction(action)),
                    bindingIndex = binding,
                    variableName = variable,
                    actionBindingType = type
                };

            return new[]
            {
                Row("Jump", 0, "jumpKey", SettingsManager.ActionBindingType.jump),
                Row("Dash", 0, "dashKey", SettingsManager.ActionBindingType.dash),
                Row("Move", 6, "upKey", SettingsManager.ActionBindingType.up),
                Row("Move", 7, "downKey", SettingsManager.ActionBindingType.down),
                Row("Move", 8, "leftKey", SettingsManager.ActionBindingType.left),
                Row("Move", 9, "rightKey", SettingsManager.ActionBindingType.right),
                Row("MoveUp", 0, "uiUpKey", SettingsManager.ActionBindingType.uiUp),
                Row("MoveDown", 0, "uiDownKey", SettingsManager.ActionBindingType.uiDown),
                Row("MoveLeft", 0, "uiLeftKey", SettingsManager.ActionBindingType.uiLeft),
                Row("MoveRight", 0, "uiRightKey", SettingsManager.ActionBindingType.uiRight),
                Row("StarAbility", 0, "starKey", SettingsManager.ActionBindingType.starAbility),
            };
        }
    }
}

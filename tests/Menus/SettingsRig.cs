using System.Collections.Generic;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;

/// <summary>
/// The settings part of the story-mode scene: SaveManager over the player's input actions, SettingsManager with its
/// keybinding rows, volume sliders and star rows (rebind row, sensitivity slider, aim-type selector opening a
/// ValueSelectionScreen in the pause screen group), initialised as StoryModeManager.Initialize does. The services
/// SaveManager is injected with but no settings job uses are bound from a dormant holder.
/// </summary>
sealed class SettingsRig
{
    public DiContainer container = new DiContainer();
    public readonly InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
    public AudioManager audioManager;
    public EventMessenger eventMessenger;
    public DialogueRunner dialogueRunner;
    public LocalizationService localization;
    public SaveManager saveManager;
    public SettingsManager settings;
    public UIScreenGroup screenGroup;
    public UIScreen settingsScreen;
    public MenuList keybindingsList;
    public Slider musicSlider, sfxSlider;
    public MenuListKeybindingItem jumpRow, starRow;
    public MenuListSliderItem sensitivityRow;
    public MenuListValueSelectorItem aimTypeRow;
    public ValueSelectionScreen valueSelection;
    public GameObject dormant;
    public MetaMenu metaMenu;
    public Slider metaMusicSlider;
    public Dropdown metaLanguages;

    public InputAction Action(string path) => actions.FindAction(path);
    public string Variable(string name) => dialogueRunner.variableStorage.GetValue(name).AsString;
    public static string SettingsPath => Application.persistentDataPath + "/help.me";

    /// <summary>With <paramref name="player"/>, in that player's container, beside it and its PlayerCommands.</summary>
    public static SettingsRig Build(bool initialize = true, PlayerRig player = null)
    {
        var rig = new SettingsRig();
        rig.BuildActions();
        if (player != null)
        {
            rig.container = player.container;
            rig.audioManager = player.audioManager;
        }
        else
        {
            rig.audioManager = Wiring.Add<AudioManager>("AudioManager");
            rig.container.Bind<AudioManager>().FromInstance(rig.audioManager);
        }
        rig.eventMessenger = Wiring.Add<EventMessenger>("EventMessenger");
        rig.container.Bind<EventMessenger>().FromInstance(rig.eventMessenger);
        rig.dialogueRunner = PresentationRig.Dialogue(rig.container);
        rig.localization = PresentationRig.Localization(rig.container,
            ("en-us", "English", PresentationRig.Texts("Mouse", "Mouse", "Keyboard", "Keyboard", "AimType", "Aim with",
                "LeftMouseButton", "Left mouse button", "RightMouseButton", "Right mouse button")),
            ("es-es", "Español", PresentationRig.Texts("Mouse", "Ratón", "Keyboard", "Teclado", "AimType", "Apuntar con",
                "LeftMouseButton", "Botón izquierdo", "RightMouseButton", "Botón derecho")));

        rig.dormant = new GameObject("Dormant services");
        rig.dormant.SetActive(false);
        rig.container.Bind<StoryModeManager>().FromInstance(rig.dormant.AddComponent<StoryModeManager>());
        rig.container.Bind<ScoreService>().FromInstance(rig.dormant.AddComponent<ScoreService>());
        rig.container.Bind<IGameStoreService>().FromInstance(rig.dormant.AddComponent<SteamGameStoreService>());

        rig.saveManager = Wiring.Add<SaveManager>("SaveManager");
        rig.saveManager.playerInputActionAsset = rig.actions;
        rig.saveManager.currentSettingsData = rig.saveManager.CreateNewSettingsSaveData();
        rig.container.Bind<SaveManager>().FromInstance(rig.saveManager);
        rig.BuildSettingsScreen();
        rig.container.Inject(rig.saveManager);
        if (player != null)
        {
            var commands = rig.dormant.AddComponent<PlayerCommands>();
            rig.container.Bind<PlayerCommands>().FromInstance(commands);
            var lives = Wiring.Add<LivesUICounter>("Lives").Set("_text", Wiring.Add<TMPro.TextMeshProUGUI>("Lives text"));
            lives.uiFadeable = lives.gameObject.AddComponent<UIFadeable>();
            rig.container.Bind<LivesUICounter>().FromInstance(lives);
            if (!rig.container.HasBinding<ScreenEffectsManager>()) PresentationRig.ScreenEffects(rig.container);
            rig.container.Inject(commands);
        }
        if (initialize)
        {
            rig.settings.Initialize();
            rig.settings.SetStarControlValuesFromSave();
        }
        EngineHost.Step();
        return rig;
    }

    void BuildActions()
    {
        // Move as the game's asset orders it: the pad and stick bindings first, then the keyboard composite whose
        // up, down, left and right parts are bindings 6 to 9.
        InputActionMap player = actions.AddActionMap("Player");
        InputAction move = player.AddAction("Move", InputActionType.Value, "<Gamepad>/leftStick");
        foreach (string path in new[] { "<Gamepad>/dpad", "<Joystick>/stick", "<Gamepad>/rightStick", "<Pen>/tilt" }) move.AddBinding(path);
        move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
            .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
        player.AddAction("Jump", InputActionType.Button, "<Keyboard>/space");
        player.AddAction("Dash", InputActionType.Button, "<Mouse>/leftButton");
        player.AddAction("Star", InputActionType.Button, "<Mouse>/rightButton");
        player.AddAction("Interact", InputActionType.Button, "<Keyboard>/upArrow");
        InputActionMap ui = actions.AddActionMap("UI");
        ui.AddAction("Confirm", InputActionType.Button, "<Keyboard>/space");
    }

    static SettingsManager.KeybindingData Keybinding(InputAction action, string variable, SettingsManager.ActionBindingType type, int index = 0) =>
        new SettingsManager.KeybindingData { actionReference = InputActionReference.Create(action), bindingIndex = index, variableName = variable, actionBindingType = type };

    static SettingsManager.RebindingData Rebinding(InputAction action, int index = 0) =>
        new SettingsManager.RebindingData { actionReference = InputActionReference.Create(action), actionBindingIndex = index };

    void BuildSettingsScreen()
    {
        var canvas = new GameObject("Pause canvas");
        canvas.SetActive(false);
        screenGroup = canvas.AddComponent<UIScreenGroup>();
        settings = Wiring.Add<SettingsManager>("Settings", canvas.transform);
        container.Bind<SettingsManager>().FromInstance(settings);
        settingsScreen = Wiring.Add<UIScreen>("Settings screen", canvas.transform);
        keybindingsList = Wiring.Add<MenuList>("Keybindings", settingsScreen.transform);
        musicSlider = Wiring.Add<Slider>("Music volume", settingsScreen.transform);
        sfxSlider = Wiring.Add<Slider>("SFX volume", settingsScreen.transform);
        musicSlider.onValueChanged.AddListener(settings.ChangeMusicVolume);
        sfxSlider.onValueChanged.AddListener(settings.ChangeSFXVolume);

        jumpRow = KeybindingRow("Jump row", Action("Player/Jump"), SettingsManager.ActionBindingType.jump, Action("UI/Confirm"));
        keybindingsList.AddItem(jumpRow);
        starRow = KeybindingRow("Star row", Action("Player/Star"), SettingsManager.ActionBindingType.starAbility);
        starRow.gameObject.SetActive(false);
        sensitivityRow = Wiring.Add<MenuListSliderItem>("Sensitivity row", keybindingsList.transform);
        sensitivityRow.Set("_title", sensitivityRow.gameObject.AddComponent<SuperTextMesh>());
        sensitivityRow.gameObject.SetActive(false);

        valueSelection = Wiring.Add<ValueSelectionScreen>("Value selection", canvas.transform);
        valueSelection.gameObject.AddComponent<UIScreen>();
        var buttonPrefab = EngineHost.CreatePrefab("Value button", o => o.AddComponent<MenuListButtonItem>()).GetComponent<MenuListButtonItem>();
        valueSelection.Set("_buttonPrefab", buttonPrefab).Set("_titleText", valueSelection.gameObject.AddComponent<SuperTextMesh>())
            .Set("_uiFadeable", valueSelection.gameObject.AddComponent<UIFadeable>())
            .Set("_menuList", Wiring.Add<MenuList>("Values", valueSelection.transform));
        aimTypeRow = Wiring.Add<MenuListValueSelectorItem>("Aim type row", keybindingsList.transform);
        aimTypeRow.titleKey = "AimType";
        aimTypeRow.Set("_title", aimTypeRow.gameObject.AddComponent<SuperTextMesh>()).Set("_valueTitle", Wiring.Add<SuperTextMesh>("Value", aimTypeRow.transform))
            .Set("_valueSelectionScreen", valueSelection).Set("_uiScreenGroup", screenGroup);

        settings.Set("_keybindingData", new[]
            {
                Keybinding(Action("Player/Jump"), "jumpKey", SettingsManager.ActionBindingType.jump),
                Keybinding(Action("Player/Dash"), "dashKey", SettingsManager.ActionBindingType.dash),
                Keybinding(Action("Player/Star"), "starKey", SettingsManager.ActionBindingType.starAbility),
                Keybinding(Action("Player/Move"), "upKey", SettingsManager.ActionBindingType.up, 6),
                Keybinding(Action("Player/Move"), "downKey", SettingsManager.ActionBindingType.down, 7),
                Keybinding(Action("Player/Move"), "leftKey", SettingsManager.ActionBindingType.left, 8),
                Keybinding(Action("Player/Move"), "rightKey", SettingsManager.ActionBindingType.right, 9),
            })
            .Set("_playerInputActions", actions).Set("_keybindingsMenuList", keybindingsList)
            .Set("_musicVolumeSlider", musicSlider).Set("_sfxVolumeSlider", sfxSlider)
            .Set("_starRebindButton", starRow).Set("_starSensitivitySlider", sensitivityRow).Set("_starControlTypeValueSelector", aimTypeRow);

        // The desktop stages' meta menu: volume sliders and the language dropdown, next to the player.
        metaMenu = Wiring.Add<MetaMenu>("Meta menu", canvas.transform);
        container.Bind<MetaMenu>().FromInstance(metaMenu);
        metaMusicSlider = Wiring.Add<Slider>("Meta music", metaMenu.transform);
        metaMusicSlider.onValueChanged.AddListener(metaMenu.ChangeMusicVolume);
        metaLanguages = Wiring.Add<Dropdown>("Meta languages", metaMenu.transform);
        metaLanguages.captionText = Wiring.Add<Text>("Caption", metaLanguages.transform);
        metaMenu.Set("_uiFadeable", metaMenu.gameObject.AddComponent<UIFadeable>()).Set("_musicVolumeSlider", metaMusicSlider)
            .Set("_sfxVolumeSlider", Wiring.Add<Slider>("Meta SFX", metaMenu.transform))
            .Set("_uiScreenSpaceClamp", metaMenu.gameObject.AddComponent<UIScreenSpaceClamp>()).Set("_languagesDropdown", metaLanguages);

        container.InjectGameObject(canvas);
        canvas.SetActive(true);
    }

    MenuListKeybindingItem KeybindingRow(string name, InputAction action, SettingsManager.ActionBindingType type, params InputAction[] secondaries)
    {
        var row = Wiring.Add<MenuListKeybindingItem>(name, keybindingsList.transform);
        var secondaryRebinds = new List<SettingsManager.RebindingData>();
        foreach (InputAction secondary in secondaries) secondaryRebinds.Add(Rebinding(secondary));
        row.Set("_title", row.gameObject.AddComponent<SuperTextMesh>()).Set("_currentKeyTitle", Wiring.Add<SuperTextMesh>("Key", row.transform))
            .Set("primaryActionToRebind", Rebinding(action)).Set("_primaryActionType", type)
            .Set("_actionsToBind", secondaryRebinds.ToArray()).Set("bindingPathsToIgnoreForSecondaryActions", new[] { "<Mouse>/rightButton" })
            .Set("_audioOnRebind", AudioClip.Create("rebind", 4410, 1, 44100, false));
        return row;
    }

    /// <summary>A key pressed on the keyboard (seen at the start of the next frame).</summary>
    public static void PressKey(string key)
    {
        var control = (UnityEngine.InputSystem.Controls.ButtonControl)Keyboard.current.TryGetChildControl(key);
        control.Set(1f);
        EngineHost.Step();
        control.Set(0f);
        EngineHost.Step();
    }
}

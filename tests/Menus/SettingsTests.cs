using System.IO;
using Example;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The settings jobs of the pause menu: volume sliders, star aim settings, key rebinding, the keyboard
/// preset screen and language selection, saved to help.me through SaveManager.</summary>
public class SettingsTests : EngineTestBase
{
    static SaveManager.SettingsSaveData Saved() =>
        JsonConvert.DeserializeObject<SaveManager.SettingsSaveData>(File.ReadAllText(SettingsRig.SettingsPath));

    [Fact]
    public void MovingTheVolumeSlidersChangesTheMixAndSavesItAndTheSlidersFollowTheMix()
    {
        var rig = SettingsRig.Build();
        rig.musicSlider.value = 0.4f;
        Assert.Equal(0.4f, rig.audioManager.musicVolumeMultiplier);
        Assert.Equal(0.4f, Saved().musicVolume);
        rig.sfxSlider.value = 0.25f;
        Assert.Equal(0.25f, rig.audioManager.soundPlayer.volume);
        Assert.Equal((0.4f, 0.25f), (Saved().musicVolume, Saved().sfxVolume));

        rig.audioManager.musicVolumeMultiplier = 1f;
        rig.audioManager.SFXVolumeMultiplier = 0.5f;
        Assert.Equal((1f, 0.5f), (rig.musicSlider.value, rig.sfxSlider.value));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ChoosingTheAimTypeOnItsSelectionScreenReportsTheIndexAndReturnsToTheSettings()
    {
        var rig = SettingsRig.Build();
        int reported = -1;
        float sensitivity = -1f;
        rig.settings.onStarAimTypeChanged.AddListener(i => reported = i);
        rig.settings.onStarAimSensitivityChanged.AddListener(v => sensitivity = v);
        rig.saveManager.currentSettingsData.aimSensitivity = 0.3f;
        rig.settings.SetStarControlValuesFromSave();
        var valueTitle = rig.aimTypeRow.transform.Find("Value").GetComponent<SuperTextMesh>();
        Assert.Equal("Mouse", valueTitle.text);
        Assert.Equal(0.3f, rig.sensitivityRow.value, 3);

        rig.screenGroup.Open(rig.settingsScreen);
        EngineHost.Step();
        rig.aimTypeRow.ActivateEvent();
        Assert.True(rig.aimTypeRow.isActivated);
        EngineHost.Step();
        Assert.Same(rig.valueSelection.GetComponent<UIScreen>(), rig.screenGroup.currentMenu);
        Assert.False(rig.settingsScreen.isVisible);
        Assert.Equal("Aim with", rig.valueSelection.GetComponent<SuperTextMesh>().text);
        var buttons = rig.valueSelection.GetComponentsInChildren<MenuListButtonItem>();
        Assert.Equal(new[] { "Mouse", "Keyboard" }, System.Array.ConvertAll(buttons, b => b.GetComponent<SuperTextMesh>().text));

        buttons[1].ActivateEvent();
        Assert.Equal(1, reported);
        Assert.Equal("Keyboard", valueTitle.text);
        Assert.False(rig.aimTypeRow.isActivated);
        EngineHost.Step();
        Assert.Same(rig.settingsScreen, rig.screenGroup.currentMenu);

        rig.sensitivityRow.ReceiveHorizontalInput(1);
        Assert.Equal(0.4f, sensitivity, 3);

        // Opening the screen again rebuilds the buttons instead of adding to them.
        rig.aimTypeRow.ActivateEvent();
        EngineHost.Step();
        Assert.Equal(2, rig.valueSelection.GetComponentsInChildren<MenuListButtonItem>().Length);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void RebindingAKeyUpdatesTheLabelTheDialogueVariableTheSecondaryActionAndTheSave()
    {
        var rig = SettingsRig.Build();
        var keyLabel = rig.jumpRow.transform.Find("Key").GetComponent<SuperTextMesh>();
        Assert.Equal("Space", keyLabel.text);
        Assert.Equal("Space", rig.Variable("$jumpKey"));
        string jumpEvent = null;
        rig.settings.onJumpKeyBind.AddListener(a => jumpEvent = a.GetBindingDisplayString());

        rig.jumpRow.ActivateEvent();
        Assert.True(rig.jumpRow.isActivated);
        SettingsRig.PressKey("k");
        Assert.False(rig.jumpRow.isActivated);
        Assert.Equal("<Keyboard>/k", rig.Action("Player/Jump").bindings[0].effectivePath);
        Assert.Equal("<Keyboard>/k", rig.Action("UI/Confirm").bindings[0].effectivePath);
        Assert.Equal("K", keyLabel.text);
        Assert.Equal("K", rig.Variable("$jumpKey"));
        Assert.Equal("K", jumpEvent);
        Assert.Contains("<Keyboard>/k", Saved().keybindingsJson);

        // Escape cancels and keeps the binding.
        rig.jumpRow.ActivateEvent();
        SettingsRig.PressKey("escape");
        Assert.False(rig.jumpRow.isActivated);
        Assert.Equal("<Keyboard>/k", rig.Action("Player/Jump").bindings[0].effectivePath);

        // The primary mouse button cannot be bound; a key on the ignore list is not copied to the secondary actions.
        rig.jumpRow.ActivateEvent();
        Mouse.current.leftButton.Set(1f);
        EngineHost.Step();
        Assert.True(rig.jumpRow.isActivated);
        Mouse.current.rightButton.Set(1f);
        EngineHost.Step();
        Assert.Equal("<Mouse>/rightButton", rig.Action("Player/Jump").bindings[0].effectivePath);
        Assert.Equal("RMB", rig.Variable("$jumpKey"));
        Assert.Equal("<Keyboard>/k", rig.Action("UI/Confirm").bindings[0].effectivePath);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ResettingKeybindingsClearsEveryOverrideAndRefreshesTheRows()
    {
        var rig = SettingsRig.Build();
        var move = rig.Action("Player/Move");
        move.ApplyBindingOverride(6, "<Keyboard>/w");
        move.ApplyBindingOverride(0, "<Gamepad>/rightStick");
        rig.jumpRow.ActivateEvent();
        SettingsRig.PressKey("j");
        int resets = 0;
        rig.settings.onKeybindsReset.AddListener(() => resets++);

        rig.settings.ResetKeybindings();
        Assert.Equal("<Keyboard>/upArrow", move.bindings[6].effectivePath);
        Assert.Equal("<Gamepad>/leftStick", move.bindings[0].effectivePath);
        Assert.Equal("<Keyboard>/space", rig.Action("Player/Jump").bindings[0].effectivePath);
        Assert.Equal("Space", rig.jumpRow.transform.Find("Key").GetComponent<SuperTextMesh>().text);
        Assert.Equal(1, resets);
        Assert.DoesNotContain("<Keyboard>", Saved().keybindingsJson);
    }

    [Fact]
    public void TheStarRowsAreAddedOnceAtTheTopWhenTheStarIsUnlocked()
    {
        var rig = SettingsRig.Build(initialize: false);
        rig.dialogueRunner.variableStorage.SetValue("$hasStarAbility", true);
        rig.settings.Initialize();
        Assert.True(rig.settings.starRebindingEnabled);
        Assert.True(rig.starRow.gameObject.activeSelf);
        Assert.Equal(4, rig.keybindingsList.itemsCount);
        Assert.True(rig.starRow.selected);
        Assert.Equal("RMB", rig.Variable("$starKey"));

        rig.settings.EnableStarRebindButton();
        Assert.Equal(4, rig.keybindingsList.itemsCount);

        var fresh = SettingsRig.Build();
        Assert.False(fresh.settings.starRebindingEnabled);
        Assert.False(fresh.starRow.gameObject.activeSelf);
    }

    static AshmedaiKeybindingScreen PresetScreen(SettingsRig rig)
    {
        var screenObject = new GameObject("Keyboard preset screen");
        screenObject.SetActive(false);
        screenObject.AddComponent<UIFadeable>();
        var screen = screenObject.AddComponent<AshmedaiKeybindingScreen>();
        var move = InputActionReference.Create(rig.Action("Player/Move"));
        screen.upInputRef = screen.downInputRef = screen.leftInputRef = screen.rightInputRef = move;
        screen.jumpInputRef = InputActionReference.Create(rig.Action("Player/Jump"));
        screen.dashInputRef = InputActionReference.Create(rig.Action("Player/Dash"));
        screen.starInputRef = InputActionReference.Create(rig.Action("Player/Star"));
        screen.interactInputRef = InputActionReference.Create(rig.Action("Player/Interact"));
        screen._choiceInputEventListener = Wiring.Add<InputEventListener>("Choice input", screen.transform);
        screen._choiceInputEventListener.enabled = false;
        rig.container.InjectGameObject(screenObject);
        screenObject.SetActive(true);
        return screen;
    }

    [Fact]
    public void TheKeyboardPresetScreenTakesTheUIInputAndTheChoiceRebindsTheKeysAndTheStarAim()
    {
        var player = PlayerRig.Spawn();
        var rig = SettingsRig.Build(player: player);
        rig.container.Bind<InputEventManager>().FromInstance(Wiring.Add<InputEventManager>("Input events"));
        var screen = PresetScreen(rig);
        bool chosen = false;
        screen.onChosen.AddListener(() => chosen = true);

        screen.Show();
        Assert.Equal("UI", player.Part<PlayerInput>().currentActionMap.name);
        Assert.True(screen._choiceInputEventListener.enabled);
        EngineHost.Run(40);
        Assert.Equal(1f, screen.GetComponent<CanvasGroup>().alpha);

        screen.ChooseWASD();
        var move = rig.Action("Player/Move");
        Assert.Equal(new[] { "<Keyboard>/w", "<Keyboard>/s", "<Keyboard>/a", "<Keyboard>/d" },
            new[] { move.bindings[6].effectivePath, move.bindings[7].effectivePath, move.bindings[8].effectivePath, move.bindings[9].effectivePath });
        Assert.Equal("<Keyboard>/s", rig.Action("Player/Interact").bindings[0].effectivePath);
        Assert.Equal((int)SettingsManager.StarControlType.mouse, rig.saveManager.currentSettingsData.starAimType);
        Assert.Equal("Mouse", rig.aimTypeRow.transform.Find("Value").GetComponent<SuperTextMesh>().text);
        Assert.Equal(("LMB", "RMB"), (rig.Variable("$dashKey"), rig.Variable("$starKey")));
        Assert.Contains("<Keyboard>/w", Saved().keybindingsJson);
        Assert.True(chosen);
        Assert.False(screen._choiceInputEventListener.enabled);
        Assert.False(screen.GetComponent<UIFadeable>().isVisible);

        screen.ChooseArrows();
        Assert.Equal(("<Keyboard>/upArrow", "<Keyboard>/c", "<Keyboard>/x"),
            (move.bindings[6].effectivePath, rig.Action("Player/Jump").bindings[0].effectivePath, rig.Action("Player/Dash").bindings[0].effectivePath));
        Assert.Equal((int)SettingsManager.StarControlType.keyboard, rig.saveManager.currentSettingsData.starAimType);
        Assert.Equal("C", rig.Variable("$jumpKey"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void PickingALanguageSavesItSwitchesTheTextsAndClosesTheScreen()
    {
        var rig = SettingsRig.Build();
        var screen = Wiring.Add<UIScreen>("Language screen", rig.screenGroup.transform);
        screen.gameObject.SetActive(false);
        var list = Wiring.Add<MenuList>("Languages", screen.transform);
        var prefab = EngineHost.CreatePrefab("Language button", o => o.AddComponent<MenuListButtonItem>()).GetComponent<MenuListButtonItem>();
        screen.gameObject.AddComponent<LanguageSelectionScreen>().Set("_itemPrefab", prefab).Set("_languagesMenuList", list);
        rig.container.InjectGameObject(screen.gameObject);
        screen.gameObject.SetActive(true);
        rig.screenGroup.Open(rig.settingsScreen);
        EngineHost.Step();
        rig.screenGroup.Open(screen);
        EngineHost.Step();

        var buttons = list.GetComponentsInChildren<MenuListButtonItem>();
        Assert.Equal(new[] { "English", "Español" }, System.Array.ConvertAll(buttons, b => b.GetComponent<SuperTextMesh>().text));
        Assert.True(buttons[0].selected);
        buttons[1].ActivateEvent();
        Assert.Equal("es-es", rig.localization.currentLanguage.languageCode);
        Assert.Equal("Ratón", rig.localization.GetTranslation("Mouse"));
        Assert.Equal("es-es", Saved().languageCode);
        Assert.Same(rig.settingsScreen, rig.screenGroup.currentMenu);
        Assert.False(screen.isVisible);
        Assert.Empty(EngineHost.errors);
    }
}

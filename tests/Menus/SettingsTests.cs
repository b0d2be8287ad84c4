using System.IO;
using Example;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The keyboard preset screen's choice, saved to help.me through SaveManager (the pause menu's settings
/// are driven through the start in MenuStartTests).</summary>
public class SettingsTests : EngineTestBase
{
    static SaveManager.SettingsSaveData Saved() =>
        JsonConvert.DeserializeObject<SaveManager.SettingsSaveData>(File.ReadAllText(SettingsRig.SettingsPath));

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
}

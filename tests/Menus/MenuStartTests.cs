/*
 * Drives the story-mode scene's menus with simulated input and checks both what each screen shows
 * and what lands in the settings file on disk. The helpers resolve actions from the player's input
 * asset and press them in order, and tap raw keyboard or mouse controls for one step down and one
 * step up. They also read private fields by name to reach the screen group and the keybinding
 * list. Pause enters the stage run by CaptainTutorialStageFunctions and toggles pause, and
 * OpenSettings builds on it by counting rows from Continue, so a change to the pause menu's entry
 * order shifts every settings test. Saved values are checked by deserializing the file again after
 * each step.
 */
using System.IO;
using System.Linq;
using Example;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>The pause menu, the settings, the meta menu and the debug menu of the start's story-mode scene, driven
/// with the player's menu keys (the UI actions of the player's input).</summary>
public class MenuStartTests : StageFlowTestBase
{
    public MenuStartTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Looks an action up by its map/name path in the saved input asset, so rebinding assertions
    /// read the same action objects the game uses; FindAction returns null for an unknown path.
    /// </summary>
    static InputAction Action(string path) => Saves.playerInputActionAsset.FindAction(path);

    /// <summary>
    /// Each name gets the UI map prefix, so Keys("MoveDown") presses UI/MoveDown, and the presses
    /// run in the order given.
    /// </summary>
    static void Keys(params string[] uiActions)
    {
        foreach (string name in uiActions) Press(Action("UI/" + name));
    }

    /// <summary>
    /// The control is held for one engine step and released for another, so the game sees a down
    /// frame followed by an up frame rather than a value that changes within one update.
    /// </summary>
    static void Tap(UnityEngine.InputSystem.Controls.ButtonControl control)
    {
        control.Set(1f);
        EngineHost.Step();
        control.Set(0f);
        EngineHost.Step();
    }

    /// <summary>
    /// Takes a control name such as "k" or "w"; an unknown name yields null from
    /// TryGetChildControl, and the cast passes that null through.
    /// </summary>
    static UnityEngine.InputSystem.Controls.ButtonControl KeyControl(string key) =>
        (UnityEngine.InputSystem.Controls.ButtonControl)Keyboard.current.TryGetChildControl(key);

    /// <summary>
    /// Read by field name. CurrentScreen is null while no menu is shown, which the resume check
    /// relies on.
    /// </summary>
    static UIScreenGroup Screens => (UIScreenGroup)StoryMode.Get("_screenGroup");
    static string CurrentScreen => Screens.currentMenu?.name;
    /// <summary>
    /// The settings file sits in the persistent data path, and the tests read it back instead of
    /// in-memory values, so each SavedSettings assertion proves a save happened.
    /// </summary>
    string SettingsPath => Path.Combine(persistentPath, "help.me");
    /// <summary>
    /// Reads and parses the whole file on every call; a missing file makes File.ReadAllText throw.
    /// </summary>
    SaveManager.SettingsSaveData SavedSettings() => JsonConvert.DeserializeObject<SaveManager.SettingsSaveData>(File.ReadAllText(SettingsPath));
    static MenuList Keybindings => (MenuList)Find<SettingsManager>().Get("_keybindingsMenuList");
    /// <summary>
    /// Finds a row by its GameObject name under the list, so renaming a row in the scene breaks
    /// these lookups.
    /// </summary>
    static T Row<T>(string name) where T : Component => Keybindings.transform.Find(name).GetComponent<T>();
    static string KeyLabel(string row) => Row<Transform>(row).Find("Key").GetComponent<SuperTextMesh>().text;

    /// <summary>The Captain's stage, paused with the player's pause key.</summary>
    void Pause(System.Action beforePause = null)
    {
        // The stage is entered before beforePause runs, so the callback acts on the loaded stage's
        // objects, as the star test needs for PlayerCommands.
        Enter<CaptainTutorialStageFunctions>(2);
        beforePause?.Invoke();
        // Uses the action story mode itself holds for pausing, so the test follows whatever key
        // that action is bound to.
        Press((InputAction)StoryMode.Get("togglePauseMenuAction"));
        Assert.True(StoryMode.isPaused);
    }

    /// <summary>Continue, Retry, [Settings], Language, Discord, Quit.</summary>
    void OpenSettings(System.Action beforePause = null)
    {
        Pause(beforePause);
        // Continue is index 0, so two moves down reach index 2, Settings; the assertion after it
        // catches a changed entry order.
        Keys("MoveDown", "MoveDown", "Proceed");
        Assert.Equal("SettingsScreen", CurrentScreen);
    }

    [Fact]
    public void ThePauseMenusEntriesAreChosenWithTheMenuKeys()
    {
        Pause();
        // Deleting the file first means the language choice below has to write a fresh one for
        // SavedSettings to read.
        File.Delete(SettingsPath);
        // Three moves from Continue reach Language at index 3.
        Keys("MoveDown", "MoveDown", "MoveDown", "Proceed");
        Assert.Equal("LanguageScreen", CurrentScreen);
        // Proceed confirms the entry selected when the language screen opens, saves en-US and
        // returns to the pause screen.
        Keys("Proceed");
        Assert.Equal("en-US", SavedSettings().languageCode);
        Assert.Equal("PauseScreen", CurrentScreen);

        // One move down from Language reaches index 4, whose action is seen only through the line
        // the engine host logs for Application.OpenURL.
        Keys("MoveDown", "Proceed");
        Assert.Contains("[Application.OpenURL] https://community.example/invite", log);
        // The cursor stays where the last choice left it, so two moves up from index 4 return to
        // Settings at index 2.
        Keys("MoveUp", "MoveUp", "Proceed");
        Assert.Equal("SettingsScreen", CurrentScreen);
        // Down in the settings moves its own list only.
        Keys("MoveDown");
        Assert.Equal(1, Keybindings.listIndex);

        // After two toggles from the settings screen, the Proceed that follows must resume play,
        // so the menu the toggles leave open has Continue selected.
        var toggle = (InputAction)StoryMode.Get("togglePauseMenuAction");
        Press(toggle);
        Press(toggle);
        Keys("Proceed");
        Assert.False(StoryMode.isPaused);
        Assert.Equal(1f, Time.timeScale);
        Assert.Null(CurrentScreen);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheVolumeSlidersSetTheMixTheSettingsSliderSavesAtOnceAndTheMetaMenuWhenItClosesOrExits()
    {
        // The meta menu opens on desktop stages only (the main menu is not one).
        Enter<DemoEndFunctions>(3, editSave: _ =>
        {
            // This tap runs inside the editSave callback, where the meta menu has to stay shut.
            Tap(Keyboard.current.escapeKey);
            Assert.False(Find<MetaMenu>().isOpen);
        });
        var settings = Find<SettingsManager>();
        var audio = Find<AudioManager>();
        ((Slider)settings.Get("_musicVolumeSlider")).value = 0.4f;
        ((Slider)settings.Get("_sfxVolumeSlider")).value = 0.25f;
        // Setting Slider.value fires its change event: music goes to the audio manager's
        // multiplier and sound effects to the sound player's volume.
        Assert.Equal((0.4f, 0.25f), (audio.musicVolumeMultiplier, audio.soundPlayer.volume));
        // The settings sliders save at once, so the file already holds 0.4 and 0.25.
        Assert.Equal((0.4f, 0.25f), (SavedSettings().musicVolume, SavedSettings().sfxVolume));
        // Setting the multiplier directly moves the settings slider back to 1, so slider and mix
        // follow each other both ways.
        audio.musicVolumeMultiplier = 1f;
        Assert.Equal(1f, ((Slider)settings.Get("_musicVolumeSlider")).value);

        var meta = Find<MetaMenu>();
        Tap(Keyboard.current.escapeKey);
        Assert.True(meta.isOpen);
        var metaMusic = (Slider)meta.Get("_musicVolumeSlider");
        // On opening, the meta menu's slider takes the live multiplier, 1, not the 0.4 last saved.
        Assert.Equal(1f, metaMusic.value);
        metaMusic.value = 0.6f;
        ((Slider)meta.Get("_sfxVolumeSlider")).value = 0.5f;
        Assert.Equal((0.6f, 0.5f), (audio.musicVolumeMultiplier, audio.SFXVolumeMultiplier));
        // The meta sliders change the mix at once but write nothing, so the file still holds 0.4.
        Assert.Equal(0.4f, SavedSettings().musicVolume);
        Tap(Keyboard.current.escapeKey);
        Assert.False(meta.isOpen);
        // Closing with escape writes both values, 0.6 and 0.5.
        Assert.Equal((0.6f, 0.5f), (SavedSettings().musicVolume, SavedSettings().sfxVolume));

        // Its exit button saves and quits.
        metaMusic.value = 0.3f;
        // Invoking onClick directly skips pointer handling. The file holds 0.3 after the handler
        // runs, and the host records the quit request instead of closing.
        meta.transform.Find("Exit").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(0.3f, SavedSettings().musicVolume);
        Assert.True(EngineHost.quitRequested);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void EachKeyRowRebindsItsKeyAndTheMenusKeyThatGoesWithItAndTheResetRowUndoesThem()
    {
        OpenSettings();
        // Jump, Dash, Up, Down, Left, Right, Reset keys, Easy, Normal, Hard (the star rows are not listed yet).
        Assert.Equal("Z", KeyLabel("Jump"));
        // Jump is the selected row when the list opens, so Proceed starts listening on it.
        Keys("Proceed");
        Assert.True(Row<MenuListKeybindingItem>("Jump").isActivated);
        // Tapping k while listening rebinds Player/Jump and the menu action paired with it,
        // UI/Proceed; the label, the $jumpKey variable and the saved JSON all follow.
        Tap(KeyControl("k"));
        Assert.Equal(("<Keyboard>/k", "<Keyboard>/k"), (Action("Player/Jump").bindings[0].effectivePath, Action("UI/Proceed").bindings[0].effectivePath));
        Assert.Equal(("K", "K"), (KeyLabel("Jump"), Variables.GetValue("$jumpKey").AsString));
        Assert.Contains("<Keyboard>/k", SavedSettings().keybindingsJson);

        // Escape cancels; the primary mouse button cannot be taken; a mouse button stays out of the menus' keys.
        Keys("Proceed");
        // Escape ends the listening without binding escape to Jump.
        Tap(Keyboard.current.escapeKey);
        Assert.False(Row<MenuListKeybindingItem>("Jump").isActivated);
        Keys("Proceed");
        Tap(Mouse.current.leftButton);
        Assert.True(Row<MenuListKeybindingItem>("Jump").isActivated);
        // The right button binds Jump alone: UI/Proceed keeps k, and the variable shows the
        // button's display name instead of a key.
        Tap(Mouse.current.rightButton);
        Assert.Equal(("<Mouse>/rightButton", "<Keyboard>/k"), (Action("Player/Jump").bindings[0].effectivePath, Action("UI/Proceed").bindings[0].effectivePath));
        Assert.Equal("Right mouse button", Variables.GetValue("$jumpKey").AsString);

        // From Jump at index 0, two moves reach Up at index 2.
        Keys("MoveDown", "MoveDown", "Proceed");
        Tap(KeyControl("w"));
        // The Up row rewrites binding index 6 of Player/Move together with the first binding of
        // UI/MoveUp.
        Assert.Equal(("<Keyboard>/w", "<Keyboard>/w"), (Action("Player/Move").bindings[6].effectivePath, Action("UI/MoveUp").bindings[0].effectivePath));
        Assert.Equal("W", KeyLabel("Up"));

        // Four more moves from Up (2) reach Reset keys (6), which restores Z for Jump and the up
        // arrow for Up.
        Keys("MoveDown", "MoveDown", "MoveDown", "MoveDown", "Proceed");
        Assert.Equal(("<Keyboard>/z", "<Keyboard>/upArrow"), (Action("Player/Jump").bindings[0].effectivePath, Action("Player/Move").bindings[6].effectivePath));
        Assert.Equal(("Z", "Up Arrow"), (KeyLabel("Jump"), KeyLabel("Up")));
        // With the overrides cleared, the saved keybindings JSON holds no keyboard path.
        Assert.DoesNotContain("<Keyboard>", SavedSettings().keybindingsJson);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheStarRowsComeFirstOnceTheStarIsUnlockedAndRebindTuneAndChooseTheAim()
    {
        // As the Laifu stage's star room unlocks it (a second unlock lists nothing twice).
        OpenSettings(() =>
        {
            // Enabling the star twice still adds its rows once: the 10 base rows plus the 3 star
            // rows make 13.
            Find<PlayerCommands>().EnableStarAbility();
            Find<PlayerCommands>().EnableStarAbility();
        });
        Assert.Equal(13, Keybindings.itemsCount);
        // The star rows are inserted at the top, so StarRebind is the selected row when the list
        // opens.
        Assert.True(Row<MenuListKeybindingItem>("StarRebind").selected);

        Keys("Proceed");
        Tap(KeyControl("q"));
        Assert.Equal("<Keyboard>/q", Action("Player/StarAbility").bindings[0].effectivePath);
        Assert.Equal(("Q", "Q"), (KeyLabel("StarRebind"), Variables.GetValue("$starKey").AsString));

        // MoveDown reaches StarSensitivity and MoveRight changes the slider, which both saves the
        // value and sets the star ability's cursor multiplier.
        Keys("MoveDown", "MoveRight");
        float sensitivity = SavedSettings().aimSensitivity;
        // The row's value and the saved float are compared to three decimal places.
        Assert.Equal(Row<MenuListSliderItem>("StarSensitivity").value, sensitivity, 3);
        Assert.Equal(sensitivity, Player.entity.properties.GetObjectOfType<ShadowStarAbility>().cursorMoveSettingsMultiplier);

        // One more row down is StarControlType, which opens a value selection screen titled Aim
        // with.
        Keys("MoveDown", "Proceed");
        Assert.Equal("ValueSelection", CurrentScreen);
        Assert.Equal("Aim with", ((SuperTextMesh)Screens.currentMenu.GetComponent<ValueSelectionScreen>().Get("_titleText")).text);
        // Index 1, the second option, is saved as aim type 1 and shown as Keyboard.
        Keys("MoveDown", "Proceed");
        Assert.Equal("SettingsScreen", CurrentScreen);
        Assert.Equal(1, SavedSettings().starAimType);
        Assert.Equal("Keyboard", Row<Transform>("StarControlType").Find("Value").GetComponent<SuperTextMesh>().text);
        // Opening the choice again rebuilds its buttons instead of adding to them.
        Keys("Proceed");
        // Two buttons, one per aim option, after the second opening.
        Assert.Equal(2, Screens.currentMenu.GetComponentsInChildren<MenuListButtonItem>().Length);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ADifficultyRowSetsTheLevelWhichIsRelayedAndResetsTheStageDuringABattle()
    {
        OpenSettings();
        // Records the relay's events in firing order, so the test shows that hard fires first and
        // easy second.
        var relayed = new System.Collections.Generic.List<string>();
        var relay = Find<DifficultyEventRelay>();
        relay.onEasyMode.AddListener(() => relayed.Add("easy"));
        relay.onHardMode.AddListener(() => relayed.Add("hard"));
        // Without star rows Jump is selected first, and one move up wraps to Hard, the last row.
        Keys("MoveUp", "Proceed");
        Assert.Equal(DifficultyService.DifficultyLevel.hard, Find<DifficultyService>().diffucultyLevel);
        // Outside a battle the change does not start a stage unload.
        Assert.False(StoryMode.isUnloadingStage);

        Stage stage = StoryMode.currentStage;
        // Marks a battle as running, so the next change must reload the stage.
        StoryMode.isBattleOngoing = true;
        // Two more moves up go from Hard through Normal to Easy.
        Keys("MoveUp", "MoveUp", "Proceed");
        Assert.Equal(new[] { "hard", "easy" }, relayed);
        // A reload counts only once the same stage type runs as a new Stage instance, within
        // RunUntil's limit of 30.
        Assert.True(RunUntil(() => StageRunning<CaptainTutorialStageFunctions>() && StoryMode.currentStage != stage, 30), "the stage did not load again");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ShiftQThreeTimesWithinThreeSecondsOpensTheDebugMenuWhoseButtonJumpsToTheEntryTyped()
    {
        BootToMainMenu();
        var menu = Find<DebugMenu>();
        // The label is "Build " followed by the contents of build_version.txt in streaming assets.
        Assert.Equal("Build " + File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "build_version.txt")), menu._versionText.text);
        // Shift stays held across the taps. Two taps followed by 180 steps (three seconds at 60
        // steps each) let the window lapse, so the menu stays closed.
        Keyboard.current.leftShiftKey.Set(1f);
        Tap(Keyboard.current.qKey);
        Tap(Keyboard.current.qKey);
        EngineHost.Run(60 * 3);
        Assert.Equal(DebugMenu.State.none, menu.state);

        // Three fresh taps fall within one window and open the menu.
        Tap(Keyboard.current.qKey);
        Tap(Keyboard.current.qKey);
        Tap(Keyboard.current.qKey);
        Keyboard.current.leftShiftKey.Set(0f);
        Assert.Equal(DebugMenu.State.open, menu.state);
        // The screen group shows the debug menu's screen only after a further step.
        EngineHost.Step();
        Assert.Same(menu.GetComponent<UIScreen>(), Screens.currentMenu);

        var load = menu.GetComponentInChildren<Button>();
        // A non-numeric entry loads nothing, and the menu stays open.
        menu._entryStageInputField.text = "two";
        load.onClick.Invoke();
        Assert.Equal(DebugMenu.State.open, menu.state);
        // Dropdown index 3 with entry 0 leads to the stage run by DemoEndFunctions, stage 3 entry
        // 0, and the load closes the menu.
        menu.ToggleGodMode(true);
        menu._stageDropDown.value = 3;
        menu._entryStageInputField.text = "0";
        load.onClick.Invoke();
        Assert.True(RunUntil(StageRunning<DemoEndFunctions>, 30), "the debug menu did not jump to the demo's end");
        Assert.Equal((3, 0), (StoryMode.currentStageData.stageIndex, StoryMode.currentStageData.entryIndex));
        Assert.Equal(DebugMenu.State.none, menu.state);
        // God mode switched on before the jump is carried onto the player's Damageable after the
        // load.
        Assert.True(Player.entity.properties.GetObjectOfType<Damageable>().isGodmode);
        Assert.Empty(EngineHost.errors);
    }
}

using System.IO;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using Xunit;

/// <summary>Credits, the debug menu, the desktop meta menu and the pause menu's own item logic (the full pause
/// and game-over flow runs through StoryModeManager in the story-mode scene). Where a job reads the stage that
/// StoryModeManager.LoadStage sets, that property is given the loaded stage's value.</summary>
public class OtherMenusTests : EngineTestBase
{
    [Fact]
    public void CreditsScrollOneContentHeightFadeBackToTheTopAndLoop()
    {
        var credits = Wiring.Add<CreditsScreen>("Credits");
        var content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(credits.transform, false);
        content.sizeDelta = new Vector2(800f, 1200f);
        var group = credits.gameObject.AddComponent<CanvasGroup>();
        credits.Set("scrollSpeedPerSecond", 600f).Set("scrollableContent", content).Set("canvasGroup", group);

        credits.SurpriseCredditsScrollUp();
        EngineHost.Run(60 * 5);
        Assert.Equal(600f, content.anchoredPosition.y, 0);

        credits.ResetThenStartScrollAndLoop();
        Assert.Equal(0f, content.anchoredPosition.y);
        EngineHost.Run(60);
        Assert.Equal(600f, content.anchoredPosition.y, 0);
        EngineHost.Run(60 + 45);
        Assert.Equal(0f, group.alpha, 2);
        EngineHost.Run(2);
        Assert.True(content.anchoredPosition.y < 30f);
        EngineHost.Run(45);
        Assert.Equal(1f, group.alpha, 2);
        Assert.True(content.anchoredPosition.y > 400f);
    }

    static (DebugMenu menu, PlayerRig player, SettingsRig rig) DebugMenuRig()
    {
        var player = PlayerRig.Spawn();
        var rig = SettingsRig.Build(player: player);
        var loader = rig.dormant.AddComponent<StageLoader>().Set("_stageSceneNames", new[] { "Main menu", "Pre-intro", "Captain" });
        rig.container.Bind<StageLoader>().FromInstance(loader);
        Directory.CreateDirectory(Application.streamingAssetsPath);
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "build_version.txt"), "1.2.3");
        // What StoryModeManager.LoadStage sets for the loaded stage.
        rig.container.Resolve<StoryModeManager>().Set("<currentStageData>k__BackingField", new StoryModeManager.StoryModeData { stageIndex = 2 });

        var menuObject = new GameObject("Debug menu");
        menuObject.SetActive(false);
        var menu = menuObject.AddComponent<DebugMenu>();
        menuObject.AddComponent<UIScreen>();
        menu._entryStageInputField = menuObject.AddComponent<TMP_InputField>();
        menu._stageDropDown = menuObject.AddComponent<TMP_Dropdown>();
        menu._uiScreenGroup = rig.screenGroup;
        menu._versionText = menuObject.AddComponent<SuperTextMesh>();
        rig.container.InjectGameObject(menuObject);
        menuObject.SetActive(true);
        EngineHost.Step();
        return (menu, player, rig);
    }

    static void ShiftQ()
    {
        Keyboard().qKey.Set(1f);
        EngineHost.Step();
        Keyboard().qKey.Set(0f);
        EngineHost.Step();
    }

    static UnityEngine.InputSystem.Keyboard Keyboard() => UnityEngine.InputSystem.Keyboard.current;

    [Fact]
    public void ShiftQThreeTimesWithinThreeSecondsOpensTheDebugMenu()
    {
        var (menu, player, rig) = DebugMenuRig();
        Assert.Equal("Build 1.2.3", menu._versionText.text);
        Assert.Equal(3, menu._stageDropDown.options.Count);

        Keyboard().leftShiftKey.Set(1f);
        ShiftQ();
        ShiftQ();
        EngineHost.Run(60 * 3);
        Assert.Equal(DebugMenu.State.none, menu.state);

        ShiftQ();
        ShiftQ();
        Assert.Equal(DebugMenu.State.listeningToOpenSequence, menu.state);
        ShiftQ();
        Assert.Equal(DebugMenu.State.open, menu.state);
        EngineHost.Step();
        Assert.Same(menu.GetComponent<UIScreen>(), rig.screenGroup.currentMenu);

        menu.ToggleGodMode(true);
        Assert.True(player.Part<Damageable>().isGodmode);
        menu._entryStageInputField.text = "two";
        menu.LoadEntryPoint();
        Assert.Equal(DebugMenu.State.open, menu.state);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheMetaMenuOpensOnlyOnDesktopStagesAndSavesTheSettingsWhenItCloses()
    {
        var rig = SettingsRig.Build();
        var meta = rig.metaMenu;
        int shown = 0, hidden = 0;
        meta.onShow.AddListener(() => shown++);
        meta.onHide.AddListener(() => hidden++);
        rig.eventMessenger.InvokeEvent("ToggleMetaMenu");
        Assert.False(meta.isOpen);

        var stage = rig.dormant.AddComponent<Stage>();
        stage.isDesktopStage = true;
        rig.container.Resolve<StoryModeManager>().Set("<currentStage>k__BackingField", stage);
        Keyboard().escapeKey.Set(1f);
        EngineHost.Step();
        Assert.True(meta.isOpen);
        Assert.Equal(1, shown);
        Keyboard().escapeKey.Set(0f);
        EngineHost.Run(30);
        Assert.Equal(1f, meta.GetComponent<CanvasGroup>().alpha);

        rig.audioManager.musicVolumeMultiplier = 0.3f;
        Assert.Equal(0.3f, rig.metaMusicSlider.value);
        rig.metaMusicSlider.value = 0.6f;
        Assert.Equal(0.6f, rig.audioManager.musicVolumeMultiplier);
        Assert.Equal(new[] { "English", "Español" }, rig.metaLanguages.options.ConvertAll(o => o.text));
        rig.metaLanguages.value = 1;
        Assert.Equal("es-es", rig.localization.currentLanguage.languageCode);

        rig.eventMessenger.InvokeEvent("ToggleMetaMenu");
        Assert.False(meta.isOpen);
        Assert.Equal(1, hidden);
        var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<SaveManager.SettingsSaveData>(File.ReadAllText(SettingsRig.SettingsPath));
        Assert.Equal((0.6f, "es-es"), (saved.musicVolume, saved.languageCode));
        meta.CloseMenu();
        Assert.Equal(1, hidden);

        meta.SetLanguage("en-us");
        Assert.Equal(("English", 0), (rig.metaLanguages.captionText.text, rig.metaLanguages.value));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void PauseMenuEntriesAreInsertedAtTheirPlaceAndRemovedForGameOver()
    {
        var list = Wiring.Add<MenuList>("Pause list");
        MenuListButtonItem Entry(string name, bool active)
        {
            var entry = Wiring.Add<MenuListButtonItem>(name, list.transform);
            entry.gameObject.SetActive(active);
            if (active) list.AddItem(entry);
            return entry;
        }
        var continueButton = Entry("Continue", true);
        var retry = Entry("Retry", false);
        var reset = Entry("Reset boss", false);
        var skip = Entry("Skip boss", false);
        var settings = Entry("Settings", true);
        var pause = Wiring.Add<PauseMenu>("Pause menu");
        pause.Set("_pauseMenuList", list).Set("_continueButton", continueButton).Set("_retryButton", retry)
            .Set("_skipButton", skip).Set("_resetBossButton", reset);
        MenuListItemBase At(int index)
        {
            list.listIndex = index;
            return System.Array.Find(new MenuListItemBase[] { continueButton, retry, reset, skip, settings }, item => item.selected);
        }

        pause.EnableResetBossButton(9, 14);
        Assert.Equal(new MenuListItemBase[] { continueButton, reset, skip, settings }, new[] { At(0), At(1), At(2), At(3) });
        pause.SetMenuAsGameplayMode();
        Assert.Equal(new MenuListItemBase[] { continueButton, retry, reset, skip, settings }, new[] { At(0), At(1), At(2), At(3), At(4) });

        pause.DisableResetBossButton();
        pause.SetMenuAsStoryMode();
        Assert.Equal(new MenuListItemBase[] { continueButton, settings }, new[] { At(0), At(1) });
        Assert.False(reset.gameObject.activeSelf);
        pause.OnOutOfLives();
        Assert.Equal(1, list.itemsCount);
        Assert.False(continueButton.gameObject.activeSelf);
        pause.OnStageLoaded();
        Assert.Same(continueButton, At(0));

        pause.screenGroup = Wiring.Add<UIScreenGroup>("Pause screens");
        var languages = Wiring.Add<UIScreen>("Languages", pause.screenGroup.transform);
        pause.Set("_languageSelectionScreen", languages).OpenLanguageSelectionScreen();
        EngineHost.Step();
        Assert.True(languages.isVisible);
    }
}

/*
 * Builds the "Story mode" scene from code and returns its StoryModeManager. A SceneContext is
 * created first. The local Manager helper then gives each service its own GameObject and records
 * it in a list that becomes the context's bindings at the end. Next come the dialogue runner with
 * a router over three dialogue UIs, a Canvas holding the pause, language, settings and
 * value-selection screens, counters, fades and menus, and the rest of the managers. The story-mode
 * manager is handed most of these, the menu buttons are wired to it, and finally three
 * ZenjectBinding components list what the container binds. The static helpers below build the
 * repeated UI pieces and prefabs.
 */
using System.Collections.Generic;
using Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;

namespace Example
{
    /// <summary>
    /// What the "Story mode" scene file holds: the scene context and its bindings, the managers with their
    /// references, the dialogue runner with its interfaces, the menus, and the player prefab.
    /// </summary>
    public static class StoryModeScene
    {
        public const string Name = "Story mode";

        /// <summary>The stage scenes in StageLoader's order (stage index = position).</summary>
        public static readonly string[] StageSceneNames =
        {
            MainMenuScene.Name, "Pre-intro", "Captain tutorial", "Demo end", "Idle chapter", "Booty", "Desktop 3",
            "Lumi and Ofelia 2", "Laifu", "Truth", "Desktop 4", "Ending"
        };

        /// <summary>
        /// The scene argument goes unused; the objects are created in whichever scene is active.
        /// </summary>
        public static void Build(Scene scene) => Create();

        /// <summary>Creates the scene's objects and returns its story-mode manager, which references the rest.</summary>
        public static StoryModeManager Create()
        {
            // The scene context wakes first, as Unity's script order makes it.
            var context = new GameObject("SceneContext").AddComponent<SceneContext>();
            // Every component added here, either through Manager or by hand, is bound by the first
            // ZenjectBinding at the end.
            var bound = new List<Component>();
            // Creates a root GameObject named after the service, adds T to it and records it for
            // binding, so anything made this way is bound, even the StartDialogue and the debug
            // menu.
            T Manager<T>(string name) where T : Component
            {
                T component = new GameObject(name).AddComponent<T>();
                bound.Add(component);
                return component;
            }

            // This single asset object is shared by the save manager, the settings, the keybinding
            // rows and the player prefab, so a rebind made in the settings acts on the same
            // actions the player reads.
            InputActionAsset actions = PlayerActions.Create();

            var timeManager = Manager<TimeManager>("TimeManager");
            var audioManager = Manager<AudioManager>("AudioManager");
            var eventMessenger = Manager<EventMessenger>("EventMessenger");
            var analytics = Manager<AnalyticsManager>("AnalyticsManager");
            var inputEvents = Manager<InputEventManager>("InputEventManager");
            var store = Manager<SteamGameStoreService>("GameStore");
            var windowsUtility = Manager<WindowsUtilityCommunicationManager>("WindowsUtility");
            var windowController = Manager<ExtendedWindowController>("WindowController");
            // The stage loader gets the name list above, so a stage index selects the scene at
            // that position.
            var stageLoader = Manager<StageLoader>("StageLoader").Set("_stageSceneNames", StageSceneNames);
            var playerCommands = Manager<PlayerCommands>("PlayerCommands");
            var saveManager = Manager<SaveManager>("SaveManager");
            saveManager.playerInputActionAsset = actions;

            // Dialogue: the runner with its variable storage and the router over the three dialogue interfaces.
            var runnerObject = new GameObject("DialogueRunner");
            // The runner is made without Manager, so it is added to the bound list by hand; its
            // variable storage is bound separately, by base type.
            var storage = runnerObject.AddComponent<InMemoryVariableStorage>();
            var runner = runnerObject.AddComponent<DialogueRunner>();
            runner.variableStorage = storage;
            bound.Add(runner);

            // The EventSystem lets the canvas's Unity UI controls, such as the sliders, buttons
            // and dropdowns, receive input.
            new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            Transform ui = canvas.transform;
            DialogueUI bigDialogue = Dialogue<DialogueUI>("BigDialogue", ui);
            DialogueBubble bubble = Dialogue<DialogueBubble>("DialogueBubble", ui);
            // The Laifu battle UI is built as its own subclass but is held as a plain DialogueUI
            // for the router.
            DialogueUI laifuDialogue = Dialogue<LaifuBattleDialogueUI>("LaifuBattleDialogue", ui);
            var router = runnerObject.AddComponent<YarnDialogueUIRouter>()
                .Set("_bigDialogueUI", bigDialogue).Set("_dialogueBubble", bubble).Set("_laifuBattleDialogueUI", laifuDialogue);
            runner.dialogueUI = router;
            bound.Add(router);
            // The proceed key on the runner's object goes to the router, which passes it on to
            // whichever dialogue UI is in use.
            runnerObject.AddComponent<InputEventListener>().onUIProceed.AddListener(router.HandleInput);
            // Only the big dialogue gets option-selection keys here; the bubble and the Laifu UI
            // get none from this method.
            OptionsInput(bigDialogue);

            // The localization service gets the one program built from the language CSVs, and the
            // main text fields of the big dialogue and the bubble only.
            var localization = Manager<LocalizationService>("LocalizationService")
                .Set("localizationFiles", new[] { LocalizationData.Load() })
                .Set("_mainTexts", new[] { bigDialogue.mainText, bubble.mainText });
            localization.languages = LocalizationData.Languages();

            var startGlobalDialogue = Manager<StartDialogue>("GlobalDialogue");
            startGlobalDialogue.yarnProgram = DialogueData.GlobalProgram();

            var commands = Manager<YarnStaticCommands>("YarnStaticCommands");
            commands.dialogueRunner = runner;
            commands.dialogueUI = router;
            commands.audioManager = audioManager;

            // Screens: the pause menu, its language screen, the settings, the lives and score counters, the fades.
            var screenGroup = Manager<UIScreenGroup>("ScreenGroup");
            var pauseScreen = Ui.Node("PauseScreen", ui, typeof(RectTransform)).AddComponent<UIScreen>();
            // The entries in their hierarchy order; the boss's reset and skip are listed only during a boss fight.
            MenuList pauseList = Ui.MenuList("PauseList", pauseScreen.transform);
            var continueItem = Ui.Button("Continue", pauseList.transform, "Continue");
            var retryItem = Ui.Button("Retry", pauseList.transform, "Retry");
            var resetBossItem = Ui.Button("ResetBoss", pauseList.transform, "Reset boss");
            var skipItem = Ui.Button("Skip", pauseList.transform, "Skip");
            var settingsItem = Ui.Button("Settings", pauseList.transform, "Settings");
            var languageItemButton = Ui.Button("Language", pauseList.transform, "Language");
            var discordItem = Ui.Button("Discord", pauseList.transform, "Discord");
            var quitItem = Ui.Button("Quit", pauseList.transform, "Quit");
            pauseList.AddItem(continueItem);
            pauseList.AddItem(retryItem);
            pauseList.AddItem(settingsItem);
            pauseList.AddItem(languageItemButton);
            pauseList.AddItem(discordItem);
            pauseList.AddItem(quitItem);
            // The list's keys respond only while the pause screen is shown.
            ListInput(pauseScreen, pauseList);
            resetBossItem.gameObject.SetActive(false);
            skipItem.gameObject.SetActive(false);
            var languageScreen = Ui.Node("LanguageScreen", ui, typeof(RectTransform)).AddComponent<UIScreen>();
            // Prefab the language screen copies for each language row.
            var languageItem = EngineHost.CreatePrefab("LanguageItem", root => root.AddComponent<SuperTextMesh>()).AddComponent<MenuListButtonItem>();
            MenuList languageList = Ui.MenuList("Languages", languageScreen.transform);
            languageScreen.gameObject.AddComponent<LanguageSelectionScreen>()
                .Set("_itemPrefab", languageItem)
                .Set("_languagesMenuList", languageList);
            ListInput(languageScreen, languageList);
            var pauseMenu = pauseScreen.gameObject.AddComponent<PauseMenu>()
                .Set("_pauseMenuList", pauseList)
                .Set("_continueButton", continueItem)
                .Set("_retryButton", retryItem)
                .Set("_skipButton", skipItem)
                .Set("_resetBossButton", resetBossItem)
                .Set("_languageSelectionScreen", languageScreen);
            pauseMenu.screenGroup = screenGroup;
            bound.Add(pauseMenu);

            // The settings screen: the volume sliders and the keybinding list, whose star rows (rebind, sensitivity, aim
            // type) are listed once the star is unlocked, then a row for each key, the reset and the difficulty.
            var settingsScreen = Ui.Node("SettingsScreen", ui, typeof(RectTransform)).AddComponent<UIScreen>();
            MenuList keybindingsList = Ui.MenuList("Keybindings", settingsScreen.transform);
            var musicSlider = Ui.Slider("MusicVolume", settingsScreen.transform);
            var sfxSlider = Ui.Slider("SFXVolume", settingsScreen.transform);
            // The three star rows are created inside the keybinding list but are not added to it
            // and start hidden; the settings manager gets references to them.
            var starRebind = KeybindingRow("StarRebind", keybindingsList.transform, actions, "StarAbility", 0, SettingsManager.ActionBindingType.starAbility);
            var starSensitivity = Ui.Node("StarSensitivity", keybindingsList.transform, typeof(RectTransform)).AddComponent<MenuListSliderItem>();
            starSensitivity.Set("_title", Ui.Text("Title", starSensitivity.transform)).Set("_slider", Ui.Slider("Slider", starSensitivity.transform));
            var starControlType = ValueSelector(ui, keybindingsList.transform, screenGroup);
            starRebind.gameObject.SetActive(false);
            starSensitivity.gameObject.SetActive(false);
            starControlType.gameObject.SetActive(false);
            // The settings manager reads its keybinding data from the same shared action asset.
            var settings = Manager<SettingsManager>("SettingsManager")
                .Set("_keybindingData", PlayerActions.Keybindings(actions))
                .Set("_playerInputActions", actions)
                .Set("_keybindingsMenuList", keybindingsList)
                .Set("_musicVolumeSlider", musicSlider)
                .Set("_sfxVolumeSlider", sfxSlider)
                .Set("_starRebindButton", starRebind)
                .Set("_starSensitivitySlider", starSensitivity)
                .Set("_starControlTypeValueSelector", starControlType);
            musicSlider.onValueChanged.AddListener(settings.ChangeMusicVolume);
            sfxSlider.onValueChanged.AddListener(settings.ChangeSFXVolume);
            // A key's row also moves the menus' key for the same direction (the jump key confirms); a mouse button stays
            // out of the menus.
            keybindingsList.AddItem(KeybindingRow("Jump", keybindingsList.transform, actions, "Jump", 0, SettingsManager.ActionBindingType.jump, "Proceed"));
            keybindingsList.AddItem(KeybindingRow("Dash", keybindingsList.transform, actions, "Dash", 0, SettingsManager.ActionBindingType.dash));
            keybindingsList.AddItem(KeybindingRow("Up", keybindingsList.transform, actions, "Move", 6, SettingsManager.ActionBindingType.up, "MoveUp"));
            keybindingsList.AddItem(KeybindingRow("Down", keybindingsList.transform, actions, "Move", 7, SettingsManager.ActionBindingType.down, "MoveDown"));
            keybindingsList.AddItem(KeybindingRow("Left", keybindingsList.transform, actions, "Move", 8, SettingsManager.ActionBindingType.left, "MoveLeft"));
            keybindingsList.AddItem(KeybindingRow("Right", keybindingsList.transform, actions, "Move", 9, SettingsManager.ActionBindingType.right, "MoveRight"));
            // Reset keys is added after the six key rows, so it follows them in the list.
            var resetKeys = Ui.Button("ResetKeybindings", keybindingsList.transform, "Reset keys");
            resetKeys.onActivate.AddListener(settings.ResetKeybindings);
            keybindingsList.AddItem(resetKeys);
            // The settings list also takes left and right, which the other lists built by
            // ListInput do not.
            var settingsInput = ListInput(settingsScreen, keybindingsList);
            settingsInput.onUILeftUp.AddListener(keybindingsList.HandleLeftInput);
            settingsInput.onUIRightUp.AddListener(keybindingsList.HandleRightInput);
            // The settings screen opens through the screen group, while the language screen opens
            // through the pause menu, which holds that screen.
            settingsItem.onActivate.AddListener(() => screenGroup.Open(settingsScreen));
            languageItemButton.onActivate.AddListener(pauseMenu.OpenLanguageSelectionScreen);
            discordItem.onActivate.AddListener(pauseMenu.OpenDiscordServer);

            // The difficulty: its rows in the settings, the service, and the relay of the level to what listens for it.
            var difficulty = Manager<DifficultyService>("DifficultyService");
            // Every difficulty change reaches both the relay and, further down, the story-mode
            // manager.
            var difficultyRelay = new GameObject("DifficultyEventRelay").AddComponent<DifficultyEventRelay>();
            difficulty.onDifficultyChanged.AddListener(difficultyRelay.RelayEvent);
            // The rows are appended after Reset keys, so the list ends Easy, Normal, Hard.
            void DifficultyRow(string level, UnityEngine.Events.UnityAction choose)
            {
                var row = Ui.Button(level, keybindingsList.transform, level);
                row.onActivate.AddListener(choose);
                keybindingsList.AddItem(row);
            }
            DifficultyRow("Easy", difficulty.SetDifficultyToEasy);
            DifficultyRow("Normal", difficulty.SetDifficultyToNormal);
            DifficultyRow("Hard", difficulty.SetDifficultyToHard);

            var livesFadeable = Ui.Fadeable("Lives", ui);
            var lives = livesFadeable.gameObject.AddComponent<LivesUICounter>().Set("_text", Ui.TmpText("Count", livesFadeable.transform));
            lives.uiFadeable = livesFadeable;
            // The lives counter is added by hand because it sits on its fadeable rather than on a
            // Manager object; the score service is bound through Manager.
            bound.Add(lives);
            var scoreFadeable = Ui.Fadeable("Score", ui);
            var score = Manager<ScoreService>("ScoreService").Set("_scoreText", Ui.Text("ScoreText", scoreFadeable.transform));

            var transition = Ui.Image("Transition", ui);
            // The transition image gets a new material made from the shader named "Dissolve".
            transition.material = new Material(Shader.Find("Dissolve"));
            var screenEffects = Manager<ScreenEffectsManager>("ScreenEffects")
                .Set("flashImage", FlashImage(ui))
                .Set("fadeImage", Ui.Image("Fade", ui))
                .Set("transitionImage", transition)
                .Set("staticNoiseImage", Ui.Image("StaticNoise", ui))
                .Set("fullscreenText", Ui.Fadeable("FullscreenText", ui).gameObject.AddComponent<SuperTextMesh>())
                .Set("playerLivesUI", livesFadeable)
                .Set("scoreUI", scoreFadeable);

            var clamp = Ui.Node("InputFieldClamp", ui, typeof(RectTransform)).AddComponent<UIScreenSpaceClamp>();
            var typedField = Ui.Node("InputField", ui, typeof(RectTransform)).AddComponent<TMPro.TMP_InputField>();
            var inputField = Manager<InputFieldWindow>("InputFieldWindow")
                .Set("screenSpaceClamp", clamp)
                .Set("_inputField", typedField);
            // The input panel fades on its own fadeable, while the typed field reports each change
            // of its text to the window.
            inputField.uiFadeable = Ui.Fadeable("InputFieldPanel", ui);
            typedField.onValueChanged.AddListener(inputField.OnTypeCallback);

            var metaMenuObject = Ui.Fadeable("MetaMenu", ui);
            var metaMusic = Ui.Slider("Music", metaMenuObject.transform);
            var metaSfx = Ui.Slider("SFX", metaMenuObject.transform);
            var metaMenu = metaMenuObject.gameObject.AddComponent<MetaMenu>()
                .Set("_uiFadeable", metaMenuObject)
                .Set("_musicVolumeSlider", metaMusic)
                .Set("_sfxVolumeSlider", metaSfx)
                .Set("_uiScreenSpaceClamp", metaMenuObject.gameObject.AddComponent<UIScreenSpaceClamp>())
                .Set("_languagesDropdown", LanguagesDropdown(metaMenuObject.transform));
            // The meta menu's sliders set the mix; the menu saves the settings when it closes, and its exit button saves and quits.
            metaMusic.onValueChanged.AddListener(metaMenu.ChangeMusicVolume);
            metaSfx.onValueChanged.AddListener(metaMenu.ChangeSFXVolume);
            // The exit button is a plain Unity Button, not a menu-list item, so it is clicked
            // rather than chosen with the menu keys.
            Ui.Node("Exit", metaMenuObject.transform, typeof(RectTransform)).AddComponent<Button>().onClick.AddListener(metaMenu.ExitGame);
            bound.Add(metaMenu);

            var debugMenu = Manager<DebugMenu>("DebugMenu")
                .Set("_entryStageInputField", Ui.Node("Entry", ui, typeof(RectTransform)).AddComponent<TMPro.TMP_InputField>())
                .Set("_stageDropDown", Ui.Node("Stages", ui, typeof(RectTransform)).AddComponent<TMPro.TMP_Dropdown>())
                .Set("_uiScreenGroup", screenGroup)
                .Set("_versionText", Ui.Text("Version", ui));
            // The menu opens its own screen; its button jumps to the entry typed in, of the stage chosen in the list.
            debugMenu.gameObject.AddComponent<UIScreen>();
            // The debug menu's load button is a child of the DebugMenu object itself.
            Ui.Node("LoadEntry", debugMenu.transform, typeof(RectTransform)).AddComponent<Button>().onClick.AddListener(debugMenu.LoadEntryPoint);

            // The store's achievement popups.
            var achievementUI = Ui.Node("AchievementUnlockedUI", ui, typeof(RectTransform)).AddComponent<AchievementUnlockedUI>()
                .Set("_popupPrefab", AchievementPopupPrefab());
            // The store is created early, but it gets its popup UI only here, once the canvas
            // exists.
            store.Set("_achievementUnlockedUI", achievementUI);

            // The desktop input camera starts inactive; the virtual desktop and the story-mode
            // manager both hold it.
            var desktopInputCamera = new GameObject("DesktopInputCamera", typeof(Camera));
            desktopInputCamera.SetActive(false);
            var virtualDesktop = Manager<VirtualDesktopManager>("VirtualDesktopManager")
                .Set("_desktopWindowPrefab", DesktopWindowPrefab())
                .Set("_taskbarColliderPrefab", EngineHost.CreatePrefab("Taskbar", root =>
                {
                    // The taskbar prefab is a sprite, a sprite mask, a platform and a box
                    // collider; only the collider is handed on.
                    root.AddComponent<SpriteRenderer>();
                    root.AddComponent<SpriteMask>();
                    root.AddComponent<Platform>();
                    root.AddComponent<BoxCollider2D>();
                }).GetComponent<BoxCollider2D>())
                .Set("_mainCanvasScaler", canvas.GetComponent<CanvasScaler>())
                .Set("_desktopInputCamera", desktopInputCamera.GetComponent<Camera>());
            virtualDesktop.windowController = windowController;

            var lumiFiles = Manager<LumiFileManager>("LumiFileManager")
                .Set("glitchParticleSystemPrefab", EngineHost.CreatePrefab("Glitch", root => root.AddComponent<ParticleSystem>()).GetComponent<ParticleSystem>());
            // The four Lumi files come from LumiFilesData, with blank contents.
            lumiFiles.lumiFiles = LumiFilesData.Files();

            Manager<MemoryLoaderProcessManager>("MemoryLoader").Set("_transitionInImage", Ui.Image("MemoryTransition", ui));
            Manager<IdleGameManager>("IdleGameManager");

            // The video player the stages' PlayVideo components show their videos (with subtitles) on.
            var videoPlayer = Manager<YarnVideoPlayer>("YarnVideoPlayer");
            var videoHolder = Ui.Node("Video", ui, typeof(RectTransform));
            // The video holder stays hidden until the video player shows it.
            videoHolder.SetActive(false);
            videoPlayer.Set("videoPlayer", videoPlayer.gameObject.AddComponent<UnityEngine.Video.VideoPlayer>())
                .Set("holder", videoHolder)
                .Set("videoRectTransform", videoHolder.GetComponent<RectTransform>())
                .Set("_subtitlesText", Ui.Text("Subtitles", videoHolder.transform));

            var clownNose = new GameObject("ClownNoseColors").AddComponent<ClownNoseColorChanger>();
            clownNose.clownNoseMaterial = new Material(Shader.Find("ClownNose"));

            // The pause toggle is its own action bound to Escape, outside the shared asset, so
            // rebinding keys in the settings does not change it.
            var togglePause = new InputAction("TogglePause", InputActionType.Button, "<Keyboard>/escape");
            var storyMode = Manager<StoryModeManager>("StoryModeManager")
                .Set("_playerPrefab", PlayerPrefab.Create(actions))
                .Set("_screenGroup", screenGroup)
                .Set("_pauseMenu", pauseMenu)
                .Set("_pauseScreen", pauseScreen)
                .Set("_dialogueRunner", runner)
                .Set("_dialogueRouter", router)
                .Set("_playerLivesUICounter", lives)
                .Set("togglePauseMenuAction", togglePause)
                .Set("_stageLoader", stageLoader)
                .Set("_eventMessenger", eventMessenger)
                .Set("_continueMenulistItem", continueItem)
                .Set("_desktopControllerMessenger", windowsUtility)
                .Set("_startGlobalDialogue", startGlobalDialogue)
                .Set("_metaMenu", metaMenu)
                .Set("_desktopInputCamera", desktopInputCamera.GetComponent<Camera>())
                .Set("_clownNoseColorChanges", clownNose);
            // A run starts with three lives.
            storyMode.basePlayerLives = 3;
            // Placeholder app ids for the two clown-nose DLCs; the scene holds the store's own.
            storyMode.clownDlcAppId = 1001;
            storyMode.gamingClownDlcAppId = 1002;

            // The pause menu's buttons and the stage-loaded event, as the scene wires them.
            continueItem.onActivate.AddListener(storyMode.UnpauseGame);
            retryItem.onActivate.AddListener(storyMode.ResetStage);
            skipItem.onActivate.AddListener(pauseMenu.SkipBossBattle);
            resetBossItem.onActivate.AddListener(pauseMenu.ResetBossBattle);
            quitItem.onActivate.AddListener(storyMode.QuitGame);
            // The pause menu hears of each stage load, which lets it update its entries.
            storyMode.onStageLoaded.AddListener(pauseMenu.OnStageLoaded);
            difficulty.onDifficultyChanged.AddListener(storyMode.OnDifficultyChangedCallback);

            // The scene's bindings, as the scene context's ZenjectBinding components list them.
            var bindings = context.gameObject.AddComponent<ZenjectBinding>();
            // This binding lists every component collected in the bound list, using the default
            // bind type.
            bindings.Components = bound.ToArray();
            var contracts = context.gameObject.AddComponent<ZenjectBinding>();
            contracts.Components = new Component[] { store };
            // The store is bound under all the interfaces it implements.
            contracts.BindType = ZenjectBinding.BindTypes.AllInterfaces;
            var baseTypes = context.gameObject.AddComponent<ZenjectBinding>();
            baseTypes.Components = new Component[] { storage };
            // The variable storage is bound under its base type.
            baseTypes.BindType = ZenjectBinding.BindTypes.BaseType;
            return storyMode;
        }

        /// <summary>
        /// Builds one dialogue UI: a fadeable root with a fadeable Container for the visible parts.
        /// T = DialogueBubble takes the first branch because the bubble also needs its bubble
        /// object, edge, marker and tail; any other T, such as LaifuBattleDialogueUI, is simply
        /// added.
        /// </summary>
        static T Dialogue<T>(string name, Transform parent) where T : DialogueUI
        {
            var go = Ui.Fadeable(name, parent).gameObject;
            var container = Ui.Fadeable("Container", go.transform);
            if (typeof(T) == typeof(DialogueBubble))
            {
                var bubbleRoot = Ui.Node("Bubble", go.transform, typeof(RectTransform));
                go.AddComponent<DialogueBubble>()
                    .Set("bubbleGameObject", bubbleRoot)
                    .Set("rightEdge", Ui.Node("RightEdge", bubbleRoot.transform, typeof(RectTransform)).GetComponent<RectTransform>())
                    .Set("continueMarker", Ui.Node("ContinueMarker", bubbleRoot.transform, typeof(RectTransform)).GetComponent<RectTransform>())
                    .Set("_chupchik", Ui.Node("Tail", bubbleRoot.transform, typeof(RectTransform)).GetComponent<RectTransform>());
            }
            else
            {
                go.AddComponent<T>();
            }
            // Whichever branch ran, the component is read back as T so the shared fields below can
            // be set.
            T dialogue = go.GetComponent<T>();
            dialogue.dialogueContainer = container;
            dialogue.portraitImage = Ui.Image("Portrait", container.transform);
            dialogue.supplementaryImage = Ui.Image("Supplementary", container.transform);
            // The name sits on its plate, which is hidden for a line without a speaker.
            dialogue.nameText = Ui.Text("Name", Ui.Node("NamePlate", container.transform, typeof(RectTransform)).transform);
            dialogue.mainText = Ui.Text("Text", container.transform);
            var optionsRoot = Ui.Node("OptionsRoot", container.transform, typeof(RectTransform));
            // OptionsInput casts each slot to MenuListButtonItem, so these must stay buttons.
            var options = new MenuListItemBase[] { Ui.Button("Option1", optionsRoot.transform, ""), Ui.Button("Option2", optionsRoot.transform, ""), Ui.Button("Option3", optionsRoot.transform, "") };
            dialogue.options = options;
            // The options menu is a separate MenuList under the container; the option buttons are
            // not added to it here.
            dialogue.optionsMenu = Ui.MenuList("Options", container.transform);
            // Only the bubble gets the options root as its own reference.
            if (dialogue is DialogueBubble) dialogue.Set("bubbleOptions", optionsRoot);
            dialogue._dialogueAudioSource = go.AddComponent<AudioSource>();
            return dialogue;
        }

        static Dropdown LanguagesDropdown(Transform parent)
        {
            var dropdown = Ui.Node("Languages", parent, typeof(RectTransform)).AddComponent<Dropdown>();
            // The dropdown gets just a caption text; no item template is built.
            dropdown.captionText = Ui.Node("Caption", dropdown.transform, typeof(RectTransform)).AddComponent<Text>();
            return dropdown;
        }

        /// <summary>The screen's listener of the menu keys, moving and confirming in its list while the screen is shown.</summary>
        static InputEventListener ListInput(UIScreen screen, MenuList list)
        {
            // The listener starts disabled and follows the screen's show and hide events, so only
            // a visible screen's list reacts to the menu keys.
            var listener = screen.gameObject.AddComponent<InputEventListener>();
            listener.enabled = false;
            screen.onShow.AddListener(() => listener.enabled = true);
            screen.onHide.AddListener(() => listener.enabled = false);
            listener.onUIProceed.AddListener(list.HandleConfirmSelectInput);
            listener.onUIMoveDown.AddListener(list.HandleDownInput);
            listener.onUIMoveUp.AddListener(list.HandleUpInput);
            return listener;
        }

        /// <summary>The dialogue's option slots: the menu keys move through them and each picks its option.</summary>
        static void OptionsInput(DialogueUI dialogue)
        {
            MenuList list = dialogue.optionsMenu;
            // The options list ignores input while the game is paused.
            list.acceptInputDuringPause = false;
            // This listener is not tied to any screen, so it stays enabled whenever its object is
            // active.
            var listener = dialogue.gameObject.AddComponent<InputEventListener>();
            listener.onUIProceed.AddListener(list.HandleConfirmSelectInput);
            listener.onUIMoveDown.AddListener(list.HandleDownInput);
            listener.onUIMoveUp.AddListener(list.HandleUpInput);
            for (int i = 0; i < dialogue.options.Length; i++)
            {
                // Each closure needs its own copy of the index; if they captured i directly, all
                // three would see its final value, 3, once the loop ended.
                int option = i;
                ((MenuListButtonItem)dialogue.options[i]).onActivate.AddListener(() => dialogue.SelectOption(option));
            }
        }

        /// <summary>A row rebinding a key, which copies the new key to the secondary actions unless it is a mouse button.</summary>
        static MenuListKeybindingItem KeybindingRow(string name, Transform list, InputActionAsset actions, string action, int binding,
            SettingsManager.ActionBindingType type, params string[] secondaryActions)
        {
            // Makes a reference to the named action in the shared asset, together with the index
            // of the binding to rebind.
            SettingsManager.RebindingData Rebinding(string actionName, int index) =>
                new SettingsManager.RebindingData { actionReference = InputActionReference.Create(actions.FindAction(actionName)), actionBindingIndex = index };

            var row = Ui.Node(name, list, typeof(RectTransform)).AddComponent<MenuListKeybindingItem>();
            // Secondary actions always use binding 0, and mouse buttons are never copied to them.
            // The rebind sound is a silent clip of 0.2 s, which at 44100 Hz is 8820 samples per
            // channel.
            return row.Set("_title", Ui.Text("Title", row.transform))
                .Set("_currentKeyTitle", Ui.Text("Key", row.transform))
                .Set("primaryActionToRebind", Rebinding(action, binding))
                .Set("_primaryActionType", type)
                .Set("_actionsToBind", System.Array.ConvertAll(secondaryActions, secondary => Rebinding(secondary, 0)))
                .Set("bindingPathsToIgnoreForSecondaryActions", new[] { "<Mouse>/leftButton", "<Mouse>/rightButton", "<Mouse>/middleButton" })
                .Set("_audioOnRebind", Clips.Silent("Rebind", 0.2f));
        }

        static UIFadeable FlashImage(Transform ui)
        {
            UIFadeable flash = Ui.Fadeable("Flash", ui);
            // An Image is added to the flash fadeable's object, and this object is what the screen
            // effects receive.
            flash.gameObject.AddComponent<Image>();
            return flash;
        }

        /// <summary>A popup whose frame starts below the screen, with the icon and the achievement's name.</summary>
        static AchievementUnlockedPopup AchievementPopupPrefab()
        {
            // The callback stores the popup component here, and that component is what the method
            // returns.
            AchievementUnlockedPopup popup = null;
            EngineHost.CreatePrefab("AchievementPopup", root =>
            {
                root.AddComponent<RectTransform>();
                // The group starts fully transparent, so a copy of the prefab is invisible until
                // the UI shows it.
                root.AddComponent<CanvasGroup>().alpha = 0f;
                popup = root.AddComponent<AchievementUnlockedPopup>();
                popup.normalIcon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                var frame = Ui.Node("Frame", root.transform, typeof(RectTransform)).GetComponent<RectTransform>();
                frame.anchoredPosition = new Vector2(0f, -94f);
                popup.Set("icon", Ui.Image("Icon", frame)).Set("nameText", Ui.Text("Name", frame));
            });
            return popup;
        }

        /// <summary>
        /// Builds the aim-type row together with its own selection screen: a fadeable with a value
        /// list and a UIScreen whose keys work only while it is shown.
        /// </summary>
        static MenuListValueSelectorItem ValueSelector(Transform ui, Transform list, UIScreenGroup screenGroup)
        {
            var screenFade = Ui.Fadeable("ValueSelection", ui);
            var buttonPrefab = EngineHost.CreatePrefab("ValueButton", root => root.AddComponent<SuperTextMesh>()).AddComponent<MenuListButtonItem>();
            MenuList values = Ui.MenuList("Values", screenFade.transform);
            var selection = screenFade.gameObject.AddComponent<ValueSelectionScreen>()
                .Set("_buttonPrefab", buttonPrefab)
                .Set("_titleText", Ui.Text("Title", screenFade.transform))
                .Set("_uiFadeable", screenFade)
                .Set("_menuList", values);
            ListInput(screenFade.gameObject.AddComponent<UIScreen>(), values);
            var selector = Ui.Node("StarControlType", list, typeof(RectTransform)).AddComponent<MenuListValueSelectorItem>();
            // The row's title comes from the key "AimType", not from the object's name.
            selector.titleKey = "AimType";
            return selector.Set("_title", Ui.Text("Title", selector.transform))
                .Set("_valueTitle", Ui.Text("Value", selector.transform))
                .Set("_valueSelectionScreen", selection)
                .Set("_uiScreenGroup", screenGroup);
        }

        static DesktopWindow DesktopWindowPrefab()
        {
            DesktopWindow window = null;
            EngineHost.CreatePrefab("DesktopWindow", root =>
            {
                // The window gets two BoxCollider2D components on its root, one as the collider
                // and one as the trigger, and a third on its Title child.
                window = root.AddComponent<DesktopWindow>()
                    .Set("_baseRenderer", root.AddComponent<SpriteRenderer>())
                    .Set("windowCollider", root.AddComponent<BoxCollider2D>())
                    .Set("windowTrigger", root.AddComponent<BoxCollider2D>())
                    .Set("titleCollider", Ui.Node("Title", root.transform, typeof(BoxCollider2D)).GetComponent<BoxCollider2D>());
            });
            return window;
        }
    }
}

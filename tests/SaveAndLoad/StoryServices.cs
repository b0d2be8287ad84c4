/*
 * Builds the harness for the save-and-load tests. StoryTestBase points the engine's persistent
 * data path at a temporary folder, names where save.me, help.me and the idle game's free.me live,
 * and offers helpers for Yarn programs, translation CSVs and language entries. StoryServices
 * assembles the story-mode services on an inactive root and wires their serialized fields, using
 * Set for private ones. Start binds them in a Zenject container, injects the root, activates it
 * and initialises the store and then localisation. Fields a test changes must be set between
 * construction and Start, and the tests call LoadGameSave and Spawn only after it.
 */
using System;
using System.IO;
using System.Text;
using Example;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;

namespace Tests
{
    /// <summary>
    /// Fresh engine world as EngineTestBase gives it, with the persistent data folder named as the
    /// game's is (SaveManager finds the idle game's folder beside the folder it names), and Steam
    /// back to "not running" afterwards.
    /// </summary>
    public abstract class StoryTestBase : EngineTestBase
    {
        protected readonly string persistentPath;
        protected readonly string idleSavePath;

        protected StoryTestBase()
        {
            // Only the persistent folder is created here; tests that need free.me create the Idle
            // Game folder beside it themselves.
            persistentPath = Path.Combine(tempFolder, "LocalLow", "Company", Example.Install.ProductName);
            idleSavePath = Path.Combine(tempFolder, "LocalLow", "Company", "Idle Game", "free.me");
            // Set in the constructor, before a test builds any StoryServices, so the files the
            // services write land under persistentPath, where saveFile and settingsFile look for
            // them.
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistentPath);
            Directory.CreateDirectory(persistentPath);
            // Reset both here and in Dispose so a test that turns the Steam client on or registers
            // achievements leaves nothing behind for the next test.
            SteamTestHooks.Reset();
        }

        public override void Dispose()
        {
            SteamTestHooks.Reset();
            base.Dispose();
        }

        /// <summary>
        /// Recomputed from persistentPath on each read; tests compare against these after the
        /// services write or delete the files.
        /// </summary>
        protected string saveFile => Path.Combine(persistentPath, "save.me");
        protected string settingsFile => Path.Combine(persistentPath, "help.me");

        /// <summary>A localisation CSV as the game's YarnPrograms carry it: header row, then "key:text" in the text column.</summary>
        internal static YarnTranslation Translation(string language, params (string key, string text)[] rows)
        {
            // The header names the five columns, and each row puts its key and text together,
            // quoted, in the text column.
            var csv = new StringBuilder("id,text,file,node,lineNumber\n");
            int n = 0;
            foreach (var row in rows)
            {
                // Quotes inside the text are doubled as CSV requires. For example, row 0
                // ("ScoreColon", "Score:") becomes line:0,"ScoreColon:Score:",file,node,0.
                csv.Append($"line:{n},\"{(row.key + ":" + row.text).Replace("\"", "\"\"")}\",file,node,{n}\n");
                n++;
            }
            return new YarnTranslation { languageName = language, text = new TextAsset(csv.ToString()) };
        }

        protected static YarnProgram Program(string name, string source, params YarnTranslation[] localizations)
        {
            var program = YarnProgram.FromSource(name, source);
            // With no translations passed, params supplies an empty array, so localizations is
            // empty rather than null.
            program.localizations = localizations;
            return program;
        }

        /// <summary>
        /// A missing name falls back to the code for both the display name and the localised name,
        /// so Language("fr-fr") shows as "fr-fr".
        /// </summary>
        protected static LocalizationService.Language Language(string code, string name = null, bool enabled = true, bool hyphenation = true) =>
            new LocalizationService.Language { languageCode = code, name = name ?? code, localizedName = name ?? code, isEnabled = enabled, hyphenation = hyphenation };
    }

    /// <summary>
    /// The story-mode services the save, localisation, dialogue, achievement and score jobs run on,
    /// wired as the story-mode scene wires them, but only those: services these jobs never run sit
    /// on an inactive holder (bound, so injection finds them, but never awake). Build, adjust the
    /// serialized fields if a test needs to, then Start() injects, activates and initialises
    /// localisation and the store as StoryModeManager.Initialize does.
    /// </summary>
    public sealed class StoryServices
    {
        /// <summary>
        /// One container per instance, so a restart (a new StoryServices) starts from fresh
        /// bindings.
        /// </summary>
        public readonly DiContainer container = new DiContainer();
        /// <summary>
        /// Parent of every running service, kept inactive until Start so nothing under it awakes
        /// before injection.
        /// </summary>
        public readonly GameObject root;
        /// <summary>
        /// Never activated: components under it can be bound but never awake, and the stage and the
        /// player sit here for the same reason.
        /// </summary>
        readonly GameObject _dormant;

        public readonly DialogueRunner runner;
        public readonly InMemoryVariableStorage variables;
        public readonly YarnDialogueUIRouter router;
        public readonly DialogueUI dialogueUI;
        public readonly SuperTextMesh lineText;
        public readonly SuperTextMesh nameText;
        public readonly Image portrait;
        public readonly DialogueBubble bubble;
        public readonly SuperTextMesh bubbleText;
        public readonly RectTransform bubbleBody;
        public readonly RectTransform continueMarker;
        public readonly Camera mainCamera;
        /// <summary>The stage StoryModeManager holds as loaded: a plain, non-desktop one that runs nothing itself.</summary>
        public readonly Stage stage;
        public readonly LocalizationService localization;
        public readonly SuperTextMesh hyphenatedText;
        /// <summary>The program whose CSVs LocalizationService parses on Initialize (UI texts such as "ScoreColon").</summary>
        public readonly YarnProgram uiTexts;
        public readonly SaveManager saveManager;
        public readonly AudioManager audio;
        public readonly ScoreService score;
        public readonly SuperTextMesh scoreText;
        public readonly SettingsManager settings;
        public readonly MetaMenu metaMenu;
        public readonly Dropdown languagesDropdown;
        public readonly StoryModeManager storyMode;
        public readonly PlayerCommands playerCommands;
        public readonly LivesUICounter livesCounter;
        public readonly SteamGameStoreService store;
        public readonly AchievementUnlockedUI achievementUI;
        public readonly EventMessenger events;
        public readonly YarnStaticCommands staticCommands;
        public readonly InputActionAsset inputActions;
        public readonly InputAction jumpAction;

        public StoryServices()
        {
            root = new GameObject("Story mode");
            root.SetActive(false);
            _dormant = new GameObject("Not running in these tests");
            _dormant.SetActive(false);
            Transform parent = root.transform;

            inputActions = ScriptableObject.CreateInstance<InputActionAsset>();
            // The jump action's default binding is the space key; the settings tests override
            // binding 0 and check that it comes back after a restart.
            jumpAction = inputActions.AddActionMap("Player").AddAction("Jump", InputActionType.Button, "<Keyboard>/space");

            variables = Wiring.Add<InMemoryVariableStorage>("Dialogue variables", parent);
            // Runner and variable storage share one object, and the runner is pointed at that
            // storage explicitly.
            runner = variables.gameObject.AddComponent<DialogueRunner>();
            runner.variableStorage = variables;

            router = Wiring.Add<YarnDialogueUIRouter>("Dialogue UI", parent);
            // The runner talks only to the router, which is given the big dialogue box and the
            // speech bubble through its private fields below.
            runner.dialogueUI = router;
            var box = Wiring.Add<RectTransform>("Dialogue box", router.transform).gameObject.AddComponent<UIFadeable>();
            dialogueUI = box.gameObject.AddComponent<DialogueUI>();
            dialogueUI.dialogueContainer = box;
            lineText = Wiring.Add<SuperTextMesh>("Line", box.transform);
            dialogueUI.mainText = lineText;
            var namePlate = new GameObject("Name plate");
            namePlate.transform.SetParent(box.transform, false);
            nameText = Wiring.Add<SuperTextMesh>("Name", namePlate.transform);
            dialogueUI.nameText = nameText;
            portrait = Wiring.Add<Image>("Portrait", box.transform);
            portrait.gameObject.AddComponent<LayoutElement>();
            Wiring.Add<Image>("Clown nose", portrait.transform).gameObject.AddComponent<LayoutElement>();
            dialogueUI.portraitImage = portrait;
            dialogueUI.optionsMenu = Wiring.Add<MenuList>("Options", box.transform);
            // Three option buttons, each an object carrying a SuperTextMesh and a
            // MenuListButtonItem.
            dialogueUI.options = new MenuListItemBase[3];
            for (int i = 0; i < 3; i++)
            {
                dialogueUI.options[i] = Wiring.Add<SuperTextMesh>("Option " + (i + 1), dialogueUI.optionsMenu.transform).gameObject.AddComponent<MenuListButtonItem>();
            }
            (bubble, bubbleText, bubbleBody, continueMarker) = Bubble(router.transform);
            router.Set("_bigDialogueUI", dialogueUI).Set("_dialogueBubble", bubble);
            Wiring.Add<UnityEngine.EventSystems.EventSystem>("EventSystem", parent);
            mainCamera = Wiring.Add<Camera>("Main Camera", parent);
            // Tagged MainCamera so Unity's main-camera lookup finds it, and placed at z -10.
            mainCamera.tag = "MainCamera";
            mainCamera.transform.position = new Vector3(0f, 0f, -10f);

            // Placed under the inactive holder so the stage never awakes, then stored through the
            // backing field of StoryModeManager's currentStage auto-property.
            stage = Wiring.Add<Stage>("Stage", _dormant.transform);
            storyMode = Wiring.Add<StoryModeManager>("Story mode manager", parent);
            storyMode.Set("<currentStage>k__BackingField", stage);

            localization = Wiring.Add<LocalizationService>("Localization", parent);
            hyphenatedText = Wiring.Add<SuperTextMesh>("Main text", parent);
            // English is the only built-in language, at index 0; tests add others with Language
            // before Start.
            localization.languages = new System.Collections.Generic.List<LocalizationService.Language>
            {
                new LocalizationService.Language { languageCode = "en-us", name = "English", localizedName = "English" }
            };
            uiTexts = YarnProgram.FromSource("UI texts", "");
            // The UI texts program has no nodes; only its en-us CSV matters, supplying the
            // ScoreColon text that the score label shows.
            uiTexts.localizations = new[] { StoryTestBase.Translation("en-us", ("ScoreColon", "Score:")) };
            localization.Set("localizationFiles", new[] { uiTexts }).Set("_mainTexts", new[] { hyphenatedText });

            saveManager = Wiring.Add<SaveManager>("Save manager", parent);
            // SaveManager and SettingsManager share this one input asset, which holds jumpAction.
            saveManager.playerInputActionAsset = inputActions;
            audio = Wiring.Add<AudioManager>("Audio", parent);

            score = Wiring.Add<ScoreService>("Score", parent);
            scoreText = Wiring.Add<SuperTextMesh>("Score label", score.transform);
            score.Set("_scoreText", scoreText);

            settings = Wiring.Add<SettingsManager>("Settings", parent);
            settings.Set("_playerInputActions", inputActions);

            metaMenu = Wiring.Add<MetaMenu>("Meta menu", parent);
            languagesDropdown = Wiring.Add<Dropdown>("Languages", metaMenu.transform);
            languagesDropdown.captionText = Wiring.Add<Text>("Caption", languagesDropdown.transform);
            metaMenu.Set("_uiFadeable", metaMenu.gameObject.AddComponent<UIFadeable>())
                .Set("_musicVolumeSlider", Wiring.Add<Slider>("Music", metaMenu.transform))
                .Set("_sfxVolumeSlider", Wiring.Add<Slider>("SFX", metaMenu.transform))
                .Set("_languagesDropdown", languagesDropdown);

            // Base lives of 3; GameSaveTests expects the maximum to be this plus the idle game's
            // bonus lives.
            storyMode.basePlayerLives = 3;
            livesCounter = Wiring.Add<LivesUICounter>("Lives", parent);
            livesCounter.Set("_text", Wiring.Add<TMPro.TextMeshProUGUI>("Lives label", livesCounter.transform));
            livesCounter.uiFadeable = livesCounter.gameObject.AddComponent<UIFadeable>();
            storyMode.Set("_playerLivesUICounter", livesCounter);
            playerCommands = Wiring.Add<PlayerCommands>("Player commands", parent);

            achievementUI = Wiring.Add<AchievementUnlockedUI>("Achievements", parent);
            // The popup prefab for AchievementUnlockedUI; the idle-save test counts
            // AchievementUnlockedPopup components under that UI.
            achievementUI.Set("_popupPrefab", AchievementPopupPrefab());
            store = Wiring.Add<SteamGameStoreService>("Store", parent);
            store.Set("_achievementUnlockedUI", achievementUI);

            events = Wiring.Add<EventMessenger>("Events", parent);

            staticCommands = Wiring.Add<YarnStaticCommands>("Yarn static commands", parent);
            staticCommands.dialogueRunner = runner;
            staticCommands.audioManager = audio;
            staticCommands.dialogueUI = router;
        }

        /// <summary>
        /// The speech bubble: a body (button) holding the text, the right edge (20 wide), the continue marker (10
        /// wide) and the chupchik; two option buttons below; a canvas scaled to a 1920x1080 reference. At most 400
        /// wide.
        /// </summary>
        static (DialogueBubble, SuperTextMesh, RectTransform, RectTransform) Bubble(Transform parent)
        {
            var canvas = Wiring.Add<RectTransform>("Bubble canvas", parent);
            canvas.gameObject.AddComponent<CanvasScaler>().referenceResolution = new Vector2(1920f, 1080f);
            var root = Wiring.Add<RectTransform>("Bubble", canvas);
            // The bubble root starts at 300 by 100; its children get widths only, with zero
            // height.
            root.sizeDelta = new Vector2(300f, 100f);
            var fadeable = root.gameObject.AddComponent<UIFadeable>();
            var bubble = root.gameObject.AddComponent<DialogueBubble>();
            // Adds a named RectTransform under the given parent, with the given width and zero
            // height.
            RectTransform Rect(string name, Transform under, float width)
            {
                var rect = Wiring.Add<RectTransform>(name, under);
                rect.sizeDelta = new Vector2(width, 0f);
                return rect;
            }
            var body = Rect("Body", root, 0f);
            body.gameObject.AddComponent<Button>();
            var text = Rect("Text", body, 0f).gameObject.AddComponent<SuperTextMesh>();
            var rightEdge = Rect("Right edge", body, 20f);
            var continueMarker = Rect("Continue", body, 10f);
            var chupchik = Rect("Chupchik", body, 30f);
            var options = Rect("Options", root, 0f);
            for (int i = 1; i <= 2; i++)
            {
                Rect("Option " + i, options, 0f);
                // options.GetChild(i - 1) is the option just added, since options has no other
                // children, so each option gets its own Label text.
                Rect("Label", options.GetChild(i - 1), 0f).gameObject.AddComponent<SuperTextMesh>();
            }
            bubble.dialogueContainer = fadeable;
            bubble.mainText = text;
            // The scene has the bubble re-measure itself as each letter prints.
            text.onPrintEvent.AddListener(bubble.Refresh);
            bubble.Set("bubbleOptions", options.gameObject).Set("bubbleGameObject", body.gameObject).Set("rightEdge", rightEdge)
                .Set("continueMarker", continueMarker).Set("_chupchik", chupchik).Set("_maximumWidth", 400f);
            return (bubble, text, body, continueMarker);
        }

        static AchievementUnlockedPopup AchievementPopupPrefab()
        {
            AchievementUnlockedPopup popup = null;
            // popup is assigned inside the build callback, so it holds the prefab's component only
            // once CreatePrefab has run that callback.
            EngineHost.CreatePrefab("Achievement popup", go =>
            {
                go.AddComponent<CanvasGroup>().alpha = 0f;
                popup = go.AddComponent<AchievementUnlockedPopup>();
                popup.normalIcon = UnityEngine.Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), Vector2.zero);
                var frame = Wiring.Add<RectTransform>("Frame", go.transform);
                frame.anchoredPosition = new Vector2(0f, -94f);
                popup.Set("icon", Wiring.Add<Image>("Icon", frame.transform))
                    .Set("nameText", Wiring.Add<SuperTextMesh>("Name", frame.transform));
            });
            return popup;
        }

        /// <summary>A service that the tested jobs never run: bound so injection finds it, never awake.</summary>
        T Dormant<T>() where T : Component => Wiring.Add<T>(typeof(T).Name, _dormant.transform);

        public StoryServices Start()
        {
            // Binds each running service under its own concrete type; the store is bound next
            // under the IGameStoreService interface instead.
            Bind(runner, localization, saveManager, audio, score, settings, metaMenu, storyMode, playerCommands,
                livesCounter, events, staticCommands, router);
            container.Bind<IGameStoreService>().FromInstance(store);
            // Each Dormant call adds a new component under the inactive holder, so these services
            // resolve for injection but never run.
            container.Bind<TimeManager>().FromInstance(Dormant<TimeManager>());
            container.Bind<ScreenEffectsManager>().FromInstance(Dormant<ScreenEffectsManager>());
            container.Bind<LumiFileManager>().FromInstance(Dormant<LumiFileManager>());
            container.Bind<VirtualDesktopManager>().FromInstance(Dormant<VirtualDesktopManager>());
            container.Bind<ExtendedWindowController>().FromInstance(Dormant<ExtendedWindowController>());
            container.Bind<InputFieldWindow>().FromInstance(Dormant<InputFieldWindow>());
            container.Bind<DebugMenu>().FromInstance(Dormant<DebugMenu>());
            container.Bind<WindowsUtilityCommunicationManager>().FromInstance(Dormant<WindowsUtilityCommunicationManager>());
            container.Bind<AnalyticsManager>().FromInstance(Dormant<AnalyticsManager>());
            container.Bind<PauseMenu>().FromInstance(Dormant<PauseMenu>());
            // Injection happens while root is still inactive, so injected members are filled
            // before any Awake runs on activation.
            container.InjectGameObject(root);

            root.SetActive(true);
            // Store first, then localisation, which parses uiTexts here; the score label's
            // "Score:" text depends on that.
            store.Initialize();
            localization.Initialize();
            EngineHost.Step();
            return this;
        }

        void Bind(params Component[] components)
        {
            foreach (Component component in components)
            {
                // Bind<T> takes its type from the generic argument, and through params Component[]
                // that type would be Component. Building BindOne with each component's runtime
                // type binds SaveManager as SaveManager, for example, so injection requests for it
                // resolve.
                typeof(StoryServices).GetMethod(nameof(BindOne), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .MakeGenericMethod(component.GetType()).Invoke(this, new object[] { component });
            }
        }

        void BindOne<T>(T component) => container.Bind<T>().FromInstance(component);

        /// <summary>
        /// A scene object with a component of type T, wired by <paramref name="wire"/> and injected before it
        /// awakes, as a stage scene's objects are.
        /// </summary>
        public T Spawn<T>(string name, Action<T> wire = null) where T : Component
        {
            var go = new GameObject(name);
            // Kept inactive while the component is added because Unity calls Awake on AddComponent
            // for an active object, and wiring and injection must come first.
            go.SetActive(false);
            T component = go.AddComponent<T>();
            wire?.Invoke(component);
            container.InjectGameObject(go);
            // Activation now runs Awake with wired fields and injected dependencies already in
            // place.
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// The spawned player as StoryModeManager binds it (by id 0 and without one): only the parts these jobs
        /// read (its entity with a Damageable and its health stat), on an object that runs nothing itself.
        /// </summary>
        public PlayerInputController AddPlayer(int health)
        {
            var player = Wiring.Add<PlayerInputController>("Lumi", _dormant.transform);
            player.entity = player.gameObject.AddComponent<Entity>();
            var damageable = Wiring.Add<Damageable>("Hurtbox", player.transform);
            damageable.entity = player.entity;
            damageable.healthStat = damageable.gameObject.AddComponent<Stat>();
            damageable.healthStat.baseValue = health;
            // Bound twice, with id 0 and without, so both kinds of injection request resolve to
            // the same player.
            container.Bind<PlayerInputController>().WithId(0).FromInstance(player);
            container.Bind<PlayerInputController>().FromInstance(player);
            return player;
        }

        /// <summary>Stands for a loaded stage: the story-mode data that StoryModeManager keeps while one is loaded.</summary>
        public void SetCurrentStage(int stageIndex, int entryIndex)
        {
            // Single-player data where only the stage and entry indices vary; GameSaveTests reads
            // stageIndex 4 set this way back from save.me after SaveGame.
            var data = new StoryModeManager.StoryModeData { stageIndex = stageIndex, entryIndex = entryIndex, numberOfPlayers = 1 };
            storyMode.Set("<currentStageData>k__BackingField", data);
        }

        /// <summary>Calls LoadGameSave as a stage load does and runs frames until it calls back.</summary>
        public (SaveManager.GameSaveData save, bool isFresh) LoadGameSave(int newStage = 0, int newEntry = 0)
        {
            (SaveManager.GameSaveData, bool)? result = null;
            saveManager.LoadGameSave((save, fresh) => result = (save, fresh), newStage, newEntry);
            // Runs up to five frames, ending as soon as the callback has set result.
            EngineHost.Run(5, () => result.HasValue);
            // A missing callback fails the test with an XunitException rather than returning an
            // empty tuple.
            return result ?? throw new Xunit.Sdk.XunitException("LoadGameSave never called back");
        }
    }
}

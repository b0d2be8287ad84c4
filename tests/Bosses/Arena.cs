using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Yarn;
using Yarn.Unity;
using Zenject;

/// <summary>
/// What the story-mode scene holds around a stage, for the boss and minigame tests: one container with the
/// shared services, a main camera, the player's body (the parts of the character prefab the bosses use,
/// with no input bound: nothing moves it but the game's code and the test) and a Stage root that the test
/// fills. Everything is built inactive, injected, then activated, as a scene load does. Dialogue lines go
/// to <see cref="lines"/> (through the game's dialogue router) and complete at once.
/// </summary>
internal sealed class Arena
{
    public readonly DiContainer container = new DiContainer();
    public readonly GameObject scene = new GameObject("Scene");
    public readonly Transform services, dormant;
    public readonly Stage stage;
    public readonly Camera camera;
    public readonly PlayerInputController player;
    public readonly Damageable playerHealth;
    public readonly AudioManager audio;
    public readonly DialogueRunner runner;
    public readonly InMemoryVariableStorage variables;
    public readonly SaveManager save;
    public readonly ScoreService score;
    public readonly PlayerCommands playerCommands;
    public readonly MenuList pauseList;
    public readonly MenuListButtonItem resetBossButton, skipButton;
    public readonly VirtualDesktopManager desktop;
    readonly ExtendedWindowController windowController;
    readonly LocalizationService localization;
    public readonly YarnDialogueUIRouter router;
    public readonly RecordingStore store = new RecordingStore();
    public readonly List<string> lines = new List<string>();
    public readonly List<string> nodes = new List<string>();

    public Arena(params (string key, string text)[] translations)
    {
        scene.SetActive(false);
        services = new GameObject("Services").transform;
        services.SetParent(scene.transform, false);
        dormant = new GameObject("Dormant services").transform;
        dormant.SetParent(scene.transform, false);
        dormant.gameObject.SetActive(false);
        container.Bind<IGameStoreService>().FromInstance(store);

        camera = Wiring.Add<Camera>("Main Camera", scene.transform);
        camera.gameObject.tag = "MainCamera";
        var cameraController = camera.gameObject.AddComponent<CameraController>();
        camera.gameObject.AddComponent<Cinemachine.CinemachineBrain>();
        cameraController.Set("targetGroup", Wiring.Add<Cinemachine.CinemachineTargetGroup>("Target group", scene.transform));
        cameraController.Set("_mainShot", Wiring.Add<Cinemachine.CinemachineVirtualCamera>("Main shot", scene.transform));
        cameraController.weakShakeSource = camera.gameObject.AddComponent<Cinemachine.CinemachineImpulseSource>();
        cameraController.mediumShakeSource = camera.gameObject.AddComponent<Cinemachine.CinemachineImpulseSource>();

        services.gameObject.AddComponent<UnityEngine.EventSystems.EventSystem>();
        audio = Service<AudioManager>(services);
        Service<TimeManager>(services);
        runner = Service<DialogueRunner>(services);
        variables = services.gameObject.AddComponent<InMemoryVariableStorage>();
        container.Bind<VariableStorageBehaviour>().FromInstance(variables);
        runner.variableStorage = variables;
        router = Service<YarnDialogueUIRouter>(services);
        var bubble = Fadeable("Dialogue bubble").gameObject.AddComponent<DialogueBubble>();
        bubble.gameObject.SetActive(false);
        router.Set("_bigDialogueUI", Fadeable("Dialogue box").gameObject.AddComponent<LineLog>().Of(this)).Set("_dialogueBubble", bubble);
        runner.dialogueUI = router;
        runner.onNodeStart.AddListener(nodes.Add);

        localization = Service<LocalizationService>(services);
        var table = YarnProgram.FromSource("Strings", "title: Strings\n---\n===");
        table.localizations = new[] { new YarnTranslation { languageName = "en-us", text = new TextAsset(
            "id,text\n" + string.Join("\n", translations.Append(("ScoreColon", "Score:")).Select((t, i) => $"k{i},\"{t.Item1}:{t.Item2}\""))) } };
        localization.languages = new List<LocalizationService.Language> { new LocalizationService.Language { name = "English", languageCode = "en-us" } };
        localization.Set("localizationFiles", new[] { table });
        localization.Set("_mainTexts", new SuperTextMesh[0]);

        Service<ScreenEffectsManager>(services).Set("flashImage", Fadeable("Flash")).Set("fadeImage", Wiring.Add<Image>("Fade", services))
            .Set("transitionImage", Wiring.Add<Image>("Transition", services)).Set("staticNoiseImage", Wiring.Add<Image>("Static", services))
            .Set("playerLivesUI", Fadeable("Lives UI")).Set("scoreUI", Fadeable("Score UI"))
            .fullscreenText = Fadeable("Fullscreen text").gameObject.AddComponent<SuperTextMesh>();

        save = Service<SaveManager>(services);
        save.currentGameSave = save.CreateNewGameSaveData();
        save.currentSettingsData = new SaveManager.SettingsSaveData();
        score = Service<ScoreService>(services);
        score.Set("_scoreText", Wiring.Add<SuperTextMesh>("Score text", services));
        playerCommands = Service<PlayerCommands>(services);

        pauseList = Wiring.Add<MenuList>("Pause menu list", services);
        var pause = Service<PauseMenu>(services).Set("_pauseMenuList", pauseList);
        var continueButton = Wiring.Add<MenuListButtonItem>("Continue", pauseList.transform);
        resetBossButton = Wiring.Add<MenuListButtonItem>("Reset boss", pauseList.transform);
        skipButton = Wiring.Add<MenuListButtonItem>("Skip boss", pauseList.transform);
        resetBossButton.gameObject.SetActive(false);
        skipButton.gameObject.SetActive(false);
        pauseList.Set("_items", new List<MenuListItemBase> { continueButton });
        pause.Set("_continueButton", continueButton).Set("_resetBossButton", resetBossButton).Set("_skipButton", skipButton);

        windowController = Service<ExtendedWindowController>(services);
        Service<WindowsUtilityCommunicationManager>(services);
        var story = Service<StoryModeManager>(dormant);
        story.basePlayerLives = 3;
        story.Set("togglePauseMenuAction", new InputAction("Pause"));
        story.Set("<currentStageData>k__BackingField", new StoryModeManager.StoryModeData());
        var lives = Service<LivesUICounter>(dormant);
        lives.Set("_text", Wiring.Add<TMPro.TextMeshProUGUI>("Lives text", dormant));
        lives.uiFadeable = Fadeable("Lives");
        story.Set("_playerLivesUICounter", lives);
        desktop = Service<VirtualDesktopManager>(dormant);
        desktop.windowController = windowController;
        foreach (Type type in new[] { typeof(SettingsManager), typeof(EventMessenger), typeof(MetaMenu), typeof(StageLoader), typeof(AnalyticsManager),
            typeof(LumiFileManager), typeof(InputFieldWindow), typeof(YarnStaticCommands), typeof(DebugMenu) })
        {
            typeof(Arena).GetMethod(nameof(Service)).MakeGenericMethod(type).Invoke(this, new object[] { dormant });
        }

        player = Body();
        playerHealth = player.GetComponent<Damageable>();
        container.Bind<PlayerInputController>().WithId(0).FromInstance(player);
        container.Bind<PlayerInputController>().FromInstance(player);
        story.Set("_players", new List<PlayerInputController> { player });

        stage = Wiring.Add<Stage>("Stage", scene.transform);
        story.Set("<currentStage>k__BackingField", stage);
    }

    public T Service<T>(Transform host) where T : Component
    {
        var component = host.gameObject.AddComponent<T>();
        container.Bind<T>().FromInstance(component);
        return component;
    }

    /// <summary>A new object under the stage (or <paramref name="parent"/>) carrying T.</summary>
    public T Add<T>(string name, Transform parent = null) where T : Component => Wiring.Add<T>(name, parent ?? stage.transform);

    /// <summary>An empty object at <paramref name="position"/> (world space).</summary>
    public Transform Point(string name, Vector3 position, Transform parent = null)
    {
        var point = new GameObject(name).transform;
        point.SetParent(parent ?? stage.transform, false);
        point.position = position;
        return point;
    }

    /// <summary>An inactive object under the stage to build more of the scene in; <see cref="Activate"/> injects and shows it.</summary>
    public Transform Holder(string name)
    {
        Transform holder = Point(name, Vector3.zero);
        holder.gameObject.SetActive(false);
        return holder;
    }

    public void Activate(Transform holder)
    {
        container.InjectGameObject(holder.gameObject);
        holder.gameObject.SetActive(true);
    }

    /// <summary>A sprite with its material, as a renderer in a scene or prefab has one.</summary>
    public static SpriteRenderer Sprite(GameObject go)
    {
        var sprite = go.AddComponent<SpriteRenderer>();
        sprite.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        return sprite;
    }

    public UIFadeable Fadeable(string name, Transform parent = null) => Wiring.Add<UIFadeable>(name, parent ?? services);

    /// <summary>A StartDialogue holding a program of the given nodes; it starts at the first.</summary>
    public StartDialogue Dialogue(string name, string source)
    {
        var starter = Add<StartDialogue>(name);
        starter.yarnProgram = YarnProgram.FromSource(name, source);
        starter.additionalYarnProgramsToLoad = new YarnProgram[0];
        starter.nonDialogueYarnPrograms = new YarnProgram[0];
        starter.clearCurrentDialogueProgram = false;
        starter.startNode = source.Split('\n')[0].Substring("title:".Length).Trim();
        return starter;
    }

    /// <summary>
    /// A boss AI as a scene configures one: a MonoStateRunner whose looping root state runs the child states
    /// in order, each lasting its duration.
    /// </summary>
    public MonoStateRunner Ai(string name, Transform parent, params (string name, float duration)[] states)
    {
        var runner = Add<MonoStateRunner>(name, parent);
        runner.gameObject.AddComponent<MonoState>();
        foreach (var (stateName, duration) in states)
        {
            Add<MonoState>(stateName, runner.transform).duration = duration;
        }
        return runner;
    }

    /// <summary>
    /// Fills the sound and music slots that the inspector would: every unset PlaySoundMonoCommand, ChangeBackgroundMusic
    /// and AudioClip field (and array) of the components gets one, under the stage.
    /// </summary>
    public void Sounds(params Component[] components)
    {
        foreach (Component component in components)
        {
            for (Type type = component.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    Type element = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType;
                    object value = field.GetValue(component) is Array set && set.Length > 0 || field.GetValue(component) as UnityEngine.Object != null ? null
                        : element == typeof(AudioClip) ? Clip(field.Name)
                        : element == typeof(PlaySoundMonoCommand) || element == typeof(ChangeBackgroundMusic) ? Add(element, field.Name) : null;
                    if (value == null)
                    {
                        continue;
                    }
                    if (field.FieldType.IsArray)
                    {
                        var array = Array.CreateInstance(element, 1);
                        array.SetValue(value, 0);
                        value = array;
                    }
                    field.SetValue(component, value);
                }
            }
        }
    }

    Component Add(Type type, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(stage.transform, false);
        var component = go.AddComponent(type);
        if (component is PlaySoundMonoCommand sound) sound.clip = Clip(name);
        if (component is ChangeBackgroundMusic music) music.clip = Clip(name);
        container.InjectGameObject(go);
        return component;
    }

    /// <summary>The desktop's screen edges and taskbar floor, as desktop mode sets them up (after Start).</summary>
    public void ScreenColliders()
    {
        windowController.uniWin.OriginalWindowSize = new Vector2(Screen.width, Screen.height);
        desktop.Set("_taskbarColliderPrefab", EngineHost.CreatePrefab("Taskbar collider", go =>
        {
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<SpriteMask>();
            go.AddComponent<Platform>();
            go.AddComponent<BoxCollider2D>();
        }).GetComponent<BoxCollider2D>());
        desktop.SetupScreenColliders();
        desktop.Set("_desktopInputCamera", Add<Camera>("Desktop input camera", services)).Set("_mainCanvasScaler", Add<CanvasScaler>("Canvas", services));
        camera.gameObject.AddComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>();
    }

    public static MonoState State(MonoStateRunner ai, int index) => ai.transform.GetChild(index).GetComponent<MonoState>();

    public static AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

    /// <summary>Injects and activates the scene, as the end of a scene load.</summary>
    public void Start()
    {
        container.InjectGameObject(scene);
        scene.SetActive(true);
        localization.Initialize();
    }

    /// <summary>Steps whole frames for <paramref name="seconds"/> of game time.</summary>
    public void Run(float seconds)
    {
        float end = Time.time + seconds;
        while (Time.time < end - 1e-4f)
        {
            EngineHost.Step();
        }
    }

    /// <summary>Steps until <paramref name="until"/> holds; false when <paramref name="seconds"/> of game time pass first.</summary>
    public bool RunUntil(Func<bool> until, float seconds)
    {
        float end = Time.time + seconds;
        while (!until())
        {
            if (Time.time > end)
            {
                return false;
            }
            EngineHost.Step();
        }
        return true;
    }

    /// <summary>
    /// A character as its prefab holds one (the player, the dog): body, health, platform rider, movement,
    /// sprite with its animation system, renderer and trail. No input is bound, so nothing moves it on its own.
    /// </summary>
    public CharacterRenderer Character(string name, Transform parent = null)
    {
        var entity = Wiring.Add<Entity>(name, parent ?? scene.transform);
        GameObject go = entity.gameObject;
        var health = go.AddComponent<Damageable>();
        health.entity = entity;
        health.healthStat = go.AddComponent<Stat>();
        go.AddComponent<Despawner>().entity = entity;
        var rider = go.AddComponent<PlatformAttachable>();
        rider.transformToAttach = entity.transform;
        var movement = go.AddComponent<CharacterMovementController>();
        movement.rigidbody = go.AddComponent<Rigidbody2D>();
        movement.platformAttachable = rider;
        movement.settings = new CharacterMovementController.Settings();
        var look = Wiring.Add<SpriteRenderer>("Sprite", Point("Sprite parent", Vector3.zero, entity.transform));
        rider.spriteRotationObject = look.transform.parent;
        var animation = look.gameObject.AddComponent<AnimationSystem>();
        animation.Set("_animator", look.gameObject.AddComponent<Animator>()).Set("directionComponent", go.AddComponent<DirectionComponent>());
        var nose = Wiring.Add<SpriteRenderer>("Clown nose", look.transform);
        nose.gameObject.AddComponent<Animator>();
        nose.gameObject.SetActive(false);
        animation.Set("_spriteRenderers", new[] { look, nose });
        var renderer = go.AddComponent<CharacterRenderer>();
        renderer.animationSystem = animation;
        renderer.spriteRenderers = new[] { look };
        renderer.spriteRotationObject = look.transform.parent;
        renderer.characterMovementController = movement;
        var dashReady = Wiring.Add<ParticleSystem>("Dash ready", entity.transform);
        Wiring.Add<ParticleSystem>("Dash ready glow", dashReady.transform);
        renderer.dashReadyParticleSystem = dashReady;
        var trail = Wiring.Add<DashTrailRenderer>("Trail", entity.transform);
        trail.gameObject.AddComponent<TrailRenderer>();
        renderer.Set("_trailRenderer", trail);
        go.AddComponent<Dasher>();
        return renderer;
    }

    PlayerInputController Body()
    {
        CharacterRenderer renderer = Character("Player");
        GameObject go = renderer.gameObject;
        var body = go.AddComponent<PlayerInputController>();
        body.entity = go.GetComponent<Entity>();
        body.platformAttachable = go.GetComponent<PlatformAttachable>();
        body.characterMovementController = go.GetComponent<CharacterMovementController>();
        body.characterRenderer = renderer;
        body.playerDeathSequence = go.AddComponent<PlayerDeathSequence>();
        body.Set("_shadowStarAbility", go.AddComponent<ShadowStarAbility>()).Set("_dasher", go.GetComponent<Dasher>()).Set("dashInputAction", new InputAction("Dash"));
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        actions.AddActionMap("Player");
        actions.AddActionMap("UI");
        var input = go.AddComponent<PlayerInput>();
        input.actions = actions;
        input.SwitchCurrentActionMap("Player");
        return body;
    }
}

/// <summary>The store the game is sold through, as seen by the tests: records the achievements unlocked.</summary>
internal sealed class RecordingStore : IGameStoreService
{
    public readonly List<string> achievements = new List<string>();

    public void Initialize() { }

    public bool IsDLCEnabled(uint dlcAppID) => false;

    public void UnlockAchievement(string achievementID, bool showUnlockPopup = true) => achievements.Add(achievementID);
}

/// <summary>The dialogue box as far as these tests look at it: records each line and goes on at once.</summary>
internal sealed class LineLog : DialogueUI
{
    protected override void Awake()
    {
    }

    Arena _arena;

    public LineLog Of(Arena arena)
    {
        _arena = arena;
        return this;
    }

    public override Dialogue.HandlerExecutionType RunLine(Line line, ILineLocalisationProvider localisationProvider, Action onLineComplete)
    {
        _arena.lines.Add(localisationProvider.GetLocalisedTextForLine(line));
        return Dialogue.HandlerExecutionType.ContinueExecution;
    }

    public override void RunOptions(OptionSet optionSet, ILineLocalisationProvider localisationProvider, Action<int> onOptionSelected) =>
        onOptionSelected(0);

    public override Dialogue.HandlerExecutionType RunCommand(Command command, Action onCommandComplete)
    {
        _arena.lines.Add("<<" + command.Text + ">>");
        return Dialogue.HandlerExecutionType.ContinueExecution;
    }
}

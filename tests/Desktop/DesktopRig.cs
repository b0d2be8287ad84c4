using System.Collections.Generic;
using Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;

/// <summary>
/// The main scene's objects that desktop mode and the helper programs work with, wired as the scene
/// and its SceneContext wire them. Objects under test are injected by the container and awake;
/// the other services sit on an inactive object, with only the references their called members use.
/// </summary>
public sealed class DesktopRig
{
    public readonly DiContainer container = new DiContainer();
    public readonly DialogueRunner runner;
    public readonly InMemoryVariableStorage variables;
    public readonly YarnDialogueUIRouter router;
    public readonly SaveManager saveManager;
    public readonly StoryModeManager storyModeManager;
    public readonly Stage stage;
    public readonly AudioManager audio;
    public readonly SteamGameStoreService store;
    public readonly WindowsUtilityCommunicationManager windowsUtility;
    public readonly ExtendedWindowController windowController;
    public readonly VirtualDesktopManager desktop;
    public readonly Camera camera;
    public readonly Camera inputCamera;
    public readonly CanvasScaler canvasScaler;
    public readonly EventMessenger eventMessenger;

    readonly GameObject _parked = new GameObject("Scene objects not under test");
    readonly List<GameObject> _pending = new List<GameObject>();

    public DesktopRig()
    {
        _parked.SetActive(false);

        camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.gameObject.AddComponent<PixelPerfectCamera>();
        new GameObject("EventSystem").AddComponent<EventSystem>();

        variables = Live<InMemoryVariableStorage>("Variables");
        container.Bind<VariableStorageBehaviour>().FromInstance(variables);
        runner = Live<DialogueRunner>("Dialogue");
        router = Live<YarnDialogueUIRouter>("Dialogue UI");
        DialogueUI big = Park<DialogueUI>("Big dialogue");
        big.mainText = Park<SuperTextMesh>("Big dialogue text");
        DialogueBubble bubble = Park<DialogueBubble>("Dialogue bubble");
        bubble.mainText = Park<SuperTextMesh>("Dialogue bubble text");
        bubble.Set("continueMarker", new GameObject("Continue marker").AddComponent<RectTransform>());
        router.Set("_bigDialogueUI", big).Set("_dialogueBubble", bubble);
        runner.variableStorage = variables;
        runner.dialogueUI = router;

        audio = Live<AudioManager>("Audio");
        stage = Park<Stage>("Stage");
        stage.isDesktopStage = true;
        storyModeManager = Park<StoryModeManager>("Story mode");
        storyModeManager.Set("<currentStage>k__BackingField", stage);
        storyModeManager.Set("<currentStageData>k__BackingField", new StoryModeManager.StoryModeData { stageIndex = 3 });
        saveManager = Park<SaveManager>("Save");
        saveManager.Set("_dialogueRunner", runner).Set("_storyModeManager", storyModeManager);
        saveManager.currentGameSave = saveManager.CreateNewGameSaveData();
        store = Park<SteamGameStoreService>("Store");
        container.Bind<IGameStoreService>().FromInstance(store);
        eventMessenger = Park<EventMessenger>("Events");

        windowsUtility = Live<WindowsUtilityCommunicationManager>("Windows utility");
        windowController = Live<ExtendedWindowController>("Window controller");

        desktop = Live<VirtualDesktopManager>("Virtual desktop");
        inputCamera = new GameObject("Desktop input camera").AddComponent<Camera>();
        inputCamera.gameObject.SetActive(false);
        canvasScaler = Park<CanvasScaler>("Main canvas");
        GameObject taskbar = EngineHost.CreatePrefab("Taskbar collider", go =>
        {
            go.AddComponent<BoxCollider2D>();
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<SpriteMask>();
        });
        desktop.windowController = windowController;
        desktop.Set("_taskbarColliderPrefab", taskbar.GetComponent<BoxCollider2D>())
            .Set("_mainCanvasScaler", canvasScaler)
            .Set("_desktopInputCamera", inputCamera);
    }

    /// <summary>
    /// The player, with the parts of its prefab that desktop mode touches. It stays inactive (also
    /// when it lands on a platform): its own scripts would need the whole prefab to awake.
    /// </summary>
    public PlayerInputController AddPlayer()
    {
        var root = new GameObject("Lumi");
        root.SetActive(false);
        var body = root.AddComponent<Rigidbody2D>();
        var attachable = root.AddComponent<PlatformAttachable>();
        attachable.transformToAttach = root.transform;
        attachable.spriteRotationObject = root.transform;
        var movement = root.AddComponent<CharacterMovementController>();
        movement.rigidbody = body;
        movement.platformAttachable = attachable;
        movement.settings.jumpSpeed = 8;
        root.AddComponent<CollisionEventer>();

        var renderer = new GameObject("Renderer");
        renderer.transform.SetParent(root.transform, false);
        var animation = renderer.AddComponent<AnimationSystem>();
        animation.Set("_animator", renderer.AddComponent<Animator>());
        var characterRenderer = renderer.AddComponent<CharacterRenderer>();
        characterRenderer.animationSystem = animation;
        var desktopLumi = new GameObject("Desktop Lumi");
        desktopLumi.transform.SetParent(root.transform, false);
        desktopLumi.AddComponent<DesktopCharacter>();

        var player = root.AddComponent<PlayerInputController>();
        player.entity = root.AddComponent<Entity>();
        player.characterMovementController = movement;
        player.characterRenderer = characterRenderer;
        player.platformAttachable = attachable;
        container.Bind<PlayerInputController>().FromInstance(player);
        container.Bind<PlayerInputController>().WithId(0).FromInstance(player);
        return player;
    }

    /// <summary>A component on an object of its own, bound in the container; it is injected and awakes at Activate.</summary>
    public T Live<T>(string name, bool bind = true) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        _pending.Add(go);
        T component = go.AddComponent<T>();
        if (bind) container.Bind<T>().FromInstance(component);
        return component;
    }

    /// <summary>A component on the inactive holder, bound in the container; it never awakes and is not injected.</summary>
    public T Park<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(_parked.transform, false);
        T component = go.AddComponent<T>();
        container.Bind<T>().FromInstance(component);
        return component;
    }

    /// <summary>What the SceneContext does when the scene starts: injects the objects made since the last call, then they awake.</summary>
    public DesktopRig Activate()
    {
        foreach (GameObject go in _pending) container.InjectGameObject(go);
        foreach (GameObject go in _pending) go.SetActive(true);
        _pending.Clear();
        return this;
    }

    /// <summary>What StoryModeManager.Initialize does for the Windows utility helper.</summary>
    public void StartWindowsUtility()
    {
        windowController.Initialize(null, null);
        windowsUtility.windowsUtilityComManager.StartRunning();
    }

    public void Load(string source) => runner.Add(YarnProgram.FromSource("Test", source));
}

/*
 * Mirrors the operating system's open windows into the Unity scene as physics objects that desktop
 * characters can stand on, and runs a desktop mode in which the game window stays topmost and
 * transparent. Initialize registers Yarn commands that switch between the free, story and sleep
 * states kept in the save, and stores the player used by those states. EnterDesktopMode sets the
 * resolution and camera, after which each Update polls the window controller, creates,
 * repositions, sorts or drops DesktopWindow objects keyed by native handle, and refreshes their
 * collisions with every registered character. Screen-edge colliders are rebuilt whenever the
 * screen resolution or camera size changes, with the taskbar side pulled inward. Processes started
 * through CreateProcessWindow are linked to their DesktopWindow once the polling loop has
 * registered their handle.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System;
using UnityEngine.Events;
using Zenject;
using SharedOutcoreLibraries;
using Yarn.Unity;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

/// <summary>
/// Its [Inject] fields are filled by Zenject, so the manager relies on being created or injected
/// through a DiContainer before Initialize or any state change runs.
/// </summary>
public class VirtualDesktopManager : MonoBehaviour
{
    [Header("Extended settings")]
    public bool trackWindows;

    [Header("Components")]
    public ExtendedWindowController windowController;

    [System.Serializable]
    public class State
    {
        public bool canOpenMenu;
        public bool canDrag;
        public string currentDialogueNodeName;
        public string menuDialogueNodeName;
    }

    [System.Serializable]
    public class States
    {
        public State freeState;
        public State storyState;
        public State sleepState;
    }

    bool _enableDesktopWindowsColliders = true;
    
    /// <summary>
    /// Turning this off detaches the player from any window it stands on and disables both
    /// colliders of every tracked window; turning it on changes nothing at once, because
    /// UpdateWindow re-enables the colliders on the next tracked Update.
    /// </summary>
    public bool enableDesktopWindowsColliders
    {
        get => _enableDesktopWindowsColliders;
        set
        {
            _enableDesktopWindowsColliders = value;
            if (value == false)
            {
                PlayerInputController player = diContainer.Resolve<PlayerInputController>();
                foreach (DesktopWindow desktopWindow in _windows)
                {
                    // The player rides a window by being parented to its title collider's
                    // transform, so it has to be detached before that collider is disabled, or it
                    // would stay attached to a platform that no longer collides.
                    if (player.transform.parent == desktopWindow.titleCollider.transform)
                        player.platformAttachable.DeattachPlatform();
                    desktopWindow.windowCollider.enabled = false;
                    desktopWindow.titleCollider.enabled = false;
                }
            }
        }
    }

    [SerializeField] DesktopWindow _desktopWindowPrefab;
    [SerializeField] Collider2D _taskbarColliderPrefab;
    [SerializeField] CanvasScaler _mainCanvasScaler;
    [SerializeField] AudioClip _sleepBubblePopSFX;
    [SerializeField] Camera _desktopInputCamera;

    /// <summary>
    /// Applied to the SpriteMask of all four edge colliders each time SetupScreenColliders runs.
    /// </summary>
    bool _taskbarSpritemaskEnabled;

    [Inject] DialogueRunner _dialogueRunner;
    [Inject] SaveManager _saveManager;
    [Inject] AudioManager _audioManager;
    [Inject] YarnDialogueUIRouter _dialogueRouter;
    [Inject] DiContainer diContainer;

    /// <summary>
    /// Keyed by native window handle; entries are removed by the destroy hook set up in
    /// CreateDesktopWindow and all at once by ExitDesktopMode.
    /// </summary>
    public Dictionary<System.IntPtr, DesktopWindow> desktopWindowsDictionary { get; } = new Dictionary<IntPtr, DesktopWindow>();
    /// <summary>
    /// After the sort in Update a window's index here is what UpdateCollisionWithCharacter and
    /// IsPointInWindowHiddenByAnother treat as its stacking position.
    /// </summary>
    public List<DesktopWindow> orderedDesktopWindows { get; } = new List<DesktopWindow>();
    public HashSet<DesktopCharacter> desktopCharacters { get; private set; } = new HashSet<DesktopCharacter>();
    /// <summary>
    /// Reused buffer: Initialize fills it with 512 blank entries and GetOpenWindows writes into it
    /// and returns how many entries are valid this frame.
    /// </summary>
    public List<ExtendedWindowController.WindowInformation> openWindows { get; private set; } = new List<ExtendedWindowController.WindowInformation>(512);

    /// <summary>
    /// Per-frame scratch set of handles reported this Update; cleared at the end of the tracking
    /// block so the next frame starts empty.
    /// </summary>
    HashSet<System.IntPtr> _openWindowsHashset = new HashSet<System.IntPtr>();
    /// <summary>
    /// Windows whose colliders the enableDesktopWindowsColliders setter disables and against which
    /// new characters ignore collisions.
    /// </summary>
    HashSet<DesktopWindow> _windows = new HashSet<DesktopWindow>();
    HashSet<DesktopWindow> _windowsToRemove = new HashSet<DesktopWindow>();
    /// <summary>
    /// Remembers every command name so a repeated Initialize can remove the old handlers before
    /// adding them again.
    /// </summary>
    HashSet<string> _registeredCommands = new HashSet<string>();

    Vector2 _currentScreenResolution;
    Vector2 _currentRealScreenResolution;

    PlayerInputController _playerController;

    public bool isDesktopModeActive { get; private set; }

    public bool forceSetTopmost { get; set; } = true;

    /// <summary>
    /// Camera size used by the last SetupScreenColliders; UpdateCamera compares it with the live
    /// camera to spot zoom changes.
    /// </summary>
    float _currentOrthographicSize;

    public UnityEvent<DesktopWindow> onDesktopWindowCreated;
    public UnityEvent onScreenUpdated;

    public Collider2D bottomCollider { get; private set; }
    public Collider2D topCollider { get; private set; }
    public Collider2D leftCollider { get; private set; }
    public Collider2D rightCollider { get; private set; }

    public float pointAboveBottomCollider => bottomCollider.bounds.max.y;
    public float pointAtBottomOfTheScreen => -Camera.main.orthographicSize;

    public State currentState { get; private set; }

    /// <summary>
    /// Taskbar pixel size times the screen scale, divided by 64; for example 48 px at scale 1.5
    /// gives 72 / 64 = 1.125 units.
    /// </summary>
    public float taskbarWorldSize => windowController.screenInfo.mainScreen.taskbarSize * windowController.screenInfo.mainScreen.scale / 64f;
    public bool isDialogueVisible => ((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).isVisible;
    /// <summary>
    /// Only the property matching the taskbar's orientation is non-zero; the other three sides
    /// return 0.
    /// </summary>
    public float bottomTaskbarSize => windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.BOTTOM ? taskbarWorldSize : 0;
    public float topTaskbarSize => windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.TOP ? taskbarWorldSize : 0;
    public float leftTaskbarSize => windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.LEFT ? taskbarWorldSize : 0;
    public float rightTaskbarSize => windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.RIGHT ? taskbarWorldSize : 0;

    /// <summary>
    /// Changing the flag rebuilds the edge colliders at once, so it needs Camera.main and the
    /// window controller's screen info to be available.
    /// </summary>
    public bool taskbarSpritemaskEnabled
    {
        get => _taskbarSpritemaskEnabled;
        set
        {
            _taskbarSpritemaskEnabled = value;
            SetupScreenColliders();
        }
    }

    /// <summary>
    /// The Set* and Enter* command names map to the same handlers, so either spelling works in a
    /// Yarn script.
    /// </summary>
    public void Initialize(PlayerInputController player)
    {
        foreach (var command in _registeredCommands)
        {
            _dialogueRunner.RemoveCommandHandler(command);
        }

        RegisterCommandHandler("SetFreeState", OnFreeStateCommand);
        RegisterCommandHandler("SetStoryState", OnStoryStateCommand);
        RegisterCommandHandler("SetSleepState", OnSleepStateCommand);
        RegisterCommandHandler("EnterFreeState", OnFreeStateCommand);
        RegisterCommandHandler("EnterStoryState", OnStoryStateCommand);
        RegisterCommandHandler("EnterSleepState", OnSleepStateCommand);
        RegisterCommandHandler("CanDragLumi", CanDragDesktopCharacters);
        RegisterCommandHandler("WakeUp", WakeUp);

        // Each call appends another 512 placeholder entries for GetOpenWindows to write into.
        for (int i = 0; i < 512; i++)
        {
            openWindows.Add(new ExtendedWindowController.WindowInformation());
        }

        _playerController = player;
    }

    /// <summary>
    /// Only windows already tracked get their collisions ignored here; windows created later are
    /// handled for each registered character in Update.
    /// </summary>
    public void RegisterDesktopCharacter(DesktopCharacter desktopCharacter)
    {
        desktopCharacters.Add(desktopCharacter);
        desktopCharacter.onCharacterMenuClick.AddListener(OnCharacterMenuClick);

        if (desktopCharacter.allowCollisionWithDesktopWindows == false)
        {
            foreach (DesktopWindow y in _windows)
            {
                foreach (var desktopCharacterCollider in desktopCharacter.colliders)
                {
                    Physics2D.IgnoreCollision(desktopCharacterCollider, y.titleCollider);
                    Physics2D.IgnoreCollision(desktopCharacterCollider, y.windowCollider);
                }
            }
        }
    }

    public void UnregisterDesktopCharacter(DesktopCharacter desktopCharacter)
    {
        desktopCharacters.Remove(desktopCharacter);
        desktopCharacter.onCharacterMenuClick.RemoveListener(OnCharacterMenuClick);
    }

    /// <summary>
    /// Starts the menu dialogue of the current state; currentState must already have been set by
    /// SetState.
    /// </summary>
    void OnCharacterMenuClick(DesktopCharacter desktopCharacter)
    {
        if (currentState.menuDialogueNodeName != null)
        {
            _dialogueRunner.StartDialogue(currentState.menuDialogueNodeName);
        }
    }

    [ContextMenu("Enter desktop mode")]
    public void EnterDesktopMode()
    {
        isDesktopModeActive = true;
        forceSetTopmost = true;
        windowController.SetTopmost(true);
        windowController.SetTransparent(true);
        _desktopInputCamera.gameObject.SetActive(true);
        SetResolution(true);
        UpdateCamera(true);

        Cursor.visible = true;

        SetupScreenColliders();
    }

    [ContextMenu("Exit desktop mode")]
    public void ExitDesktopMode()
    {
        isDesktopModeActive = false;
        windowController.SetTopmost(false);
        windowController.SetTransparent(false);
        _desktopInputCamera.gameObject.SetActive(false);
        SetResolution(false);

        Cursor.visible = false;

        foreach (DesktopWindow desktopWindow in orderedDesktopWindows)
        {
            if (desktopWindow != null)
            {
                Destroy(desktopWindow.gameObject);
            }
        }

        // The four edge colliders are created together in SetupScreenColliders, so checking the
        // bottom one stands for all of them; once destroyed they compare equal to null and get
        // recreated on the next setup.
        if (bottomCollider != null)
        {
            Destroy(bottomCollider.gameObject);
            Destroy(topCollider.gameObject);
            Destroy(leftCollider.gameObject);
            Destroy(rightCollider.gameObject);
        }

        desktopWindowsDictionary.Clear();
        orderedDesktopWindows.Clear();
        _windows.Clear();
    }

    /// <summary>
    /// In desktop mode the height is 720 unless the main screen is exactly 1440 px tall, and the
    /// width follows the stored aspect: 1920x1080 gives 1280x720, 2560x1440 gives 2560x1440.
    /// Outside desktop mode it is always 1280x720 with StretchFill cropping.
    /// </summary>
    public void SetResolution(bool isDesktop)
    {
        if (isDesktop)
        {
            PixelPerfectCamera pixelPerfectCamera = Camera.main.GetComponent<PixelPerfectCamera>();

            if (pixelPerfectCamera != null)
            {
                pixelPerfectCamera.cropFrame = PixelPerfectCamera.CropFrame.None;
            }

            int height = 720;
            if (windowController.screenInfo.mainScreen.realHeight == 1440)
            {
                height = 1440;
            }

            float aspect = _currentScreenResolution.x / _currentScreenResolution.y;
            Screen.SetResolution((int)(height * aspect), height, true);
            return;
        }

        PixelPerfectCamera pixelPerfectCameraNonDesktop = Camera.main.GetComponent<PixelPerfectCamera>();

        if (pixelPerfectCameraNonDesktop != null)
        {
            pixelPerfectCameraNonDesktop.cropFrame = PixelPerfectCamera.CropFrame.StretchFill;
        }
        Screen.SetResolution(1280, 720, true);
    }

    /// <summary>
    /// Nothing runs until desktop mode is on and the window controller reports that it is
    /// initialized.
    /// </summary>
    protected void Update()
    {
        if (!isDesktopModeActive || windowController.isInitialized == false)
		{
            return;
		}

        UpdateCamera();

        if (forceSetTopmost)
        {
            windowController.SetTopmost(true);
        }
        // Transparency is reapplied every frame, while topmost is reapplied only when
        // forceSetTopmost is set.
        windowController.SetTransparent(true);

        // Update desktop windows
        if (trackWindows)
        {
            var openWindowsLength = windowController.GetOpenWindows(openWindows);

            // i is the position the controller reported for this window and becomes its zOrder.
            for (int i = 0; i < openWindowsLength; i++)
            {
                var openWindow = openWindows[i];

                _openWindowsHashset.Add(openWindow.windowHandle);

                // Update existing desktop window
                if (desktopWindowsDictionary.ContainsKey(openWindow.windowHandle))
                {
                    DesktopWindow window = desktopWindowsDictionary[openWindow.windowHandle];
                    UpdateWindow(i, openWindow, window);
                }
                // Add desktop window
                else
                {
                    // A new window gets two destroy hooks: the one from CreateDesktopWindow drops
                    // it from the dictionary and ordered list, and this one drops it from
                    // _windows.
                    DesktopWindow newWindow = CreateDesktopWindow(openWindow.windowHandle, openWindow.title);
                    newWindow.onVirtualWindowDestroy += () =>
                    {
                        if (_windows.Contains(newWindow))
                        {
                            _windows.Remove(newWindow);
                        }
                    };

                    _windows.Add(newWindow);
                    UpdateWindow(i, openWindow, newWindow);
                    desktopWindowsDictionary.Add(newWindow.hwnd, newWindow);
                    // Inserting at the reported position keeps the list close to z-order before
                    // the full sort below.
                    orderedDesktopWindows.Insert(i, newWindow);

                    // Characters that must not touch desktop windows have collision with both
                    // colliders of the new window ignored, matching what RegisterDesktopCharacter
                    // does for windows that already exist.
                    foreach (var character in desktopCharacters)
                    {
                        if (character.allowCollisionWithDesktopWindows == false)
                        {
                            foreach (var characterCollider in character.colliders)
                            {
                                Physics2D.IgnoreCollision(characterCollider, newWindow.titleCollider);
                                Physics2D.IgnoreCollision(characterCollider, newWindow.windowCollider);
                            }
                        }
                    }
                }
            }

            // Windows the controller no longer reports are collected into a separate set first, so
            // the dictionary is not changed while it is being enumerated.
            foreach (var item in desktopWindowsDictionary)
            {
                if (_openWindowsHashset.Contains(item.Value.hwnd) == false)
                {
                    _windowsToRemove.Add(item.Value);
                }
            }
            foreach (var item in _windowsToRemove)
            {
                _windows.Remove(item);
                // Windows flagged to outlive their real window leave _windows only, and stay in
                // the dictionary and the ordered list.
                if (item.keepVirtualWindowAliveEvenAfterRealWindowClosed == false)
                {
                    item.CloseWindowAndProcess();
                }
            }

            orderedDesktopWindows.Sort(new DesktopWindow.Sorter());

            // Every window gets the whole sorted list and its own index for each character, so its
            // collision decision can take the windows around it into account.
            for (int i = 0; i < orderedDesktopWindows.Count; i++)
            {
                foreach (var character in desktopCharacters)
                {
                    orderedDesktopWindows[i].UpdateCollisionWithCharacter(orderedDesktopWindows, i, character);
                }
            }

            _windowsToRemove.Clear();
            _openWindowsHashset.Clear();
        }
    }

    /// <summary>
    /// True when any tracked window has this handle, so the result depends on which windows the
    /// controller reports.
    /// </summary>
    public bool IsWindowOpenAndNotMinimized(System.IntPtr hwnd)
    {
        for (int i = 0; i < orderedDesktopWindows.Count; i++)
        {
            if (orderedDesktopWindows[i].hwnd == hwnd)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks the sorted list from index 0 until the target: true if any window before it contains
    /// the point, false once the target is reached or it is absent. With [A, B, C] and the point
    /// inside B, asking for C gives true and asking for A gives false at once.
    /// </summary>
    public bool IsPointInWindowHiddenByAnother(Vector2 point, System.IntPtr hwnd)
    {
        for (int i = 0; i < orderedDesktopWindows.Count; i++)
        {
            if (orderedDesktopWindows[i].hwnd != hwnd)
            {
                if (orderedDesktopWindows[i].DoesWindowColliderContainScreenSpacePoint(point))
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// UpdatePositionAndSize runs first so the movement and near-top flags are read after the new
    /// rect is applied; the body collider is enabled only on frames the window moved, while the
    /// title collider stays on whenever colliders are allowed and the window is not near the top.
    /// </summary>
    void UpdateWindow(int i, ExtendedWindowController.WindowInformation openWindow, DesktopWindow window)
    {
        window.zOrder = i;
        window.UpdatePositionAndSize(openWindow.rect);
        window.windowCollider.enabled = window.hasMovedThisFrame && enableDesktopWindowsColliders && window.isCloseToTheTopOfTheScreen == false;
        window.titleCollider.enabled = enableDesktopWindowsColliders && window.isCloseToTheTopOfTheScreen == false;
    }

    /// <summary>
    /// Returns right after starting the process with shell execute; binding it to its DesktopWindow
    /// happens later in the coroutine, and a failed start throws from here.
    /// </summary>
    public Process CreateProcessWindow(string fileAddress, string arguments, bool isConsoleApp, Action<DesktopWindow> onHWNDGenerated)
    {
        Debug.Log("Opening process: " + fileAddress);
        Process process = new Process();
        process.StartInfo.FileName = fileAddress;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.UseShellExecute = true;
        process.Start();

        StartCoroutine(_WaitForProcessToHaveAnHWND(process, isConsoleApp, onHWNDGenerated));

        return process;
    }

    /// <summary>
    /// First polls once per frame until the process has a window handle, trying the controller's
    /// console lookup by process id before MainWindowHandle for console apps. It then waits until
    /// Update, with trackWindows on, has put a window with that handle into the dictionary.
    /// </summary>
    IEnumerator _WaitForProcessToHaveAnHWND(Process process, bool isConsoleApp, Action<DesktopWindow> onHWNDGenerated)
    {
        Debug.Log("Waiting for process");
        IntPtr hwnd = IntPtr.Zero;
        WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();
        do
        {
            if (isConsoleApp)
            {
                hwnd = windowController.GetConsoleProcessWindowHandle((uint)process.Id);

                //fallback in-case this doesn't work
                if (hwnd == IntPtr.Zero)
                {
                    hwnd = process.MainWindowHandle;
                }
            }
            else
            {
                hwnd = process.MainWindowHandle;
            }

            // The yield also follows the successful check, so the handle is used one frame after
            // it appears.
            yield return waitFrame;
        }
        while (hwnd == IntPtr.Zero);

        Debug.Log($"Process HWND: {hwnd}. Waiting for desktopWindowsDictionary to contain the reference to the window");

        float timePassed = 0;
        while (desktopWindowsDictionary.ContainsKey(hwnd) == false)
        {
            yield return null;
            timePassed += (Time.deltaTime);
        }

        Debug.Log($"Window reference through desktopWindowsDictionary is retrieved");

        // The process is attached and marked to be killed on quit before the caller's callback
        // runs, and the onDesktopWindowCreated event fires after it.
        DesktopWindow window = desktopWindowsDictionary[hwnd];
        window.process = process;
        window.killWindowAndProcessOnApplicationQuit = true;

        onHWNDGenerated.Invoke(window);
        onDesktopWindowCreated.Invoke(window);
    }

    /// <summary>
    /// Only builds the object and its removal hook; the caller is responsible for adding it to the
    /// dictionary, ordered list and _windows.
    /// </summary>
    public DesktopWindow CreateDesktopWindow(IntPtr windowHandle, string title)
    {
        DesktopWindow window = Instantiate(_desktopWindowPrefab);
        window.windowController = windowController;
        window.hwnd = (nint)windowHandle;
        window.name = "DesktopWindow: " + title;
        window.onVirtualWindowDestroy += () =>
        {
            _RemoveWindow(window);
        };

        return window;
    }

    void _RemoveWindow(DesktopWindow desktopWindow)
    {
        desktopWindowsDictionary.Remove(desktopWindow.hwnd);
        orderedDesktopWindows.Remove(desktopWindow);
    }

    /// <summary>
    /// Recomputes only when forced, when the real screen size changed, or when the camera's size
    /// differs from the one the colliders were built for. Landscape screens render 720 px tall,
    /// doubled at 1440 px or more: 3840x2160 gives an aspect of 1.777, then 1280x720, then
    /// 2560x1440. Square and portrait screens use their real resolution and a 3840x2160 canvas
    /// reference.
    /// </summary>
    void UpdateCamera(bool forceUpdate = false)
    {
        Vector2 previousScreenResolution = _currentRealScreenResolution;
        _currentRealScreenResolution = new Vector2(windowController.screenInfo.mainScreen.realWidth, windowController.screenInfo.mainScreen.realHeight);
        _currentScreenResolution = new Vector2(windowController.screenInfo.mainScreen.realWidth, windowController.screenInfo.mainScreen.realHeight);

        if (forceUpdate || previousScreenResolution != _currentScreenResolution || _currentOrthographicSize != Camera.main.orthographicSize)
        {
            // Expects a PixelPerfectCamera on the main camera, since it is used below without a
            // null check.
            PixelPerfectCamera pixelCamera = Camera.main.GetComponent<PixelPerfectCamera>();

            float aspectRatio = _currentScreenResolution.x / _currentScreenResolution.y;
            pixelCamera.refResolutionX = (int)(720 * aspectRatio);
            pixelCamera.refResolutionY = 720;

            if (aspectRatio > 1)
            {
                //Width-wise mode

                Vector2Int resolution = new Vector2Int((int)(720 * aspectRatio), 720);

                if (_currentScreenResolution.y >= 1440)
                {
                    resolution *= 2;
                }

                Screen.SetResolution(resolution.x, resolution.y, true);
                _mainCanvasScaler.referenceResolution = new Vector2(1280, 720);
                _dialogueRouter.dialogueBubble.automaticAnchorOffset = new Vector2(10, 50);
            }
            else
            {
                Screen.SetResolution((int)_currentRealScreenResolution.x, (int)_currentRealScreenResolution.y, true);
                _mainCanvasScaler.referenceResolution = new Vector2(3840, 2160);
                _dialogueRouter.dialogueBubble.automaticAnchorOffset = new Vector2(20, 90);
            }

            SetupScreenColliders();

            onScreenUpdated.Invoke();
        }
    }

    IEnumerator UpdateDelay()
    {
        yield return null; //Skip a frame!

        SetupScreenColliders();
    }

    /// <summary>
    /// World height is twice the orthographic size; the taskbar share is its pixel size times scale
    /// over the window's original height. For example a size of 5, a 40 px taskbar at scale 1 and a
    /// 1080 px window give 10 * 40 / 1080, about 0.37 units. Width follows Screen.width /
    /// Screen.height.
    /// </summary>
    public void SetupScreenColliders()
    {
        _currentOrthographicSize = Camera.main.orthographicSize;

        float worldSpaceFullScreen = _currentOrthographicSize * 2f;
        float sreenSpaceTaskbarSize = (windowController.screenInfo.mainScreen.taskbarSize * windowController.screenInfo.mainScreen.scale);

        float taskbarWorldSpaceMeasurement = sreenSpaceTaskbarSize / windowController.uniWin.OriginalWindowSize.y;

        float taskbarWorldSize = worldSpaceFullScreen * taskbarWorldSpaceMeasurement;

        float width = (float)Screen.width / Screen.height;
        Vector2 worldSpaceScreenSize = new Vector2(worldSpaceFullScreen * width, worldSpaceFullScreen);

        float xOffsetBottom = windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.BOTTOM ? taskbarWorldSize : 0;
        float xOffsetTop = windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.TOP ? taskbarWorldSize : 0;
        float xOffsetLeft = windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.LEFT ? taskbarWorldSize : 0;
        float xOffsetRight = windowController.screenInfo.mainScreen.taskbarOrientation == SharedOutcoreLibraries.GetScreenSizeMessage.TaskbarOrientation.RIGHT ? taskbarWorldSize : 0;

        // Colliders are created lazily: top and left are cloned from bottom and right from left,
        // so they take on the bottom prefab's components and settings.
        if (bottomCollider == null)
        {
            bottomCollider = Instantiate(_taskbarColliderPrefab);
        }

        bottomCollider.name = "Bottom collider";
        bottomCollider.transform.position = new Vector3(bottomCollider.transform.position.x, -worldSpaceFullScreen + xOffsetBottom, 0);
        // The bottom collider's sprite is shown only in the editor; clones take on that state when
        // they are created.
        bottomCollider.GetComponent<SpriteRenderer>().enabled = Application.isEditor;
        bottomCollider.GetComponent<SpriteMask>().enabled = _taskbarSpritemaskEnabled;
        // Scaling goes through a helper so a player parented to the bottom collider keeps its own
        // size.
        SetTaskbarColliderScale(worldSpaceFullScreen, worldSpaceScreenSize);

        if (topCollider == null)
        {
            topCollider = Instantiate(bottomCollider, bottomCollider.transform.parent);
        }
        topCollider.name = "Top collider";
        topCollider.transform.position = new Vector3(topCollider.transform.position.x * 2f, worldSpaceFullScreen - xOffsetTop, 0);
        topCollider.transform.localScale = new Vector3(worldSpaceScreenSize.x * 2, worldSpaceFullScreen, 1);
        topCollider.GetComponent<SpriteMask>().enabled = _taskbarSpritemaskEnabled;

        if (leftCollider == null)
        {
            leftCollider = Instantiate(bottomCollider, bottomCollider.transform.parent);
        }
        leftCollider.name = "Left collider";
        leftCollider.transform.localScale = new Vector3(worldSpaceScreenSize.x, worldSpaceFullScreen * 2, 1);
        leftCollider.transform.position = new Vector3(-worldSpaceScreenSize.x + xOffsetLeft, 0, 0);
        leftCollider.GetComponent<SpriteMask>().enabled = _taskbarSpritemaskEnabled;

        if (rightCollider == null)
        {
            rightCollider = Instantiate(leftCollider, leftCollider.transform.parent);
        }
        rightCollider.name = "Right collider";
        rightCollider.transform.localScale = new Vector3(worldSpaceScreenSize.x, worldSpaceFullScreen * 2, 1);
        rightCollider.transform.position = new Vector3(worldSpaceScreenSize.x - xOffsetRight, 0, 0);
        rightCollider.GetComponent<SpriteMask>().enabled = _taskbarSpritemaskEnabled;
    }

    /// <summary>
    /// Setting transform.parent keeps the world transform, so detaching exposes the player's world
    /// scale, and detaching and reattaching after the collider is rescaled puts that same world
    /// scale back while keeping the player parented.
    /// </summary>
    void SetTaskbarColliderScale(float worldSpaceFullScreen, Vector2 worldSpaceScreenSize)
    {
        PlayerInputController playerInputController = bottomCollider.GetComponentInChildren<PlayerInputController>();

        Vector2 playerScale = Vector2.one;

        //calculate scale and prevent the platform from beng affected by the collider scaling
        if (playerInputController != null)
        {
            playerInputController.transform.parent = null;
            playerScale = playerInputController.transform.localScale;

            playerInputController.transform.parent = bottomCollider.transform;
        }

        bottomCollider.transform.localScale = new Vector3(worldSpaceScreenSize.x * 2, worldSpaceFullScreen, 1);

        if (playerInputController != null)
        {
            //restore scale after eliminating influence of changing collider scale
            playerInputController.transform.parent = null;
            playerInputController.transform.localScale = playerScale;

            playerInputController.transform.parent = bottomCollider.transform;
        }
    }

    /// <summary>
    /// Runs as a coroutine so a running dialogue can be stopped and given a frame to finish before
    /// the new node starts.
    /// </summary>
    public void SetState(State state, bool playDialogue)
    {
        StartCoroutine(_SetAtate(state, playDialogue));
    }

    /// <summary>
    /// currentState changes at once. With playDialogue, a different running node is stored in the
    /// save, stopped, the player disabled and the new node started next frame; the same node keeps
    /// running; no running dialogue starts the node straight away; a null node stops the runner and
    /// closes the dialogue UI.
    /// </summary>
    private IEnumerator _SetAtate(State state, bool playDialogue)
    {
        currentState = state;

        if (playDialogue)
        {
            if (currentState.currentDialogueNodeName != null)
            {
                if (_dialogueRunner.IsDialogueRunning == true)
                {
                    if (_dialogueRunner.CurrentNodeName != currentState.currentDialogueNodeName)
                    {
                        _saveManager.currentGameSave.previousNodeNameThisSession = _dialogueRunner.CurrentNodeName;
                        _dialogueRunner.Dialogue.Stop();
                        _playerController.enabled = false;
                        yield return new WaitForEndOfFrame(); //Make sure the previous node is completed before we try to play the next one.

                        StartDialogueAtNode(currentState.currentDialogueNodeName, true);
                    }
                }
                else
                {
                    StartDialogueAtNode(currentState.currentDialogueNodeName, true);
                }
            }
            else
            {
                _dialogueRunner.Stop();
                _dialogueRunner.dialogueUI.DialogueComplete();
            }
        }
    }

    /// <summary>
    /// The node name is written into the current state and its run count increased before saving,
    /// so the saved game includes both.
    /// </summary>
    public void StartDialogueAtNode(string nodeName, bool save = true)
    {
        currentState.currentDialogueNodeName = nodeName;
        _saveManager.IncreaseNumberOfTimesNodeHasBeenRun(nodeName);
        if (save)
        {
            _saveManager.SaveGame();
        }

        if (currentState.currentDialogueNodeName != null)
        {
            _dialogueRunner.StartDialogue(currentState.currentDialogueNodeName);
        }
    }

    /// <summary>
    /// Registered as a blocking command: Yarn waits until onComplete, which fires only once the
    /// player lands after the jump.
    /// </summary>
    public void WakeUp(string[] parameters, Action onComplete)
    {
        StartCoroutine(_Wakeup(onComplete));
    }

    IEnumerator _Wakeup(Action onComplete)
    {
        _playerController.enabled = true;
        _playerController.entity.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("wake up");
        _audioManager.PlaySoundOneShot(_sleepBubblePopSFX, 0.7f);
        yield return new WaitForSeconds(2.5f);

        _playerController.canSetAnimations = true;
        _playerController.canProcessCollision = true;
        _playerController.Jump();

        // Declared before assignment so the lambda can remove itself from the collision event on
        // the first landing.
        UnityAction<Collision2D> onLand = null;
        onLand = collision =>
        {
            _playerController.canSetAnimations = false;
            _playerController.entity.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("waveAtPlayer");
            _playerController.entity.properties.GetObjectOfType<CollisionEventer>().onCollisionEnter.RemoveListener(onLand);

            onComplete.Invoke();
        };
        _playerController.entity.properties.GetObjectOfType<CollisionEventer>().onCollisionEnter.AddListener(onLand);
    }

    /// <summary>
    /// Two overloads cover non-blocking and blocking Yarn handlers, and both record the name for
    /// removal in Initialize.
    /// </summary>
    private void RegisterCommandHandler(string commandName, DialogueRunner.CommandHandler command)
    {
        _registeredCommands.Add(commandName);
        _dialogueRunner.AddCommandHandler(commandName, command);
    }

    private void RegisterCommandHandler(string commandName, DialogueRunner.BlockingCommandHandler command)
    {
        _registeredCommands.Add(commandName);
        _dialogueRunner.AddCommandHandler(commandName, command);
    }

    private void OnFreeStateCommand(string[] parameters)
    {
        bool playDialogue = true;
        // bool.Parse ignores case and surrounding whitespace, so "False" turns off dialogue, while
        // text that is not a boolean throws a FormatException.
        if (parameters != null && parameters.Length > 0)
        {
            if (bool.Parse(parameters[0]) == false)
            {
                playDialogue = false;
            }
        }

        EnterFreeState(playDialogue);
    }

    private void OnStoryStateCommand(string[] parameters)
    {
        EnterStoryState();
    }
    private void OnSleepStateCommand(string[] parameters)
    {
        EnterSleepState();
    }

    public void EnterStoryState()
    {
        // Modifies the state being left before the story state replaces it.
        currentState.canDrag = false;
        SetState(_saveManager.currentGameSave.states.storyState, true);
    }

    public void EnterFreeState(bool playDialogue)
    {
        // Sets canOpenMenu on the state being left and on the player's DesktopCharacter before
        // switching to the free state.
        currentState.canOpenMenu = true;
        _playerController.entity.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu = true;

        SetState(_saveManager.currentGameSave.states.freeState, playDialogue);
    }

    public void EnterSleepState()
    {
        SetState(_saveManager.currentGameSave.states.sleepState, true);

        _playerController.entity.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu = true;

        // StartCoroutine runs _SetAtate up to its first yield right away, so this captures the
        // enabled flag after a dialogue switch may already have disabled the player.
        bool originalEnabled = _playerController.enabled;
        _playerController.enabled = true;
        _playerController.canSetAnimations = true;
        _playerController.canProcessCollision = true;
        _playerController.Jump();

        // After the jump lands, the player's previous enabled flag is restored, animation control
        // is locked again and the sleep animation plays.
        _playerController.platformAttachable.AddOnLandCallbackSingleUse((platform) =>
        {
            _playerController.enabled = originalEnabled;
            _playerController.canSetAnimations = false;
            _playerController.entity.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("sleep");
        });
    }

    private void CanDragDesktopCharacters(string[] parameters)
    {
        // Requires a first parameter parsable with bool.Parse, and applies it to every registered
        // desktop character.
        bool canDrag = bool.Parse(parameters[0]);

        foreach (DesktopCharacter desktopCharacter in desktopCharacters)
        {
            desktopCharacter.canDrag = canDrag;
        }
    }
}

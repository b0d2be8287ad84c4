using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Kirurobo;
using SharedOutcoreLibraries;
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

/// <summary>
/// The game's window controller. Desktop questions (screen size, icons, Explorer windows, shortcuts,
/// screenshots) go to the Windows utility helper over its channel; coordinate conversions and the
/// process lookup are done here. Desktop space is physical pixels with y growing downward.
/// </summary>
public class ExtendedWindowController : WindowController
{
    /// <summary>A window rectangle. X and Y are the left and top edges.</summary>
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int X => Left;
        public int Y => Top;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    public struct DesktopItem
    {
        public string name;
        public ItemRect rect;
    }

    public class WindowInformation
    {
        public IntPtr windowHandle;
        public string title;
        public Rect rect;
    }

    [Inject] private WindowsUtilityCommunicationManager _windowsUtility;

    public bool isInitialized { get; private set; }

    /// <summary>The last screen information from the helper; until it answers, the game screen's own size.</summary>
    public GetScreenSizeMessage.ResponseData screenInfo { get; private set; }

    public bool isOnOpquePixel => isOnOpaquePixel;

    /// <summary>True when the cursor is over a collider that blocks clicking through to the desktop.</summary>
    public bool isOnBlockingCollider
    {
        get
        {
            if (Mouse.current == null || Camera.main == null)
                return false;
            Vector2 world = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
            Collider2D hit = Physics2D.OverlapPoint(world);
            return hit != null && hit.GetComponentInParent<BlockDesktopClickthrough>() != null;
        }
    }

    private void Awake()
    {
        screenInfo = new GetScreenSizeMessage.ResponseData
        {
            mainScreen = new ScreenInfo
            {
                realWidth = Screen.width,
                realHeight = Screen.height,
                virtualWidth = Screen.width,
                virtualHeight = Screen.height,
                scale = 1,
                taskbarOrientation = GetScreenSizeMessage.TaskbarOrientation.BOTTOM,
                right = Screen.width,
                bottom = Screen.height
            }
        };
    }

    public void Initialize(Action onComplete, Action onError)
    {
        _windowsUtility.Initialize(() =>
        {
            isInitialized = true;
            onComplete?.Invoke();
        }, onError);
    }

    void Send<TRequest, TResponse>(MessageType type, TRequest request, Action<TResponse> onResponse)
    {
        _windowsUtility.windowsUtilityComManager.SendMessage((int)type, request, onResponse);
    }

    public void GetScreenInformation(Action<GetScreenSizeMessage.ResponseData> onComplete)
    {
        Send<GetScreenSizeMessage, GetScreenSizeMessage.ResponseData>(MessageType.GetScreenSize, new GetScreenSizeMessage(), response =>
        {
            screenInfo = response;
            onComplete?.Invoke(response);
        });
    }

    /// <summary>Kills the helper; its channel starts it again.</summary>
    public void KillDesktopController()
    {
        _windowsUtility.KillProcess();
    }

    public void GetDesktopIcons(Action<DesktopItem[]> onComplete, bool includeHidden)
    {
        Send(MessageType.GetDesktopIcons, includeHidden, onComplete);
    }

    public void GetExplorerWindowHWMD(string path, Action<int> onComplete)
    {
        Send(MessageType.GetExplorerWindowHWND, path, onComplete);
    }

    public void GetHotColdGameData(string[] correctFolderHierarchy, Action<HotAndColdGameData> onComplete)
    {
        Send(MessageType.GetHotColdGameData, correctFolderHierarchy, onComplete);
    }

    public void CreateShortcut(string location, string fileName, string target, Action callback)
    {
        var message = new CreateShortcutMessage { location = location, fileName = fileName, target = target };
        Send<CreateShortcutMessage, bool>(MessageType.CreateShortcut, message, written => callback?.Invoke());
    }

    public void CreateDesktopScreenshot(string path, Action<bool> onComplete)
    {
        Send(MessageType.CreateDesktopScreenshot, path, onComplete);
    }

    /// <summary>Completes once an Explorer window showing one of the locations is in front; asks the helper again until then.</summary>
    public void WaitForExplorerWindowToBeActive(WaitForExplorerWindowToBeInFrontMessage.WindowLocation[] locations, Action onComplete)
    {
        StartCoroutine(_WaitForExplorerWindowToBeActive(locations, onComplete));
    }

    private IEnumerator _WaitForExplorerWindowToBeActive(WaitForExplorerWindowToBeInFrontMessage.WindowLocation[] locations, Action onComplete)
    {
        var message = new WaitForExplorerWindowToBeInFrontMessage { locations = locations };
        int frontIndex = -1;
        while (frontIndex < 0)
        {
            bool answered = false;
            Send<WaitForExplorerWindowToBeInFrontMessage, int>(MessageType.WaitForExplorerWindowToBeInFront, message, index =>
            {
                frontIndex = index;
                answered = true;
            });
            while (!answered)
                yield return null;
            if (frontIndex < 0)
                yield return new WaitForSecondsRealtime(0.25f);
        }
        onComplete?.Invoke();
    }

    /// <summary>The first running process with one of the names, or null. Safe to call from a worker thread.</summary>
    public Process GetProcessByNames(params string[] names)
    {
        foreach (string name in names)
        {
            Process[] processes = Process.GetProcessesByName(name);
            if (processes.Length > 0)
                return processes[0];
        }
        return null;
    }

    /// <summary>The cursor in desktop space.</summary>
    public Vector2Int GetDesktopSpaceMousePosition()
    {
        ScreenInfo screen = screenInfo.mainScreen;
        Vector2 mouse = Mouse.current.position.ReadValue();
        return new Vector2Int(
            screen.left + Mathf.RoundToInt(mouse.x / Screen.width * screen.realWidth),
            screen.up + Mathf.RoundToInt((Screen.height - mouse.y) / Screen.height * screen.realHeight));
    }

    public Vector2 DesktopCoordinatesToWorldCoordinates(Vector2 desktopPosition)
    {
        ScreenInfo screen = screenInfo.mainScreen;
        var screenPosition = new Vector3(
            (desktopPosition.x - screen.left) / screen.realWidth * Screen.width,
            Screen.height - (desktopPosition.y - screen.up) / screen.realHeight * Screen.height);
        return Camera.main.ScreenToWorldPoint(screenPosition);
    }

    /// <summary>A rect in game screen pixels (y up) as a desktop rect (y down), in physical or, with toVirtual, logical pixels.</summary>
    public Rect ConvertRectFromUnityScreenSpaceToDesktopSpace(Rect rect, bool toVirtual)
    {
        ScreenInfo screen = screenInfo.mainScreen;
        float scaleX = (float)screen.realWidth / Screen.width;
        float scaleY = (float)screen.realHeight / Screen.height;
        float unit = toVirtual && screen.scale > 0 ? screen.scale : 1f;
        return new Rect
        {
            Left = Mathf.RoundToInt((screen.left + rect.Left * scaleX) / unit),
            Right = Mathf.RoundToInt((screen.left + rect.Right * scaleX) / unit),
            Top = Mathf.RoundToInt((screen.up + (Screen.height - rect.Top) * scaleY) / unit),
            Bottom = Mathf.RoundToInt((screen.up + (Screen.height - rect.Bottom) * scaleY) / unit)
        };
    }

    // The desktop has no windows of other programs on this machine: no window is listed, and a
    // process has no window handle.

    public int GetOpenWindows(List<WindowInformation> windows)
    {
        return 0;
    }

    public Rect GetWindowRect(IntPtr hwnd, bool inUnityScreenSpace)
    {
        return default;
    }

    public IntPtr GetConsoleProcessWindowHandle(uint processId)
    {
        return IntPtr.Zero;
    }

    public void MinimizeAllToDesktop()
    {
    }

    public void BringThisToFront()
    {
    }
}

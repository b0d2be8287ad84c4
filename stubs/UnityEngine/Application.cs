// Stand-in for UnityEngine.Application, Debug, Screen and Cursor: paths from environment variables, the log to the console.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string Folder(string variable, string fallback)
        {
            string path = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(path)) path = fallback;
            Directory.CreateDirectory(path);
            return path;
        }

        static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>The product name from the player settings; UNITY_PRODUCT_NAME sets it here.</summary>
        public static string productName => Environment.GetEnvironmentVariable("UNITY_PRODUCT_NAME") ?? "Game";
        public static string companyName => Environment.GetEnvironmentVariable("UNITY_COMPANY_NAME") ?? "Company";

        /// <summary>UNITY_PERSISTENT_DATA_PATH, else ~/.config/unity3d/company/product, as Unity on Linux.</summary>
        public static string persistentDataPath =>
            Folder("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Home, ".config", "unity3d", companyName, productName));

        /// <summary>UNITY_DATA_PATH, else ~/.local/share/unity3d-game/company/product/Data.</summary>
        public static string dataPath =>
            Folder("UNITY_DATA_PATH", Path.Combine(Home, ".local", "share", "unity3d-game", companyName, productName, "Data"));

        /// <summary>UNITY_STREAMING_ASSETS_PATH, else dataPath/StreamingAssets.</summary>
        public static string streamingAssetsPath =>
            Folder("UNITY_STREAMING_ASSETS_PATH", Path.Combine(dataPath, "StreamingAssets"));

        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the player window has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// A constant in this stub, where Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static event Action<string, string, LogType> logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static void Quit() => EngineHost.Quit();
        public static void Quit(int exitCode) => EngineHost.Quit();

        /// <summary>
        /// Only logs the URL in this stub, unlike Unity, which hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"[Application.OpenURL] {url}");
    }

    public enum RuntimePlatform { WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, string text)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) EngineHost.errors.Add(text);
            string prefix = type == LogType.Log ? "" : type + ": ";
            Console.WriteLine(prefix + text);
            Application.RaiseLog(text, "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message?.ToString()); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        /// <summary>
        /// Only logs a line in this stub, where Unity pauses the editor.
        /// </summary>
        public static void Break() => Log("[Debug.Break]");
        public static bool isDebugBuild => false;
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
    }

    public static class Screen
    {
        static Screen() => EngineHost.onReset += () => SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// A constant 96 in this stub, where Unity reports the screen's actual density.
        /// </summary>
        public static float dpi => 96f;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The new size shows in width and height at once in this stub, unlike Unity, which
            // applies a resolution change only when the current frame has finished.
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }

        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            SetResolution(width, height, mode != FullScreenMode.Windowed);
            fullScreenMode = mode;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        static Cursor() => EngineHost.onReset += () =>
        {
            visible = true;
            lockState = CursorLockMode.None;
        };

        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

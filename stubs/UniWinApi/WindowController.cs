// Stand-in for Kirurobo's UniWinApi window library (WindowController): there is no window on this machine, so values are kept
// and nothing is shown; file drops are raised only by the host or a test through DropFiles.
using UnityEngine;

namespace Kirurobo
{
    public class WindowController : MonoBehaviour
    {
        /// <summary>The native window; it remembers the window size from before the game resized it (zero until set).</summary>
        public UniWinCore uniWin = new UniWinCore();

        public bool enableFileDrop { get; set; }
        public bool isTopmost { get; private set; }
        public bool isTransparent { get; private set; }

        /// <summary>Nothing is rendered here, so only an opaque (not transparent) window has opaque pixels under the cursor.</summary>
        public bool isOnOpaquePixel => !isTransparent;

        public event UniWinApi.FilesDropped OnFilesDropped;

        public void SetTopmost(bool topmost) => isTopmost = topmost;

        public void SetTransparent(bool transparent) => isTransparent = transparent;

        /// <summary>Not library API: the host or a test drops files on the window, as the desktop would.</summary>
        public void DropFiles(params string[] files)
        {
            if (enableFileDrop) OnFilesDropped?.Invoke(files);
        }
    }

    public class UniWinCore
    {
        public Vector2 OriginalWindowSize;
    }

    /// <summary>Shows a field greyed out in the inspector.</summary>
    public class ReadOnlyAttribute : PropertyAttribute { }
}

namespace Kirurobo.UniWinApi
{
    public delegate void FilesDropped(string[] files);
}

namespace UniWinApi
{
    /// <summary>The library's older top-level namespace, which the game imports; nothing in it is used.</summary>
    internal static class NamespaceMarker { }
}

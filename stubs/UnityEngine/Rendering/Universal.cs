// Stand-in for the render-pipeline types the scripts touch (Volume, DebugManager, PixelPerfectCamera): settings kept, nothing rendered.
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
    }

    public sealed class DebugManager
    {
        public static DebugManager instance { get; private set; } = new DebugManager();

        static DebugManager() => EngineHost.onReset += () => instance = new DebugManager();

        public bool enableRuntimeUI { get; set; } = true;
    }
}

namespace UnityEngine.Experimental.Rendering.Universal
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        public enum CropFrame { None, Pillarbox, Letterbox, Windowbox, StretchFill }

        public int assetsPPU { get; set; } = 100;
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;
        public CropFrame cropFrame { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>Named by the scripts' using lines only; a 2D light has nothing to light here.</summary>
    public class Light2D : MonoBehaviour { }
}

// Stand-in for UnityEngine.UI's layout and scaling components: their settings are kept; no layout is computed.
namespace UnityEngine.UI
{
    public class LayoutElement : EventSystems.UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : EventSystems.UIBehaviour
    {
        public float spacing { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : EventSystems.UIBehaviour { }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public static class LayoutRebuilder
    {
        /// <summary>No layout engine runs here: sizes and positions stay as set.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

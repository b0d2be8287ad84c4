// Stand-in for UnityEngine.UI's graphics (Graphic, Image, Text): colour, sprite, text and material kept; nothing drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>As in Unity, a graphic lives on a RectTransform: adding one gives its object a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static Material _defaultMaterial;

        static Graphic() => EngineHost.onReset += () => _defaultMaterial = null;

        Material _material;

        public Color color { get; set; } = Color.white;

        /// <summary>Graphics without their own material share the default UI material, as in Unity.</summary>
        public static Material defaultGraphicMaterial => _defaultMaterial ?? (_defaultMaterial = new Material(Shader.Find("UI/Default")));

        public Material material { get => _material != null ? _material : defaultGraphicMaterial; set => _material = value; }

        /// <summary>No mask modifies it here, so it is the material itself.</summary>
        public Material materialForRendering => material;

        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }
}

// Stand-in for TextMeshPro's text components (TMP_Text, TextMeshPro, TextMeshProUGUI): the text is kept, nothing is rendered.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";

        public string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}

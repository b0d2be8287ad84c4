// Stand-in for TextMeshPro's TMP_InputField: text kept; changing it raises onValueChanged, submitting raises onSubmit.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onSubmit = new SubmitEvent();

        public string text
        {
            get => m_Text;
            set
            {
                string text = value ?? "";
                if (text == m_Text) return;
                m_Text = text;
                onValueChanged.Invoke(m_Text);
            }
        }
    }
}

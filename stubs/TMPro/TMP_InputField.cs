// Stand-in for TextMeshPro's TMP_InputField: text kept; changing it raises onValueChanged (what the scene wires to the window's typing callback).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";

        public OnChangeEvent onValueChanged = new OnChangeEvent();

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

// Stand-in for UnityEngine.UI's controls (Button, Slider, Dropdown): values kept, events raised as Unity raises them; clicks come from onClick.Invoke().
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour { }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        float _value;
        float _minValue;
        float _maxValue = 1f;
        bool _wholeNumbers;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>
        /// Changing the range or whole-number mode re-clamps the value silently in this stub, while
        /// Unity's Slider re-clamps through its notifying path, so a value pushed into range raises
        /// onValueChanged there.
        /// </summary>
        public float minValue { get => _minValue; set { _minValue = value; Set(_value, false); } }
        public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, false); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, false); } }

        /// <summary>Clamped to the range (and rounded for whole numbers); a change raises onValueChanged.</summary>
        public float value { get => _value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, Mathf.Min(_minValue, _maxValue), Mathf.Max(_minValue, _maxValue));
            if (_wholeNumbers) next = Mathf.Round(next);
            if (next == _value) return;
            _value = next;
            if (notify) onValueChanged.Invoke(next);
        }
    }

    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) => this.text = text;

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        int _value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public Text captionText { get; set; }

        /// <summary>Clamped to the options; a change shows the option's text in the caption and raises onValueChanged.</summary>
        public int value { get => _value; set => Set(value, true); }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            // Unity's Dropdown returns early when the raw input equals the old value or there are
            // no options, and clamps only after that check, so an out-of-range input can notify
            // with an unchanged value; this stub compares after clamping and, with no options,
            // sets 0.
            int next = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (next == _value) return;
            _value = next;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(next);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 ? options[_value].text : "";
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options) this.options.Add(new OptionData(option));
            RefreshShownValue();
        }
    }
}

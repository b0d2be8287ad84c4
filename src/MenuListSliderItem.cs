using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Menu entry holding a number between minValue and maxValue: left and right input move it by
/// step and raise onValueChange. The slider shows the value.
/// </summary>
public class MenuListSliderItem : MenuListItemBase
{
    [Header("Settings")]
    [SerializeField] private float _minValue = 0f;
    [SerializeField] private float _maxValue = 1f;
    [SerializeField] private float _step = 0.1f;

    [Header("Components")]
    [SerializeField] private SuperTextMesh _title;
    [SerializeField] private Slider _slider;

    public UnityEvent<float> onValueChange;

    private bool _selected;
    private Color _selectedColor;

    public float value { get; private set; }

    /// <summary>
    /// Selected entries have a yellow title; others are gray.
    /// </summary>
    private void Awake()
    {
        ColorUtility.TryParseHtmlString("#ffc90e", out _selectedColor);
    }

    public override bool selected
    {
        get => _selected;
        set
        {
            _selected = value;

            if (_title != null)
            {
                _title.color = _selected ? _selectedColor : Color.gray;
                _title.Rebuild();
            }
        }
    }

    public override bool canReceiveHorizontalInput => true;

    /// <summary>
    /// Confirming does nothing here; the value changes with left and right.
    /// </summary>
    public override bool canBeActivated => false;

    public override bool canBeActivatedByGamepad => false;

    public override void ActivateEvent()
    {
    }

    public override void SetText(string text)
    {
        _title.text = text;
    }

    /// <summary>
    /// Sets and shows the value, clamped to the range, without raising onValueChange.
    /// </summary>
    public void SetValueWithoutNotify(float newValue)
    {
        value = Mathf.Clamp(newValue, _minValue, _maxValue);
        if (_slider != null)
        {
            _slider.SetValueWithoutNotify(value);
        }
    }

    public override void ReceiveHorizontalInput(int direction)
    {
        float previousValue = value;
        SetValueWithoutNotify(value + direction * _step);
        if (value != previousValue)
        {
            onValueChange.Invoke(value);
        }
    }
}

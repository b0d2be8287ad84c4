/*
 * A menu row that shows one value from a fixed list of strings. Activating it fills a
 * ValueSelectionScreen with the values, the translated title and the containing screen, then opens
 * it. When the screen reports a selection, activation ends, the label updates and onValueChange is
 * raised with the chosen index.
 */
using Zenject;
using UnityEngine;
using UnityEngine.Events;

public class MenuListValueSelectorItem : MenuListItemBase {
    [Header("Settings")] public string[] values;
    public string titleKey;

    [Header("Components")] [SerializeField]
    SuperTextMesh _title;

    [SerializeField] SuperTextMesh _valueTitle;
    [SerializeField] ValueSelectionScreen _valueSelectionScreen;
    [SerializeField] UIScreenGroup _uiScreenGroup;
    [SerializeField] AudioClip _audioOnRebind;

    [Inject] LocalizationService _localizationManager;

    public UnityEvent<int> onValueChange;

    bool _selected;

    public override bool selected {
        get => _selected;
        set {
            _selected = value;

            if (_title != null) {
                _title.color = _selected ? _selectedColor : Color.gray;
                _title.Rebuild();
            }
        }
    }

    Color _selectedColor;

    public override bool canReceiveHorizontalInput { get; }

    public override bool canBeActivated { get; } = true;

    public override bool canBeActivatedByGamepad => false;

    void Awake() {
        ColorUtility.TryParseHtmlString("#ffc90e", out _selectedColor);

        // Registered once here, so it runs for every selection the screen reports.
        _valueSelectionScreen.onSelected.AddListener(index => {
            isActivated = false;
            SetValue(index);
            onValueChange.Invoke(index);
        });
    }

    public void SetValue(int index) {
        // The index must lie within values; an out-of-range index throws IndexOutOfRangeException.
        _valueTitle.text = values[index];
    }

    public override void ActivateEvent() {
        isActivated = true;
        _valueTitle.color = Color.white;
        _valueTitle.Rebuild();

        _valueSelectionScreen.SetData(values, _localizationManager.GetTranslation(titleKey), _uiScreenGroup,
            GetComponentInParent<UIScreen>());
        _uiScreenGroup.Open(_valueSelectionScreen.GetComponent<UIScreen>());
    }

    public override void SetText(string text) {
        _title.text = text;
    }
}

using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Menu entry that raises onActivate when confirmed. Its label is the SuperTextMesh on the same
/// object.
/// </summary>
[RequireComponent(typeof(SuperTextMesh))]
public class MenuListButtonItem : MenuListItemBase
{
    public UnityEvent onActivate;

    private bool _selected;
    private Color _selectedColor;

    /// <summary>
    /// Selected entries use this yellow; others are gray.
    /// </summary>
    private void Awake()
    {
        ColorUtility.TryParseHtmlString("#ffc90e", out _selectedColor);
    }

    private SuperTextMesh label => GetComponent<SuperTextMesh>();

    public string text
    {
        set => SetText(value);
    }

    public override bool selected
    {
        get => _selected;
        set
        {
            _selected = value;
            label.color = _selected ? _selectedColor : Color.gray;
            label.Rebuild();
        }
    }

    public override bool canReceiveHorizontalInput => false;

    public override bool canBeActivated => true;

    public override bool canBeActivatedByGamepad => true;

    public override void ActivateEvent()
    {
        onActivate.Invoke();
    }

    public override void SetText(string text)
    {
        label.text = text;
    }
}

using UnityEngine;

/// <summary>
/// One entry of a MenuList or a UIButtonsMatrix: it shows whether it is selected and does its
/// action when activated.
/// </summary>
public abstract class MenuListItemBase : MonoBehaviour
{
    public abstract bool selected { get; set; }

    /// <summary>
    /// Whether left and right input reach the item while it is selected.
    /// </summary>
    public abstract bool canReceiveHorizontalInput { get; }

    public abstract bool canBeActivated { get; }

    public abstract bool canBeActivatedByGamepad { get; }

    /// <summary>
    /// Set while the item is busy with its activation, such as a rebind waiting for a key. The
    /// menu does not move away from it meanwhile, nor activate it again.
    /// </summary>
    public bool isActivated { get; protected set; }

    public abstract void ActivateEvent();

    public abstract void SetText(string text);

    /// <summary>
    /// -1 for left, 1 for right. Only called when canReceiveHorizontalInput is true.
    /// </summary>
    public virtual void ReceiveHorizontalInput(int direction)
    {
    }
}

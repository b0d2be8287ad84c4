/*
 * Marks a screen visible or hidden and raises its show or hide event; closing through the parent
 * group lets the group restore the previous screen.
 */
using DG.Tweening;
using UnityEngine;

public class UIScreen : MonoBehaviour
{
    public bool isVisible { get; private set; }
    public UIScreenGroup parentGroup;
    public UnityEngine.Events.UnityEvent onShow;
    public UnityEngine.Events.UnityEvent onHide;

    public void Open()
    {
        onShow.Invoke();
        isVisible = true;
    }

    public void Close()
    {
        onHide.Invoke();
        isVisible = false;
    }

    public void RequestParentToCloseThis()
    {
        parentGroup.CloseCurrentScreenAndGoBack();
    }
}

/*
 * Manages a back stack of screens. Opening pushes the current screen and shows the new one, going
 * back pops the previous one, and closing empties the stack. Opening runs in a coroutine that
 * closes the current screen first and waits for the end of the frame.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;   

public class UIScreenGroup : MonoBehaviour
{
    public UnityEngine.Events.UnityEvent onShow;
    public UnityEngine.Events.UnityEvent onHide;
    private Stack<UIScreen> _screensStack = new Stack<UIScreen>();
    public UIScreen currentMenu { get; private set; }

    public void Open(UIScreen menu)
    {
        StartCoroutine(_Open(menu));
    }

    private IEnumerator _Open(UIScreen menu)
    {
        CloseCurrentScreen();
        // The new screen opens only after the frame ends, so the old screen's close has a frame to
        // take effect before anything is shown.
        yield return new WaitForEndOfFrame();

        if (currentMenu != null)
        {
            _screensStack.Push(currentMenu);
        }

        currentMenu = menu;
        currentMenu.parentGroup = this;
        onShow.Invoke();
        menu.Open();
    }

    public void CloseCurrentScreenAndGoBack()
    {
        if (currentMenu != null)
        {
            currentMenu.Close();
            if (_screensStack.Count == 0)
            {
                currentMenu = null;
                onHide.Invoke();
                return;
            }
            currentMenu = _screensStack.Pop();
            onShow.Invoke();
            currentMenu.Open();
        }
    }

    public void CloseCurrentScreen()
    {
        if (currentMenu != null)
        {
            currentMenu.Close();
        }
    }

    public void Close()
    {
        _screensStack.Clear();
        // With the stack already cleared, the go-back step closes the current screen and leaves
        // none current instead of restoring an earlier one.
        CloseCurrentScreenAndGoBack();
        onHide.Invoke();
    }
}

/*
 * Mirrors a real desktop window as a scaled game object that characters can stand on, be hidden
 * behind or be dropped onto. The window controller feeds screen rectangles into
 * UpdatePositionAndSize, which moves and scales the object and repositions the title-bar collider.
 * A window list sorted by zOrder, with front windows at lower indices, lets the hiding checks test
 * only the windows before this one. Characters attached to the window are tracked in a set so they
 * keep their world pose when the window is rescaled. Closing shuts the owning process, if any,
 * then destroys the object and raises onVirtualWindowDestroy.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Diagnostics;

public class DesktopWindow : MonoBehaviour
{
    /// <summary>
    /// Sorts windows by ascending zOrder, so a lower zOrder comes earlier in the list.
    /// </summary>
    public class Sorter : IComparer<DesktopWindow>
    {
        public int Compare(DesktopWindow x, DesktopWindow y)
        {
            return x.zOrder.CompareTo(y.zOrder);
        }
    }

    [SerializeField] private Renderer _baseRenderer;
    public BoxCollider2D windowCollider, windowTrigger, titleCollider;

    public Action<DesktopCharacter> onDesktopCharacterDropped;
    public Action onVirtualWindowDestroy;

    public IntPtr hwnd { get; set; }
    public Process process { get; set; }
    public ExtendedWindowController windowController { get; set; }
    /// <summary>
    /// A window with no Process attached is treated as an Explorer window, so CloseWindowAndProcess
    /// only destroys the virtual object for it.
    /// </summary>
    public bool isExplorerWindow => process is null;
    public ExtendedWindowController.Rect currentRect { get; private set; }
    public List<Renderer> renderers { get; } = new List<Renderer>();
    public int zOrder { get; set; }
    public bool killWindowAndProcessOnApplicationQuit { get; set; }
    public bool keepVirtualWindowAliveEvenAfterRealWindowClosed { get; set; }
    public bool isCloseToTheTopOfTheScreen { get; private set; }
    public bool hasMovedThisFrame { get; private set; }
    public bool acceptsCharacterDrops { get; set; }
    private bool _isClosing;

    private HashSet<DesktopCharacter> _attachedDesktopCharacters = new HashSet<DesktopCharacter>();

    private void OnApplicationQuit()
    {
        if (killWindowAndProcessOnApplicationQuit)
            CloseWindowAndProcess();
    }

    public void CloseWindowAndProcess()
    {
        // The flag makes repeated calls, such as a manual close followed by OnApplicationQuit, do
        // nothing after the first.
        if (_isClosing)
            return;
        _isClosing = true;

        if (!(process is null) && !process.HasExited)
        {
            // The process is asked to close its main window; Close then releases the Process
            // component's resources rather than killing the process.
            process.CloseMainWindow();
            process.Close();
        }

        CloseVirtualWindow();
    }

    public void CloseVirtualWindow()
    {
        if (gameObject != null)
            Destroy(gameObject);
        onVirtualWindowDestroy?.Invoke();
    }

    public void OnDesktopCharacterAttached(DesktopCharacter desktopCharacter)
    {
        _attachedDesktopCharacters.Add(desktopCharacter);
    }

    public void OnDesktopCharacterDettached(DesktopCharacter desktopCharacter)
    {
        _attachedDesktopCharacters.Remove(desktopCharacter);
    }

    public void UpdatePositionAndSize(ExtendedWindowController.Rect rect)
    {
        // All four edges are compared. If none changed, the method returns before any later field
        // is updated, so isCloseToTheTopOfTheScreen keeps its previous value.
        hasMovedThisFrame = currentRect.Left != rect.Left || currentRect.Right != rect.Right || currentRect.Top != rect.Top || currentRect.Bottom != rect.Bottom;

        if (!hasMovedThisFrame)
            return;

        currentRect = rect;

        // The centre is built from the left edge plus half the width and from the bottom edge with
        // Height negated; the same negation is used for the y scale below.
        var pos = new Vector2(rect.Left + (rect.Width * .5f), rect.Bottom + (-rect.Height * 0.5f));
        pos = Camera.main.ScreenToWorldPoint(pos);
        transform.position = pos;

        var mainScreen = windowController.screenInfo.mainScreen;
        var screenSize = new Vector2(mainScreen.realWidth, mainScreen.realHeight);
        var screenRatio = screenSize.y / screenSize.x;
        var screenGameWindowSizeDif = (new Vector2(Screen.width, Screen.height)) / screenSize;

        var oldOrthographicMultiplier = (Camera.main.orthographicSize * 2f) * 100f;

        var relativeSize = new Vector2(rect.Width / (screenSize.x * screenGameWindowSizeDif.x * screenRatio), -rect.Height / (screenSize.y * screenGameWindowSizeDif.y));
        var scale = oldOrthographicMultiplier * relativeSize;

        // For example, with Screen.height 1080 and Top 1050 the gap is 30, which is under 50, so
        // the flag is set.
        isCloseToTheTopOfTheScreen = Mathf.Abs(Screen.height - rect.Top) < 50;

        // SetParent keeps world pose by default, so unparenting first stops the scale change from
        // stretching or moving the attached characters; they are re-parented afterwards.
        foreach (var dc in _attachedDesktopCharacters)
            dc.transform.SetParent(null);

        transform.localScale = new Vector3(scale.x, scale.y, 1);

        foreach (var dc in _attachedDesktopCharacters)
            dc.transform.SetParent(transform);

        // The title bar is 31 pixels tall at scale 1; at a display scale of 1.5 that is 46.5
        // pixels.
        float titleHeightInPixels = 31 * mainScreen.scale;
        float titleScaleCorrecter = (1 / transform.localScale.y) * .01f;
        float scaledTitleHeight = titleHeightInPixels * titleScaleCorrecter;
        // Because localScale.y was just set to scale.y, this works out to 0.005 in local units.
        // The offset below moves the title strip down from there by half its own scaled height.
        var halfHeight = (scale.y * titleScaleCorrecter) * .5f; // Half the size of the window when not scaled, based on its screen size
        float titleColliderOffset = halfHeight - (scaledTitleHeight * .5f);

        titleCollider.transform.localPosition = new Vector3(0, titleColliderOffset);
        titleCollider.transform.localScale = new Vector3(.01f, scaledTitleHeight, 1);
    }

    public void UpdateCollisionWithCharacter(List<DesktopWindow> allWindows, int thisWindowIndex, DesktopCharacter character)
    {
        bool isBeingHidden = false;

        // Only windows earlier in the list, which are in front of this one, can hide the
        // character.
        for (int i = 0; i < thisWindowIndex; i++)
        {
            Collider2D theBestFeetTriggerForCollision = character.feetTrigger != null
                ? character.feetTrigger
                : character.colliders[0];

            if (!allWindows[i].DoesWindowColliderContainWorldSpacePoint(theBestFeetTriggerForCollision.bounds.center))
                continue;

            isBeingHidden = true;
            break;
        }

        // When the character's feet lie inside a front window, collisions between this title bar
        // and every character collider are ignored; otherwise they are restored.
        foreach (var feetCollider in character.colliders)
            Physics2D.IgnoreCollision(titleCollider, feetCollider, isBeingHidden);
    }

    public bool IsPointHiddenByAnotherWindow(List<DesktopWindow> allWindows, int thisWindowIndex, Vector2 point)
    {
        for (int i = 0; i < thisWindowIndex; i++)
        {
            if (!allWindows[i].DoesWindowColliderContainWorldSpacePoint(point))
                continue;

            return true;
        }

        return false;
    }

    public bool DoesWindowColliderContainWorldSpacePoint(Vector2 point)
    {
        // The box is centred on the window position, not on the collider's own offset, and scaled
        // by both the window and collider transforms. For example, size 1 with scales 4 and 1
        // gives a width of 4, so x must lie strictly between pos-2 and pos+2.
        var width = windowCollider.size.x * transform.localScale.x * windowCollider.transform.localScale.x;
        var height = windowCollider.size.y * transform.localScale.y * windowCollider.transform.localScale.y;

        if (point.x > (transform.position.x - (width * .5f)) && point.x < (transform.position.x + (width * .5f)))
        {
            if (point.y > (transform.position.y - (height * .5f)) && point.y < (transform.position.y + (height * .5f)))
            {
                return true;
            }
        }
        return false;
    }

    public bool DoesWindowColliderContainScreenSpacePoint(Vector2 point)
    {
        // Uses the rectangle cached by the last UpdatePositionAndSize. The comparisons are strict,
        // so points on an edge count as outside.
        if (point.x > currentRect.Left && point.x < currentRect.Right)
        {
            if (point.y > currentRect.Bottom && point.y < currentRect.Top)
            {
                return true;
            }
        }
        return false;
    }

    public void ToggleTrigger(bool enabled)
    {
        windowTrigger.enabled = enabled;
    }

    public void AddRenderer(Material material)
    {
        var renderer = Instantiate(_baseRenderer);
        renderer.transform.SetParent(transform);
        renderer.transform.localPosition = Vector3.zero;
        renderer.transform.localScale = new Vector3(.01f, .01f, .01f);
        // Each renderer gets its own copy of the material, so later changes to one window's
        // material don't affect the source or other windows.
        renderer.sharedMaterial = new Material(material);
        renderer.gameObject.SetActive(true);
        renderers.Add(renderer);
    }

    public bool ContainsScreenSpacePoint(Vector2 point)
    {
        // Unlike DoesWindowColliderContainScreenSpacePoint, this asks the controller for the
        // current rectangle on every call.
        var rect = windowController.GetWindowRect(hwnd, true);
        if (point.x > rect.Left && point.x < rect.Right)
        {
            if (point.y > rect.Bottom && point.y < rect.Top)
            {
                return true;
            }
        }
        return false;
    }

    public void InvokeDesktopCharacterDropped(DesktopCharacter desktopCharacter)
    {
        onDesktopCharacterDropped?.Invoke(desktopCharacter);
    }
}

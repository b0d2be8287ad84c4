/*
 * Keeps a row-major grid selection over a list of menu items and moves it in response to Input
 * System callbacks. The directional handlers change one axis of the selected cell. RefreshItems
 * then wraps the cell back into the grid and sets the selected flag on the matching item. The
 * confirm handler activates the selected item. All handlers share the selection state and the same
 * pause rule, and each plays an optional clip through the injected audio manager.
 */
using System.Collections.Generic;
using DG.Tweening;
using Engine.Input;
using Engine.Saving;
using TMPro;
using UnityEngine;
using Zenject;

public class UIButtonsMatrix : MonoBehaviour
{
    [Header("Settings")]
    public bool acceptInputDuringPause = true;
    /// <summary>
    /// Columns in x and rows in y. index1D uses this width to map a cell into _items, so the list
    /// is read row by row.
    /// </summary>
    public Vector2Int gridSize;

    [Header("Components")]
    [SerializeField] private List<MenuListItemBase> _items;

    [SerializeField] private AudioClip _soundOnScroll;
    [SerializeField] private AudioClip _soundOnActivation;
    [Inject] private AudioManager _audioManager;
    private Vector2Int _selectedIndex;

    public int itemsCount => _items.Count;

    /// <summary>
    /// Row-major flattening: with gridSize (3, 2) and cell (1, 1), the index is 1 * 3 + 1 = 4.
    /// </summary>
    public int index1D => _selectedIndex.y * gridSize.x + _selectedIndex.x;

    public Vector2Int index2D
    {
        get => _selectedIndex;
        // Assigning a cell goes through RefreshItems, so the value is wrapped and the item flags
        // are updated at once.
        set
        {
            _selectedIndex = value;
            RefreshItems();
        }
    }

    public UnityEngine.Events.UnityEvent onItemScroll;

    private void Start()
    {
        // Only the flag is set here; _selectedIndex starts at (0, 0), which index1D maps to this
        // same first item.
        _items[0].selected = true;
    }

    /// <summary>
    /// Each axis wraps by a single jump, not a modulo: with width 3, x = 3 and x = 7 both become 0,
    /// and x = -1 becomes 2. Every item's flag is then rewritten so that only the item at index1D
    /// stays selected.
    /// </summary>
    public void RefreshItems()
    {
        //Loop the index
        if(_selectedIndex.x >= gridSize.x)
        {
            _selectedIndex.x = 0;
        }
        else if (_selectedIndex.x < 0)
        {
            _selectedIndex.x = gridSize.x - 1;
        }

        if(_selectedIndex.y >= gridSize.y)
        {
            _selectedIndex.y = 0;
        }
        else if (_selectedIndex.y < 0)
        {
            _selectedIndex.y = gridSize.y - 1;
        }

        //Change the selected item
        for (int i = 0; i < itemsCount; i++)
        {
            _items[i].selected = i == index1D;
        }
    }

    public void HandleDownInput(UnityEngine.InputSystem.InputAction.CallbackContext callbackContext)
    {
        bool inputBlocked = !acceptInputDuringPause && Time.timeScale < 1;

        // Only the started phase counts, so one press moves one row. Vertical movement is also
        // refused while the current item is activated, a check the left and right handlers do not
        // make.
        if (!callbackContext.started || !gameObject.activeInHierarchy || !enabled || inputBlocked || (index1D != -1 && _items[index1D].isActivated))
        {
            return;
        }
        
        // Down moves to the next row; past the last row, RefreshItems wraps to row 0.
        _selectedIndex.y++;
        RefreshItems();

        if (_soundOnScroll != null)
        {
            _audioManager.PlaySoundOneShot(_soundOnScroll, 0.7f);
        }
        // Only vertical moves raise onItemScroll; the horizontal handlers play the sound but
        // invoke no event.
        onItemScroll.Invoke();
    }

    public void HandleUpInput(UnityEngine.InputSystem.InputAction.CallbackContext callbackContext)
    {
        bool inputBlocked = !acceptInputDuringPause && Time.timeScale < 1;
        if (!callbackContext.started || !gameObject.activeInHierarchy || !enabled || inputBlocked || (index1D != -1 && _items[index1D].isActivated))
        {
            return;
        }
        
        // Up from row 0 gives -1, which RefreshItems wraps to the last row.
        _selectedIndex.y--;
        RefreshItems();

        if (_soundOnScroll != null)
        {
            _audioManager.PlaySoundOneShot(_soundOnScroll, 0.7f);
        }
        onItemScroll.Invoke();
    }

    public void HandleLeftInput(UnityEngine.InputSystem.InputAction.CallbackContext callbackContext)
    {
        bool inputBlocked = !acceptInputDuringPause && Time.timeScale < 1;
        if (!callbackContext.started || !gameObject.activeInHierarchy || !enabled || inputBlocked)
        {
            return;
        }
        
        // Left from column 0 gives -1, which RefreshItems wraps to the last column.
        _selectedIndex.x--;
        RefreshItems();

        if (_soundOnScroll != null)
        {
            _audioManager.PlaySoundOneShot(_soundOnScroll, 0.7f);
        }
    }

    public void HandleRightInput(UnityEngine.InputSystem.InputAction.CallbackContext callbackContext)
    {
        bool inputBlocked = !acceptInputDuringPause && Time.timeScale < 1;
        if (!callbackContext.started || !gameObject.activeInHierarchy || !enabled || inputBlocked)
        {
            return;
        }

        // Right past the last column wraps back to column 0.
        _selectedIndex.x++;
        RefreshItems();

        if (_soundOnScroll != null)
        {
            _audioManager.PlaySoundOneShot(_soundOnScroll, 0.7f);
        }
    }

    public void HandleConfirmSelectInput(UnityEngine.InputSystem.InputAction.CallbackContext callbackContext)
    {
        //Disabled while the gameplay is paused unless if specified otherwise
        bool inputBlocked = !acceptInputDuringPause && Time.timeScale < 1;

        // Activation happens on release rather than on press, and only for an item whose
        // canBeActivated flag is set.
        if(!callbackContext.action.WasReleasedThisFrame() || !gameObject.activeInHierarchy || !enabled || index1D == -1 || inputBlocked
            || !_items[index1D].canBeActivated)
        {
            return;
        }
        
        //Don't call the activation event if the gamepad is connected but the item does not allow activation from there
        bool usingGamepad = callbackContext.control.device.description.deviceClass == "Gamepad";
        // The device class string decides whether a gamepad sent the confirm. An item that
        // disallows gamepad activation then ignores it, while other devices still activate it.
        bool gamepadLock = usingGamepad && !_items[index1D].canBeActivatedByGamepad;

        // An item that is already activated is not activated again, so neither the clip nor
        // ActivateEvent repeats.
        if (!_items[index1D].isActivated && !gamepadLock)
        {
            if (_soundOnActivation != null)
            {
                _audioManager.PlaySoundOneShot(_soundOnActivation, 0.7f);
            }
            _items[index1D].ActivateEvent();
        }
        
    }
}

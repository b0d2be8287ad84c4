using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

/// <summary>
/// Vertical menu moved through by up and down input, the list counterpart of UIButtonsMatrix over
/// the same items. Only listed items are shown: adding an item activates its object and removing
/// one deactivates it. listIndex -1 means that nothing is selected.
/// </summary>
public class MenuList : MonoBehaviour
{
    [Header("Settings")]
    public bool acceptInputDuringPause = true;

    [Header("Components")]
    [SerializeField] private List<MenuListItemBase> _items = new List<MenuListItemBase>();

    [SerializeField] private AudioClip _soundOnScroll;
    [SerializeField] private AudioClip _soundOnActivation;
    [Inject] private AudioManager _audioManager;
    private int _listIndex;

    public int itemsCount => _items.Count;

    public int listIndex
    {
        get => _listIndex;
        set
        {
            _listIndex = value;
            RefreshItems();
        }
    }

    private void Start()
    {
        RefreshItems();
    }

    /// <summary>
    /// Inserts the item at index, or at the end for -1 or an index past the end. An item already
    /// listed keeps its place. The selection stays on the item it was on.
    /// </summary>
    public void AddItem(MenuListItemBase item, int index = -1)
    {
        if (!_items.Contains(item))
        {
            int position = index < 0 || index > _items.Count ? _items.Count : index;
            _items.Insert(position, item);
            if (position <= _listIndex)
            {
                _listIndex++;
            }
        }

        item.gameObject.SetActive(true);
        RefreshItems();
    }

    /// <summary>
    /// Also hides an item that is not listed. The selection stays on the item it was on; when that
    /// is the removed one, it moves to the next (to the first, after the last).
    /// </summary>
    public void RemoveItem(MenuListItemBase item)
    {
        int position = _items.IndexOf(item);
        if (position >= 0)
        {
            _items.RemoveAt(position);
            if (position < _listIndex)
            {
                _listIndex--;
            }
        }

        item.selected = false;
        item.gameObject.SetActive(false);
        RefreshItems();
    }

    public void DeselectAll()
    {
        _listIndex = -1;
        RefreshItems();
    }

    public void SetOptionText(int index, string text)
    {
        _items[index].SetText(text);
    }

    /// <summary>
    /// Past the last item the index goes back to the first (or to -1 when the list is empty).
    /// </summary>
    public void RefreshItems()
    {
        if (_listIndex >= _items.Count)
        {
            _listIndex = _items.Count > 0 ? 0 : -1;
        }

        for (int i = 0; i < _items.Count; i++)
        {
            _items[i].selected = i == _listIndex;
        }
    }

    public void HandleDownInput(InputAction.CallbackContext callbackContext)
    {
        if (!CanMoveVertically(callbackContext))
        {
            return;
        }

        // From no selection this selects the first item; from the last it wraps to the first.
        _listIndex++;
        RefreshItems();
        PlayScrollSound();
    }

    public void HandleUpInput(InputAction.CallbackContext callbackContext)
    {
        if (!CanMoveVertically(callbackContext))
        {
            return;
        }

        // From no selection or the first item this goes to the last.
        _listIndex = _listIndex <= 0 ? _items.Count - 1 : _listIndex - 1;
        RefreshItems();
        PlayScrollSound();
    }

    public void HandleLeftInput(InputAction.CallbackContext callbackContext)
    {
        SendHorizontalInput(callbackContext, -1);
    }

    public void HandleRightInput(InputAction.CallbackContext callbackContext)
    {
        SendHorizontalInput(callbackContext, 1);
    }

    public void HandleConfirmSelectInput(InputAction.CallbackContext callbackContext)
    {
        // Acts on release rather than press, so holding confirm activates once.
        if (!callbackContext.action.WasReleasedThisFrame() || !AcceptsInput() || _listIndex == -1
            || !_items[_listIndex].canBeActivated)
        {
            return;
        }

        // An item that does not allow activation from the gamepad is not activated from there.
        bool usingGamepad = callbackContext.control.device.description.deviceClass == "Gamepad";
        bool gamepadLock = usingGamepad && !_items[_listIndex].canBeActivatedByGamepad;

        if (!_items[_listIndex].isActivated && !gamepadLock)
        {
            if (_soundOnActivation != null)
            {
                _audioManager.PlaySoundOneShot(_soundOnActivation, 0.7f);
            }
            _items[_listIndex].ActivateEvent();
        }
    }

    /// <summary>
    /// Disabled while the gameplay is paused (any slowed time counts) unless acceptInputDuringPause
    /// is set.
    /// </summary>
    private bool AcceptsInput()
    {
        bool inputBlocked = !acceptInputDuringPause && Time.timeScale < 1;
        return gameObject.activeInHierarchy && enabled && !inputBlocked;
    }

    /// <summary>
    /// Only the press counts, and not while the selected item is activated.
    /// </summary>
    private bool CanMoveVertically(InputAction.CallbackContext callbackContext)
    {
        return callbackContext.started && AcceptsInput() && _items.Count > 0
            && (_listIndex == -1 || !_items[_listIndex].isActivated);
    }

    private void SendHorizontalInput(InputAction.CallbackContext callbackContext, int direction)
    {
        if (!callbackContext.started || !AcceptsInput() || _listIndex == -1
            || !_items[_listIndex].canReceiveHorizontalInput)
        {
            return;
        }

        _items[_listIndex].ReceiveHorizontalInput(direction);
        PlayScrollSound();
    }

    private void PlayScrollSound()
    {
        if (_soundOnScroll != null)
        {
            _audioManager.PlaySoundOneShot(_soundOnScroll, 0.7f);
        }
    }
}

/*
 * Builds one button per string under a menu list and reports which one is chosen. Each button
 * invokes onSelected with its position, then asks the screen group to open the parent screen.
 * SetData first destroys the buttons from any previous call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class ValueSelectionScreen : MonoBehaviour
{
    [SerializeField] private MenuListButtonItem _buttonPrefab;
    [SerializeField] private SuperTextMesh _titleText;
    [SerializeField] private UIFadeable _uiFadeable;
    [SerializeField] private MenuList _menuList;
    public UnityEvent<int> onSelected;
    private List<MenuListButtonItem> _buttons = new List<MenuListButtonItem>();

    public void SetData(string[] values, string title, UIScreenGroup uiScreenGroup, UIScreen parentScreen)
    {
        Cleanup();
        _titleText.text = title;
        int i = 0;
        foreach(string stringValue in values)
        {
            // A fresh copy per loop pass gives each lambda its own index; if the lambdas captured
            // i itself, every button would report values.Length.
            int index = i;
            var childButton = Instantiate(_buttonPrefab);
            childButton.text = stringValue;
            childButton.onActivate.AddListener(() =>
            {
                onSelected.Invoke(index);
                uiScreenGroup.Open(parentScreen);
            });
            childButton.transform.SetParent(_menuList.transform);
            _menuList.AddItem(childButton, -1);
            _buttons.Add(childButton);
            i++;
        }

        // Selection starts on the first button each time the data is set.
        _menuList.listIndex = 0;
        _menuList.RefreshItems();
    }

    private void Cleanup()
    {
        foreach (var item in _buttons)
        {
            _menuList.RemoveItem(item);
            // The button is detached before Destroy so it leaves the list's hierarchy at once.
            item.transform.SetParent(null);
            Destroy(item.gameObject);
        }
        _menuList.RefreshItems();
        _buttons.Clear();
    }
}

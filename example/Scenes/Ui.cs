using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>The interface pieces the scenes are made of (no art: each is a bare object with its components).</summary>
    public static class Ui
    {
        /// <summary>
        /// Every component type is given to the GameObject constructor, so passing
        /// typeof(RectTransform) makes the object a UI object from the start, with its plain
        /// Transform replaced.
        /// </summary>
        public static GameObject Node(string name, Transform parent, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            // worldPositionStays is false, so the new object's values are taken as local to the
            // parent. A null parent leaves the object at the scene root.
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A panel that fades through its CanvasGroup, hidden at the start.</summary>
        public static UIFadeable Fadeable(string name, Transform parent)
        {
            var go = Node(name, parent, typeof(RectTransform), typeof(CanvasGroup));
            // The alpha is set before UIFadeable is added. Unity runs Awake inside AddComponent on
            // an active object, so the new component already finds the panel hidden.
            go.GetComponent<CanvasGroup>().alpha = 0f;
            return go.AddComponent<UIFadeable>();
        }

        public static SuperTextMesh Text(string name, Transform parent) =>
            Node(name, parent, typeof(RectTransform)).AddComponent<SuperTextMesh>();

        public static TextMeshProUGUI TmpText(string name, Transform parent) =>
            Node(name, parent, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();

        public static Image Image(string name, Transform parent) =>
            Node(name, parent, typeof(RectTransform)).AddComponent<Image>();

        public static Slider Slider(string name, Transform parent) =>
            Node(name, parent, typeof(RectTransform)).AddComponent<Slider>();

        public static MenuListButtonItem Button(string name, Transform parent, string label)
        {
            // The SuperTextMesh is created with the object, so it exists before MenuListButtonItem
            // is added. The label is written to it afterwards.
            var item = Node(name, parent, typeof(RectTransform), typeof(SuperTextMesh)).AddComponent<MenuListButtonItem>();
            item.GetComponent<SuperTextMesh>().text = label;
            return item;
        }

        public static MenuList MenuList(string name, Transform parent, params MenuListItemBase[] items)
        {
            var list = Node(name, parent, typeof(RectTransform)).AddComponent<MenuList>();
            // Items are added in the order given. Passing none gives an empty list.
            foreach (MenuListItemBase item in items) list.AddItem(item);
            return list;
        }
    }
}

// Stand-in for UnityEngine.RectTransform, Canvas and CanvasGroup: anchors, pivot and size kept; rect and anchored position computed from the parent's rect.
namespace UnityEngine
{
    /// <summary>
    /// The local position is the stored truth (as for any Transform); the anchored position is the pivot's offset from the
    /// anchor reference point inside the parent's rect (the parent's origin when the parent has no rect).
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        /// <summary>As from a script in Unity: the anchored position stays, the rectangle moves around it.</summary>
        public Vector2 pivot
        {
            get => _pivot;
            set
            {
                Vector2 anchored = anchoredPosition;
                _pivot = value;
                anchoredPosition = anchored;
            }
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference();
            set
            {
                Vector2 reference = AnchorReference();
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z);
            }
        }

        /// <summary>The rectangle in local space: its size is the anchors' span in the parent plus sizeDelta, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                (Vector2 min, Vector2 max) = AnchorCorners();
                Vector2 size = max - min + _sizeDelta;
                return new Rect(-Vector2.Scale(_pivot, size), size);
            }
        }

        (Vector2 min, Vector2 max) AnchorCorners()
        {
            if (!(parent is RectTransform p)) return (Vector2.zero, Vector2.zero);
            Rect parentRect = p.rect;
            return (parentRect.min + Vector2.Scale(parentRect.size, _anchorMin), parentRect.min + Vector2.Scale(parentRect.size, _anchorMax));
        }

        Vector2 AnchorReference()
        {
            (Vector2 min, Vector2 max) = AnchorCorners();
            return min + Vector2.Scale(max - min, _pivot);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float _alpha = 1f;

        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

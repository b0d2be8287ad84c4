/*
 * Places a UI element over a world-space transform and keeps it inside the screen. Clamp must be
 * called by other code each time it should update; it converts the followed position into canvas
 * units, adds the offset and clamps the anchored position.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIScreenSpaceClamp : MonoBehaviour
{
    public Vector2 anchorOffset;
    private RectTransform _rectTransform;
    private CanvasScaler _canvasScaler;
    public Transform transformToFollow { get; set; }

    void Awake()
    {
        _canvasScaler = GetComponentInParent<CanvasScaler>();
        _rectTransform = GetComponent<RectTransform>();
    }

    public void Clamp()
    {
        if (transformToFollow == null)
        {
            return;
        }

        // The height ratio converts pixels to reference units on both axes: a reference height of
        // 1080 on a 720-pixel screen gives 1.5, so screen point (400, 300) becomes (600, 450).
        float resolutionScaling = _canvasScaler.referenceResolution.y / Screen.height;
        Vector2 pos = (Vector2)Camera.main.WorldToScreenPoint(transformToFollow.position) * resolutionScaling;
        Vector2 clampedPos = Vector2.zero;

        //Apply offset
        pos.y += anchorOffset.y;
        pos.x += anchorOffset.x;
        Vector2 rectTransformSize = _rectTransform.sizeDelta; 

        int whatTheFuckIsThisNumber = 15;
        clampedPos.x = Mathf.Clamp(pos.x, 0f, (Screen.width * resolutionScaling) - rectTransformSize.x);
        // Each upper limit subtracts the element's size so it stays fully on screen, and the
        // vertical limit drops a further 15 units.
        clampedPos.y = Mathf.Clamp(pos.y, 0, (Screen.height * resolutionScaling) - rectTransformSize.y - whatTheFuckIsThisNumber);
        _rectTransform.anchoredPosition = clampedPos;
    }
}

/*
 * Shows an off-screen marker for the core. Each frame it tests four points around the core against
 * the camera frustum. If none of them is inside, it moves the `_graphics` rect to the core's
 * screen point, clamped inside the camera with `_margins`. If any point is inside, the marker is
 * hidden, and disabling this component hides it as well.
 */
using UnityEngine;

public class CoreIcon : MonoBehaviour
{
    [SerializeField]
    private RectTransform _graphics;
    [SerializeField]
    private OutcoreController _coreController;
    [SerializeField]
    private CameraController _camera;
    [SerializeField]
    private Vector2 _margins;
    [SerializeField]
    private Vector2 _coreBounds;

    private Vector3 _graphicsPos;
    private Camera _cam;

    private void Awake()
    {
        _cam = _camera.GetComponent<Camera>();
    }

    private void OnDisable()
    {
        _graphics.gameObject.SetActive(false);
    }

    private void Update()
    {
        Vector3 coreWorldPos = _coreController.transform.position;
        Vector3 coreScreenPoint = _cam.WorldToScreenPoint(coreWorldPos);
        // The checks are nested, so probing stops at the first point found inside the frustum.
        bool isWithinBounds = _camera.IsWorldPositionWithinCameraFrustum(_coreController.transform.position + new Vector3(0, _coreBounds.y, 0));
        if (!isWithinBounds)
        {
            isWithinBounds = _camera.IsWorldPositionWithinCameraFrustum(_coreController.transform.position + new Vector3(0, -_coreBounds.y, 0));
            if (!isWithinBounds)
            {
                isWithinBounds = _camera.IsWorldPositionWithinCameraFrustum(_coreController.transform.position + new Vector3(_coreBounds.x, 0, 0));
                if (!isWithinBounds)
                {
                    isWithinBounds = _camera.IsWorldPositionWithinCameraFrustum(_coreController.transform.position + new Vector3(-_coreBounds.x, 0, 0));
                }
            }
        }
         
        if(!isWithinBounds)
        {
            (bool isOutside, Vector2 clampedPos) = _camera.ClampScreenPosWithinCamera(coreScreenPoint, _margins);

            _graphics.gameObject.SetActive(true);
            _graphicsPos.x = clampedPos.x;
            _graphicsPos.y = clampedPos.y;
            // Keeps the marker's current z, so only x and y come from the clamped screen position.
            _graphicsPos.z = _graphics.transform.position.z;
            _graphics.anchoredPosition = _graphicsPos;
        }
        else
        {
            _graphics.gameObject.SetActive(false);
        }
    }
}

/*
 * Wraps the scene camera and its Cinemachine setup. It adds follow-group members without
 * duplicates, fires impulse shakes, snaps the camera by deactivating its object around a position
 * change, and tests or clamps points against the screen in pixels. It also adds and removes a
 * Perlin noise stage on the live virtual camera, sets the pixel-perfect component and activates
 * one entry of the volumes array.
 */
using UnityEngine;
using Cinemachine;
using System.Collections.Generic;
using System;
using Zenject;

public class CameraController : MonoBehaviour
{
    [SerializeField] CinemachineVirtualCamera _mainShot;
    [SerializeField] CinemachineTargetGroup targetGroup;

    public CinemachineImpulseSource weakShakeSource;
    public CinemachineImpulseSource mediumShakeSource;

    [SerializeField]
    Camera _camera;

    [SerializeField] NoiseSettings _constantShakeNoise;

    [Inject] PlayerInputController _player;

    CinemachineVirtualCamera _constantlyShakingCamera;

    HashSet<Transform> targets = new HashSet<Transform>();

    public CinemachineTargetGroup followTargetGroup { 
        get 
        { 
            return targetGroup;
        }
    }

    private void Awake()
    {
        // When no camera is assigned, the one on this object is used.
        if (_camera == null)
        {
            _camera = GetComponent<Camera>();
        }
    }

    public void ToggleMainShot(bool activateMainShot) {
        _mainShot.enabled = activateMainShot;
    }

    public void AddCameraTarget(Transform target)
    {
        // The set mirrors group membership, so a transform is added only once, with weight 1 and
        // radius 6.
        if(targets.Contains(target))
        {
            return;
        }

        targetGroup.AddMember(target, 1, 6);
        targets.Add(target);
    }

    public void RemoveCameraTarget(Transform target)
    {
        // Removal goes to both the group and the set, even when the transform is absent.
        targetGroup.RemoveMember(target);
        targets.Remove(target);
    }

    public void ShakeScreen()
    {
        mediumShakeSource.GenerateImpulse();
    }

    public void ShakeScreenWeak()
    {
        weakShakeSource.GenerateImpulse();
    }

    public void ForceMoveToPosition(Vector3 position)
    {
        gameObject.SetActive(false);
        transform.position = position;
        gameObject.SetActive(true);
    }

    public void ForceMoveToPlayerPosition() {
        ForceMoveToPosition(_player.transform.position);
    }

    public void ForceMoveToTransform(Transform targetTransform)
    {
        ForceMoveToPosition(targetTransform.position);
    }

    public void ForceMoveToVirtualCameraImmeadietly(CinemachineVirtualCamera virtualCamera)
    {
        ForceMoveToPosition(virtualCamera.transform.position);
    }

    public bool IsWorldPositionWithinCameraFrustum(Vector2 worldPos)
    {
        Vector3 screenSpacePos = _camera.WorldToScreenPoint(worldPos);

        // The bounds are strict, so a point exactly on an edge, such as x equal to 0, counts as
        // outside. Depth is not checked.
        return screenSpacePos.x > 0
            && screenSpacePos.x < _camera.pixelWidth
            && screenSpacePos.y > 0
            && screenSpacePos.y < _camera.pixelHeight;

    }

    public (bool wasClamped, Vector2 newPos) ClampScreenPosWithinCamera(Vector2 screenPos, Vector2 pixelMargins = default)
    {
        // Example: with width 1280 and an x margin of 20, x is clamped to the range 20 to 1260.
        // wasClamped is true when either axis changed.
        Vector2 clampedPos = new Vector2(Mathf.Clamp(screenPos.x, pixelMargins.x, _camera.pixelWidth - pixelMargins.x), Mathf.Clamp(screenPos.y, pixelMargins.y, _camera.pixelHeight - pixelMargins.y));

        return (clampedPos != screenPos, clampedPos);
    }

    public bool IsWorldPositionWithinCameraFrustumNotIncludingTop(Vector2 worldPos)
    {
        Vector3 screenSpacePos = _camera.WorldToScreenPoint(worldPos);

        // Same as the full test but with no upper y limit, so points above the top edge still
        // count as inside.
        return screenSpacePos.x > 0
            && screenSpacePos.x < _camera.pixelWidth
            && screenSpacePos.y > 0;

    }

    public Vector2 ClampWorldPosToCameraFrustom(Vector2 worldPos, Vector2 margins)
    {
        Vector3 screenSpacePos = _camera.WorldToScreenPoint(worldPos);
        // Margins are given in world units and multiplied by 64 pixels, the same factor
        // SetZoomLevel uses at zoom 1. For example, margins of (1, 0.5) become 64 and 32 pixel
        // margins.
        Vector2 margins2x = new Vector2(margins.x * 64, margins.y * 64);
        screenSpacePos.x = Mathf.Clamp(screenSpacePos.x, 0 + margins2x.x, _camera.pixelWidth - margins2x.x);
        screenSpacePos.y = Mathf.Clamp(screenSpacePos.y, 0 + margins2x.y, _camera.pixelHeight - margins2x.y);

        // The z from WorldToScreenPoint is kept, so the point converts back at its original depth.
        // Only x and y are returned.
        return _camera.ScreenToWorldPoint(screenSpacePos);
    }

    public void ToggleConstantShaking(bool enable)
    {
        // Any earlier noise is removed first, so enabling twice does not stack, and the previously
        // shaken camera is cleaned up.
        StopConstantShake();

        if (enable)
        {
            // The brain's active camera is cast to CinemachineVirtualCamera, and the cast throws
            // if it is any other kind.
            _constantlyShakingCamera = (CinemachineVirtualCamera)GetComponent<CinemachineBrain>().ActiveVirtualCamera;
            _constantlyShakingCamera.AddCinemachineComponent<CinemachineBasicMultiChannelPerlin>().m_NoiseProfile = _constantShakeNoise;
        }
    }

    void StopConstantShake()
    {
        if (_constantlyShakingCamera != null)
        {
            _constantlyShakingCamera.DestroyCinemachineComponent<CinemachineBasicMultiChannelPerlin>();
            _constantlyShakingCamera = null;
        }
    }

    public void TogglePixelPerfect(bool enablePixelPerfect)
    {
        GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().enabled = enablePixelPerfect;
    }

    public void SetZoomLevel(int zoomLevel = 1)
    {
        // Example: zoom 2 gives 128 assets pixels per unit, so each world unit covers twice as
        // many screen pixels and half as much of the world is visible.
        GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().assetsPPU = 64 * zoomLevel;
    }

    public GameObject[] volumes;

    public void SetActiveVolume(int index)
    {
        for(int i = 0; i < volumes.Length; i++)
        {
            // Only the entry at index is active. An index outside the array deactivates all of
            // them.
            volumes[i].SetActive(i == index);
        }
    }

}

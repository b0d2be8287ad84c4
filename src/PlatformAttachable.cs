/*
 * Parents a transform to the platform it lands on so it rides along, and unparents it when it
 * leaves or when the platform is destroyed. The first attach after being airborne fires the
 * single-use landing callbacks and onLand. Each attach subscribes DeattachPlatform to the
 * platform's onDestroy. Switching platforms or detaching removes that subscription and notifies
 * the old platform.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

public class PlatformAttachable : MonoBehaviour
{
    public Transform transformToAttach;
    public Transform spriteRotationObject;
    public bool autoFixScaling = true;
    public bool resetRotationOnAttach = true;

    public UnityEvent<Platform> onPlatformChange;
    public UnityEvent onLand;

    public Platform parentPlatform { get; private set; }
    public bool isOnGround { get; private set; }
    
    private List<System.Action<Platform>> _onLandOneTimeCallbacks = new List<System.Action<Platform>>();
    
    private void LateUpdate()
    {
        if(autoFixScaling && transformToAttach.lossyScale != Vector3.one && parentPlatform != null)
        {
            FixScaling();
        }
    }

    /// <summary>
    /// SetParent keeps the world scale by default. Setting localScale to one while unparented and
    /// then reparenting therefore leaves a compensating local scale: under a parent scaled 2 it
    /// becomes 0.5, and lossyScale returns to one.
    /// </summary>
    private void FixScaling()
    {
        Transform originalParent = transformToAttach.parent;
        transformToAttach.SetParent(null);
        transformToAttach.localScale = Vector3.one;
        transformToAttach.SetParent(originalParent);
    }

    public void AttachToPlatform(Platform platform)
    {
        if (platform.isActiveAndEnabled == false)
            return;

        if (parentPlatform != null && parentPlatform != platform)
        {
            parentPlatform.onDestroy.RemoveListener(DeattachPlatform);
            parentPlatform.NotifyPlayerDeattached();
        }

        parentPlatform = platform;
        transformToAttach.SetParent(parentPlatform.transform);
        // This runs after SetParent so that the zeroed angles are relative to the new platform.
        if(resetRotationOnAttach)
            transformToAttach.localEulerAngles = Vector3.zero;

        if(isOnGround == false)
        {
            isOnGround = true;
            // Each callback runs once, receives the platform landed on, and the list is cleared
            // before onLand fires.
            foreach (System.Action<Platform> callback in _onLandOneTimeCallbacks)
            {
                callback(platform);
            }
            _onLandOneTimeCallbacks.Clear();
            onLand.Invoke();
        }
        if(resetRotationOnAttach)
            spriteRotationObject.localEulerAngles = Vector3.zero;

        platform.onDestroy.AddListener(DeattachPlatform);
        
        platform.NotifyPlayerAttached();
        onPlatformChange.Invoke(platform);
    }

    public void DeattachPlatform()
    {
        if(parentPlatform != null)
        {
            parentPlatform.onDestroy.RemoveListener(DeattachPlatform);
            transformToAttach.SetParent(null);
            parentPlatform.NotifyPlayerDeattached();
            parentPlatform = null;
            isOnGround = false;

            onPlatformChange.Invoke(null);
        }
    }

    public void AddOnLandCallbackSingleUse(System.Action<Platform> callback)
    {
        _onLandOneTimeCallbacks.Add(callback);
    }
}

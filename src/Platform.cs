/*
 * Lets a platform announce when a player attaches or detaches and when it is destroyed, so
 * attached objects such as PlatformAttachable can let go.
 */
using UnityEngine;
using UnityEngine.Events;

public class Platform : MonoBehaviour
{
    public bool allowSnapping = true;
    
    public UnityEvent onPlayerAttached;
    public UnityEvent onPlayerDeattached;
    public UnityEvent onDestroy;

    private bool _isApplicationQuitting;

    public void NotifyPlayerAttached()
    {
        onPlayerAttached.Invoke();
    }

    public void NotifyPlayerDeattached()
    {
        onPlayerDeattached.Invoke();
    }

    /// <summary>
    /// OnApplicationQuit runs before objects are torn down on quit, so onDestroy listeners are
    /// skipped during quitting.
    /// </summary>
    private void OnDestroy()
    {
        if(_isApplicationQuitting == false)
        {
            onDestroy.Invoke();
        }
    }

    private void OnApplicationQuit()
    {
        _isApplicationQuitting = true;
    }
}

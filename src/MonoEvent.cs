/*
 * Invokes a UnityEvent on request; when breakpoint is set it first logs an error and pauses the
 * editor.
 */
using UnityEngine;
using UnityEngine.Events;

public class MonoEvent : MonoBehaviour
{
    public bool breakpoint;
    public UnityEvent eventToInvoke;

    public void InvokeEvent()
    {
        if (breakpoint)
        {
            Debug.LogError("BREAK POINT TRIGGERED", this);
            Debug.Break();
        }
        eventToInvoke.Invoke();
    }
}

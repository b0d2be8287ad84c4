using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Events known by name ("ToggleMetaMenu", "stageInitialized", a dialogue's WaitForEvent name...):
/// any object can listen for one or raise it without a reference to the other side.
/// </summary>
public class EventMessenger : MonoBehaviour
{
    private readonly Dictionary<string, List<(Action callback, bool once)>> _listeners =
        new Dictionary<string, List<(Action callback, bool once)>>();

    /// <summary>
    /// A listener added with once is removed the first time the event is raised.
    /// </summary>
    public void RegisterEvent(string eventName, Action callback, bool once = false)
    {
        if (!_listeners.TryGetValue(eventName, out var listeners))
        {
            listeners = new List<(Action callback, bool once)>();
            _listeners.Add(eventName, listeners);
        }
        listeners.Add((callback, once));
    }

    /// <summary>
    /// Calls the listeners in the order they registered. An event nobody listens for does nothing.
    /// </summary>
    public void InvokeEvent(string eventName)
    {
        if (!_listeners.TryGetValue(eventName, out var listeners))
        {
            return;
        }

        // The one-time listeners are dropped before any call, so one that registers again from its
        // callback stays for the next time, and listeners added during the calls wait for it too.
        var toCall = listeners.ToArray();
        listeners.RemoveAll(listener => listener.once);
        foreach (var listener in toCall)
        {
            listener.callback();
        }
    }
}

/*
 * Forwards each logger-interface message to Unity's console at the matching severity: plain log,
 * error or warning.
 */
using System;
using ProcessCommunication;

public class UnityLogger : ILogger
{
    public void Log(String message)
    {
        UnityEngine.Debug.Log(message);
    }

    public void LogError(string message)
    {
        UnityEngine.Debug.LogError(message);
    }

    public void LogWarning(String message)
    {
        UnityEngine.Debug.LogWarning(message);
    }
}

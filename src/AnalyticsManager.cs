using UnityEngine;

/// <summary>
/// Reports play milestones, such as stage entries and clicks on the demo end screen. There is no
/// analytics service here, so an event is only written to the log.
/// </summary>
public class AnalyticsManager : MonoBehaviour
{
    public void ReportEvent(string eventName)
    {
        Debug.Log("Analytics event: " + eventName);
    }
}

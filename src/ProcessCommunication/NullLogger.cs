/*
 * An ILogger with empty methods; ProcessCommunicationManager uses it when given no logger, so its
 * log calls need no null checks.
 */
namespace ProcessCommunication
{
    /// <summary>
    /// Discards every report.
    /// </summary>
    public class NullLogger : ILogger
    {
        public void Log(string message)
        {
        }

        public void LogWarning(string message)
        {
        }

        public void LogError(string message)
        {
        }
    }
}

namespace ProcessCommunication
{
    /// <summary>
    /// Receives what a ProcessCommunicationManager reports about its channel.
    /// </summary>
    public interface ILogger
    {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}

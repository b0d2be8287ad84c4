namespace SharedOutcoreLibraries
{
    /// <summary>
    /// Asks the Windows utility which of these locations the Explorer window in front shows;
    /// answered with its index in locations, or -1 when none does.
    /// </summary>
    public class WaitForExplorerWindowToBeInFrontMessage
    {
        public WindowLocation[] locations;

        public class WindowLocation
        {
            public string locationName;
            public string locationURL;
        }
    }
}

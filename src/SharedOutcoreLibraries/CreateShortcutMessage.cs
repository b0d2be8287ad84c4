namespace SharedOutcoreLibraries
{
    /// <summary>
    /// Asks the Windows utility to create the shortcut location/fileName.lnk to target; answered
    /// with whether it was written.
    /// </summary>
    public class CreateShortcutMessage
    {
        public string location;
        public string fileName;
        public string target;
    }
}

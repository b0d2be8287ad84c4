namespace SharedOutcoreLibraries
{
    /// <summary>
    /// Asks the Windows utility to open an Explorer window on a location at a desktop rectangle
    /// (physical pixels); answered with the window handle as text.
    /// </summary>
    public class CreateWindowByLocationNameMessage
    {
        public bool waitToExit;
        public bool bringToFrontUponCreation;
        public string location;
        public string locationName;
        public int x;
        public int y;
        public int width;
        public int height;

        public CreateWindowByLocationNameMessage(bool waitToExit)
        {
            this.waitToExit = waitToExit;
        }
    }
}

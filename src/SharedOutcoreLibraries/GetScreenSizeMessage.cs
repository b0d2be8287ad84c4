namespace SharedOutcoreLibraries
{
    /// <summary>
    /// Asks the Windows utility for the main screen; answered with a ResponseData.
    /// </summary>
    public class GetScreenSizeMessage
    {
        public enum TaskbarOrientation
        {
            TOP,
            BOTTOM,
            LEFT,
            RIGHT
        }

        public class ResponseData
        {
            public ScreenInfo mainScreen;
        }
    }
}

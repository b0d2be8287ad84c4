namespace SharedOutcoreLibraries
{
    /// <summary>
    /// One screen. Real sizes and the bounds are physical pixels; virtual sizes and the taskbar
    /// size are logical pixels, that is physical divided by scale.
    /// </summary>
    public class ScreenInfo
    {
        public int realWidth;
        public int realHeight;
        public int virtualWidth;
        public int virtualHeight;
        public float scale;
        public int taskbarSize;
        public GetScreenSizeMessage.TaskbarOrientation taskbarOrientation;
        public int left;
        public int right;
        public int up;
        public int bottom;
    }
}

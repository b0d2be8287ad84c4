namespace SharedOutcoreLibraries
{
    /// <summary>
    /// Requests the game sends to the Windows utility.
    /// </summary>
    public enum MessageType
    {
        GetScreenSize = 1,
        CreateWindowByLocationName = 2,
        GetDesktopIcons = 3,
        WaitForExplorerWindowToBeInFront = 4,
        GetExplorerWindowHWND = 5,
        GetHotColdGameData = 6,
        CreateShortcut = 7,
        CreateDesktopScreenshot = 8
    }
}

namespace SharedOutcoreLibraries
{
    /// <summary>
    /// The Explorer window in front: its folder, that folder's icons, and whether the folder lies
    /// on the hierarchy the game asked about (status none and handle 0 when no Explorer window is
    /// in front).
    /// </summary>
    public class HotAndColdGameData
    {
        public string currentFolderURL;
        public FolderItem[] currentFolderIcons;
        public FolderStatus folderStatus;
        public int hwnd;

        public enum FolderStatus
        {
            right,
            wrong,
            none
        }
    }
}

namespace SharedOutcoreLibraries
{
    /// <summary>
    /// An icon shown in a folder or on the desktop.
    /// </summary>
    public struct FolderItem
    {
        public string name;
        public ItemRect rect;
    }
}

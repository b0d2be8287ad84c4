using System;
using System.IO;

public static class KnownFolders
{
    /// <summary>
    /// The folder's usual place in the user's home folder, for example Downloads in
    /// C:\Users\name\Downloads or /home/name/Downloads. The folder may not exist.
    /// </summary>
    public static string GetPath(KnownFolder knownFolder)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        switch (knownFolder)
        {
            case KnownFolder.Contacts:
                return Path.Combine(home, "Contacts");
            case KnownFolder.Downloads:
                return Path.Combine(home, "Downloads");
            case KnownFolder.Favorites:
                return Path.Combine(home, "Favorites");
            case KnownFolder.Links:
                return Path.Combine(home, "Links");
            case KnownFolder.SavedGames:
                return Path.Combine(home, "Saved Games");
            case KnownFolder.SavedSearches:
                return Path.Combine(home, "Searches");
            default:
                throw new ArgumentOutOfRangeException(nameof(knownFolder), knownFolder, null);
        }
    }
}

/// <summary>
/// Folders of the user's profile that System.Environment.SpecialFolder has no entry for.
/// LumiFileManager.LumiFile.specialFolder stores a member by number, so the order must not change.
/// </summary>
public enum KnownFolder
{
    Contacts,
    Downloads,
    Favorites,
    Links,
    SavedGames,
    SavedSearches
}

// Stands in for the Steam client program and the player's Steam account (no such type in the package): test-only, internal.
namespace Steamworks
{
    /// <summary>
    /// TEST-ONLY. Internal to the stand-ins and visible to the Tests assembly alone, so that the
    /// game and the start program can never initialise Steam or own a DLC.
    /// </summary>
    internal static class SteamTestHooks
    {
        /// <summary>While true, SteamClient.Init succeeds.</summary>
        internal static void SetClientRunning(bool isRunning)
        {
            SteamClient._isClientRunning = isRunning;
        }

        internal static void SetDlcInstalled(uint appId, bool isInstalled)
        {
            if (isInstalled)
            {
                SteamApps._installedDlcs.Add(appId);
            }
            else
            {
                SteamApps._installedDlcs.Remove(appId);
            }
        }

        internal static void AddAchievement(string identifier, string displayName, bool isAchieved = false)
        {
            SteamUserStats._achievements[identifier] = new SteamUserStats.StoredAchievement { DisplayName = displayName, IsAchieved = isAchieved };
        }

        /// <summary>Back to no client running, no DLC and no achievements.</summary>
        internal static void Reset()
        {
            SteamClient.Shutdown();
            SteamClient._isClientRunning = false;
            SteamApps._installedDlcs.Clear();
            SteamUserStats._achievements.Clear();
        }
    }
}

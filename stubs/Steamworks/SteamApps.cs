// Stands in for Facepunch.Steamworks' SteamApps: ownership of DLC, of which there is none here.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamApps
    {
        // Filled only through SteamTestHooks.SetDlcInstalled.
        internal static readonly HashSet<uint> _installedDlcs = new HashSet<uint>();

        /// <summary>
        /// False while the client is not initialised, and for every DLC a test has not marked as
        /// installed.
        /// </summary>
        public static bool IsDlcInstalled(AppId appid)
        {
            return SteamClient.IsValid && _installedDlcs.Contains(appid.Value);
        }
    }
}

// Stands in for Facepunch.Steamworks' SteamUserStats: the app's achievements and stats as Steam keeps them.
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamUserStats
    {
        internal class StoredAchievement
        {
            public string DisplayName;
            public bool IsAchieved;
        }

        // Empty unless a test adds achievements through SteamTestHooks.AddAchievement.
        internal static readonly Dictionary<string, StoredAchievement> _achievements = new Dictionary<string, StoredAchievement>();

        /// <summary>Throws while the client is not initialised.</summary>
        public static IEnumerable<Achievement> Achievements
        {
            get
            {
                ThrowIfNotInitialised();
                return _achievements.Keys.Select(identifier => new Achievement(identifier)).ToList();
            }
        }

        /// <summary>Clears the achieved flags when includeAchievements is set (there are no other stats here).</summary>
        public static bool ResetAll(bool includeAchievements)
        {
            ThrowIfNotInitialised();
            if (includeAchievements)
            {
                foreach (var stored in _achievements.Values)
                {
                    stored.IsAchieved = false;
                }
            }
            return true;
        }

        public static bool StoreStats()
        {
            ThrowIfNotInitialised();
            return true;
        }

        public static bool RequestCurrentStats()
        {
            ThrowIfNotInitialised();
            return true;
        }

        private static void ThrowIfNotInitialised()
        {
            if (!SteamClient.IsValid)
            {
                throw new InvalidOperationException("SteamUserStats was used before SteamClient.Init succeeded.");
            }
        }
    }
}

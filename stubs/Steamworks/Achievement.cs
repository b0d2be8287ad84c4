// Stands in for Facepunch.Steamworks' Steamworks.Data.Achievement: one achievement, looked up by its identifier.
namespace Steamworks.Data
{
    public struct Achievement
    {
        public Achievement(string name)
        {
            Identifier = name;
        }

        public string Identifier { get; }

        /// <summary>The display name, or the identifier when no achievement has that identifier.</summary>
        public string Name
        {
            get
            {
                return SteamUserStats._achievements.TryGetValue(Identifier, out var stored) ? stored.DisplayName : Identifier;
            }
        }

        /// <summary>Whether the achievement has been achieved.</summary>
        public bool State
        {
            get
            {
                return SteamUserStats._achievements.TryGetValue(Identifier, out var stored) && stored.IsAchieved;
            }
        }

        /// <summary>
        /// Marks the achievement achieved. False while the client is not initialised or when no
        /// achievement has this identifier.
        /// </summary>
        public bool Trigger()
        {
            if (!SteamClient.IsValid || !SteamUserStats._achievements.TryGetValue(Identifier, out var stored))
            {
                return false;
            }

            stored.IsAchieved = true;
            return true;
        }
    }
}

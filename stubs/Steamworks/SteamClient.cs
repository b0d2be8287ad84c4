// Stands in for Facepunch.Steamworks' SteamClient: the connection to the Steam client, which is never running here.
using System;

namespace Steamworks
{
    /// <summary>
    /// Init fails as it does when the Steam client is not running, unless a test has called
    /// SteamTestHooks.SetClientRunning(true) first.
    /// </summary>
    public static class SteamClient
    {
        internal static bool _isClientRunning;

        internal static bool IsValid { get; private set; }

        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            if (!_isClientRunning)
            {
                throw new Exception("Steam could not be initialised: the Steam client is not running.");
            }

            IsValid = true;
        }

        public static void Shutdown()
        {
            IsValid = false;
        }
    }
}

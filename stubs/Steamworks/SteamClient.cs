// Stand-in for the Steamworks API (Facepunch.Steamworks SteamClient): the player's side of Steam.
// No Steam client runs on this machine, so Init always fails the way it does when Steam is
// closed, and IsValid stays false.
using System;

namespace Steamworks
{
    /// <summary>The Steam client the game talks to; here it is never running.</summary>
    public static class SteamClient
    {
        /// <summary>The message Init fails with, as when Steam is closed.</summary>
        public const string NotRunningMessage = "Steam is not running (Steamworks stand-in: there is no Steam client on this machine)";

        /// <summary>Always false: Init never succeeds.</summary>
        public static bool IsValid => false;

        /// <summary>The signed-in account; no one is signed in, so this is the empty id.</summary>
        public static SteamId SteamId => default;

        /// <summary>The signed-in account's name; empty, as no one is signed in.</summary>
        public static string Name => "";

        /// <summary>Always throws: Steam is not running.</summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            throw new Exception(NotRunningMessage);
        }

        /// <summary>
        /// Delivers the answers to auth sessions begun through SteamUser, each of them a refusal.
        /// </summary>
        public static void RunCallbacks() => SteamUser.DeliverResponses();

        /// <summary>Nothing to shut down.</summary>
        public static void Shutdown()
        {
        }
    }
}

// Stand-in for the Steamworks API (Facepunch.Steamworks SteamServer): the dedicated server's
// Steam game server, which checks the tickets joining players send. There is no Steam here, so
// Init always throws (the caller then reports Steam as unavailable with this message) and IsValid
// and LoggedOn stay false. Should an auth session be begun anyway, it ends refused
// (NoLicenseOrExpired, the answer for an account that does not own the game) at the next
// RunCallbacks; no ticket is ever accepted.
using System;

namespace Steamworks
{
    /// <summary>The Steam game server; here it never starts.</summary>
    public static class SteamServer
    {
        /// <summary>The message Init fails with.</summary>
        public const string UnavailableMessage = "no Steam on this machine; this is the Steamworks stand-in";

        private static readonly RefusedSessions Pending = new RefusedSessions();

        /// <summary>Raised from RunCallbacks with the answer to each auth session: never OK.</summary>
        public static event Action<SteamId, SteamId, AuthResponse> OnValidateAuthTicketResponse;

        /// <summary>Never raised: the stand-in never logs on.</summary>
        public static event Action OnSteamServersConnected
        {
            add { }
            remove { }
        }

        /// <summary>Never raised: the stand-in never starts, so it never tries to log on.</summary>
        public static event Action<Result, bool> OnSteamServerConnectFailure
        {
            add { }
            remove { }
        }

        /// <summary>Always false: Init never succeeds.</summary>
        public static bool IsValid => false;

        /// <summary>Always false: the stand-in never logs on.</summary>
        public static bool LoggedOn => false;

        /// <summary>The name shown in the server browser; kept, shown nowhere.</summary>
        public static string ServerName { get; set; } = "";

        /// <summary>The player limit shown in the server browser; kept, shown nowhere.</summary>
        public static int MaxPlayers { get; set; }

        /// <summary>Always throws: there is no Steam to start a game server with.</summary>
        public static void Init(uint appid, SteamServerInit init, bool asyncCallbacks = true)
        {
            throw new Exception(UnavailableMessage);
        }

        /// <summary>Does nothing: there is no Steam to log on to.</summary>
        public static void LogOnAnonymous()
        {
        }

        /// <summary>Delivers the answers to auth sessions begun so far, each of them a refusal.</summary>
        public static void RunCallbacks() => Pending.Deliver(OnValidateAuthTicketResponse);

        /// <summary>
        /// Takes a ticket for checking; the answer, always a refusal, comes with the next
        /// RunCallbacks. An empty ticket is refused at once.
        /// </summary>
        public static bool BeginAuthSession(byte[] data, SteamId steamid) => Pending.Begin(data, steamid);

        /// <summary>Forgets a session whose answer has not been delivered yet.</summary>
        public static void EndSession(SteamId steamid) => Pending.End(steamid);

        /// <summary>Nothing to shut down; sessions not yet answered are dropped.</summary>
        public static void Shutdown() => Pending.Clear();
    }
}

// Stand-in for the Steamworks API (Facepunch.Steamworks SteamUser): tickets for the signed-in
// player and the checking of other players' tickets. With no Steam there is no ticket to hand
// out, and every auth session begun here ends refused (NoLicenseOrExpired, the answer for an
// account that does not own the game), delivered by SteamClient.RunCallbacks.
using System;

namespace Steamworks
{
    /// <summary>The signed-in player's tickets and the check of other players' tickets.</summary>
    public static class SteamUser
    {
        private static readonly RefusedSessions Pending = new RefusedSessions();

        /// <summary>Raised from SteamClient.RunCallbacks with the answer to each auth session.</summary>
        public static event Action<SteamId, SteamId, AuthResponse> OnValidateAuthTicketResponse;

        /// <summary>No one is signed in, so there is no ticket: always null.</summary>
        public static AuthTicket GetAuthSessionTicket() => null;

        /// <summary>
        /// Takes a ticket for checking; the answer, always a refusal, comes with the next
        /// SteamClient.RunCallbacks. An empty ticket is refused at once.
        /// </summary>
        public static BeginAuthResult BeginAuthSession(byte[] ticketData, SteamId steamid)
            => Pending.Begin(ticketData, steamid) ? BeginAuthResult.OK : BeginAuthResult.InvalidTicket;

        /// <summary>Forgets a session whose answer has not been delivered yet.</summary>
        public static void EndAuthSession(SteamId steamid) => Pending.End(steamid);

        internal static void DeliverResponses() => Pending.Deliver(OnValidateAuthTicketResponse);
    }
}

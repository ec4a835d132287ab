// Stand-in for the Steamworks API (Facepunch.Steamworks SteamUser): tickets for the signed-in
// player and the checking of other players' tickets. With no Steam there is no ticket to hand
// out, and every auth session begun here ends refused (NoLicenseOrExpired, the answer for an
// account that does not own the game), delivered by SteamClient.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>The signed-in player's tickets and the check of other players' tickets.</summary>
    public static class SteamUser
    {
        private static readonly Queue<SteamId> Pending = new Queue<SteamId>();

        /// <summary>Raised from SteamClient.RunCallbacks with the answer to each auth session.</summary>
        public static event Action<SteamId, SteamId, AuthResponse> OnValidateAuthTicketResponse;

        /// <summary>No one is signed in, so there is no ticket: always null.</summary>
        public static AuthTicket GetAuthSessionTicket() => null;

        /// <summary>
        /// Takes a ticket for checking; the answer, always a refusal, comes with the next
        /// SteamClient.RunCallbacks. An empty ticket is refused at once.
        /// </summary>
        public static BeginAuthResult BeginAuthSession(byte[] ticketData, SteamId steamid)
        {
            if (ticketData == null || ticketData.Length == 0) return BeginAuthResult.InvalidTicket;
            Pending.Enqueue(steamid);
            return BeginAuthResult.OK;
        }

        /// <summary>Forgets a session whose answer has not been delivered yet.</summary>
        public static void EndAuthSession(SteamId steamid)
        {
            var keep = Pending.ToArray();
            Pending.Clear();
            foreach (var id in keep)
            {
                if (id.Value != steamid.Value) Pending.Enqueue(id);
            }
        }

        internal static void DeliverResponses()
        {
            while (Pending.Count > 0)
            {
                var id = Pending.Dequeue();
                OnValidateAuthTicketResponse?.Invoke(id, id, AuthResponse.NoLicenseOrExpired);
            }
        }
    }
}

// Stand-in for the Steamworks API: the auth sessions begun on the client or the game-server
// side. Each ends refused (NoLicenseOrExpired, the answer for an account that does not own the
// game) when callbacks run, unless it is ended first.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>Auth sessions waiting for their (always refusing) answer.</summary>
    internal sealed class RefusedSessions
    {
        private readonly List<SteamId> _pending = new List<SteamId>();

        /// <summary>Starts a session; false for an empty ticket.</summary>
        public bool Begin(byte[] ticket, SteamId steamId)
        {
            if (ticket == null || ticket.Length == 0) return false;
            _pending.Add(steamId);
            return true;
        }

        /// <summary>Drops a session that has not been answered.</summary>
        public void End(SteamId steamId) => _pending.RemoveAll(id => id.Value == steamId.Value);

        public void Clear() => _pending.Clear();

        /// <summary>Answers every waiting session: refused.</summary>
        public void Deliver(Action<SteamId, SteamId, AuthResponse> handler)
        {
            var answered = _pending.ToArray();
            _pending.Clear();
            foreach (var id in answered)
            {
                handler?.Invoke(id, id, AuthResponse.NoLicenseOrExpired);
            }
        }
    }
}

// Stand-in for the Steamworks API (Facepunch.Steamworks AuthTicket): a ticket proving the
// signed-in player's identity. With no Steam, SteamUser.GetAuthSessionTicket hands none out, so
// nothing outside this assembly makes one.
namespace Steamworks
{
    /// <summary>A ticket for the signed-in player, sent to the server they join.</summary>
    public sealed class AuthTicket
    {
        internal AuthTicket(byte[] data)
        {
            Data = data;
        }

        /// <summary>The ticket's bytes.</summary>
        public byte[] Data { get; private set; }

        /// <summary>Withdraws the ticket; it is forgotten.</summary>
        public void Cancel()
        {
            Data = null;
        }
    }
}

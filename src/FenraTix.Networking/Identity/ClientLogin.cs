namespace FenraTix.Networking.Identity
{
    /// <summary>
    /// What the client asks for when it joins: who it stands in front of, the name it shows,
    /// the game password if it knows one, and the Steam ticket that proves who it is.
    /// </summary>
    public sealed class ClientLogin
    {
        public ClientLogin(PlayerIdentity identity, string displayName, string password = "", byte[] steamTicket = null)
        {
            Identity = identity;
            DisplayName = displayName ?? "";
            Password = password ?? "";
            // A missing ticket becomes an empty array, so the code that reads it never has to
            // check for null.
            SteamTicket = steamTicket ?? System.Array.Empty<byte>();
        }

        public PlayerIdentity Identity { get; }
        public string DisplayName { get; }
        public string Password { get; }
        public byte[] SteamTicket { get; }

        /// <summary>Same identity, claim and ticket - the password typed.</summary>
        public ClientLogin WithPassword(string password) => new ClientLogin(Identity, DisplayName, password, SteamTicket);
    }
}

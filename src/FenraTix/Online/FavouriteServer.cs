using FenraTix.Networking;

namespace FenraTix.Online
{
    /// <summary>A server the player keeps among their favourites.</summary>
    public sealed class FavouriteServer
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        /// <summary>
        /// 27015 is the default port both here and in LocalProfile.JoinPort.
        /// </summary>
        public int Port { get; set; } = ServerSettings.DefaultPort;
    }
}

/*
 * Holds the server's configurable options with their defaults; ServerHost reads them live through
 * the GameServer's Settings.
 */
namespace FenraTix.Networking
{
    public sealed class ServerSettings
    {
        public const int DefaultPort = 27015;
        public const int MaxPlayerLimit = 6;

        public string ServerName { get; set; } = "WellaVel server";
        public int Port { get; set; } = DefaultPort;
        /// <summary>
        /// An empty Password makes the server advertise itself as having none.
        /// </summary>
        public string Password { get; set; } = "";
        public string AdminPassword { get; set; } = "";
        public int MaxPlayers { get; set; } = MaxPlayerLimit;
        public bool AllowNonSteam { get; set; } = true;
        public string WelcomeMessage { get; set; } = "";

        public bool PauseWhenEmpty { get; set; }

        /// <summary>
        /// Left empty, StartMasterLink does not register with a master server.
        /// </summary>
        public string MasterServer { get; set; } = "";

        /// <summary>
        /// Whether the game's web page shows the name of each player on a server.
        /// </summary>
        public bool ShowPlayerNamesOnWeb { get; set; } = true;

        /// <summary>
        /// ServerHost autosaves every AutosaveMinutes × 60 seconds, rotating through AutosaveSlots
        /// files.
        /// </summary>
        public int AutosaveMinutes { get; set; } = 5;
        public int AutosaveSlots { get; set; } = 24;
        public int ManualSaveSlots { get; set; } = 20;
    }
}

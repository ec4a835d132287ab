namespace FenraTix.Networking
{
    /// <summary>Server settings — mutable so the graphical server menu can edit them before hosting.</summary>
    public sealed class ServerSettings
    {
        public const int DefaultPort = 27015;
        /// <summary>
        /// Also the default for MaxPlayers.
        /// </summary>
        public const int MaxPlayerLimit = 6;

        public string ServerName { get; set; } = "WellaVel server";
        public int Port { get; set; } = DefaultPort;
        /// <summary>Empty means no password: anyone can join.</summary>
        public string Password { get; set; } = "";
        /// <summary>Password for the in-game moderator commands (kick/ban).</summary>
        public string AdminPassword { get; set; } = "";
        public int MaxPlayers { get; set; } = MaxPlayerLimit;
        public bool AllowNonSteam { get; set; } = true;
        public string WelcomeMessage { get; set; } = "";
        /// <summary>Master-server base URL (e.g. http://host:port). Empty = LAN discovery only.</summary>
        public string MasterServer { get; set; } = "";
        /// <summary>Minutes between automatic autosaves.</summary>
        public int AutosaveMinutes { get; set; } = 5;
        /// <summary>
        /// Size of the autosave ring; once every slot exists the oldest file is overwritten.
        /// </summary>
        public int AutosaveSlots { get; set; } = 24;
        public int ManualSaveSlots { get; set; } = 20;

        /// <summary>Pause the world while nobody is playing in it. Off by default.</summary>
        public bool PauseWhenEmpty { get; set; } = false;

        /// <summary>Whether player names go in the server browser's detail page.</summary>
        public bool ShowPlayerNamesOnWeb { get; set; } = true;
    }
}

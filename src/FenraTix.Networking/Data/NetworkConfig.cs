namespace FenraTix.Networking.Data;

/// <summary>
/// The network section of TheWellaVel.json as it lived at schema version 2:
/// the nested shape the import reads and the render tier's globe.js writes back.
/// </summary>
public sealed class NetworkConfig
{
    /// <summary>
    /// These defaults fill any field a file leaves out; ToSettings clamps MaxPlayers to between 1
    /// and 6.
    /// </summary>
    public string ServerName { get; set; } = "WellaVel server";

    public int Port { get; set; } = ServerSettings.DefaultPort;

    public string Password { get; set; } = "";

    public string AdminPassword { get; set; } = "";

    public int MaxPlayers { get; set; } = ServerSettings.MaxPlayerLimit;

    public bool AllowNonSteam { get; set; } = true;

    public bool PauseWhenEmpty { get; set; } = true;

    public string WelcomeMessage { get; set; } = "";

    public string MasterServer { get; set; } = "master.wellavel.example:27050";

    public bool ShowPlayerNamesOnWeb { get; set; } = true;
}

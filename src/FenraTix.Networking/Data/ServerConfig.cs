using System;

namespace FenraTix.Networking.Data;

/// <summary>
/// The whole config.json: the WellaVel panel writes this, the server reads it, one renderer
/// target. Saves across renderer reloads; each save rewrites it reformatted. The nested Network/World
/// shape is the addon's TheWellaVel.json at schema version 2 — its import format;
/// the addon's layout.json is its hand-editable split of this same config.
/// </summary>
public sealed class ServerConfig
{
    public const int CurrentSchemaVersion = 5;

    /// <summary>Version 4 configs carried the addon's working name; the one-time rename (v5) retires it.</summary>
    private const string OldDefaultServerName = "TERRA-GRID server";

    /// <summary>The flat, validated view the rest of the module uses. Call after loading.</summary>
    public ServerSettings ToSettings() => new()
    {
        ServerName = Network.ServerName ?? "",
        Port = Network.Port,
        Password = Network.Password ?? "",
        AdminPassword = Network.AdminPassword ?? "",
        MaxPlayers = Math.Max(1, Math.Min(ServerSettings.MaxPlayerLimit, Network.MaxPlayers)),
        AllowNonSteam = Network.AllowNonSteam,
        PauseWhenEmpty = Network.PauseWhenEmpty,
        WelcomeMessage = Network.WelcomeMessage ?? "",
        MasterServer = Network.MasterServer ?? "",
        ShowPlayerNamesOnWeb = Network.ShowPlayerNamesOnWeb,
        AutosaveMinutes = Math.Max(1, World.AutosaveMinutes),
    };

    /// <summary>Folds a panel save back into the nested file.</summary>
    public void CopyFrom(ServerSettings settings)
    {
        Network.ServerName = settings.ServerName;
        Network.Port = settings.Port;
        Network.Password = settings.Password;
        Network.AdminPassword = settings.AdminPassword;
        Network.MaxPlayers = settings.MaxPlayers;
        Network.AllowNonSteam = settings.AllowNonSteam;
        Network.PauseWhenEmpty = settings.PauseWhenEmpty;
        Network.WelcomeMessage = settings.WelcomeMessage;
        Network.MasterServer = settings.MasterServer;
        Network.ShowPlayerNamesOnWeb = settings.ShowPlayerNamesOnWeb;
        World.AutosaveMinutes = settings.AutosaveMinutes;
    }

    /// <summary>Defaults the positions a hand-edit or truncated file may leave out, and migrates old schemas forward.</summary>
    public void Normalize()
    {
        Network ??= new NetworkConfig();
        World ??= new WorldConfig();
        if (string.IsNullOrWhiteSpace(World.ActiveWorld))
        {
            World.ActiveWorld = "world";
        }

        // Each step runs only on an old version and only on that version's exact default, so a
        // value the user chose is kept.
        if (SchemaVersion < 3 && World.NewWorldHalfSize == 100)
        {
            World.NewWorldHalfSize = 8192; // v2 witness defaults never reached players: reads as unset
        }

        if (SchemaVersion < 4 && World.NewWorldHalfSize == 8192)
        {
            World.NewWorldHalfSize = 2048; // the v3 default proved too heavy to build: reads as unset
        }

        // Only the exact old default name is replaced; a name the user chose stays.
        if (SchemaVersion < 5 && Network.ServerName == OldDefaultServerName)
        {
            Network.ServerName = new NetworkConfig().ServerName; // the one-time rename
        }

        // The version is bumped only after the migrations above, since they test the old value.
        SchemaVersion = CurrentSchemaVersion;
        // Example: 20000 is clamped to 8192 and 10 to 64, for any schema.
        World.NewWorldHalfSize = Math.Max(64, Math.Min(8192, World.NewWorldHalfSize));
    }

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public NetworkConfig Network { get; set; } = new();

    public WorldConfig World { get; set; } = new();
}

using System.Collections.Generic;

namespace FenraTix.Networking.Data;

/// <summary>
/// The player-profile DTO of maps/thewellavel/profiles.json as the addon's PlayerProfiles.lua wrote it
/// — the import format, and its own envelope next to the addon's world.txt.
/// </summary>
public sealed class PlayerProfilesFile
{
    /// <summary>
    /// Files at this version are read as they stand.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>
    /// The highest id ever handed out plus one; the store raises its counter to at least this on
    /// import.
    /// </summary>
    public int NextId { get; set; } = 1;

    public List<PlayerProfile> Players { get; set; } = new();
}

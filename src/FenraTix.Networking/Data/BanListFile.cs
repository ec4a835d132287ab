using System.Collections.Generic;

namespace FenraTix.Networking.Data;

/// <summary>
/// The ban-list DTO the addon wrote before TERRA-GRID existed: the import format.
/// Read whole by System.Text.Json as of <see cref="CurrentSchemaVersion"/>.
/// </summary>
public sealed class BanListFile
{
    /// <summary>
    /// Files at this version are read as they stand.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public List<BanEntry> Bans { get; set; } = new();
}

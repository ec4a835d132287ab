/*
 * Holds one read-only picture of the server for the dashboard. ServerRunner.Publish fills a new
 * instance on the server thread and swaps it in under a lock, so readers never see a half-filled
 * one. The nested row types carry per-player, per-profile, per-world, per-save and per-ban
 * details.
 */
using System;
using System.Collections.Generic;
using FenraTix.Networking;
using FenraTix.Networking.Data;

namespace FenraTix.Server;

/// <summary>Everything the dashboard shows, copied out of the server on its own thread.</summary>
internal sealed class ServerSnapshot
{
    public bool IsUp { get; set; }
    /// <summary>
    /// Publish replaces this with "Running", "Paused", "Paused (nobody connected)" or "Stopped".
    /// </summary>
    public string State { get; set; } = "Starting...";
    public string ServerName { get; set; } = "";
    public int Port { get; set; }
    public string DataFolder { get; set; } = "";
    public string World { get; set; } = "";
    public ulong Seed { get; set; }
    public long Tick { get; set; }
    /// <summary>
    /// Eight hex digits, refreshed only every two seconds, so it can trail Tick.
    /// </summary>
    public string Checksum { get; set; } = "";
    public double Ups { get; set; }
    public TimeSpan Uptime { get; set; }
    public int MaxPlayers { get; set; }
    public bool IsPaused { get; set; }
    public string Steam { get; set; } = "";
    public string Master { get; set; } = "";
    public long BytesIn { get; set; }
    public long BytesOut { get; set; }
    public int Buildings { get; set; }

    /// <summary>Machines, and how many of them are actually producing right now.</summary>
    public int Machines { get; set; }
    /// <summary>
    /// Counts crafters whose IsWorking is true, so it is at most Machines.
    /// </summary>
    public int MachinesWorking { get; set; }

    public long Telemetry { get; set; }
    public long Licenses { get; set; }
    public int ContractsDone { get; set; }
    /// <summary>
    /// Empty when no contract is active. Each type's delivery is capped at its amount: amounts 10
    /// and 20 with 15 and 5 delivered give (10+5)*100/30 = 50%.
    /// </summary>
    public string Contract { get; set; } = "";
    public string FreightArray { get; set; } = "";
    public string TimeOfDay { get; set; } = "";
    public string LastSave { get; set; } = "";
    /// <summary>
    /// Stays null until the first full publish; starting and stopped pictures carry the previous
    /// copy over.
    /// </summary>
    public ServerSettings Settings { get; set; }
    public List<OnlineRow> Online { get; } = new();
    public List<ProfileRow> Profiles { get; } = new();
    public List<WorldRow> Worlds { get; } = new();
    public List<BanRow> Bans { get; } = new();
    /// <summary>Saves keyed by world name.</summary>
    public Dictionary<string, List<SaveRow>> Saves { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal sealed class OnlineRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Identity { get; set; }
        public string Address { get; set; }
        public int PingMs { get; set; } = -1;
        /// <summary>
        /// Falls back to the publish time when the server reports no connect time.
        /// </summary>
        public DateTime ConnectedUtc { get; set; }
        public bool IsAdmin { get; set; }
        public int Buildings { get; set; }
        public int Items { get; set; }
        public long Commands { get; set; }
        public long BytesIn { get; set; }
        public long BytesOut { get; set; }
    }

    internal sealed class ProfileRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Identity { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public long PlaySeconds { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsOnline { get; set; }
        /// <summary>
        /// Buildings counts entities with this OwnerId; Items sums all inventory slots, 0 without
        /// an inventory.
        /// </summary>
        public int Buildings { get; set; }
        public int Items { get; set; }
    }

    internal sealed class WorldRow
    {
        public string Name { get; set; }
        public ulong Seed { get; set; }
        public DateTime LastPlayedUtc { get; set; }
        public long Tick { get; set; }
        public bool IsRunning { get; set; }
    }

    internal sealed class SaveRow
    {
        public string Name { get; set; }
        public DateTime SavedAt { get; set; }
        public long Tick { get; set; }
    }

    internal sealed class BanRow
    {
        public string Kind { get; set; }
        public string Value { get; set; }
        public string Name { get; set; }
        public string Reason { get; set; }
        public DateTime BannedUtc { get; set; }
    }
}

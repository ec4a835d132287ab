using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace FenraTix.Networking.Data;

/// <summary>
/// A durable ban by cryptographic player identity or transport address. The addon that banned them
/// built this before TERRA-GRID shipped.
/// </summary>
public sealed class BanEntry
{
    public const string IdentityKind = "identity";
    public const string AddressKind = "address";

    public int Id { get; set; }

    public string Kind { get; set; } = AddressKind;

    public string Value { get; set; } = "";

    public string Name { get; set; } = "";

    public string Reason { get; set; } = "";

    public DateTime BannedUtc { get; set; }
}

/// <summary>The ban list, persisted as one LiteDB collection.</summary>
public sealed class BanList
{
    /// <summary>Loads once at world open; pass no database for an in-memory list (tests).</summary>
    public BanList(ServerDatabase database = null)
    {
        _database = database;
        database?.Use(db =>
        {
            // Rows are read in Id order, so when two share a value the earliest one wins and later
            // duplicates are skipped.
            foreach (var stored in db.GetCollection<BanEntry>("bans", BsonAutoId.ObjectId).FindAll().OrderBy(b => b.Id))
            {
                if (!string.IsNullOrWhiteSpace(stored.Value) && Find(stored.Value) is null)
                {
                    stored.Name ??= "";
                    stored.Reason ??= "";
                    // LiteDB may hand dates back with an unspecified kind; this marks them as UTC
                    // again.
                    stored.BannedUtc = DateTime.SpecifyKind(stored.BannedUtc, DateTimeKind.Utc);
                    _bans.Add(stored);
                }
            }
        });
    }

    public IReadOnlyList<BanEntry> All => _bans;

    /// <summary>The first ban in the list a connection is refused under, if any.</summary>
    public BanEntry Match(string identity, string address)
    {
        foreach (var ban in _bans)
        {
            // Identity bans compare case-sensitively, while address bans ignore case.
            bool hit = ban.Kind == BanEntry.IdentityKind
                ? string.Equals(ban.Value, identity, StringComparison.Ordinal)
                : string.Equals(ban.Value, address, StringComparison.OrdinalIgnoreCase);
            if (hit)
            {
                return ban;
            }
        }

        return null;
    }

    /// <summary>Adds unless that value is already banned; returns false then. Caller saves.</summary>
    public bool Add(string kind, string value, string name, string reason, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(value) || Find(value) is not null)
        {
            return false;
        }

        // The value is trimmed before storing, and duplicates are found after trimming, ignoring
        // case.
        _bans.Add(new BanEntry { Kind = kind, Value = value.Trim(), Name = name ?? "", Reason = reason ?? "", BannedUtc = nowUtc });
        return true;
    }

    /// <summary>
    /// Adds the addon's bans.json entries over an empty list (the one-time import). Returns the
    /// ban count afterwards.
    /// </summary>
    internal int Import(BanListFile file)
    {
        // The import runs only into an empty list, so running it again never duplicates bans.
        if (_bans.Count > 0 || file?.Bans is null)
        {
            return 0;
        }

        foreach (var entry in file.Bans)
        {
            Add(entry.Kind ?? BanEntry.AddressKind, entry.Value, entry.Name, entry.Reason, entry.BannedUtc);
        }

        return _bans.Count;
    }

    /// <summary>Removes by value or stored name, either one matching.</summary>
    public int Remove(string valueOrName)
    {
        string target = (valueOrName ?? "").Trim();
        // An empty stored name never matches, so Remove("") cannot wipe the unnamed bans.
        return _bans.RemoveAll(b => string.Equals(b.Value, target, StringComparison.OrdinalIgnoreCase)
            || (b.Name.Length > 0 && string.Equals(b.Name, target, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Rewrites the collection to match the list: bans are few, and this keeps file and memory equal.</summary>
    public void Save() => _database?.Use(db =>
    {
        var collection = db.GetCollection<BanEntry>("bans", BsonAutoId.ObjectId);
        collection.DeleteAll();
        foreach (var entry in _bans)
        {
            // Resetting Id lets InsertBulk assign fresh ids after DeleteAll, so saved order
            // follows list order.
            entry.Id = 0;
        }

        collection.InsertBulk(_bans);
    });

    private BanEntry Find(string value) => _bans.Find(b => string.Equals(b.Value, value.Trim(), StringComparison.OrdinalIgnoreCase));

    private readonly ServerDatabase _database;
    private readonly List<BanEntry> _bans = new();
}

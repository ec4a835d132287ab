using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace FenraTix.Networking.Data;

/// <summary>
/// A player account as the server remembers it: a number a deleted avatar's eyes can still
/// carry, the seen-aboard facts, and the settings the player chose. Keyed by the cryptographic identity
/// token; this class never names the scheme, so the fade to real auth keeps this shape.
/// </summary>
public sealed class PlayerProfile
{
    public int Id { get; set; }

    public string Identity { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string LastAddress { get; set; } = "";

    public DateTime FirstSeenUtc { get; set; }

    public DateTime LastSeenUtc { get; set; }

    /// <summary>Whole seconds aboard, dissolved headless connections included.</summary>
    public long PlaySeconds { get; set; }

    public bool IsAdmin { get; set; }

    /// <summary>The player's chosen settings, one flat string map the client and server agree on.</summary>
    public Dictionary<string, string> Settings { get; set; } = new();
}

/// <summary>
/// The player-profile store: the roster the admin browser shows and the record a returning
/// player's id comes back from. One LiteDB collection with a nextId sidecar in meta, next to the avatars.
/// </summary>
public sealed class PlayerProfileStore
{
    /// <summary>Loads once at world open; pass no database for an in-memory roster (tests).</summary>
    public PlayerProfileStore(ServerDatabase database = null)
    {
        _database = database;
        if (database is null)
        {
            return;
        }

        database.Use(db =>
        {
            foreach (var stored in db.GetCollection<PlayerProfile>("players", BsonAutoId.ObjectId).FindAll().OrderBy(p => p.Id))
            {
                // Add keeps _nextId past every loaded id, even when the meta sidecar is missing.
                Add(Normalize(stored));
            }

            var meta = db.GetCollection("meta", BsonAutoId.ObjectId).FindById("players");
            if (meta is not null && meta.ContainsKey("nextId"))
            {
                // Taking the max means a stale stored nextId can never bring back an id that is
                // still in use.
                _nextId = Math.Max(_nextId, meta["nextId"].AsInt32);
            }
        });
    }

    public IReadOnlyList<PlayerProfile> All => _profiles;

    public PlayerProfile Find(string identity) => identity is not null && _byIdentity.TryGetValue(identity, out var profile) ? profile : null;

    public PlayerProfile Find(int id) => _byId.TryGetValue(id, out var profile) ? profile : null;

    /// <summary>
    /// The profile for a verified identity, creating one on first sight. The caller saves after a join,
    /// which is how connection rate meets the persistence cost.
    /// </summary>
    public PlayerProfile GetOrCreate(string identity, string displayName, DateTime nowUtc, out bool created)
    {
        var existing = Find(identity);
        created = existing is null;
        if (!created)
        {
            return existing;
        }

        // The new id comes from _nextId, which stays above every id seen, including deleted ones
        // once saved, so an old avatar's id is never reused.
        var profile = new PlayerProfile { Id = _nextId, Identity = identity, DisplayName = displayName, FirstSeenUtc = nowUtc };
        Add(profile);
        return profile;
    }

    /// <summary>
    /// Adds profiles from a profiles.json (the one-time import); a no-op on a non-empty store. Returns the
    /// count. Imported ids keep their value: avatar eyes recorded at snapshot time still match.
    /// </summary>
    internal int Import(PlayerProfilesFile file)
    {
        if (_profiles.Count > 0 || file?.Players is null)
        {
            return 0;
        }

        foreach (var player in file.Players)
        {
            // Entries without a positive id or an identity, or that repeat an id or identity
            // already taken, are skipped and not imported.
            if (player.Id > 0 && !string.IsNullOrEmpty(player.Identity) && !_byId.ContainsKey(player.Id) && !_byIdentity.ContainsKey(player.Identity))
            {
                Add(Normalize(player));
            }
        }

        // The file's NextId is honoured so ids it already handed out, even to entries that were
        // skipped, stay retired.
        _nextId = Math.Max(_nextId, file.NextId);
        return _profiles.Count;
    }

    /// <summary>The admin's delete: the account only; avatars stay, and true erasure is the edit console's job.</summary>
    public bool Delete(int id)
    {
        if (!_byId.TryGetValue(id, out var profile))
        {
            return false;
        }

        _profiles.Remove(profile);
        _byId.Remove(id);
        _byIdentity.Remove(profile.Identity);
        // The record is deleted from the database at once, because Save only upserts and would
        // never remove it.
        _database?.Use(db => db.GetCollection<PlayerProfile>("players", BsonAutoId.ObjectId).Delete(id));
        return true;
    }

    public void Save() => _database?.Use(db =>
    {
        db.GetCollection<PlayerProfile>("players", BsonAutoId.ObjectId).Upsert(_profiles);
        var meta = db.GetCollection("meta", BsonAutoId.ObjectId);
        // nextId is saved beside the profiles so deleting the highest id does not let it be handed
        // out again.
        meta.Upsert(new BsonDocument { ["_id"] = "players", ["nextId"] = _nextId });
    });

    /// <summary>Fills the nulls a stored or imported profile may carry, and marks its times as UTC.</summary>
    private static PlayerProfile Normalize(PlayerProfile profile)
    {
        profile.Settings ??= new Dictionary<string, string>();
        profile.Identity ??= "";
        profile.DisplayName ??= "";
        profile.LastAddress ??= "";
        profile.FirstSeenUtc = DateTime.SpecifyKind(profile.FirstSeenUtc, DateTimeKind.Utc);
        profile.LastSeenUtc = DateTime.SpecifyKind(profile.LastSeenUtc, DateTimeKind.Utc);
        return profile;
    }

    /// <summary>
    /// A duplicate identity or id makes Dictionary.Add throw, after the profile has already gone
    /// into the list; callers check first.
    /// </summary>
    private void Add(PlayerProfile profile)
    {
        _profiles.Add(profile);
        // The list is re-sorted on every add so All is always in id order.
        _profiles.Sort((a, b) => a.Id.CompareTo(b.Id));
        _byIdentity.Add(profile.Identity, profile);
        _byId.Add(profile.Id, profile);
        _nextId = Math.Max(_nextId, profile.Id + 1);
    }

    private readonly ServerDatabase _database;
    private readonly List<PlayerProfile> _profiles = new();
    private readonly Dictionary<string, PlayerProfile> _byIdentity = new(StringComparer.Ordinal);
    private readonly Dictionary<int, PlayerProfile> _byId = new();
    private int _nextId = 1;
}

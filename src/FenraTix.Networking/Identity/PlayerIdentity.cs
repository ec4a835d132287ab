using System;
using System.Globalization;
using System.Text;

namespace FenraTix.Networking.Identity
{
    /// <summary>
    /// A player's permanent identity: the Steam account behind them when there is one, the name
    /// they go under when there is not, or this computer when there is no network at all.
    /// One value carries all of that as a string key, which is what stores save under.
    /// </summary>
    public sealed class PlayerIdentity : IEquatable<PlayerIdentity>
    {
        public const string SteamPrefix = "steam:";
        public const string UnverifiedPrefix = "nosteam:";
        public const string LocalPrefix = "local:";

        PlayerIdentity(IdentityKind kind, ulong steamId, string key)
        {
            Kind = kind;
            SteamId = steamId;
            Key = key;
        }

        public IdentityKind Kind { get; }
        public ulong SteamId { get; }
        public string Key { get; }

        /// <summary>
        /// The key ends in the decimal Steam id written with the invariant culture, so it does not
        /// change with the player's locale.
        /// </summary>
        public static PlayerIdentity Steam(ulong steamId)
            => new(IdentityKind.Steam, steamId, SteamPrefix + steamId.ToString(CultureInfo.InvariantCulture));

        /// <summary>Offline play and the in-process tests: a name, trusted as far as anyone who can start the game can be.</summary>
        public static PlayerIdentity Unverified(string testName)
            => new(IdentityKind.Unverified, 0, UnverifiedPrefix + CleanName(testName).ToLowerInvariant());

        /// <summary>There is no network stack at all (single player).</summary>
        public static PlayerIdentity Local(string name = "offline")
            => new(IdentityKind.Local, 0, LocalPrefix + CleanName(name).ToLowerInvariant());

        /// <summary>What comes off the wire, from the versions that name the player.</summary>
        public static PlayerIdentity FromWire(IdentityKind kind, ulong steamId, string name)
            => kind switch
            {
                IdentityKind.Steam => Steam(steamId),
                IdentityKind.Unverified => Unverified(name),
                IdentityKind.Local => Local(name),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown identity kind."),
            };

        /// <summary>The name part of the key; empty for a Steam identity.</summary>
        public string Name => Kind == IdentityKind.Steam ? "" : Key[(Key.IndexOf(':') + 1)..];

        /// <summary>
        /// A Local identity shows no name here, just as an unknown kind would.
        /// </summary>
        public string Describe() => Kind switch
        {
            IdentityKind.Steam => "Steam " + SteamId.ToString(CultureInfo.InvariantCulture),
            IdentityKind.Unverified => "no Steam (" + Name + ")",
            _ => "this computer",
        };

        /// <summary>
        /// The identity's name on disk, safe in any filename: anything that is not a letter,
        /// a digit or a dash becomes an underscore.
        /// </summary>
        public string FolderName
        {
            // Two keys can end up with the same folder name: "nosteam:a.b" and "nosteam:a_b" both
            // give "nosteam_a_b".
            get
            {
                var folder = new StringBuilder();
                foreach (char c in Key)
                    folder.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
                return folder.ToString();
            }
        }

        /// <summary>The wire/storage form back into an identity, for an account already on the server.</summary>
        public static bool TryParse(string key, out PlayerIdentity identity)
        {
            identity = null;
            if (string.IsNullOrEmpty(key)) return false;
            if (key.StartsWith(SteamPrefix, StringComparison.Ordinal))
            {
                // NumberStyles.None turns away signs, spaces and a blank id, so "steam:" and
                // "steam:+5" both fail to parse.
                if (ulong.TryParse(key[SteamPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out ulong steamId))
                    identity = Steam(steamId);
            }
            else if (key.StartsWith(UnverifiedPrefix, StringComparison.Ordinal) && key.Length > UnverifiedPrefix.Length)
                identity = Unverified(key[UnverifiedPrefix.Length..]);
            else if (key.StartsWith(LocalPrefix, StringComparison.Ordinal) && key.Length > LocalPrefix.Length)
                identity = Local(key[LocalPrefix.Length..]);
            // A key whose prefix is unknown, or that has nothing after the prefix, gives false.
            return identity != null;
        }

        /// <summary>
        /// Two identities are equal when their keys match exactly, so names that differ only in
        /// case are already one identity, because the key is lower-cased.
        /// </summary>
        public bool Equals(PlayerIdentity other) => other != null && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as PlayerIdentity);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);
        public override string ToString() => Key;

        /// <summary>
        /// A blank name becomes "player", and a long one keeps its first 24 characters once it is
        /// trimmed.
        /// </summary>
        static string CleanName(string name)
        {
            string clean = (name ?? "").Trim();
            if (clean.Length == 0) clean = "player";
            return clean.Length > 24 ? clean[..24] : clean;
        }
    }
}

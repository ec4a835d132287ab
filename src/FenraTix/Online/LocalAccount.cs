/*
 * Manages one player's data folder, persistentDataPath/Users/<identity folder>, and the
 * LocalProfile stored in it as JSON. The constructor creates the folder and loads the profile at
 * once, so Profile is never null and SaveProfile writes back the same object that callers edited.
 * Two helpers bring older data into this layout. The static MoveDataFromOldName relocates folders
 * from the game's previous data location, and ImportLegacySaves hands the *.tgsave files in the
 * old Saves folder to ServerData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenraTix.Networking;
using FenraTix.Networking.Data;
using FenraTix.Networking.Identity;

namespace FenraTix.Online
{
    /// <summary>
    /// Everything that belongs to one player on one computer: the profile and the
    /// saves, in a folder of its own under Users.
    /// </summary>
    public sealed class LocalAccount
    {
        public const string UsersFolder = "Users";
        public const string ProfileFile = "profile.json";
        public const string LegacySavesFolder = "Saves";

        public LocalAccount(PlayerIdentity identity, string steamName, string persistentDataPath)
        {
            Identity = identity;
            SteamName = steamName ?? "";
            PersistentDataPath = persistentDataPath;
            Folder = Path.Combine(persistentDataPath, UsersFolder, identity.FolderName);
            // CreateDirectory does nothing when the folder exists, so repeated construction needs
            // no check.
            Directory.CreateDirectory(Folder);
            Profile = LoadProfile();
        }

        public PlayerIdentity Identity { get; }
        public bool IsSteam => Identity.Kind == IdentityKind.Steam;
        public string SteamName { get; }
        public string PersistentDataPath { get; }
        public string Folder { get; }
        public LocalProfile Profile { get; }

        /// <summary>
        /// What others call this account: the chosen name, then the Steam name, then
        /// "Player".
        /// </summary>
        public string DisplayName
            => string.IsNullOrWhiteSpace(Profile.DisplayName) ? (SteamName.Length > 0 ? SteamName : "Player") : Profile.DisplayName.Trim();

        public void SaveProfile() => JsonFiles.Write(Path.Combine(Folder, ProfileFile), Profile);

        public ServerData OpenServerData() => new(Folder);

        /// <summary>Saves in the old &lt;Saves&gt; folder are imported into this account, once.</summary>
        public IReadOnlyList<string> ImportLegacySaves()
        {
            string legacy = Path.Combine(PersistentDataPath, LegacySavesFolder);
            // Returns an empty list when the old folder is missing or holds no *.tgsave files, so
            // nothing is opened or deleted.
            if (!Directory.Exists(legacy) || Directory.GetFiles(legacy, "*.tgsave").Length == 0) return Array.Empty<string>();
            var data = OpenServerData();
            data.ImportLegacySaves(legacy, "Imported world");
            // The old folder is removed only when the import left it empty; any leftover file
            // keeps it.
            if (Directory.GetFileSystemEntries(legacy).Length == 0) Directory.Delete(legacy);
            return data.Notes;
        }

        /// <summary>
        /// Moves the Users and Saves folders out of the data folder of the game's old
        /// name (DefaultCompany/3Dworld), where they are not here yet.
        /// </summary>
        public static IReadOnlyList<string> MoveDataFromOldName(string persistentDataPath)
        {
            var report = new List<string>();
            try
            {
                // persistentDataPath ends in a company folder and a product folder. Going up two
                // levels reaches the folder that holds every company's data, where the old company
                // and product pair is looked for.
                var folder = Directory.GetParent(persistentDataPath)?.Parent;
                if (folder == null) return report;
                var legacy = Path.Combine(folder.FullName, "DefaultCompany", "3Dworld");
                // The case-insensitive path comparison prevents a move when the old location is
                // the current one.
                if (!Directory.Exists(legacy) || string.Equals(Path.GetFullPath(legacy),
                    Path.GetFullPath(persistentDataPath), StringComparison.OrdinalIgnoreCase)) return report;
                Directory.CreateDirectory(persistentDataPath);
                foreach (var name in new[] { UsersFolder, LegacySavesFolder })
                {
                    var from = Path.Combine(legacy, name);
                    var to = Path.Combine(persistentDataPath, name);
                    // A folder already present at the destination is never overwritten; that name
                    // is skipped.
                    if (Directory.Exists(from) && !Directory.Exists(to))
                    {
                        Directory.Move(from, to);
                        report.Add($"Moved {from} to {to} (the game is now called WellaVel).");
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The catch sits outside the loop, so an error while moving Users also skips
                // Saves. The error becomes a report line instead of propagating.
                report.Add("Could not move the data of the old name: " + exception.Message);
            }
            return report;
        }

        LocalProfile LoadProfile()
        {
            var path = Path.Combine(Folder, ProfileFile);
            try
            {
                var profile = JsonFiles.Read<LocalProfile>(path);
                // A profile whose schema is newer than CurrentSchemaVersion is replaced by a
                // default profile below.
                if (profile != null && profile.SchemaVersion <= LocalProfile.CurrentSchemaVersion)
                {
                    // Older profiles are stamped with the current version. A null Favourites list
                    // from the file becomes empty, so callers can add to it without a check.
                    profile.SchemaVersion = LocalProfile.CurrentSchemaVersion;
                    profile.Favourites ??= new List<FavouriteServer>();
                    return profile;
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException) { }
            // Reached for a null result, a newer schema, or an IOException or InvalidDataException
            // while reading.
            return new LocalProfile();
        }
    }

    public sealed class LocalProfile
    {
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// The loopback default joins a server on this computer.
        /// </summary>
        public string JoinAddress { get; set; } = "127.0.0.1";
        public int JoinPort { get; set; } = ServerSettings.DefaultPort;
        public string TestName { get; set; } = "";
        public List<FavouriteServer> Favourites { get; set; } = new();

        /// <summary>Join under the test name instead of with a Steam ticket.</summary>
        public bool ConnectWithoutSteam { get; set; }
    }
}

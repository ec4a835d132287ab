using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenraTix.Networking.Data
{
    /// <summary>
    /// Everything a server keeps on disk, in one folder, and the migration of the files that preceded
    /// it. A server with no folder works entirely in memory: no files are read and nothing is written.
    /// </summary>
    /// <remarks>
    /// Older files found in the folder are imported once.
    /// <list type="bullet">
    /// <item><c>server_config.json</c> without a schema number is a flat file of settings and ban
    /// entries. It is copied to <c>server_config.json.schema0.bak</c>, its values are read onto a new
    /// configuration, and its ban entries are added to the ban list.</item>
    /// <item><c>players.json</c> is imported into <see cref="ServerDatabase"/> and renamed to
    /// <c>players.json.imported</c>.</item>
    /// <item><c>bans.json</c> is imported into the ban list and renamed to
    /// <c>bans.json.imported</c>.</item>
    /// <item>Save files of the old save folder are moved under <c>worlds/</c>, one world per seed.</item>
    /// </list>
    /// </remarks>
    public sealed class ServerData
    {
        /// <summary>The settings file: network and world sections.</summary>
        public const string ConfigFile = "server_config.json";

        /// <summary>The retired store of player progress (舊的玩家資料). Only read when imported.</summary>
        public const string PlayersFile = "players.json";

        /// <summary>The retired standalone list of banned addresses (被封鎖的位址). Only read when imported.</summary>
        public const string BansFile = "bans.json";

        /// <summary>The folder under the server folder holding one sub-folder per world (世界的數據夾).</summary>
        public const string WorldsFolder = "worlds";

        /// <summary>The server's own log folder.</summary>
        public const string LogsFolder = "logs";

        /// <param name="root">
        /// The server folder, holding server_config.json, the database and the worlds folder.
        /// The folder is created if missing.
        /// </param>
        public ServerData(string root)
        {
            // The path is made absolute once, so Root, LogFolder and every combined path stay
            // fixed if the working directory changes later.
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
            // The database, worlds folder and ban list have to exist before the imports below,
            // because they write into them.
            Database = new ServerDatabase(Path.Combine(Root, ServerDatabase.FileName));
            Worlds = new WorldLibrary(Path.Combine(Root, WorldsFolder));
            Bans = new BanList(Database);
            // Players are imported before the config is loaded and before Profiles is built, so
            // the store that Profiles opens already holds the imported rows.
            ImportJson(PlayersFile, path => ImportProfiles(path));
            // Loading a schema-0 config adds its bans through Bans and moves saves through Worlds,
            // so both must be set before this line.
            Config = LoadConfig();
            Profiles = new PlayerProfileStore(Database);
            // Bans from bans.json are imported after the config upgrade, so the entries from a
            // flat config and from bans.json both end up in one list.
            ImportJson(BansFile, path =>
            {
                // The import count is returned so that ImportJson can report it in its note.
                int moved = Bans.Import(JsonFiles.Read<BanListFile>(path));
                Bans.Save();
                return moved;
            });
        }

        /// <summary>The database holding player progress and bans.</summary>
        public ServerDatabase Database { get; }

        /// <summary>
        /// A store of its own, separate from Profiles, is used here because Profiles has not been
        /// assigned yet when the import runs.
        /// </summary>
        private int ImportProfiles(string path)
        {
            var store = new PlayerProfileStore(Database);
            int moved = store.Import(JsonFiles.Read<PlayerProfilesFile>(path));
            store.Save();
            return moved;
        }

        /// <summary>
        /// Reads a retired store, moves it aside (renamed, never deleted) and records the move for
        /// <see cref="Notes"/>. Does nothing when the file is not there.
        /// </summary>
        private void ImportJson(string fileName, Func<string, int> import)
        {
            string path = Path.Combine(Root, fileName);
            if (!File.Exists(path))
            {
                return;
            }

            // Only IO and format errors are caught. Any other exception stops construction.
            try
            {
                // The rename happens only after a successful import. If the import fails, the file
                // stays where it is and is tried again on the next start.
                int moved = import(path);
                // File.Move throws when "<name>.imported" already exists. That IOException becomes
                // a note, and the original file stays in place.
                File.Move(path, path + ".imported");
                _notes.Add($"Moved {moved} entries from {fileName} into {ServerDatabase.FileName} " +
                    $"(the old file is {fileName}.imported).");
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                // The note records the failure, and construction goes on with whatever the import
                // had already written.
                _notes.Add($"Could not move {fileName} into the database: {e.Message}");
            }
        }

        /// <summary>Memory-only data: nothing is read from or written to a folder.</summary>
        private ServerData(ServerConfig config)
        {
            // Root and Worlds stay null here. IsInMemory, SaveConfig, LogFolder and
            // ImportLegacySaves all rely on that null.
            Config = config;
            // Passing null to BanList and PlayerProfileStore keeps them without a database.
            Bans = new BanList(null);
            Profiles = new PlayerProfileStore(null);
        }

        /// <summary>
        /// A memory-only <see cref="ServerData"/> for tests and anything else without a folder on disk.
        /// </summary>
        public static ServerData InMemory(ServerConfig config = null) => new ServerData(config ?? new ServerConfig());

        /// <summary>Absolute path of the server folder, or null for memory-only data.</summary>
        public string Root { get; }

        /// <summary>True for data without a folder: nothing is read from or written to disk.</summary>
        public bool IsInMemory => Root == null;

        /// <summary>The one settings object (the contents of <see cref="ConfigFile"/>).</summary>
        public ServerConfig Config { get; }

        /// <summary>The per-player progress store.</summary>
        public PlayerProfileStore Profiles { get; }

        /// <summary>The ban list (被封位址).</summary>
        public BanList Bans { get; }

        /// <summary>The worlds folder: one sub-folder per world (世界檔案).</summary>
        public WorldLibrary Worlds { get; }

        /// <summary>Notes about what loading did to disk, for the log file; empty otherwise.</summary>
        public IReadOnlyList<string> Notes => _notes;

        /// <summary>The folder the server writes its log files into (伺服器紀錄), or null for
        /// memory-only data: <see cref="LogsFolder"/> under <see cref="Root"/>.</summary>
        public string LogFolder => Root == null ? null : Path.Combine(Root, LogsFolder);
        private readonly List<string> _notes = new List<string>();

        /// <summary>
        /// Writes the settings to disk. No-op for memory-only data.
        /// </summary>
        public void SaveConfig()
        {
            // Memory-only data has no Root, so nothing is written.
            if (Root != null)
            {
                JsonFiles.Write(Path.Combine(Root, ConfigFile), Config);
            }
        }

        /// <summary>
        /// Moves every readable save file in <paramref name="folder"/> into a world, one world per seed.
        /// A single seed gets the world name <paramref name="worldName"/>; several seeds each get their
        /// seed appended to it. A file already present in the target folder is left where it was.
        /// </summary>
        /// <returns>The worlds that received files this call, empty when there was nothing to move.</returns>
        public IReadOnlyList<string> ImportLegacySaves(string folder, string worldName)
        {
            var moved = new List<string>();
            // Worlds is null only for memory-only data, and a missing source folder counts as
            // nothing to import. Both cases return an empty list.
            if (Worlds == null || !Directory.Exists(folder))
            {
                return moved;
            }

            // Only the header is read, which gives the size, seed and tick. The write time is
            // captured before the move, so it can be restored afterwards.
            var found = new List<(string path, ulong seed, int size, long tick, DateTime saved)>();
            foreach (string path in Directory.GetFiles(folder, "*.tgsave"))
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        FenraTix.Simulation.SimWorld.ReadSaveHeader(stream, out int size, out ulong seed, out long tick);
                        found.Add((path, seed, size, tick, File.GetLastWriteTimeUtc(path)));
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException)
                {
                    // Any other kind of failure propagates. Files that cannot be read are left in
                    // the source folder.
                    _notes.Add($"Left {Path.GetFileName(path)} where it was: it is not a save this version can read.");
                }
            }

            // One seed keeps the given name; with several seeds each world gets its seed in the name.
            var groups = found.GroupBy(s => s.seed).ToList();
            foreach (var group in groups)
            {
                // The newest file by write time supplies the world's size, tick and LastSave. The
                // oldest time becomes the creation date.
                var newest = group.OrderByDescending(s => s.saved).First();
                // For example, seeds 12 and 40 give "world (seed 12)" and "world (seed 40)", while
                // a single seed keeps "world".
                string name = groups.Count == 1 ? worldName : $"{worldName} (seed {group.Key})";
                // Create may add a suffix such as " 2" when the folder already exists. That is why
                // info.Name is used from here on, not name.
                var info = Worlds.Create(name, group.Key, newest.size, group.Min(s => s.saved), generatorVersion: 1);
                info.LastPlayedUtc = newest.saved;
                info.Tick = newest.tick;
                info.LastSave = Path.GetFileNameWithoutExtension(newest.path);
                // This rewrites the info file that Create wrote, now with the play facts of the
                // newest save.
                Worlds.Write(info);
                string target = Worlds.Saves(info.Name).Folder;
                foreach (var save in group)
                {
                    string destination = Path.Combine(target, Path.GetFileName(save.path));
                    // An existing file is never overwritten. The leftover stays in the source
                    // folder, but the world is still listed as moved.
                    if (!File.Exists(destination))
                    {
                        File.Move(save.path, destination);
                        // File.Move may keep the timestamp anyway. Setting it again makes sure the
                        // original save time is what shows.
                        File.SetLastWriteTimeUtc(destination, save.saved);
                    }
                }
                moved.Add(info.Name);
                // The count covers every readable file with this seed, including any that were
                // skipped because the destination already had one.
                _notes.Add($"Moved {group.Count()} save(s) with seed {group.Key} into the world \"{info.Name}\".");
            }
            return moved;
        }

        private ServerConfig LoadConfig()
        {
            string path = Path.Combine(Root, ConfigFile);
            if (!File.Exists(path))
            {
                // First run: the defaults are written out whole, so the file the operator edits is complete.
                var fresh = new ServerConfig();
                // The first run writes the defaults as a full file, and that counts as a note, not
                // an import.
                JsonFiles.Write(path, fresh);
                _notes.Add($"Created {ConfigFile} with default settings.");
                return fresh;
            }

            int version = JsonFiles.SchemaVersionOf(path);
            // Schema 5 is the newest this code reads. A higher number throws, which aborts the
            // constructor without touching the file.
            if (version > ServerConfig.CurrentSchemaVersion)
            {
                throw new InvalidDataException(
                    $"{ConfigFile} was written by a newer version (schema {version}).");
            }
            // A file with no schema number (version 0) is the flat format and goes through the
            // one-time upgrade.
            ServerConfig config = version == 0 ? UpgradeFlatConfig(path) : JsonFiles.Read<ServerConfig>(path);
            config.Normalize();
            // The file is written back even when nothing changed, so a partial file gains every
            // default value on its first load.
            JsonFiles.Write(path, config); // Persist defaults for values a partial file left out.
            return config;
        }

        /// <summary>
        /// Converts a schema-0 config file (flat port/password/...) to the current schema: copies the
        /// original to <c>server_config.json.schema0.bak</c>, reads the old values onto the new object,
        /// adds the old banned addresses to the ban list and adopts the old save folder's saves as the
        /// active world (a folder without save files adopts nothing).
        /// </summary>
        private ServerConfig UpgradeFlatConfig(string path)
        {
            // The backup is made before anything is parsed. A second failed upgrade overwrites the
            // earlier backup.
            File.Copy(path, path + ".schema0.bak", overwrite: true);
            var config = new ServerConfig();
            // These defaults apply when the flat file has no savefolder or loadsave key.
            string oldFolder = "saves";
            string oldLoadSave = "";

            using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    var value = property.Value;
                    // Keys are matched without regard to case. A value of the wrong JSON kind
                    // throws from the Get call and aborts the load.
                    switch (property.Name.ToLowerInvariant())
                    {
                        case "port": config.Network.Port = value.GetInt32(); break;
                        case "password": config.Network.Password = value.GetString() ?? ""; break;
                        case "adminpassword": config.Network.AdminPassword = value.GetString() ?? ""; break;
                        case "maxplayers": config.Network.MaxPlayers = value.GetInt32(); break;
                        case "autosaveminutes": config.World.AutosaveMinutes = value.GetInt32(); break;
                        // A negative seed is clamped to 0 before the cast, so it cannot wrap
                        // around to a huge ulong.
                        case "worldseed": config.World.NewWorldSeed = (ulong)Math.Max(0L, value.GetInt64()); break;
                        case "savefolder": oldFolder = value.GetString() ?? oldFolder; break;
                        case "loadsave": oldLoadSave = value.GetString() ?? ""; break;
                        case "bannedaddresses":
                            foreach (var address in value.EnumerateArray())
                            {
                                // GetString returns null for a JSON null entry, and that null is
                                // passed on as is.
                                Bans.Add("address", address.GetString(), "", "Banned before the upgrade.",
                                    DateTime.UtcNow);
                            }
                            break;
                            // Anything else in a schema-0 file is skipped.
                    }
                }
            }

            // The bans are saved before the saves are moved, so they persist even if the import
            // below throws.
            Bans.Save();
            // A relative savefolder resolves under Root, and an absolute one replaces it, because
            // Path.Combine does that.
            var imported = ImportLegacySaves(Path.Combine(Root, oldFolder), "world");
            if (imported.Count > 0)
            {
                // With several seeds, only the first world becomes active. The others are still
                // created under worlds/.
                config.World.ActiveWorld = imported[0]; // The folder held the one world this server served.
                config.World.StartSave = oldLoadSave;
            }
            _notes.Add($"Upgraded {ConfigFile} to schema {ServerConfig.CurrentSchemaVersion} (the old file is {ConfigFile}.schema0.bak).");
            return config;
        }
    }
}

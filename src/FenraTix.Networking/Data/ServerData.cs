namespace FenraTix.Networking.Data;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FenraTix.Networking.Saves;
using FenraTix.Simulation;
using FenraTix.Simulation.World;

/// <summary>
/// Everything a dedicated server keeps on disk, in one folder: its settings, the database with
/// players and bans, the worlds and the logs. An in-memory server keeps none of it.
/// </summary>
public sealed class ServerData
{
   public const string ConfigFile = "server_config.json";
   public const string PlayersFile = "players.json";   // the old names, imported once then moved aside
   public const string BansFile = "bans.json";
   public const string WorldsFolder = "worlds";
   public const string LogsFolder = "logs";

   readonly List<string> _notes = [];

   /// <param name="root">Where the server keeps its data; created if missing.</param>
   public ServerData(string root)
   {
      // Relative roots are resolved once here, so every later path is absolute no matter what the
      // working directory becomes.
      Root = Path.GetFullPath(root);
      Directory.CreateDirectory(Root);
      Database = new ServerDatabase(Path.Combine(Root, ServerDatabase.FileName));

      Worlds = new WorldLibrary(Path.Combine(Root, WorldsFolder));
      Bans = new BanList(Database);

      // Players are imported before the config loads, but bans after it, because upgrading a
      // schema-0 config can add its own bans to the database first.
      ImportJson(PlayersFile, path => ImportProfiles(path));

      Config = LoadConfig();
      // Created only after the import has saved into the database, so this store starts from the
      // imported profiles.
      Profiles = new PlayerProfileStore(Database);

      ImportJson(BansFile, path =>
      {
         // Save right after the import so the entries are in the database before the old file is
         // moved aside.
         var banned = Bans.Import(JsonFiles.Read<BanListFile>(path));
         Bans.Save();
         return banned;
      });
   }

   /// <summary>The one store the player profiles and bans are kept in.</summary>
   public ServerDatabase Database { get; }

   /// <summary>
   /// Uses a throwaway store so the import is written to the database before the real Profiles
   /// store exists.
   /// </summary>
   int ImportProfiles(string path)
   {
      var store = new PlayerProfileStore(Database);
      var imported = store.Import(JsonFiles.Read<PlayerProfilesFile>(path));
      store.Save();
      return imported;
   }

   /// <summary>Reads an old JSON file, stores its contents, and keeps the old file as
   /// <c>.imported</c> so a second start doesn't import it again.</summary>
   void ImportJson(string fileName, Func<string, int> import)
   {
      var path = Path.Combine(Root, fileName);
      if (!File.Exists(path)) return;

      try
      {
         var imported = import(path);
         // The move comes after a successful import; if the import throws, the file stays where it
         // is and the next start tries again.
         File.Move(path, path + ".imported");
         _notes.Add($"Moved {imported} entries from {fileName} into {ServerDatabase.FileName} (the old file is {fileName}.imported).");
      }
      catch (Exception error) when (error is IOException or InvalidDataException)
      {
         // A broken file must not stop the server from starting.
         _notes.Add($"Could not move {fileName} into the database: {error.Message}");
      }
   }

   /// <summary>A server kept only in memory - for tests and throwaway runs.</summary>
   ServerData(ServerConfig config)
   {
      Config = config;
      // A null database means these stores keep everything in memory only.
      Bans = new BanList(null);
      Profiles = new PlayerProfileStore(null);
   }

   /// <param name="config">The settings to run with; defaults when null.</param>
   public static ServerData InMemory(ServerConfig? config = null) => new(config ?? new ServerConfig());

   /// <summary>Null for an in-memory server.</summary>
   public string? Root { get; }

   public bool IsInMemory => Root == null;

   public ServerConfig Config { get; }

   public PlayerProfileStore Profiles { get; }

   public BanList Bans { get; }

   public WorldLibrary Worlds { get; }

   /// <summary>What a first start did to the folder, for the log.</summary>
   public IReadOnlyList<string> Notes => _notes;

   public string? LogFolder => Root == null ? null : Path.Combine(Root, LogsFolder);

   public void SaveConfig()
   {
      if (Root != null)
         JsonFiles.Write(Path.Combine(Root, ConfigFile), Config);
   }

   /// <summary>
   /// Turns a folder of save files into worlds, one world per seed found in them.
   /// </summary>
   /// <returns>The new world's name, one per world created; empty when there was nothing to move.</returns>
   public IReadOnlyList<string> ImportLegacySaves(string folder, string worldName)
   {
      var created = new List<string>();
      // Worlds is null on an in-memory server, so nothing is imported and an empty list comes
      // back.
      if (Worlds == null || !Directory.Exists(folder)) return created;

      // Only saves this build can still read become worlds - everything else stays
      // where it is instead of showing up as a world that cannot be opened.
      var readable = new List<(string Path, ulong Seed, int HalfSize, long Tick, DateTime Modified)>();
      foreach (var file in Directory.GetFiles(folder, "*" + SaveStore.Extension))
      {
         try
         {
            using var stream = File.OpenRead(file);
            // Only the header is read; a file this build cannot parse throws and ends up in the
            // skipped notes.
            SimWorld.ReadSaveHeader(stream, out var halfSize, out var seed, out var tick);
            readable.Add((file, seed, halfSize, tick, File.GetLastWriteTimeUtc(file)));
         }
         catch (Exception error) when (error is IOException or InvalidDataException)
         {
            _notes.Add($"Left {Path.GetFileName(file)} where it was: it is not a save this version can read.");
         }
      }

      // One world per seed.
      var bySeed = readable.GroupBy(static save => save.Seed).ToList();
      foreach (var group in bySeed)
      {
         // The newest save by write time decides the half size, tick and last save the world resumes
         // from.
         var newest = group.OrderByDescending(static save => save.Modified).First();
         // With a single seed the requested name is used as is; with several, each name gets its
         // seed so the names differ.
         var name = bySeed.Count == 1 ? worldName : $"{worldName} (seed {group.Key})";

         // Saves from before worlds existed were made with the first generator version.
         var info = Worlds.Create(name, group.Key, newest.HalfSize, group.Min(static save => save.Modified), 1);
         info.LastPlayedUtc = newest.Modified;
         info.Tick = newest.Tick;
         info.LastSave = Path.GetFileNameWithoutExtension(newest.Path);
         Worlds.Write(info);
         var savesFolder = Worlds.Saves(info.Name).Folder;

         foreach (var save in group)
         {
            var target = Path.Combine(savesFolder, Path.GetFileName(save.Path));
            // A save already at the target is left in the old folder instead of being overwritten.
            if (File.Exists(target)) continue;

            // Moving, not copying, so the world exists only once.
            File.Move(save.Path, target);
            // The original write time is put back so the newest save stays the newest after the
            // move.
            File.SetLastWriteTimeUtc(target, save.Modified);
         }

         created.Add(info.Name);
         _notes.Add($"Moved {group.Count()} save(s) with seed {group.Key} into the world \"{info.Name}\".");
      }

      return created;
   }

   /// <summary>Loads the settings file, writing a fresh one first time - so an operator
   /// gets something to edit instead of a server that runs on invisible defaults - and
   /// upgrading an old-format file in place (the old one keeps a .schema0.bak).</summary>
   ServerConfig LoadConfig()
   {
      // Only called from the on-disk constructor, where Root is never null.
      var path = Path.Combine(Root!, ConfigFile);
      if (!File.Exists(path))
      {
         var fresh = new ServerConfig();
         JsonFiles.Write(path, fresh);
         _notes.Add("Created server_config.json with default settings.");
         return fresh;
      }

      var schema = JsonFiles.SchemaVersionOf(path);
      // 5 is the newest schema this build understands; a newer file throws instead of being
      // downgraded.
      if (schema > ServerConfig.CurrentSchemaVersion)
         throw new InvalidDataException(
            $"{ConfigFile} was written by a newer version (schema {schema}).");

      var config = schema == 0 ? UpgradeFlatConfig(path) : JsonFiles.Read<ServerConfig>(path);
      // Normalizing and writing back on every start keeps the file in the current shape, even if
      // it was already current.
      config.Normalize();
      JsonFiles.Write(path, config);
      return config;
   }

   /// <summary>
   /// The schema-0 file is one flat bag of settings. Its fields carry over by name into the
   /// new sections; its ban list goes into the database and its saves become worlds.
   /// </summary>
   ServerConfig UpgradeFlatConfig(string path)
   {
      // The backup is written before anything else, overwriting any older backup, so the flat file
      // can always be recovered.
      File.Copy(path, path + ".schema0.bak", true);

      var config = new ServerConfig();
      var saveFolder = "saves";
      var loadSave = "";

      using var document = JsonDocument.Parse(File.ReadAllText(path));
      foreach (var field in document.RootElement.EnumerateObject())
      {
         var value = field.Value;
         // Keys are matched case-insensitively and unknown keys are dropped.
         switch (field.Name.ToLowerInvariant())
         {
            case "port": config.Network.Port = value.GetInt32(); break;
            case "password": config.Network.Password = value.GetString() ?? ""; break;
            case "adminpassword": config.Network.AdminPassword = value.GetString() ?? ""; break;
            case "maxplayers": config.Network.MaxPlayers = value.GetInt32(); break;
            case "autosaveminutes": config.World.AutosaveMinutes = value.GetInt32(); break;
            // Negative seeds become 0, because the new seed is unsigned.
            case "worldseed": config.World.NewWorldSeed = (ulong)Math.Max(0L, value.GetInt64()); break;
            case "savefolder": saveFolder = value.GetString() ?? saveFolder; break;
            case "loadsave": loadSave = value.GetString() ?? ""; break;
            case "bannedaddresses":
               // Into the database, saved right after this pass.
               foreach (var address in value.EnumerateArray())
                  Bans.Add("address", address.GetString()!, "", "Banned before the upgrade.", DateTime.UtcNow);
               break;
         }
      }

      // Bans are saved before the saves are imported, so they are stored even if that import
      // throws.
      Bans.Save();

      var created = ImportLegacySaves(Path.Combine(Root!, saveFolder), "world");
      if (created.Count > 0)
      {
         // The first created world becomes active; with several seeds the order follows the
         // grouping.
         config.World.ActiveWorld = created[0];
         config.World.StartSave = loadSave;
      }

      _notes.Add(
         $"Upgraded {ConfigFile} to schema {ServerConfig.CurrentSchemaVersion} " +
         $"(the old file is {ConfigFile}.schema0.bak).");
      return config;
   }
}

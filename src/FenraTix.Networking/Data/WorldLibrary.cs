namespace FenraTix.Networking.Data;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using FenraTix.Networking.Saves;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.World;

/// <summary>What a world needs to be generated again: the seed, the size, and which
/// generation algorithm made it.</summary>
public sealed class WorldInfo
{
   public const int CurrentSchemaVersion = 1;   // the shape of the metadata record, not a world

   public int SchemaVersion { get; set; } = CurrentSchemaVersion;

   /// <summary>The world's folder name on disk, already sanitized.</summary>
   public string Name { get; set; } = "";

   public ulong Seed { get; set; }

   /// <summary>Half the world's extent, as handed to the generator.</summary>
   public int HalfSize { get; set; } = 100;

   public int GeneratorVersion { get; set; } = 1;

   public DateTime CreatedUtc { get; set; }

   public DateTime LastPlayedUtc { get; set; }

   public long Tick { get; set; }

   /// <summary>The name of the world's latest save, without its extension.</summary>
   public string LastSave { get; set; } = "";
}

/// <summary>
/// Worlds are the unit of play: each has its own seed, metadata and save snapshots.
/// Layout under the server folder:
/// <code>
/// worlds/&lt;name&gt;/world.json     metadata (WorldInfo)
/// worlds/&lt;name&gt;/saves/        SaveStore
/// </code>
/// </summary>
public sealed class WorldLibrary
{
   public const string InfoFile = "world.json";
   public const string SavesFolder = "saves";

   public WorldLibrary(string folder)
   {
      Folder = folder;
      Directory.CreateDirectory(folder);
   }

   public string Folder { get; }

   /// <summary>Worlds that have been played most recently first.</summary>
   public IReadOnlyList<WorldInfo> List()
   {
      var worlds = new List<WorldInfo>();
      // Folders without a readable world.json are skipped silently.
      foreach (var folder in Directory.GetDirectories(Folder))
      {
         var info = TryRead(Path.GetFileName(folder));
         if (info != null) worlds.Add(info);
      }

      // Ties on last-played time are broken by name, ignoring case, so the order stays stable.
      return worlds.OrderByDescending(static world => world.LastPlayedUtc)
                   .ThenBy(static world => world.Name, StringComparer.OrdinalIgnoreCase)
                   .ToList();
   }

   public bool Exists(string name) => File.Exists(InfoPath(SaveStore.Sanitize(name)));

   public WorldInfo? TryRead(string name)
   {
      var clean = SaveStore.Sanitize(name);
      try
      {
         var info = JsonFiles.Read<WorldInfo>(InfoPath(clean));
         // Trust the folder name over whatever the file says, so a renamed folder still reads.
         if (info != null) info.Name = clean;
         return info;
      }
      catch (Exception error) when (error is IOException or InvalidDataException)
      {
         // An unreadable metadata file counts as no world rather than an error.
         return null;
      }
   }

   /// <summary>Creates the metadata (and the saves folder) for a world that has never run.</summary>
   public WorldInfo Create(string name, ulong seed, int halfSize, DateTime nowUtc,
                           int generatorVersion = 7)
   {
      // A name is a folder; a name that is taken gets a number added.
      var clean = UniqueName(SaveStore.Sanitize(name));

      var info = new WorldInfo
      {
         Name = clean,
         Seed = seed,
         HalfSize = halfSize,
         GeneratorVersion = generatorVersion,
         CreatedUtc = nowUtc,
         LastPlayedUtc = nowUtc,
      };

      // Making the saves folder also makes the world folder, which UniqueName then sees as taken.
      Directory.CreateDirectory(Path.Combine(Folder, clean, SavesFolder));
      Write(info);
      return info;
   }

   public void Write(WorldInfo info) => JsonFiles.Write(InfoPath(info.Name), info);

   public SaveStore Saves(string name) => new(Path.Combine(Folder, SaveStore.Sanitize(name), SavesFolder));

   /// <summary>
   /// Builds the world the metadata describes - the generator version it was made with,
   /// so an old seed keeps producing the same map after the generator changes.
   /// </summary>
   public static SimWorld Generate(IReadOnlyList<BuildingDefinition> definitions, WorldInfo info)
   {
      var map = WorldGenerator.Generate(info.HalfSize, info.Seed, info.GeneratorVersion);
      // Worlds from generator version 4 on are built player-only; older ones keep their former
      // behaviour.
      var playerOnly = info.GeneratorVersion >= 4;

      return new SimWorld(definitions, map, playerOnly: playerOnly);
   }

   public void Delete(string name)
   {
      var path = Path.Combine(Folder, SaveStore.Sanitize(name));
      // Deletes the whole world folder, saves included, recursively.
      if (Directory.Exists(path)) Directory.Delete(path, true);
   }

   /// <summary>A name that isn't taken yet - imports and copies must never overwrite a world.</summary>
   public string UniqueName(string name)
   {
      var candidate = name;
      var suffix = 2;
      // For example, when "world" and "world 2" are taken, this returns "world 3".
      while (Directory.Exists(Path.Combine(Folder, candidate)))
      {
         candidate = $"{name} {suffix}";
         suffix++;
      }

      return candidate;
   }

   string InfoPath(string cleanName) => Path.Combine(Folder, cleanName, InfoFile);
}

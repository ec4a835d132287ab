using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenraTix.Networking.Saves;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.World;

namespace FenraTix.Networking.Data
{
    /// <summary>
    /// The world section of the server settings: which world is served and the defaults for a new one.
    /// </summary>
    public sealed class WorldConfig
    {
        /// <summary>Seed for a brand-new world.</summary>
        public ulong NewWorldSeed { get; set; }

        /// <summary>Name of the world served on the next start.</summary>
        public string ActiveWorld { get; set; } = "world";

        /// <summary>Save name to resume the active world from; empty for none.</summary>
        public string StartSave { get; set; } = "";

        /// <summary>Half the side of a new world's landmass.</summary>
        public int NewWorldHalfSize { get; set; } = 2048;

        /// <summary>Minutes between automatic world saves.</summary>
        public int AutosaveMinutes { get; set; } = 5;
    }

    /// <summary>
    /// On-disk record for one world (世界檔案): identity (seed, size, generator version) plus the
    /// play-time facts a world list shows without opening a save.
    /// </summary>
    public sealed class WorldInfo
    {
        /// <summary>Current <see cref="SchemaVersion"/> this build writes.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>The world seed.</summary>
        public ulong Seed { get; set; }

        /// <summary>When the world was created.</summary>
        public DateTime CreatedUtc { get; set; }

        /// <summary>When the world was last played.</summary>
        public DateTime LastPlayedUtc { get; set; }

        /// <summary>The simulation tick of the latest save.</summary>
        public long Tick { get; set; }

        /// <summary>File format number for this record.</summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>The world's name: also its folder under the worlds folder.</summary>
        public string Name { get; set; } = "";

        /// <summary>Half the side of the world's landmass.</summary>
        public int HalfSize { get; set; } = 100;

        /// <summary>The world generator version the world was generated under.</summary>
        public int GeneratorVersion { get; set; } = 1;

        /// <summary>Name of the latest save, without extension; empty when none was taken.</summary>
        public string LastSave { get; set; } = "";
    }

    /// <summary>
    /// The worlds folder: one sub-folder per world, named after the world, holding its
    /// <see cref="InfoFile"/> and a <see cref="SavesFolder"/> of saves.
    /// </summary>
    public sealed class WorldLibrary
    {
        /// <summary>The world information file inside a world's folder.</summary>
        public const string InfoFile = "world.json";

        /// <summary>The saves folder inside a world's folder.</summary>
        public const string SavesFolder = "saves";

        /// <summary>Opens the library on <paramref name="folder"/>, creating it if missing.</summary>
        public WorldLibrary(string folder)
        {
            // The path is kept exactly as given, and every name in this class is resolved under
            // it.
            Folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>The folder holding one sub-folder per world (世界的數據夾).</summary>
        public string Folder { get; }

        /// <summary>Every readable world, most recently played first, then by name.</summary>
        public IReadOnlyList<WorldInfo> List()
        {
            var worlds = new List<WorldInfo>();
            foreach (string folder in Directory.GetDirectories(Folder))
            {
                // Folders without a readable world.json come back as null and are left out of the
                // list.
                WorldInfo info = TryRead(Path.GetFileName(folder));
                if (info != null)
                {
                    worlds.Add(info);
                }
            }
            // Ties on the last-played time are broken by name, ignoring case, so the order is
            // stable from one call to the next.
            return worlds.OrderByDescending(w => w.LastPlayedUtc).ThenBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>True when a world with this name (or its sanitized form) exists.</summary>
        public bool Exists(string name) => File.Exists(InfoPath(SaveStore.Sanitize(name)));

        /// <summary>Reads a world's information file; null when it is missing or unreadable. The name
        /// is taken from the folder.</summary>
        public WorldInfo TryRead(string name)
        {
            try
            {
                // The name is sanitized here the same way as in Create, so a raw name finds the
                // folder Create made.
                WorldInfo info = JsonFiles.Read<WorldInfo>(InfoPath(SaveStore.Sanitize(name)));
                if (info != null)
                {
                    // The stored name is replaced with the folder's name, so a renamed folder or a
                    // hand-edited file cannot disagree with where the world lives.
                    info.Name = SaveStore.Sanitize(name);
                }
                return info;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>Creates a new world's folder and, at once, its information file.</summary>
        public WorldInfo Create(string name, ulong seed, int halfSize, DateTime nowUtc,
            int generatorVersion = 7)
        {
            // Sanitizing happens before the uniqueness check, so two raw names that sanitize to
            // the same string get separate folders.
            string clean = UniqueName(SaveStore.Sanitize(name));
            var info = new WorldInfo
            {
                Name = clean, Seed = seed, HalfSize = halfSize,
                GeneratorVersion = generatorVersion, CreatedUtc = nowUtc, LastPlayedUtc = nowUtc,
            };
            // This creates both the world folder and its saves folder, so Saves(...) points at a
            // folder that exists.
            Directory.CreateDirectory(Path.Combine(Folder, clean, SavesFolder));
            Write(info);
            return info;
        }

        /// <summary>Writes a world's information file into its folder.</summary>
        public void Write(WorldInfo info) => JsonFiles.Write(InfoPath(info.Name), info);

        /// <summary>The save store of a world's saves folder.</summary>
        public SaveStore Saves(string name) => new SaveStore(Path.Combine(Folder, SaveStore.Sanitize(name), SavesFolder));

        /// <summary>
        /// Generates a world from its record with the generator version it was created under; worlds of
        /// generator version 4 and later stream.
        /// </summary>
        public static SimWorld Generate(IReadOnlyList<BuildingDefinition> definitions, WorldInfo info) =>
            new SimWorld(definitions, WorldGenerator.Generate(info.HalfSize, info.Seed, info.GeneratorVersion),
                null, info.GeneratorVersion >= 4);

        /// <summary>Deletes a world's folder and everything in it.</summary>
        public void Delete(string name)
        {
            string folder = Path.Combine(Folder, SaveStore.Sanitize(name));
            if (Directory.Exists(folder))
            {
                // This removes the world's saves along with its folder. A missing folder is a
                // silent no-op.
                Directory.Delete(folder, recursive: true);
            }
        }

        /// <summary>Appends " 2", " 3", ... until no folder with that sanitized name exists.</summary>
        public string UniqueName(string name)
        {
            string candidate = name;
            int n = 2;
            // For example, when "world" and "world 2" both exist, the result is "world 3". The
            // name passed in should already be sanitized.
            while (Directory.Exists(Path.Combine(Folder, candidate)))
            {
                candidate = $"{name} {n}";
                n++;
            }
            return candidate;
        }

        private string InfoPath(string cleanName) => Path.Combine(Folder, cleanName, InfoFile);
    }
}

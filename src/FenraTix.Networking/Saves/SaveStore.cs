/*
 * Keeps a world's save files in one folder, one file per save, named after a sanitized name plus
 * the save extension. Save, Load, Exists and Delete each pass names through Sanitize before PathOf
 * builds the path, so the file Save wrote is the one the others find. Save writes to a side file
 * and swaps it in. List reads only each file's header through SimWorld.ReadSaveHeader to build
 * SaveInfo entries, newest first. Autosave picks one of a rotating set of numbered slots and hands
 * it to Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace FenraTix.Networking.Saves
{
    /// <summary>
    /// A read-only summary of one save file as List builds it: Name is the file name without
    /// extension, SavedAt is the file's local last-write time, and Tick and Seed come from the save
    /// header.
    /// </summary>
    public sealed class SaveInfo
    {
        public SaveInfo(string name, string path, DateTime savedAt, long tick, ulong seed)
        {
            Name = name;
            Path = path;
            SavedAt = savedAt;
            Tick = tick;
            Seed = seed;
        }

        public string Name { get; }
        public string Path { get; }
        public DateTime SavedAt { get; }
        public long Tick { get; }
        public ulong Seed { get; }
    }

    /// <summary>
    /// The folder of save files for one world. The directory is handed in.
    /// </summary>
    public sealed class SaveStore
    {
        public const string Extension = ".tgsave";
        public const string AutosavePrefix = "autosave_";
        public const string ManualSlotPrefix = "manual_slot_";

        public SaveStore(string folder)
        {
            Folder = folder;
            // Creating the folder up front keeps Directory.GetFiles in List from failing on a
            // missing directory; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
        }

        public string Folder { get; }

        public IReadOnlyList<SaveInfo> List()
        {
            var found = new List<SaveInfo>();
            foreach (var path in Directory.GetFiles(Folder, "*" + Extension))
            {
                try
                {
                    using var stream = File.OpenRead(path);
                    // Only the header is read, so listing many large saves stays cheap; the first
                    // out value is discarded.
                    Simulation.SimWorld.ReadSaveHeader(stream, out _, out var seed, out var tick);
                    found.Add(new SaveInfo(Path.GetFileNameWithoutExtension(path), path,
                        File.GetLastWriteTime(path), tick, seed));
                }
                catch (Exception e) when (e is IOException or InvalidDataException)
                {
                    // A file that is not ours, or was cut short by a crash; it is left where it is.
                }
            }
            // Sorted newest first by write time; LoadWorld in ServerHost takes the first entry as
            // the latest save.
            return found.OrderByDescending(s => s.SavedAt).ToList();
        }

        /// <summary>Save under <paramref name="name"/>, whatever shape it is in: kept to its own
        /// alphabet and length, so no caller has to be trusted not to walk out of this folder.</summary>
        public string Save(Simulation.SimWorld world, string name)
        {
            var clean = Sanitize(name);
            var path = PathOf(clean);
            // Writing to a side file first means a crash mid-write leaves the previous save
            // intact, and the .tmp name does not end in the save extension, so List does not pick
            // it up.
            var partial = path + ".tmp";
            using (var stream = File.Create(partial))
            {
                world.Save(stream, true);
            }
            // File.Move without overwrite throws when the target exists, so the old save is
            // removed just before the finished file takes its name.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(partial, path);
            // The sanitized name is returned because it can differ from the one asked for, and
            // callers record it as the save's name.
            return clean;
        }

        public Simulation.SimWorld Load(IReadOnlyList<Simulation.Buildings.BuildingDefinition> definitions,
            string name)
        {
            using var stream = File.OpenRead(PathOf(Sanitize(name)));
            return Simulation.SimWorld.Load(definitions, stream);
        }

        public bool Exists(string name) => File.Exists(PathOf(Sanitize(name)));

        public void Delete(string name)
        {
            var path = PathOf(Sanitize(name));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Autosaves cycle through fixed slots so an old save is overwritten, not kept.</summary>
        public string Autosave(Simulation.SimWorld world, int slots)
        {
            string? slot = null;
            var oldest = DateTime.MaxValue;
            // Takes the first slot with no file, otherwise the slot written longest ago: with
            // three slots where 01 and 02 exist and 03 does not, 03 is used; if all three exist
            // and 02 has the oldest UTC write time, 02 is overwritten.
            for (int i = 1; i <= slots; i++)
            {
                // The 00 format pads to two digits, giving autosave_01 through autosave_24 with
                // the default slot count.
                var name = $"{AutosavePrefix}{i:00}";
                var path = PathOf(name);
                if (!File.Exists(path))
                {
                    slot = name;
                    break;
                }
                var written = File.GetLastWriteTimeUtc(path);
                if (written < oldest)
                {
                    oldest = written;
                    slot = name;
                }
            }
            return Save(world, slot!);
        }

        /// <summary>The file name of numbered manual slot <paramref name="slot"/>, counted from 1.</summary>
        public static string ManualSlotName(int slot) => $"{ManualSlotPrefix}{slot:00}";

        /// <summary>
        /// Keeps only letters, digits, spaces, hyphens and underscores, so dots and separators
        /// cannot survive: "../x/y" becomes "xy". The result is trimmed again after filtering, cut
        /// to 48 characters, and replaced with "save" when nothing is left, which includes null
        /// input.
        /// </summary>
        public static string Sanitize(string name)
        {
            var text = new StringBuilder();
            foreach (var c in (name ?? "").Trim())
            {
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
                {
                    text.Append(c);
                }
            }
            var clean = text.ToString().Trim();
            if (clean.Length > 48)
            {
                clean = clean.Substring(0, 48);
            }
            return clean.Length == 0 ? "save" : clean;
        }

        /// <summary>
        /// Expects an already sanitized name; Autosave calls it directly with slot names it built
        /// itself.
        /// </summary>
        private string PathOf(string cleanName) => Path.Combine(Folder, cleanName + Extension);
    }
}

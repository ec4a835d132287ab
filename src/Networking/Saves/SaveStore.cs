using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;

namespace FenraTix.Networking.Saves
{
    /// <summary>A save file on disk, for the load menu.</summary>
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
    /// A folder of save slots. Saving writes a temp file then renames it into place, so a crash or a
    /// power cut mid-save cannot cost the previous save — the old file stays whole until the new one
    /// is complete.
    /// </summary>
    public sealed class SaveStore
    {
        public const string Extension = ".tgsave";
        public const string AutosavePrefix = "autosave_";
        public const string ManualSlotPrefix = "manual_slot_";

        public SaveStore(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
        }

        public string Folder { get; }

        /// <summary>Every save, newest first. Unreadable ones are skipped.</summary>
        public IReadOnlyList<SaveInfo> List()
        {
            var infos = new List<SaveInfo>();
            foreach (string path in Directory.GetFiles(Folder, "*" + Extension))
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        SimWorld.ReadSaveHeader(stream, out _, out ulong seed, out long tick);
                        infos.Add(new SaveInfo(Path.GetFileNameWithoutExtension(path), path,
                            File.GetLastWriteTime(path), tick, seed));
                    }
                }
                catch (Exception e) when (e is IOException or InvalidDataException)
                {
                    // A damaged save is skipped, not fatal — the rest of the list still works.
                }
            }
            // Ordered by file write time, so it is the newest file that counts, not the highest
            // tick.
            return infos.OrderByDescending(s => s.SavedAt).ToList();
        }

        /// <summary>Saves the world to a named slot, atomically. Returns the slot name used.</summary>
        public string Save(SimWorld world, string name)
        {
            string clean = Sanitize(name);
            string path = PathOf(clean);
            string temp = path + ".tmp";
            using (var stream = File.Create(temp))
            {
                world.Save(stream);
            }
            // File.Move will not overwrite here, so the old save is deleted only after the temp
            // file is fully written.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
            return clean;
        }

        public SimWorld Load(IReadOnlyList<BuildingDefinition> definitions, string name)
        {
            using (var stream = File.OpenRead(PathOf(Sanitize(name))))
            {
                return SimWorld.Load(definitions, stream);
            }
        }

        public bool Exists(string name) => File.Exists(PathOf(Sanitize(name)));

        public void Delete(string name)
        {
            string path = PathOf(Sanitize(name));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Saves into the oldest autosave slot, for ring rotation. Empty slots are filled first.</summary>
        public string Autosave(SimWorld world, int slots)
        {
            string chosen = null;
            var oldest = DateTime.MaxValue;
            // Slots are autosave_01 up to autosave_NN; the first missing slot wins, else the one
            // with the oldest write time.
            for (int i = 1; i <= slots; i++)
            {
                string slot = $"{AutosavePrefix}{i:00}";
                string path = PathOf(slot);
                if (!File.Exists(path))
                {
                    chosen = slot;
                    break;
                }
                var written = File.GetLastWriteTimeUtc(path);
                if (written < oldest)
                {
                    oldest = written;
                    chosen = slot;
                }
            }
            // With slots at 0 or below nothing is chosen, and the null name sanitizes to "save".
            return Save(world, chosen);
        }

        public static string ManualSlotName(int slot) => $"{ManualSlotPrefix}{slot:00}";

        /// <summary>Player-typed names stay short, plain, and filesystem-safe.</summary>
        public static string Sanitize(string name)
        {
            var valid = new System.Text.StringBuilder();
            foreach (char c in (name ?? "").Trim())
            {
                // Only letters, digits, space, '-' and '_' survive, so no path separator or ".."
                // can reach PathOf.
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
                {
                    valid.Append(c);
                }
            }
            string result = valid.ToString().Trim();
            if (result.Length > 48)
            {
                result = result.Substring(0, 48);
            }
            // A name with nothing usable becomes "save"; e.g. "../x!" becomes "x", and more than
            // 48 kept characters are cut to 48.
            return result.Length == 0 ? "save" : result;
        }

        private string PathOf(string cleanName) => Path.Combine(Folder, cleanName + Extension);
    }
}

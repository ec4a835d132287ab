// Stand-in for Unity's Application, Time, Debug, PlayerPrefs, Screen, QualitySettings and
// JsonUtility: paths under a folder the UNITY_STANDIN_DATA setting names, time from the frame loop
// (1/60 s a frame), the log on standard error, preferences kept in a file, a fixed 1920×1080 screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace UnityEngine
{
    /// <summary>The running game: its folders, version and quitting.</summary>
    public static class Application
    {
        internal const string CompanyName = "FenraTix";
        internal const string ProductName = "WellaVel";

        private static string Root => Environment.GetEnvironmentVariable(StandIn.DataFolderVariable) is string folder && folder.Length > 0
            ? Path.GetFullPath(folder)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d");

        /// <summary><c>&lt;data folder&gt;/FenraTix/WellaVel</c>, created when asked for.</summary>
        public static string persistentDataPath => Folder(Path.Combine(Root, CompanyName, ProductName));

        /// <summary><c>&lt;data folder&gt;/cache/FenraTix/WellaVel</c> (the system's temporary folder without a data folder).</summary>
        public static string temporaryCachePath => Folder(Environment.GetEnvironmentVariable(StandIn.DataFolderVariable) is string folder && folder.Length > 0
            ? Path.Combine(Root, "cache", CompanyName, ProductName)
            : Path.Combine(Path.GetTempPath(), CompanyName, ProductName));

        /// <summary>The player's data folder beside the program, as a built player has it (not created).</summary>
        public static string dataPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProductName + "_Data");

        /// <summary>The UNITY_STANDIN_VERSION setting, else 1.0.0.</summary>
        public static string version => Environment.GetEnvironmentVariable(StandIn.VersionVariable) is string v && v.Length > 0 ? v : "1.0.0";

        /// <summary>False: this is a built player.</summary>
        public static bool isEditor => false;

        /// <summary>True: the window always has focus here.</summary>
        public static bool isFocused => true;

        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Quits at the end of the frame: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Quit() => Engine.QuitRequested = true;

        private static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Time as the frame loop counts it: each frame is 1/60 s.</summary>
    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime => FrameSeconds;
        public static float unscaledDeltaTime => FrameSeconds;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time = frameCount * FrameSeconds;
            unscaledTime = time;
        }
    }

    /// <summary>The log, written to standard error.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        internal static void LogException(Exception exception) => Write("Exception: ", exception);

        private static void Write(string level, object message) => Console.Error.WriteLine(level + (message ?? "Null"));
    }

    /// <summary>Preferences, kept in <c>persistentDataPath/PlayerPrefs.txt</c> (written by Save and at quit).</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return _values;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Unescape(parts[1]), value = Unescape(parts[2]);
                    switch (parts[0])
                    {
                        case "i": _values[key] = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "f": _values[key] = float.Parse(value, CultureInfo.InvariantCulture); break;
                        default: _values[key] = value; break;
                    }
                }
                return _values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";

        /// <summary>Writes the preferences to their file.</summary>
        public static void Save()
        {
            if (_values == null) return;
            var lines = new List<string>();
            foreach (KeyValuePair<string, object> entry in _values)
            {
                string type = entry.Value is int ? "i" : entry.Value is float ? "f" : "s";
                string value = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
                lines.Add(type + "\t" + Escape(entry.Key) + "\t" + Escape(value));
            }
            File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var text = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length)
                {
                    text.Append(s[i]);
                    continue;
                }
                char next = s[++i];
                text.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
            }
            return text.ToString();
        }
    }

    /// <summary>How the window fills the screen.</summary>
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    /// <summary>A display refresh rate as a fraction.</summary>
    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    /// <summary>A display mode.</summary>
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    /// <summary>The screen: 1920×1080 at 60 Hz, full screen, until the game sets another size.</summary>
    public static class Screen
    {
        private static readonly RefreshRate Hz60 = new RefreshRate { numerator = 60, denominator = 1 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;

        /// <summary>The monitor's modes, smallest first.</summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = Hz60 },
            new Resolution { width = 1600, height = 900, refreshRateRatio = Hz60 },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = Hz60 },
        };

        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRateRatio = Hz60 };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    /// <summary>The quality levels of the URP template ("Mobile", "PC"); "PC" is current.</summary>
    public static class QualitySettings
    {
        private static int _level = 1;

        public static string[] names => new[] { "Mobile", "PC" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => _level = Math.Max(0, Math.Min(index, names.Length - 1));
    }

    /// <summary>JSON into objects, by field name.</summary>
    public static class JsonUtility
    {
        /// <summary>An object of type T with the fields the JSON names.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}

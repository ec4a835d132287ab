using System.Net.Sockets;
using FenraTix.Networking.Discovery;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Master;
using FenraTix.Networking.Data;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Saves;
using FenraTix.Networking.Transport;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;

namespace FenraTix.Networking
{
    /// <summary>The authoritative simulation and server: accepts connections (from a listening port),
    /// runs the world, autosaves, and hands the game server the mutable settings.</summary>
    public sealed class ServerHost : IDisposable
    {
        private readonly TcpListenerHost _listener;
        private double _sinceAutosave;
        private double _upsClock;
        private long _upsTicks;
        private bool _disposed;
        private MasterLink _master;

        private readonly DiscoveryResponder _discovery;
        private readonly long _serverId = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
        private ServerHost(IReadOnlyList<BuildingDefinition> definitions, ServerData data,
            ServerSettings settings, IIdentityVerifier verifier, SimWorld world, WorldInfo info, bool listen)
        {
            Definitions = definitions;
            Data = data;
            CurrentWorld = info;
            // Every world switch goes through Server.ReplaceWorld, so this one GameServer and its
            // settings outlive any world.
            Server = new GameServer(world, settings, data.Profiles, data.Bans, verifier) { WorldName = info.Name };
            Server.Log += line => Log?.Invoke(line);
            // Profile and ban changes are written as soon as they happen, not only on shutdown.
            Server.ProfilesChanged += () => Data.Profiles.Save();
            Server.BansChanged += () => Data.Bans.Save();
            Console = new ServerConsole(this);
            // Admin commands typed in-game run through the same console as the host's, tagged with
            // who sent them.
            Server.AdminCommandHandler = (caller, line) => Console.Execute(line, fromConsole: false, caller: caller);
            // Counting the starting tick as saved means an untouched world is never autosaved or
            // saved on exit.
            TickOfLastSave = world.Tick;
            StartedUtc = DateTime.UtcNow;
            _upsTicks = world.Tick;

            if (listen)
            {
                _listener = new TcpListenerHost(settings.Port);
                // A discovery port already in use only loses LAN discovery; the error is kept for
                // the startup message and hosting goes on.
                try { _discovery = new DiscoveryResponder(DiscoveryProtocol.Port); }
                catch (SocketException e) { _discoveryError = e.Message; }
            }
        }

        public event Action<string> Log;

        private readonly string _discoveryError;

        /// <summary>Why the LAN browser can't see this game, if it can't — shown at startup.</summary>
        public string DiscoveryError => _discoveryError;

        /// <summary>Where the master-server announce has got to, for the startup console.</summary>
        public string MasterStatus => _master?.Status;

        /// <summary>Starts announcing to the master server. Only for a game a player chose to put
        /// online: the announce publishes where it is, so a dedicated server would list itself on
        /// the public list just for being started, and anyone could discover and join it.</summary>
        public void StartMasterLink(string kind)
        {
            // Needs a listening port to announce, and is a no-op when called twice or with no
            // master URL.
            if (_master != null || _listener == null || string.IsNullOrWhiteSpace(Settings.MasterServer))
            {
                return;
            }
            _master = new MasterLink(Settings.MasterServer, () => (Settings.ServerName,
                CurrentWorld?.Name ?? "",
                Server.Players.Count, Settings.MaxPlayers, !string.IsNullOrEmpty(Settings.Password),
                _listener.Port), kind, line => Log?.Invoke(line));

            var report = new GameReport();
            _master.Details = () => report.Details(this, Settings.ShowPlayerNamesOnWeb);
            _master.Maps = () => report.TryTakeMaps(World, out var area, out var wholeWorld)
                ? (area, wholeWorld) : null;
        }

        /// <summary>Everything the LAN browser is told about this game.</summary>
        public ServerAnnouncement Describe() => new ServerAnnouncement
        {
            ServerId = _serverId,
            Name = Settings.ServerName, GamePort = ListenPort ?? Settings.Port,
            World = CurrentWorld.Name,
            Players = Server.Players.Count, MaxPlayers = Settings.MaxPlayers,
            HasPassword = !string.IsNullOrEmpty(Settings.Password),
            AllowNonSteam = Settings.AllowNonSteam,
            ProtocolVersion = NetMessages.ProtocolVersion,
        };


        /// <summary>The ruleset every world on this game is played with.</summary>
        public IReadOnlyList<BuildingDefinition> Definitions { get; }

        /// <summary>The one shared folder of worlds (null for the in-memory game).</summary>
        public ServerData Data { get; }

        /// <summary>The game server running the current world.</summary>
        public GameServer Server { get; }

        /// <summary>The admin console (see ServerConsole).</summary>
        public ServerConsole Console { get; }

        /// <summary>The live settings — shared with <see cref="Server"/>, edited from the menu or the console.</summary>
        public ServerSettings Settings => Server.Settings;
        public SimWorld World => Server.World;

        /// <summary>The world being run right now — its name and everything stored about it.</summary>
        public WorldInfo CurrentWorld { get; private set; }

        /// <summary>The running world's own saves folder (null for an in-memory game).</summary>
        public SaveStore Saves => Data.Worlds?.Saves(CurrentWorld.Name);
        public int? ListenPort => _listener?.Port;

        /// <summary>Bytes moved over the network ports, server-wide (null when not listening).</summary>
        public TrafficCounter Traffic => _listener?.Traffic;
        public double Ups { get; private set; }
        public DateTime StartedUtc { get; }
        public long TickOfLastSave { get; private set; }
        /// <summary>Set by the admin <c>quit</c> command; the host loop checks it.</summary>
        public bool QuitRequested { get; set; }

        // ---------- Construction ----------

        /// <summary>A server for one world in a game's worlds folder. Runs the world if it already
        /// exists, otherwise creates it. Loads the given save, else the world's newest save, else
        /// makes the world from its seed.</summary>
        /// <param name="saveName">A save to load (null = the newest one).</param>
        public static ServerHost Open(IReadOnlyList<BuildingDefinition> definitions, ServerData data,
            ServerSettings settings, IIdentityVerifier verifier, string worldName, string saveName, bool listen)
        {
            if (data.Worlds == null)
            {
                throw new InvalidOperationException("An in-memory server has no worlds; use InMemory.");
            }
            // An existing world is read as is; only an unknown name creates one, with a seed from
            // the config or from the clock.
            var info = data.Worlds.TryRead(worldName)
                ?? data.Worlds.Create(worldName, SeedOr(data.Config.World.NewWorldSeed),
                    data.Config.World.NewWorldHalfSize, DateTime.UtcNow, 7);

            var world = LoadWorld(definitions, data, info, saveName, out var loaded);
            info.LastPlayedUtc = DateTime.UtcNow;
            // A freshly generated world (loaded is null) keeps the last save name it already had.
            info.LastSave = loaded ?? info.LastSave;
            data.Worlds.Write(info);

            return new ServerHost(definitions, data, settings, verifier, world, info, listen);
        }

        /// <summary>A disposable game with a map already made — for a menu's own solo, which has no
        /// business littering the worlds folder with worlds nobody asked to keep.</summary>
        public static ServerHost InMemory(IReadOnlyList<BuildingDefinition> definitions, SimWorld world,
            ServerSettings settings, IIdentityVerifier verifier = null, bool listen = false)
        {
            var info = new WorldInfo
            {
                Name = "world", Seed = world.Map.Seed, HalfSize = world.Map.HalfSize,
                GeneratorVersion = world.Map.GeneratorVersion, CreatedUtc = DateTime.UtcNow,
            };
            return new ServerHost(definitions, ServerData.InMemory(), settings, verifier, world, info, listen);
        }

        public static ulong SeedOr(ulong seed)
        {
            if (seed != 0)
            {
                return seed;
            }
            unchecked
            {
                // Golden-ratio multiply then xor-shift spreads the clock ticks so nearby times
                // give unrelated seeds; unchecked lets the multiply wrap.
                long t = DateTime.UtcNow.Ticks * (long)0x9E3779B97F4A7C15;
                // The modulo and +1 keep the result in 1..1,000,000,000, so a generated seed is
                // never 0 and never reads back as "pick one for me".
                return (ulong)(t ^ (t >>> 29)) % 1_000_000_000UL + 1;
            }
        }

        // ---------- Per-frame ----------

        public void Update(double elapsedSeconds)
        {
            // Drains every pending TCP and master-relayed connection each frame; both are treated
            // as untrusted.
            while (_listener != null && _listener.TryAccept(out IConnection connection))
            {
                Server.Accept(connection, isTrusted: false);
            }
            _master?.Update(elapsedSeconds);
            while (_master != null && _master.TryAccept(out IConnection relayed))
            {
                Server.Accept(relayed, isTrusted: false);
            }
            _discovery?.Poll(Describe);

            Server.Update(elapsedSeconds);

            _upsClock += elapsedSeconds;
            // Ups is ticks per elapsed second over a window of at least one second; e.g. 61 ticks
            // in 1.02 s gives about 59.8.
            if (_upsClock >= 1.0)
            {
                Ups = (World.Tick - _upsTicks) / _upsClock;
                _upsTicks = World.Tick;
                _upsClock = 0;
            }

            _sinceAutosave += elapsedSeconds;
            // With AutosaveMinutes at 5 this fires every 300 s; at 0 or below it fires every
            // frame, but the tick check below still skips unchanged worlds.
            if (_sinceAutosave >= Settings.AutosaveMinutes * 60.0)
            {
                // The timer restarts even when nothing is saved, so an idle world is checked only
                // once per interval.
                _sinceAutosave = 0;
                // An in-memory game has no saves folder and is never autosaved.
                if (World.Tick != TickOfLastSave && Saves != null)
                {
                    string slot = Autosave();
                    Server.Broadcast($"Autosaved ({slot}).");
                }
            }
        }

        /// <summary>Attach an in-process connection (the loopback path).</summary>
        public void Accept(IConnection connection, bool isTrusted) => Server.Accept(connection, isTrusted);

        // ---------- Saves ----------

        /// <summary>Save now under a name. Returns the name used.</summary>
        public string Save(string name) => Record(RequireSaves().Save(World, name));

        public string SaveManualSlot(int slot) => Save(SaveStore.ManualSlotName(slot));

        /// <summary>Save into the rotating autosave ring. Returns the slot used.</summary>
        public string Autosave() => Record(RequireSaves().Autosave(World, Settings.AutosaveSlots));

        /// <summary>Load a save into the world that is running.</summary>
        public void LoadSave(string saveName) => SwitchWorld(CurrentWorld.Name, saveName);

        /// <summary>Make another world the running one — everyone follows, exactly as for a map.
        /// Loads <paramref name="saveName"/> from it when given, else its own most recent save,
        /// else makes the world fresh from its seed.</summary>
        public void SwitchWorld(string worldName, string saveName = null)
        {
            var info = RequireWorlds().TryRead(worldName)
                ?? throw new InvalidOperationException($"There is no world called \"{worldName}\". See /worlds.");
            if (saveName != null && !RequireWorlds().Saves(info.Name).Exists(saveName))
            {
                throw new InvalidOperationException($"\"{info.Name}\" has no save called \"{saveName}\". See /saves.");
            }
            // The new world is loaded before the old one is saved or replaced, so a load that
            // throws leaves the running world untouched.
            var world = LoadWorld(Definitions, Data, info, saveName, out string loaded);
            // Saved before Replace, while World and CurrentWorld still point at the world being
            // left.
            SaveIfChanged(); // the world left behind gets its tail saved
            Replace(world, info, loaded);
        }

        /// <summary>Make a world that has never been played, and make it the running one.</summary>
        public WorldInfo NewWorld(string name, ulong seed, int halfSize = 0)
        {
            var info = RequireWorlds().Create(name, SeedOr(seed),
                halfSize > 0 ? halfSize : Data.Config.World.NewWorldHalfSize,
                DateTime.UtcNow, 7);
            SaveIfChanged();
            // The fresh world becomes current first, so the "start" save lands in the new world's
            // folder.
            Replace(WorldLibrary.Generate(Definitions, info), info, loadedSave: null);
            // Gives a new world a save at once, so reopening it loads this instead of
            // regenerating.
            Save("start");
            return info;
        }

        private void Replace(SimWorld world, WorldInfo info, string loadedSave)
        {
            // The world file records the loaded save and play time before the game switches, so
            // the world list is current even if a later step fails.
            info.LastPlayedUtc = DateTime.UtcNow;
            info.LastSave = loadedSave ?? info.LastSave;
            RequireWorlds().Write(info);

            CurrentWorld = info;
            TickOfLastSave = world.Tick;
            _upsTicks = world.Tick;
            // Tick-based counters are rebased on the new world so UPS and the changed check don't
            // compare ticks across worlds.
            _sinceAutosave = 0;

            Server.ReplaceWorld(world, info.Name);
            // The active world is stored so a restart of the host reopens this one.
            Data.Config.World.ActiveWorld = info.Name;
            Data.SaveConfig();
            Log?.Invoke($"Running the world \"{info.Name}\"{(loadedSave != null ? " from " + loadedSave : " (new)")}, tick {world.Tick}.");
        }

        /// <summary>Push the server's settings down into the shared folder.</summary>
        public void StoreSettings()
        {
            Data.Config.CopyFrom(Settings);
            Data.Config.World.ActiveWorld = CurrentWorld.Name;
            Data.SaveConfig();
        }

        private string Record(string saveName)
        {
            // Every successful save marks the current tick as saved; this is what SaveIfChanged
            // and autosave compare against.
            TickOfLastSave = World.Tick;
            CurrentWorld.LastSave = saveName;
            CurrentWorld.Tick = World.Tick;
            CurrentWorld.LastPlayedUtc = DateTime.UtcNow;
            // Null-conditional because an in-memory game has no world folder to write to.
            Data.Worlds?.Write(CurrentWorld);
            return saveName;
        }

        private SaveStore RequireSaves()
        {
            return Saves ?? throw new InvalidOperationException("This game is not saved to disk.");
        }

        private WorldLibrary RequireWorlds()
        {
            return Data.Worlds ?? throw new InvalidOperationException("This game has no world folder.");
        }

        private static SimWorld LoadWorld(IReadOnlyList<BuildingDefinition> definitions, ServerData data,
            WorldInfo info, string saveName, out string loaded)
        {
            var saves = data.Worlds.Saves(info.Name);
            // A named save is sanitized the same way SaveStore names files; with no name the
            // newest save in the list is taken.
            loaded = !string.IsNullOrWhiteSpace(saveName)
                ? SaveStore.Sanitize(saveName)
                : saves.List().FirstOrDefault()?.Name;

            // A missing save silently falls back to generating from the seed; SwitchWorld checks
            // existence itself beforehand to give an error instead.
            if (loaded == null || !saves.Exists(loaded))
            {
                loaded = null;
                return WorldLibrary.Generate(definitions, info);
            }

            var world = saves.Load(definitions, loaded);
            // The world's own map is what it actually is — render off it, never off the files.
            info.Seed = world.Map.Seed;
            info.HalfSize = world.Map.HalfSize;
            info.GeneratorVersion = world.Map.GeneratorVersion;
            return world;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Only disk-access failures are swallowed, so a failed final save never stops the
            // sockets and threads below from closing.
            try
            {
                if (!SkipSaveOnDispose)
                {
                    SaveIfChanged(); // owe a host one last save; a disposable solo game does not
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke("Could not save on shutdown: " + e.Message);
            }
            // The game server shuts down before its listener and links, then profiles are written
            // last.
            Server.Shutdown();
            _master?.Dispose();
            _listener?.Dispose();
            _discovery?.Dispose();
            Data.Profiles.Save();
            (Server.Verifier as IDisposable)?.Dispose();
        }

        /// <summary>True for a game whose world is not saved when it is disposed.</summary>
        public bool SkipSaveOnDispose { get; set; }

        /// <summary>Saves only if the world changed since the last save. Returns the slot, or null.</summary>
        public string SaveIfChanged()
        {
            // Nothing to do for an in-memory game or a world with no ticks since the last save.
            if (Saves == null || World.Tick == TickOfLastSave)
            {
                return null;
            }
            // A final or switch-away save uses the autosave ring, never a named slot.
            string slot = Autosave();
            Log?.Invoke($"Saved {CurrentWorld.Name}/{slot}.");
            return slot;
        }
    }
}

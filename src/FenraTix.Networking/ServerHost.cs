/*
 * Runs a game session around one GameServer. Construction wires the server's log, profile and ban
 * change events and player admin commands into this host and its ServerConsole, and optionally
 * opens a TCP listener and a LAN discovery responder. Open or InMemory builds it. The owner then
 * calls Update each frame, which takes in connections from the listener and master link, answers
 * discovery, advances the server and runs timed autosaves. Saves go through the current world's
 * SaveStore and then Record, which moves TickOfLastSave so no further save happens until the
 * simulation advances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using FenraTix.Networking.Data;
using FenraTix.Networking.Discovery;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Master;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Saves;
using FenraTix.Networking.Transport;
using FenraTix.Simulation.Buildings;

namespace FenraTix.Networking
{
    /// <summary>
    /// What a dedicated server runs: the game logic with its simulation, a listener, and the data
    /// kept in <see cref="ServerData"/>.
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        public event Action<string>? Log;

        private readonly TcpListenerHost? _listener;
        /// <summary>
        /// Seconds since the last timed autosave check; reset when the check fires and when a world
        /// is replaced.
        /// </summary>
        private double _sinceAutosave;
        /// <summary>
        /// Together with _upsTicks, measures updates per second: seconds accumulated in the current
        /// window and the tick count at its start.
        /// </summary>
        private double _upsClock;
        private long _upsTicks;
        private bool _disposed;

        /// <summary>The buildings this world is made of.</summary>
        public IReadOnlyList<BuildingDefinition> Definitions { get; }

        private MasterLink? _master;
        private readonly DiscoveryResponder? _discovery;
        private readonly string? _discoveryError;
        /// <summary>
        /// A random per-process id for discovery announcements, taken from the first eight bytes of
        /// a new Guid.
        /// </summary>
        private readonly long _serverId = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);

        private ServerHost(IReadOnlyList<BuildingDefinition> definitions, ServerData data, ServerSettings settings,
            IIdentityVerifier? verifier, Simulation.SimWorld world, WorldInfo info, bool listen)
        {
            Definitions = definitions;
            Data = data;
            CurrentWorld = info;
            // The server shares the profile and ban stores from data, and their change events
            // write them straight back to disk.
            Server = new GameServer(world, settings, data.Profiles, data.Bans, verifier) { WorldName = info.Name };
            Server.Log += line => Log?.Invoke(line);
            Server.ProfilesChanged += () => Data.Profiles.Save();
            Server.BansChanged += () => Data.Bans.Save();
            Console = new ServerConsole(this);
            // Admin commands typed by players run through the same console as local ones, marked
            // as not from the console and carrying the caller.
            Server.AdminCommandHandler = (caller, line) => Console.Execute(line, fromConsole: false, caller);
            // Starting from the loaded tick means a world that never advances is not written again
            // on shutdown.
            TickOfLastSave = world.Tick;
            StartedUtc = DateTime.UtcNow;
            _upsTicks = world.Tick;
            // A failure to open the game port is not caught here and leaves the constructor, while
            // a failure to bind the discovery port is only kept in DiscoveryError and the server
            // runs without LAN discovery.
            if (listen)
            {
                _listener = new TcpListenerHost(settings.Port);
                try
                {
                    _discovery = new DiscoveryResponder(DiscoveryProtocol.Port);
                }
                catch (SocketException e)
                {
                    _discoveryError = e.Message;
                }
            }
        }

        public string? DiscoveryError => _discoveryError;

        public string? MasterStatus => _master?.Status;

        /// <summary>
        /// Register with the master server when <see cref="ServerSettings.MasterServer"/> names
        /// one.
        /// </summary>
        public void StartMasterLink(string kind)
        {
            // Does nothing when a link already exists, when the host is not listening, or when no
            // master server is configured; the listener is needed because its port is what gets
            // reported.
            if (_master != null || _listener == null || string.IsNullOrWhiteSpace(Settings.MasterServer))
            {
                return;
            }
            _master = new MasterLink(
                Settings.MasterServer,
                () => (Settings.ServerName, CurrentWorld?.Name ?? "", Server.Players.Count, Settings.MaxPlayers,
                       !string.IsNullOrEmpty(Settings.Password), _listener.Port),
                kind,
                line => Log?.Invoke(line));
            var report = new GameReport();
            _master.Details = () => report.Details(this, Settings.ShowPlayerNamesOnWeb);
            // Yields null when the report has no maps to hand over.
            _master.Maps = () => report.TryTakeMaps(World, out var area, out var wholeWorld)
                ? (area, wholeWorld) : null;
        }

        /// <summary>
        /// Advertises the port actually bound, which differs from Settings.Port when the listener
        /// was opened on port 0; without a listener it falls back to the configured port.
        /// </summary>
        public ServerAnnouncement Describe() => new()
        {
            ServerId = _serverId,
            Name = Settings.ServerName,
            GamePort = ListenPort ?? Settings.Port,
            World = CurrentWorld.Name,
            Players = Server.Players.Count,
            MaxPlayers = Settings.MaxPlayers,
            HasPassword = !string.IsNullOrEmpty(Settings.Password),
            AllowNonSteam = Settings.AllowNonSteam,
            ProtocolVersion = NetMessages.ProtocolVersion
        };

        #region The world

        public ServerSettings Settings => Server.Settings;

        public Simulation.SimWorld World => Server.World;

        public ServerData Data { get; }

        public GameServer Server { get; }

        public ServerConsole Console { get; }

        public WorldInfo CurrentWorld { get; private set; }

        /// <summary>Null for a game that is not saved to disk.</summary>
        public SaveStore? Saves => Data.Worlds?.Saves(CurrentWorld.Name);

        public int? ListenPort => _listener?.Port;

        public TrafficCounter? Traffic => _listener?.Traffic;

        /// <summary>
        /// Load the world named <paramref name="worldName"/>, or generate it when it does not
        /// exist or has no save.
        /// </summary>
        public static ServerHost Open(IReadOnlyList<BuildingDefinition> definitions, ServerData data,
            ServerSettings settings, IIdentityVerifier? verifier, string worldName,
            string? saveName, bool listen)
        {
            if (data.Worlds == null)
            {
                throw new InvalidOperationException("An in-memory server has no worlds; use InMemory.");
            }
            // Reuses the world's stored info when it exists; otherwise creates the world with the
            // configured seed, or a derived one when that seed is 0, and the configured half size.
            var info = data.Worlds.TryRead(worldName)
                       ?? data.Worlds.Create(worldName, SeedOr(data.Config.World.NewWorldSeed),
                           data.Config.World.NewWorldHalfSize, DateTime.UtcNow, 7);
            var world = LoadWorld(definitions, data, info, saveName, out var loadedSave);
            // The world's record is updated and written before the host is built.
            info.LastPlayedUtc = DateTime.UtcNow;
            // When a fresh world was generated, no save was loaded and the previously recorded
            // save name is kept.
            info.LastSave = loadedSave ?? info.LastSave;
            data.Worlds.Write(info);
            return new ServerHost(definitions, data, settings, verifier, world, info, listen);
        }

        /// <summary>
        /// A world with nothing on disk behind it. <paramref name="world"/> is the one to run.
        /// </summary>
        public static ServerHost InMemory(IReadOnlyList<BuildingDefinition> definitions, Simulation.SimWorld world,
            ServerSettings settings, IIdentityVerifier? verifier = null, bool listen = false)
        {
            // The info copies seed, half size and generator version from the given world's map,
            // under the fixed name "world".
            var info = new WorldInfo { Name = "world", Seed = world.Map.Seed, HalfSize = world.Map.HalfSize,
                GeneratorVersion = world.Map.GeneratorVersion, CreatedUtc = DateTime.UtcNow };
            return new ServerHost(definitions, ServerData.InMemory(null), settings, verifier, world, info,
                listen);
        }

        /// <summary>
        /// A nonzero seed is returned unchanged. For 0, one is derived from the current time, mixed
        /// by a multiply and a shift, then reduced with % 1_000_000_000 + 1, so the result lies
        /// between 1 and 1,000,000,000 and is never 0.
        /// </summary>
        public static ulong SeedOr(ulong seed)
        {
            if (seed != 0)
            {
                return seed;
            }
            // unchecked is needed to reinterpret the constant, which exceeds long.MaxValue, as a
            // signed long.
            long ticks = DateTime.UtcNow.Ticks * unchecked((long)0x9E3779B97F4A7C15UL);
            // >>> is an unsigned shift, so the product's sign bit does not spread into the mixed
            // bits, and the cast to ulong comes before the modulo so it never sees a negative
            // value.
            return (ulong)(ticks ^ (ticks >>> 29)) % 1_000_000_000 + 1;
        }

        #endregion

        #region Running

        public double Ups { get; private set; }

        public DateTime StartedUtc { get; }

        public long TickOfLastSave { get; private set; }

        public bool QuitRequested { get; set; }

        public void Update(double elapsedSeconds)
        {
            // New connections are handed to the server before it updates this frame.
            while (_listener != null && _listener.TryAccept(out var connection))
            {
                Server.Accept(connection, false);
            }
            if (_master != null)
            {
                _master.Update(elapsedSeconds);
                // Connections relayed through the master link join the same way as direct ones, as
                // not trusted.
                while (_master.TryAccept(out var relayed))
                {
                    Server.Accept(relayed, false);
                }
            }
            // Describe is passed uncalled, leaving the responder to build the announcement when it
            // needs one.
            _discovery?.Poll(Describe);
            Server.Update(elapsedSeconds, 8);
            _upsClock += elapsedSeconds;
            // Once at least a second has gone by, UPS is ticks advanced over the seconds in the
            // window: 61 ticks over 1.02 s gives about 59.8.
            if (_upsClock >= 1.0)
            {
                Ups = (World.Tick - _upsTicks) / _upsClock;
                _upsTicks = World.Tick;
                _upsClock = 0;
            }
            _sinceAutosave += elapsedSeconds;
            // With the default 5 minutes the check fires every 300 seconds, and the timer restarts
            // even when nothing gets saved.
            if (_sinceAutosave >= Settings.AutosaveMinutes * 60.0)
            {
                _sinceAutosave = 0;
                // Nothing is written when the simulation has not moved since the last save or when
                // the game has no save folder.
                if (World.Tick != TickOfLastSave && Saves != null)
                {
                    var name = Autosave();
                    Server.Broadcast($"Autosaved ({name}).");
                }
            }
        }

        /// <summary>A connection that arrived by some way other than this listener.</summary>
        public void Accept(IConnection connection, bool isTrusted) => Server.Accept(connection, isTrusted);

        #endregion

        #region Saving, and worlds

        public string Save(string name)
        {
            // Record stores the sanitized name the store actually used, not the one passed in.
            return Record(RequireSaves().Save(World, name));
        }

        /// <summary>Save to numbered slot <paramref name="slot"/>, counted from 1.</summary>
        public string SaveManualSlot(int slot) => Save(SaveStore.ManualSlotName(slot));

        public string Autosave()
        {
            // The slot count comes from settings, and Record then marks the current tick as saved.
            return Record(RequireSaves().Autosave(World, Settings.AutosaveSlots));
        }

        public void LoadSave(string saveName) => SwitchWorld(CurrentWorld.Name, saveName);

        /// <param name="saveName">null for the world's newest save, or a fresh one when it has
        /// none.</param>
        public void SwitchWorld(string worldName, string? saveName = null)
        {
            // The world and, when named, the save are both checked before anything changes, so a
            // bad name leaves the running world as it is.
            var info = RequireWorlds().TryRead(worldName)
                       ?? throw new InvalidOperationException($"There is no world called \"{worldName}\". See /worlds.");
            if (saveName != null && !RequireWorlds().Saves(info.Name).Exists(saveName))
            {
                throw new InvalidOperationException(
                    $"\"{info.Name}\" has no save called \"{saveName}\". See /saves.");
            }
            // Loading comes first so a failed load throws before the old world is saved or
            // replaced; SaveIfChanged must still run before Replace, while World and CurrentWorld
            // still refer to the outgoing world and its save folder.
            var world = LoadWorld(Definitions, Data, info, saveName, out var loadedSave);
            SaveIfChanged();
            Replace(world, info, loadedSave);
        }

        /// <summary>Generate a world from a seed, start it, and save it.</summary>
        public WorldInfo NewWorld(string name, ulong seed, int halfSize = 0)
        {
            // A halfSize of 0 or less takes the configured default, and a seed of 0 is replaced
            // through SeedOr.
            var info = RequireWorlds().Create(name, SeedOr(seed),
                halfSize > 0 ? halfSize : Data.Config.World.NewWorldHalfSize, DateTime.UtcNow, 7);
            SaveIfChanged();
            Replace(WorldLibrary.Generate(Definitions, info), info, null);
            // Runs after Replace, so the "start" save goes into the new world's folder and Record
            // updates the new world's info.
            Save("start");
            return info;
        }

        #endregion

        public void StoreSettings()
        {
            // Copies the live settings and the name of the running world into the config, then
            // writes it to disk.
            Data.Config.CopyFrom(Settings);
            Data.Config.World.ActiveWorld = CurrentWorld.Name;
            Data.SaveConfig();
        }

        /// <summary>
        /// Whether to skip writing the world out when disposed, for an owner that saves on its
        /// own schedule.
        /// </summary>
        public bool SkipSaveOnDispose { get; set; }

        public void Dispose()
        {
            // A second Dispose returns at once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Disk errors while saving are logged and do not stop the shutdown; any other
            // exception propagates.
            try
            {
                if (!SkipSaveOnDispose)
                {
                    SaveIfChanged();
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke($"Could not save on shutdown: {e.Message}");
            }
            // Shutdown runs with its message after the final save and before the master link,
            // listener and discovery responder are disposed.
            Server.Shutdown("The server is shutting down.");
            _master?.Dispose();
            _listener?.Dispose();
            _discovery?.Dispose();
            Data.Profiles.Save();
            (Server.Verifier as IDisposable)?.Dispose();
        }

        /// <summary>Write the world out if the simulation has moved on since it was saved.</summary>
        public string? SaveIfChanged()
        {
            // Skipped when the tick equals the one last set by Record or Replace, so an idle world
            // is not rewritten; otherwise the world goes to an autosave slot.
            if (Saves == null || World.Tick == TickOfLastSave)
            {
                return null;
            }
            var name = Autosave();
            Log?.Invoke($"Saved {CurrentWorld.Name}/{name}.");
            return name;
        }

        /// <summary>
        /// Makes the new world current and marks it played now, resets the save and UPS baselines
        /// to its tick so it does not count as changed straight away, hands it to the server, and
        /// writes its name into the config as the active world.
        /// </summary>
        private void Replace(Simulation.SimWorld world, WorldInfo info, string? loadedSave)
        {
            info.LastPlayedUtc = DateTime.UtcNow;
            // For a generated world loadedSave is null, and the recorded last save is left as it
            // was.
            info.LastSave = loadedSave ?? info.LastSave;
            RequireWorlds().Write(info);
            CurrentWorld = info;
            TickOfLastSave = world.Tick;
            _upsTicks = world.Tick;
            _sinceAutosave = 0;
            Server.ReplaceWorld(world, info.Name);
            Data.Config.World.ActiveWorld = info.Name;
            Data.SaveConfig();
            Log?.Invoke($"Running the world \"{info.Name}\"" +
                        $"{(loadedSave != null ? $" from {loadedSave}" : " (new)")}, tick {world.Tick}.");
        }

        /// <summary>
        /// Marks the current tick as saved and records the save name, tick and time in the world's
        /// info; with no world folder the info is only updated in memory.
        /// </summary>
        private string Record(string saveName)
        {
            TickOfLastSave = World.Tick;
            CurrentWorld.LastSave = saveName;
            CurrentWorld.Tick = World.Tick;
            CurrentWorld.LastPlayedUtc = DateTime.UtcNow;
            Data.Worlds?.Write(CurrentWorld);
            return saveName;
        }

        private SaveStore RequireSaves() =>
            Saves ?? throw new InvalidOperationException("This game is not saved to disk.");

        private WorldLibrary RequireWorlds() =>
            Data.Worlds ?? throw new InvalidOperationException("This game has no world folder.");

        /// <summary>
        /// The simulation to start from: the save named, else <paramref name="info"/>'s newest,
        /// else a fresh one generated from it. A save is authoritative on its seed.
        /// </summary>
        private static Simulation.SimWorld LoadWorld(IReadOnlyList<BuildingDefinition> definitions,
            ServerData data, WorldInfo info, string? saveName, out string? loaded)
        {
            // Callers make sure a world folder exists: Open checks Data.Worlds first and
            // SwitchWorld goes through RequireWorlds.
            var saves = data.Worlds!.Saves(info.Name);
            // A named save is sanitized so it matches the file Save wrote; with no name, List's
            // first entry is the most recently written save.
            loaded = !string.IsNullOrWhiteSpace(saveName)
                ? SaveStore.Sanitize(saveName)
                : saves.List().FirstOrDefault()?.Name;
            // A named save that is missing, or a world with no saves at all, falls back to
            // generating from info and reports that no save was loaded.
            if (loaded == null || !saves.Exists(loaded))
            {
                loaded = null;
                return WorldLibrary.Generate(definitions, info);
            }
            var world = saves.Load(definitions, loaded);
            // The loaded map overrides the info's seed, half size and generator version, so the
            // stored record matches the save.
            info.Seed = world.Map.Seed;
            info.HalfSize = world.Map.HalfSize;
            info.GeneratorVersion = world.Map.GeneratorVersion;
            return world;
        }
    }
}

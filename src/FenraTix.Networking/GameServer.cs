using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FenraTix.Networking.Data;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Transport;
using FenraTix.Simulation;
using FenraTix.Simulation.Commands;

namespace FenraTix.Networking
{
    /// <summary>
    /// The authoritative host of a game: it keeps the <see cref="SimWorld"/>,
    /// admits players and remembers their profiles.
    ///
    /// When the settings ask for it, a server nobody is connected to stops
    /// simulating instead of burning a core on an empty world.
    ///
    /// One tick is exactly 1/60 s no matter how many ticks a frame runs.
    /// </summary>
    public sealed class GameServer
    {
        /// <summary>
        /// This is fixed, so the simulation runs the same whatever the frame rate is.
        /// </summary>
        private const double StepSeconds = 1.0 / SimConstants.TicksPerSecond;

        /// <summary>
        /// Seconds a Steam login may wait for Steam's answer.
        /// </summary>
        private const double VerifyTimeoutSeconds = 20;

        /// <summary>
        /// Seconds between pings.
        /// </summary>
        public const double PingIntervalSeconds = 2;

        /// <summary>
        /// Longest accepted chat line.
        /// </summary>
        public const int MaxChatLength = 200;

        /// <summary>
        /// Shortest gap accepted between two chat lines from one player, so a flooding
        /// client gets through at the speed of a chat.
        /// </summary>
        private const double ChatCooldownSeconds = 0.3;

        /// <summary>
        /// How many empty ticks in a row are collected before they go out as one message.
        /// </summary>
        private const int EmptyTickBatch = 3;

        /// <summary>
        /// First tick of the quiet stretch now being counted.
        /// </summary>
        private long _emptyFirst;

        /// <summary>
        /// How many empty ticks follow on from <see cref="_emptyFirst"/>.
        /// </summary>
        private int _emptyCount;

        private double _nextPing;
        private double _accumulator;

        private double _clock;
        private readonly Stopwatch _pingClock = Stopwatch.StartNew();

        private readonly List<Player> _players = new List<Player>();
        private readonly List<IConnection> _pending = new List<IConnection>();
        private readonly List<Verifying> _verifying = new List<Verifying>();

        /// <summary>
        /// Commands waiting for the next tick that is simulated.
        /// </summary>
        private readonly List<SimCommand> _incoming = new List<SimCommand>();

        private readonly List<PlayerInfo> _playerInfos = new List<PlayerInfo>();

        /// <summary>
        /// Connections allowed in by the hosting game instead of by a Steam login.
        /// </summary>
        private readonly List<IConnection> _trusted = new List<IConnection>();

        /// <summary>
        /// Whether the previous Update simulated, so the log notes when the server
        /// starts or stops.
        /// </summary>
        private bool _wasRunning = true;

        public string WorldName { get; set; } = "";

        /// <summary>
        /// The clock the server reads the current date from.
        /// </summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// Identities that logged in without Steam and gave the admin password; they become admins when they join.
        /// </summary>
        private readonly HashSet<string> _nonSteamAdmins = new HashSet<string>();

        public GameServer(SimWorld world, ServerSettings settings, PlayerProfileStore profiles = null,
            BanList bans = null, IIdentityVerifier verifier = null)
        {
            World = world;
            // World errors are logged and the server keeps running.
            World.Error += ReportSimulationError;
            Settings = settings;
            Profiles = profiles ?? new PlayerProfileStore(null);
            Bans = bans ?? new BanList(null);
            Verifier = verifier;
        }

        public event Action<string> Log;

        /// <summary>
        /// Every command, as it is queued, with its tick and the player it came from.
        /// </summary>
        public event Action<string> Trace;

        private void ReportSimulationError(string text) => Log?.Invoke("ERROR in the simulation (the game goes on): " + text);
        public event Action ProfilesChanged;
        public event Action BansChanged;

        /// <summary>
        /// Raised after <see cref="ReplaceWorld"/> has sent the new world to every player.
        /// </summary>
        public event Action WorldReplaced;

        /// <summary>
        /// The world being played.
        /// Replaced by <see cref="ReplaceWorld"/> (loading a saved game).
        /// </summary>
        public SimWorld World { get; private set; }

        public ServerSettings Settings { get; }
        public PlayerProfileStore Profiles { get; }
        public BanList Bans { get; }

        /// <summary>
        /// Asks Steam whether a connecting login is genuine. Without one, Steam
        /// logins from outside are refused.
        /// </summary>
        public IIdentityVerifier Verifier { get; }

        /// <summary>
        /// While paused the server keeps accepting players and logging them in but the world
        /// stands still.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary>
        /// Whether the world is being simulated right now: not paused and, when the settings
        /// pause an empty server, at least one player in.
        /// </summary>
        public bool IsRunning => !IsPaused && (!Settings.PauseWhenEmpty || _players.Count != 0);

        /// <summary>
        /// The player list as last sent to everyone.
        /// </summary>
        public IReadOnlyList<PlayerInfo> Players => _playerInfos;

        /// <summary>
        /// Admin commands arrive as text; this handler carries them out and returns
        /// the lines of the answer.
        /// </summary>
        public Func<PlayerInfo, string, IReadOnlyList<string>> AdminCommandHandler { get; set; }

        /// <summary>
        /// Hands a new connection to the server. Called by a transport; the server
        /// reads the client's hello itself.
        /// </summary>
        /// <param name="isTrusted">
        /// The local player's own game: accepted without proof, which a remote computer
        /// is not.
        /// </param>
        public void Accept(IConnection connection, bool isTrusted = false)
        {
            // Trust is remembered per connection until Admit or a refusal removes it.
            _pending.Add(connection);
            if (isTrusted) _trusted.Add(connection);
        }

        /// <summary>
        /// Whether the online player with this profile is an admin.
        /// </summary>
        public bool IsAdmin(int playerId) => _players.Find(p => p.Profile.Id == playerId)?.IsAdmin ?? false;

        public bool IsOnline(int playerId) => _players.Exists(p => p.Profile.Id == playerId);

        /// <summary>
        /// Remote address of an online player; null when the player is not online.
        /// </summary>
        public string AddressOf(int playerId) => _players.Find(p => p.Profile.Id == playerId)?.Address;

        /// <summary>
        /// When an online player came in; null when the player is not online.
        /// </summary>
        public DateTime? ConnectedSinceUtc(int playerId) => _players.Find(p => p.Profile.Id == playerId)?.ConnectedUtc;

        /// <summary>
        /// How many commands an online player has sent this session.
        /// </summary>
        public long CommandsFrom(int playerId) => _players.Find(p => p.Profile.Id == playerId)?.Commands ?? 0;

        /// <summary>
        /// Bytes in and out of an online player's connection; zeros when the player is not
        /// online or not connected over TCP.
        /// </summary>
        public (long bytesIn, long bytesOut) TrafficOf(int playerId)
        {
            return _players.Find(p => p.Profile.Id == playerId)?.Connection is TcpConnection connection ? (connection.BytesIn, connection.BytesOut) : (0, 0);
        }

        /// <summary>
        /// Makes a profile an admin or takes that away, also for the player when online.
        /// </summary>
        public bool SetAdmin(int profileId, bool isAdmin)
        {
            var profile = Profiles.Find(profileId);
            if (profile == null) return false;
            profile.IsAdmin = isAdmin;
            ProfilesChanged?.Invoke();

            var player = _players.Find(p => ReferenceEquals(p.Profile, profile));
            if (player != null)
            {
                // The host stays an admin even when its profile loses the flag.
                player.IsAdmin = isAdmin || player.IsHost;
                player.Connection.Send(NetMessages.AdminReply(player.IsAdmin,
                    new[] { player.IsAdmin ? "You are now an admin on this server." : "You are no longer an admin." }));
                RebuildPlayerList();
            }
            return true;
        }

        /// <summary>
        /// Cuts the player off and keeps them out next time: by their identity and, for
        /// a player without Steam, by their address as well. The host cannot be banned.
        /// </summary>
        public bool Ban(int playerId, string reason)
        {
            var player = _players.Find(p => p.Profile.Id == playerId);
            var profile = player?.Profile ?? Profiles.Find(playerId);
            // An offline player can still be banned through their stored profile; the host only
            // when not the player online now, since IsHost lives on the online player.
            if (profile == null || (player?.IsHost ?? false)) return false;

            var when = UtcNow();
            Bans.Add("identity", profile.Identity, profile.DisplayName, reason, when);

            // A Steam account identifies the player well enough; anyone else is
            // kept out by their address too.
            bool steam =
                PlayerIdentity.TryParse(profile.Identity, out var identity) &&
                identity.Kind == IdentityKind.Steam;
            // The current address is used when online, otherwise the one recorded at the last
            // join.
            string address = player?.Address ?? profile.LastAddress;
            if (!steam && !string.IsNullOrEmpty(address))
            {
                Bans.Add("address", address, profile.DisplayName, reason, when);
            }

            BansChanged?.Invoke();

            if (player != null) Kick(playerId, reason);
            return true;
        }

        /// <summary>
        /// Bans by what the admin typed: an identity when it reads as one, anything
        /// else as an address.
        /// </summary>
        public bool BanValue(string value, string reason)
        {
            var kind = PlayerIdentity.TryParse(value, out _) ? "identity" : "address";
            // An address is reduced to its host, as Admit does, so that the ban matches.
            string spelled = kind == "address" ? HostOf(value.Trim()) : value.Trim();
            if (!Bans.Add(kind, spelled, "", reason, UtcNow())) return false;

            BansChanged?.Invoke();
            // Kicks everyone online whom the new ban matches.
            foreach (var online in _players.ToArray())
            {
                // The host is never kicked by a ban.
                if (!online.IsHost && Bans.Match(online.Identity.Key, online.Address) != null)
                    Kick(online.Profile.Id, reason);
            }
            return true;
        }

        /// <summary>
        /// Removes the bans matching what the admin typed. Returns how many were removed.
        /// </summary>
        public int Unban(string valueOrName)
        {
            int removed = Bans.Remove(valueOrName);
            if (removed > 0)
            {
                BansChanged?.Invoke();
            }

            return removed;
        }

        /// <summary>
        /// Advances the server by the given seconds of real time: takes clients
        /// in, reads their messages, pings them and simulates full ticks.
        /// Returns how many ticks ran.
        /// </summary>
        /// <remarks>
        /// Catching up after a long stretch is capped at <paramref name="maxSteps"/>
        /// a call: better a moment of stutter than a simulation feeding on itself.
        /// </remarks>
        public int Update(double elapsedSeconds, int maxSteps = 8)
        {
            _clock += elapsedSeconds;
            HandlePending();
            HandleVerifying();
            HandlePlayers();
            PingPlayers();

            bool running = IsRunning;

            if (running != _wasRunning)
            {
                _wasRunning = running;
                Log?.Invoke(running
                    ? "Running."
                    : IsPaused ? "Paused." : "Paused: nobody is connected.");
            }

            if (!running)
            {
                // Ticks still held back go out now, before the world stands still, so clients are
                // not left a few ticks behind.
                FlushEmptyTicks();
                // Time spent stopped is dropped, so resuming does not burst through the ticks that
                // were skipped.
                _accumulator = 0;
                return 0;
            }

            _accumulator += elapsedSeconds;

            int steps = 0;
            // Each pass takes exactly one StepSeconds out of the accumulator, so any fraction of a
            // tick carries over to the next Update.
            while (_accumulator >= StepSeconds && steps < maxSteps)
            {
                _accumulator -= StepSeconds;
                StepOnce();
                steps++;
            }

            if (steps == maxSteps)
            {
                // Hitting the cap throws the backlog away and keeps at most one step's worth, so a
                // long stall does not make later calls run catch-up ticks too. For example, 0.5 s
                // elapsed with an empty accumulator: 8 ticks use up 0.1333 s, and the remaining
                // 0.3667 s is cut to 0.0167 s.
                _accumulator = Math.Min(_accumulator, StepSeconds);
            }

            return steps;
        }

        /// <summary>
        /// Puts a different world in place of the running one (loading a saved game) and
        /// sends it to every online player.
        /// </summary>
        public void ReplaceWorld(SimWorld world, string worldName)
        {
            FlushEmptyTicks();
            // The old world's Error event is dropped so it no longer reports into this server's
            // log.
            World.Error -= ReportSimulationError;
            World = world;
            World.Error += ReportSimulationError;
            WorldName = worldName ?? "";
            // Commands queued for the old world are dropped, and leftover partial-tick time is
            // dropped with them.
            _incoming.Clear();
            _accumulator = 0;

            // The loaded world may not know the names of the players online now.
            foreach (var player in _players)
            {
                // These are queued after the clear so they apply to the new world.
                QueueName(player.Profile.Id, player.Name);
            }

            byte[] snapshot = Snapshot();
            foreach (var player in _players)
            {
                var info = new WelcomeInfo(player.Profile.Id, player.Name, null,
                    reason: NetMessages.WelcomeWorldChanged, Settings.ServerName, WorldName);
                player.Connection.Send(NetMessages.Welcome(info, snapshot));
            }

            WorldReplaced?.Invoke();
        }

        /// <summary>Cuts a player off and says why.</summary>
        public void Kick(int playerId, string reason)
        {
            var player = _players.Find(p => p.Profile.Id == playerId);
            if (player == null) return;
            player.Connection.Send(NetMessages.Reject(reason));
            Disconnect(player, player.Name + " was kicked: " + reason);
        }

        /// <summary>
        /// Sends a notice to every player.
        /// </summary>
        public void Broadcast(string notice)
        {
            Log?.Invoke(notice);
            Broadcast(NetMessages.Notice(notice));
        }

        /// <summary>
        /// Sends a notice to one player: an admin command's answer must not go to
        /// everybody.
        /// </summary>
        public void Tell(int playerId, string notice) =>
            _players.Find(p => p.Profile.Id == playerId)?.Connection.Send(NetMessages.Notice(notice));

        /// <summary>
        /// Says goodbye to everybody and takes the server down.
        /// </summary>
        public void Shutdown(string reason)
        {
            foreach (var verifying in _verifying)
            {
                verifying.Connection.Send(NetMessages.Reject(reason));
                verifying.Connection.Close();
                // Steam checks still running are ended along with the connections.
                Verifier?.End(verifying.Login.Identity.SteamId);
            }
            _verifying.Clear();

            // Connections whose hello has not come yet are turned away too.
            foreach (var pending in _pending)
            {
                pending.Send(NetMessages.Reject(reason));
                pending.Close();
            }
            _pending.Clear();

            // This works on a copy because Leave removes from _players.
            foreach (var player in _players.ToArray())
            {
                player.Connection.Send(NetMessages.Reject(reason));
                Leave(player);
            }
            // No player list is broadcast here, because every connection is already closed.
            _players.Clear();
            _playerInfos.Clear();
        }

        /// <summary>
        /// Simulates one tick and distributes what happened in it.
        /// </summary>
        private void StepOnce()
        {
            // This is read before Step, so this tick's commands are scheduled for the tick about
            // to run and the bundle carries that same number.
            long tick = World.Tick;

            // The queue is copied and then emptied, so anything queued while the world steps waits
            // for the next tick.
            var tickCommands = _incoming.ToArray();
            _incoming.Clear();
            foreach (var command in tickCommands)
            {
                World.Schedule(tick, command);
            }

            World.Step();

            // Quiet ticks are collected and sent as one message instead of one
            // message each; a tick with commands sends the collected ones first.
            if (tickCommands.Length == 0)
            {
                // The first quiet tick of a run sets the start. Quiet ticks 10, 11 and 12 go out
                // as one message (10, 3).
                if (_emptyCount == 0) _emptyFirst = tick;
                _emptyCount++;
                if (_emptyCount >= EmptyTickBatch) FlushEmptyTicks();
            }
            else
            {
                // Held-back quiet ticks go out first, so clients receive the ticks in order.
                FlushEmptyTicks();
                Broadcast(NetMessages.TickBundle(tick, tickCommands));
            }

            // Every 300 ticks the players get a checksum of the world to compare with their own.
            if (World.Tick % SimConstants.ChecksumIntervalTicks == 0)
            {
                Broadcast(NetMessages.Checksum(World.Tick, World.ComputeChecksum()));
            }
        }

        /// <summary>
        /// Accepts pending connections: reads their hello, checks version and name
        /// and lets them in or turns them away.
        /// </summary>
        /// <remarks>
        /// Walked backwards because connections leave the list while it is walked.
        /// </remarks>
        private void HandlePending()
        {
            for (int index = _pending.Count - 1; index >= 0; index--)
            {
                var connection = _pending[index];

                if (!connection.IsOpen)
                {
                    _pending.RemoveAt(index);
                    _trusted.Remove(connection);
                    continue;
                }

                if (!connection.TryReceive(out byte[] data))
                {
                    continue;
                }

                // The connection leaves the pending list before its hello is read, so every
                // outcome below (refusal, exception or admission) takes it out exactly once.
                _pending.RemoveAt(index);

                try
                {
                    using var reader = NetMessages.Open(data, out var type);
                    if (type != MessageType.Hello)
                    {
                        Refuse(connection, "Expected a hello.");
                        continue;
                    }

                    int version = reader.ReadInt32();
                    if (version != NetMessages.ProtocolVersion)
                    {
                        // The trusted mark is dropped on every refusal; otherwise it would stay
                        // behind for a connection that has been closed.
                        _trusted.Remove(connection);
                        Refuse(connection,
                            $"Version mismatch: the server runs protocol 26, you run {version}. " +
                            "Update the game or the server.");
                        continue;
                    }

                    Admit(connection, NetMessages.ReadHelloAfterVersion(reader));
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentOutOfRangeException)
                {
                    _trusted.Remove(connection);
                    Refuse(connection, "Bad hello.");
                }
            }
        }

        private void Admit(IConnection connection, ClientLogin login)
        {
            // Remove both reads the trusted mark and clears it, so a connection counts as trusted
            // for this one login only.
            bool trusted = _trusted.Remove(connection);
            // The port is stripped so that address bans match whatever port the client used this
            // time.
            string address = HostOf(connection.RemoteAddress);
            var identity = login.Identity;

            // A login without any identity is only let in from the trusted host.
            if (!trusted && identity.Kind == IdentityKind.Local)
            {
                Refuse(connection, "Start Steam to join, or tick \"Connect without Steam\".");
                return;
            }

            // The admin password doubles as the go-ahead for a login that Steam
            // did not vouch for.
            bool adminByPassword = !string.IsNullOrEmpty(Settings.AdminPassword)
                                   && login.Password == Settings.AdminPassword;

            // Unless the server allows it, a login Steam did not vouch for is let in
            // only with the admin password.
            if (!trusted && identity.Kind == IdentityKind.Unverified && !Settings.AllowNonSteam)
            {
                bool allowed = adminByPassword;
                if (!allowed)
                {
                    Refuse(connection, "Connecting without Steam is for admins only: " +
                                       "type the admin password as the password.");
                    return;
                }

                if (adminByPassword)
                {
                    var known = Profiles.Find(identity.Key);
                    // A stored profile is made an admin only if one already exists; a first visit
                    // is handled later through _nonSteamAdmins in Join.
                    if (known is { IsAdmin: false })
                    {
                        known.IsAdmin = true;
                    }
                }
            }

            // The trusted host is never checked against the ban list.
            var ban = trusted ? null : Bans.Match(identity.Key, address);
            if (ban != null)
            {
                Refuse(connection, "You are banned from this server" +
                                   (ban.Reason.Length > 0 ? $": {ban.Reason}" : "."));
                return;
            }

            // The admin password also stands in for the server password.
            if (!trusted && !adminByPassword && !string.IsNullOrEmpty(Settings.Password) &&
                login.Password != Settings.Password)
            {
                Refuse(connection, "Wrong password.");
                return;
            }

            // One identity may be connected only once, whether already playing or
            // still being checked.
            foreach (var other in _players)
            {
                if (other.Identity.Equals(identity))
                {
                    Refuse(connection,
                        identity.Kind == IdentityKind.Steam
                            ? "Your Steam account is already connected to this server."
                            : $"Someone called \"{identity.Name}\" is already connected without Steam. Pick another test name.");
                    return;
                }
            }
            foreach (var verifying in _verifying)
            {
                if (verifying.Login.Identity.Equals(identity))
                {
                    Refuse(connection,
                        identity.Kind == IdentityKind.Steam
                            ? "Your Steam account is already connected to this server."
                            : $"Someone called \"{identity.Name}\" is already connected without Steam. Pick another test name.");
                    return;
                }
            }

            // Logins still waiting on Steam take up a slot, so a burst of logins cannot go past
            // MaxPlayers.
            if (_players.Count + _verifying.Count >= Settings.MaxPlayers)
            {
                Refuse(connection, $"The server is full ({Settings.MaxPlayers} players).");
                return;
            }

            // Steam logins from outside are confirmed with Steam itself before the
            // player joins.
            if (identity.Kind == IdentityKind.Steam && !trusted)
            {
                if (Verifier == null || !Verifier.IsAvailable)
                {
                    string why = Verifier?.UnavailableReason ?? "Steam is not available on the server";
                    Refuse(connection,
                        $"This server cannot check Steam logins ({why}). " +
                        "Tick \"Connect without Steam\" to join for testing.");
                    return;
                }

                if (!Verifier.Begin(identity.SteamId, login.SteamTicket, out string early))
                {
                    Refuse(connection, "Steam did not accept your login: " + early);
                    return;
                }

                Log?.Invoke($"Checking the Steam login of {CleanName(login.DisplayName)} ({address})...");
                _verifying.Add(new Verifying(connection, login, address, _clock));
                return; // Admitted once Steam answers, on a later Update.
            }

            if (!trusted && identity.Kind == IdentityKind.Unverified && adminByPassword)
            {
                // Remembered by identity key because the identity itself proves nothing; Join uses
                // this once and removes it.
                _nonSteamAdmins.Add(identity.Key);
            }

            Join(connection, login, trusted, address);
        }

        /// <summary>
        /// Lets in the Steam logins Steam has accepted and turns away the ones it
        /// refused or did not answer in time.
        /// </summary>
        private void HandleVerifying()
        {
            if (Verifier != null)
            {
                while (Verifier.TryGetResult(out ulong id, out bool ok, out string complaint))
                {
                    // Answers are matched by SteamId. The duplicate check in Admit allows only one
                    // pending login per SteamId.
                    var verifying = _verifying.Find(v => v.Login.Identity.SteamId == id);
                    if (verifying == null)
                    {
                        // An answer about a player already in the game: a refusal
                        // ends their session.
                        var online = _players.Find(p =>
                            p.Identity.Kind == IdentityKind.Steam && p.Identity.SteamId == id);
                        if (online != null && !ok)
                        {
                            Kick(online.Profile.Id, "Steam ended your session: " + complaint);
                        }
                        continue;
                    }

                    _verifying.Remove(verifying);

                    // The client left while Steam was answering; the Steam session is still ended.
                    if (!verifying.Connection.IsOpen)
                    {
                        Verifier.End(id);
                        continue;
                    }

                    if (ok)
                    {
                        Join(verifying.Connection, verifying.Login, false, verifying.Address);
                    }
                    else
                    {
                        Verifier.End(id);
                        Refuse(verifying.Connection, "Steam did not accept your login: " + complaint);
                    }
                }
            }

            for (int index = _verifying.Count - 1; index >= 0; index--)
            {
                var verifying = _verifying[index];
                // The wait is measured on the server clock, which only moves as Update is called.
                bool gone = _clock - verifying.Started > VerifyTimeoutSeconds;

                if (gone || !verifying.Connection.IsOpen)
                {
                    _verifying.RemoveAt(index);
                    // Steam is told to end the check whether the login timed out or the client
                    // left, but only a timed-out client is sent a reason.
                    Verifier?.End(verifying.Login.Identity.SteamId);
                    if (gone) Refuse(verifying.Connection, "Steam did not answer in time. Try again.");
                }
            }
        }

        private void Join(IConnection connection, ClientLogin login, bool trusted, string address)
        {
            var now = UtcNow();
            var identity = login.Identity;

            var profile = Profiles.GetOrCreate(identity.Key, CleanName(login.DisplayName),
                now, out bool firstVisit);
            // This is read before LastSeenUtc is overwritten below, so the welcome shows the
            // previous visit.
            DateTime? lastSeen = firstVisit ? null : profile.LastSeenUtc;

            // A returning player who sends a blank name keeps the stored name instead of becoming
            // "Player".
            string displayName = string.IsNullOrWhiteSpace(login.DisplayName) && !firstVisit
                ? profile.DisplayName
                : CleanName(login.DisplayName);
            profile.DisplayName = displayName;
            profile.LastSeenUtc = now;
            // The host's own connection does not overwrite the last address recorded for the
            // profile.
            profile.LastAddress = trusted ? profile.LastAddress : address;

            ProfilesChanged?.Invoke();

            // Remove both reads and consumes the flag, so an admin password counts for this one
            // join only.
            bool adminByPassword = _nonSteamAdmins.Remove(identity.Key);
            if (adminByPassword)
            {
                profile.IsAdmin = true;
            }

            var player = new Player(profile, identity, connection, address, now)
            {
                IsHost = trusted,
                IsAdmin = trusted ||
                          (identity.Kind == IdentityKind.Unverified ? adminByPassword : profile.IsAdmin),
            };

            // The name goes in as a command for a coming tick, so it reaches the new player after
            // the snapshot they are about to get.
            QueueName(profile.Id, displayName);

            // The collected empty ticks go out before the new player's copy of the world.
            FlushEmptyTicks();

            var snapshot = Snapshot();
            var info = new WelcomeInfo(
                playerId: profile.Id,
                displayName: displayName,
                lastSeenUtc: lastSeen,
                reason: NetMessages.WelcomeJoined,
                Settings.ServerName,
                WorldName);

            connection.Send(NetMessages.Welcome(info, snapshot));

            if (player.IsAdmin)
            {
                connection.Send(NetMessages.AdminReply(true,
                    new[] { trusted ? "You host this game, so you are the admin." : "You are an admin on this server." }));
            }

            if (!string.IsNullOrWhiteSpace(Settings.WelcomeMessage))
            {
                connection.Send(NetMessages.Notice(Settings.WelcomeMessage));
            }

            // The player is added only after their welcome has gone out, so nothing broadcast
            // earlier reaches them ahead of their copy of the world.
            _players.Add(player);

            // An immediate ping gives the player a measured ping without waiting up to
            // PingIntervalSeconds.
            connection.Send(NetMessages.Ping(_pingClock.ElapsedTicks));
            RebuildPlayerList();

            Log?.Invoke($"{displayName} joined ({identity.Describe()}, {address}, player {profile.Id}" +
                        (firstVisit ? ", first visit" : "") + ").");
            Broadcast(NetMessages.Notice(displayName + " joined."));
        }

        /// <summary>
        /// Reads what players sent and pushes dead ones out.
        /// </summary>
        private void HandlePlayers()
        {
            // This works on a copy because Kick and Disconnect take players out of the list.
            foreach (var player in _players.ToArray())
            {
                while (player.Connection.TryReceive(out byte[] data))
                {
                    try
                    {
                        using var reader = NetMessages.Open(data, out var type);

                        switch (type)
                        {

                            // A command is tied to the player it came from.
                            case MessageType.Command:
                                // The command is stamped with the sender's profile id here, from
                                // the connection that carried it.
                                var command = CommandCodec.Read(reader, player.Profile.Id);
                                _incoming.Add(command);
                                player.Commands++;
                                Trace?.Invoke($"tick {World.Tick} {player.Name} (player {player.Profile.Id}): {Describe(command)}");
                                break;

                            case MessageType.AdminLogin:
                                HandleAdminLogin(player, reader.ReadString());
                                break;

                            case MessageType.AdminCommand:
                                HandleAdminCommand(player, reader.ReadString());
                                break;

                            case MessageType.Pong:
                                long sentAt = reader.ReadInt64();
                                long now = _pingClock.ElapsedTicks;
                                // A returned timestamp that is negative or lies in the future is
                                // ignored. For example, with a Frequency of 10,000,000, a gap of
                                // 500,000 ticks gives 50 ms; the result is capped at 99999.
                                if (sentAt >= 0 && sentAt <= now)
                                {
                                    player.PingMs = (int)Math.Min(99999,
                                        (now - sentAt) * 1000 / Stopwatch.Frequency);
                                }
                                break;

                            // A drone's pose is passed on to every player.
                            case MessageType.DronePose:
                                Broadcast(NetMessages.DroneAt(player.Profile.Id,
                                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                                    reader.ReadSingle(), reader.ReadSingle()));
                                break;

                            case MessageType.ChatSend:
                                HandleChat(player, reader.ReadString());
                                break;

                            case MessageType.ResyncRequest:
                                Resync(player);
                                break;

                            // Ignores messages clients wrongly send the other way.
                            case MessageType.AdminReply:
                            case MessageType.Ping:
                            case MessageType.Chat:
                            case MessageType.EmptyTicks:
                                break;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException)
                    {
                        Kick(player.Profile.Id, "Sent a broken message.");
                        // Kick has closed the connection and removed the player, so nothing more
                        // is read from it.
                        break;
                    }
                }

                // A player kicked above has already left the list and must not be disconnected
                // twice.
                if (!player.Connection.IsOpen && _players.Contains(player))
                {
                    Disconnect(player, player.Name + " left.");
                }
            }
        }

        /// <summary>
        /// Sends a ping every couple of seconds and refreshes the player list with
        /// the measured pings.
        /// </summary>
        private void PingPlayers()
        {
            // With nobody in, _nextPing is not moved on, so the first player to join gets a ping
            // on the next Update.
            if (_clock < _nextPing || _players.Count == 0) return;
            _nextPing = _clock + PingIntervalSeconds;
            Broadcast(NetMessages.Ping(_pingClock.ElapsedTicks));

            RebuildPlayerList();
        }

        /// <summary>
        /// Sends a player who fell out of sync a fresh copy of the world, at most
        /// once every 30 seconds.
        /// </summary>
        private void Resync(Player player)
        {
            // LastResync starts at double.MinValue, so the first request always goes through.
            if (_clock - player.LastResync < 30) return;
            player.LastResync = _clock;

            // The collected empty ticks go out before the fresh copy.
            FlushEmptyTicks();
            Log?.Invoke($"{player.Name} was out of sync at tick {World.Tick}; sending a fresh copy of the world.");
            var info = new WelcomeInfo(player.Profile.Id, player.Name, null,
                reason: NetMessages.WelcomeWorldChanged, Settings.ServerName, WorldName);
            player.Connection.Send(NetMessages.Welcome(info, Snapshot()));
        }

        private void HandleChat(Player player, string text)
        {
            string line = CleanChat(text);
            // An empty line or a refused line leaves LastChat unchanged, so only lines that are
            // sent start the cooldown.
            if (line.Length == 0 || _clock - player.LastChat < ChatCooldownSeconds) return;
            player.LastChat = _clock;

            Log?.Invoke("[chat] " + player.Name + ": " + line);
            Broadcast(NetMessages.Chat(player.Profile.Id, player.Name, line));
        }

        /// <summary>
        /// Drops control characters and caps the length: a line goes to every player,
        /// and someone must not be able to print a wall of text in everyone's log.
        /// </summary>
        public static string CleanChat(string text)
        {
            var cleaned = new StringBuilder();
            string line = (text ?? "").Trim();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (!char.IsControl(c)) cleaned.Append(c);
                // The cap counts the characters kept, so control characters do not use it up. The
                // final Trim can leave the line shorter than MaxChatLength.
                if (cleaned.Length == MaxChatLength) break;
            }

            return cleaned.ToString().Trim();
        }

        private void HandleAdminLogin(Player player, string password)
        {
            if (string.IsNullOrEmpty(Settings.AdminPassword))
            {
                player.Connection.Send(NetMessages.AdminReply(false,
                    ["Admin login is disabled on this server (no admin password set)."]));
                return;
            }

            if (password != Settings.AdminPassword)
            {
                Log?.Invoke(player.Name + " tried a wrong admin password.");
                player.Connection.Send(NetMessages.AdminReply(false, ["Wrong admin password."]));
                return;
            }

            player.IsAdmin = true;
            RebuildPlayerList();
            Log?.Invoke(player.Name + " logged in as admin.");
            player.Connection.Send(NetMessages.AdminReply(true, ["Logged in as admin. Type /help for commands."]));
        }

        private void HandleAdminCommand(Player player, string line)
        {
            if (!player.IsAdmin)
            {
                player.Connection.Send(NetMessages.AdminReply(false, ["You are not logged in as admin."]));
                return;
            }

            Log?.Invoke("[admin " + player.Name + "] " + line);

            var info = _playerInfos.Find(p => p.Id == player.Profile.Id);
            var reply = AdminCommandHandler?.Invoke(info, line)
                        ?? new[] { "This server takes no admin commands." };

            // The command may have closed this player's own connection, for example by a kick. The
            // reply reports admin status as it stands after the command.
            if (player.Connection.IsOpen) player.Connection.Send(NetMessages.AdminReply(player.IsAdmin, reply));
        }

        /// <summary>
        /// Queues a command that did not come from a remote player, such as the
        /// server's own. Only commands without a player are taken.
        /// </summary>
        public void QueueSystemCommand(SimCommand command)
        {
            // A PlayerId of 0 marks a command that no player sent; anything else is dropped
            // without a word.
            if (command.PlayerId == 0)
            {
                _incoming.Add(command);
            }
        }

        /// <summary>
        /// Names a command by its kind and lists the value of every property.
        /// </summary>
        private static string Describe(SimCommand command)
        {
            var builder = new StringBuilder(command.GetType().Name);
            foreach (var property in command.GetType().GetProperties())
            {
                // PlayerId is left out because the trace line already names the player.
                if (property.Name == nameof(SimCommand.PlayerId)) continue;
                var value = property.GetValue(command);
                builder.Append(' ').Append(property.Name).Append('=');
                // A string is also IEnumerable; without the "not string" test it would be printed
                // as its characters joined by commas.
                builder.Append(value is System.Collections.IEnumerable valueList and not string
                    ? string.Join(",", valueList.Cast<object>())
                    : value);
            }
            return builder.ToString();
        }

        private void QueueName(int profileId, string name)
        {
            // A command is queued only when the world's name is different, so a rejoin under the
            // same name adds nothing.
            if (World.PlayerName(profileId) != name)
            {
                _incoming.Add(new SetPlayerNameCommand(0, profileId, name));
            }
        }

        private byte[] Snapshot()
        {
            using var stream = new MemoryStream();
            World.Save(stream, true);
            return stream.ToArray();
        }

        private void RebuildPlayerList()
        {
            _playerInfos.Clear();
            foreach (var player in _players)
            {
                _playerInfos.Add(new PlayerInfo(
                    player.Profile.Id, player.Name, player.Identity.Key,
                    player.IsAdmin, player.PingMs));
            }
            Broadcast(NetMessages.PlayerList(_playerInfos));
        }

        /// <summary>
        /// The part of a remote address that identifies the computer, without
        /// its ephemeral port: "192.168.1.5:54321" is "192.168.1.5", a bare
        /// IPv6 address is itself.
        /// </summary>
        public static string HostOf(string remoteAddress)
        {
            if (string.IsNullOrEmpty(remoteAddress)) return "";
            // Only the last colon matters when it is also the first one. Any address with several
            // colons, IPv6 with or without a port, is returned unchanged.
            int colon = remoteAddress.LastIndexOf(':');
            // One colon is "IPv4:port"; several colons are an IPv6 address,
            // which is kept whole.
            return colon > 0 && remoteAddress.IndexOf(':') == colon
                ? remoteAddress.Substring(0, colon)
                : remoteAddress;
        }

        private static string CleanName(string name)
        {
            string cleaned = (name ?? "").Trim();
            if (cleaned.Length == 0) cleaned = "Player";
            // A blank name becomes "Player", and any name is cut to 24 characters.
            return cleaned.Length <= 24 ? cleaned : cleaned.Substring(0, 24);
        }

        private void Disconnect(Player player, string notice)
        {
            Leave(player);
            RebuildPlayerList();
            Broadcast(notice);
        }

        private void Leave(Player player)
        {
            player.Connection.Close();
            _players.Remove(player);

            var now = UtcNow();
            player.Profile.LastSeenUtc = now;
            // Math.Max keeps play time from going down if the UtcNow clock steps back.
            player.Profile.PlaySeconds += Math.Max(0L, (long)(now - player.ConnectedUtc).TotalSeconds);
            ProfilesChanged?.Invoke();

            // A checked Steam session ends with the player's connection; the host's
            // own was never checked.
            if (player.Identity.Kind == IdentityKind.Steam && !player.IsHost)
            {
                Verifier?.End(player.Identity.SteamId);
            }
        }

        private void Refuse(IConnection connection, string reason)
        {
            Log?.Invoke("Refused " + connection.RemoteAddress + ": " + reason);
            connection.Send(NetMessages.Reject(reason));
            connection.Close();
        }

        /// <summary>
        /// Sends the collected empty ticks as one message.
        /// </summary>
        private void FlushEmptyTicks()
        {
            if (_emptyCount <= 0) return;
            Broadcast(NetMessages.EmptyTicks(_emptyFirst, _emptyCount));
            _emptyCount = 0;
        }

        private void Broadcast(byte[] message)
        {
            foreach (var player in _players)
            {
                player.Connection.Send(message);
            }
        }

        private sealed class Player
        {
            public Player(PlayerProfile profile, PlayerIdentity identity,
                IConnection connection, string address, DateTime connectedUtc)
            {
                Profile = profile;
                Identity = identity;
                Connection = connection;
                Address = address;
                ConnectedUtc = connectedUtc;
            }

            public PlayerProfile Profile { get; }
            public PlayerIdentity Identity { get; }
            public IConnection Connection { get; }
            public string Address { get; }
            public DateTime ConnectedUtc { get; }
            public string Name => Profile.DisplayName;
            public long Commands { get; set; }
            /// <summary>
            /// -1 means no pong has come back yet.
            /// </summary>
            public int PingMs { get; set; } = -1;
            public bool IsHost { get; set; }
            public bool IsAdmin { get; set; }
            /// <summary>
            /// double.MinValue lets the first chat line through.
            /// </summary>
            public double LastChat { get; set; } = double.MinValue;
            public double LastResync { get; set; } = double.MinValue;
        }

        /// <summary>
        /// A connection whose login is with Steam and has not been answered yet.
        /// </summary>
        private sealed class Verifying
        {
            public Verifying(IConnection connection, ClientLogin login, string address, double started)
            {
                Connection = connection;
                Login = login;
                Address = address;
                Started = started;
            }

            public IConnection Connection { get; }
            public ClientLogin Login { get; }
            public string Address { get; }
            public double Started { get; }
        }
    }
}

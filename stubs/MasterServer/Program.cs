// Stand-in for the WellaVel master server (the real one is not in the repository). It speaks the
// project's own MasterProtocol over the project's framed TcpConnection (4-byte length, then the
// message), and a connection's first message says what it is:
//   Register    a game's control link: the game is kept (id, name, world, players, max, protocol,
//               password flag, address, port, relay flag, uptime, kind) and answered Registered
//               {gameId, relay, public address}; Update, Details, Map and WorldMap follow on it.
//               Details JSON and the two PNGs are kept in memory and written to
//               <folder>/<gameId>/details.json, area.png (Map) and world.png (WorldMap).
//               The game is dropped when this connection closes.
//   ListGames   answered with GameList (or Refused), as MasterBrowser reads it.
//   JoinRelay   a player: the game's control link gets OpenRelay {session, player address}; the
//               host's new connection whose first message is AcceptRelay {session} is paired with
//               the player and whole messages are copied both ways until either side closes.
//               An unknown game (or a host that does not answer) gets the game protocol's Reject,
//               which is what GameClient shows a player.
// Usage: mono MasterServer.exe [port (27050)] [folder (./master-data)]. Stops on Ctrl+C.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenraTix.Networking;
using FenraTix.Networking.Master;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Transport;

namespace FenraTix.MasterServer
{
    sealed class Game
    {
        public MasterProtocol.GameInfo Info;
        public IConnection Control;
        public DateTime RegisteredUtc;
        public Task<bool> Probe;          // true when the game's own port answered
        public bool Answered;             // Registered has been sent
        public string Details;
        public byte[] AreaMap, WorldMap;
    }

    sealed class WaitingPlayer { public IConnection Player; public long GameId; public DateTime SinceUtc; }

    sealed class Master
    {
        const double FirstMessageSeconds = 30, RelayAnswerSeconds = 15, LingerSeconds = 10;
        readonly string _folder;
        readonly TcpListenerHost _listener;
        readonly Dictionary<IConnection, DateTime> _fresh = new();
        readonly Dictionary<IConnection, DateTime> _lingering = new();
        readonly Dictionary<long, Game> _games = new();
        readonly Dictionary<long, WaitingPlayer> _waiting = new();
        readonly List<(IConnection Player, IConnection Host, long GameId)> _pairs = new();
        volatile bool _running = true;

        public Master(int port, string folder)
        {
            _folder = folder;
            _listener = new TcpListenerHost(port);
            Log($"Master server stand-in listening on 0.0.0.0:{_listener.Port} (all interfaces); data in {Path.GetFullPath(folder)}");
        }

        public void Stop() => _running = false;

        static void Log(string line) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);

        static long NewId()
        {
            long id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & 0x1F_FFFF_FFFF_FFFF; // ≤ 2^53
            return id == 0 ? 1 : id;
        }

        public void Run()
        {
            while (_running)
            {
                bool busy = false;
                while (_listener.TryAccept(out var connection)) { _fresh[connection] = DateTime.UtcNow; busy = true; }
                busy |= PollFresh();
                busy |= PollGames();
                PollWaiting();
                busy |= PollPairs();
                PollLingering();
                if (!busy) Thread.Sleep(1);
            }
            Log("Stopping.");
            _listener.Dispose();
            foreach (var c in _fresh.Keys.Concat(_lingering.Keys)) c.Close();
            foreach (var g in _games.Values) g.Control.Close();
            foreach (var w in _waiting.Values) w.Player.Close();
            foreach (var p in _pairs) { p.Player.Close(); p.Host.Close(); }
        }

        bool PollFresh()
        {
            bool any = false;
            foreach (var pair in _fresh.ToList())
            {
                var connection = pair.Key;
                if (connection.TryReceive(out byte[] message))
                {
                    any = true;
                    _fresh.Remove(connection);
                    try { First(connection, message); }
                    catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
                    {
                        Refuse(connection, "The message could not be read.");
                    }
                }
                else if (!connection.IsOpen) _fresh.Remove(connection);
                else if ((DateTime.UtcNow - pair.Value).TotalSeconds > FirstMessageSeconds)
                {
                    _fresh.Remove(connection);
                    connection.Close();
                }
            }
            return any;
        }

        /// <summary>
        /// Refused, then left open for the other side to close: a refused game's MasterLink keeps
        /// its link open and shows "Not listed: reason" (a closed link would replace that with a
        /// connection error and a retry every 30 s); a browser shows the reason as its Error.
        /// </summary>
        void Refuse(IConnection connection, string reason, bool keepOpen = false)
        {
            Log($"refused {connection.RemoteAddress}: {reason}");
            connection.Send(MasterProtocol.RefusedMessage(reason));
            _lingering[connection] = keepOpen ? DateTime.MaxValue : DateTime.UtcNow;
        }

        void First(IConnection connection, byte[] message)
        {
            using var reader = MasterProtocol.Open(message, out byte type);
            switch (type)
            {
                case MasterProtocol.Register: Register(connection, reader); break;
                case MasterProtocol.ListGames:
                    if (reader.ReadInt32() < 1) { Refuse(connection, "Unknown master protocol version."); break; }
                    foreach (var g in _games.Values) g.Info.UptimeSeconds = (long)(DateTime.UtcNow - g.RegisteredUtc).TotalSeconds;
                    var listed = _games.Values.Where(g => g.Answered).Select(g => g.Info).ToList();
                    connection.Send(MasterProtocol.GameListMessage(listed));
                    Log($"list of {listed.Count} game(s) sent to {connection.RemoteAddress}");
                    _lingering[connection] = DateTime.UtcNow;
                    break;
                case MasterProtocol.JoinRelay:
                    {
                        long gameId = reader.ReadInt64();
                        if (!_games.TryGetValue(gameId, out var game) || !game.Answered || !game.Control.IsOpen)
                        {
                            RejectPlayer(connection, $"The game {gameId} is not listed on the master server (any more).");
                            break;
                        }
                        long session = NewId();
                        _waiting[session] = new WaitingPlayer { Player = connection, GameId = gameId, SinceUtc = DateTime.UtcNow };
                        game.Control.Send(MasterProtocol.OpenRelayMessage(session, connection.RemoteAddress));
                        Log($"game {gameId}: relay {session} requested by {connection.RemoteAddress}");
                        break;
                    }
                case MasterProtocol.AcceptRelay:
                    {
                        long session = reader.ReadInt64();
                        if (!_waiting.TryGetValue(session, out var waiting))
                        {
                            Log($"refused {connection.RemoteAddress}: no relay {session} is waiting");
                            connection.Close();
                            break;
                        }
                        _waiting.Remove(session);
                        _pairs.Add((waiting.Player, connection, waiting.GameId));
                        Log($"game {waiting.GameId}: relay {session} opened between {waiting.Player.RemoteAddress} and {connection.RemoteAddress}");
                        break;
                    }
                default:
                    Refuse(connection, $"Unexpected first message (type {type}); register first.");
                    break;
            }
        }

        void RejectPlayer(IConnection player, string reason)
        {
            // A relayed player speaks the game protocol after JoinRelay, so it is told in that
            // protocol: GameClient shows a Reject as its StatusMessage.
            Log($"refused player {player.RemoteAddress}: {reason}");
            player.Send(NetMessages.Reject(reason));
            _lingering[player] = DateTime.UtcNow;
        }

        void Register(IConnection connection, BinaryReader reader)
        {
            int version = reader.ReadInt32();
            var info = new MasterProtocol.GameInfo
            {
                Name = Clip(reader.ReadString(), 64), World = Clip(reader.ReadString(), 64),
                Players = reader.ReadInt32(), MaxPlayers = reader.ReadInt32(), GameProtocol = reader.ReadInt32(),
                HasPassword = reader.ReadBoolean(), Port = reader.ReadInt32(), Kind = Clip(reader.ReadString(), 16),
                Address = GameServer.HostOf(connection.RemoteAddress),
            };
            if (version < 1) { Refuse(connection, "Unknown master protocol version.", keepOpen: true); return; }
            if (info.Port is < 1 or > 65535) { Refuse(connection, $"Port {info.Port} is not a port.", keepOpen: true); return; }
            info.GameId = NewId();
            string address = info.Address;
            int port = info.Port;
            _games[info.GameId] = new Game
            {
                Info = info, Control = connection, RegisteredUtc = DateTime.UtcNow,
                Probe = Task.Run(() => Reachable(address, port)),
            };
        }

        /// <summary>Whether the game's own port takes a TCP connection (else players go through the relay).</summary>
        static bool Reachable(string address, int port)
        {
            try
            {
                using var client = new TcpClient();
                return client.ConnectAsync(address, port).Wait(3000) && client.Connected;
            }
            catch (Exception) { return false; }
        }

        bool PollGames()
        {
            bool any = false;
            foreach (var game in _games.Values.ToList())
            {
                var info = game.Info;
                if (!game.Answered && game.Probe.IsCompleted)
                {
                    game.Answered = true;
                    info.Relay = !game.Probe.Result;
                    string publicAddress = info.Address + ":" + info.Port;
                    game.Control.Send(MasterProtocol.RegisteredMessage(info.GameId, info.Relay, publicAddress));
                    Log($"registered game {info.GameId} \"{info.Name}\" (world \"{info.World}\", {info.Players}/{info.MaxPlayers} players, " +
                        $"protocol {info.GameProtocol}, {(info.HasPassword ? "password" : "open")}, {info.Kind}) at {publicAddress}, " +
                        (info.Relay ? "relayed (port not reachable)" : "direct"));
                }
                while (game.Answered && game.Control.TryReceive(out byte[] message))
                {
                    any = true;
                    try { FromGame(game, message); }
                    catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
                    {
                        Log($"game {info.GameId}: a message could not be read ({e.Message})");
                    }
                }
                if (!game.Control.IsOpen)
                {
                    _games.Remove(info.GameId);
                    game.Control.Close();
                    if (game.Answered) Log($"game {info.GameId} \"{info.Name}\" gone");
                }
            }
            return any;
        }

        void FromGame(Game game, byte[] message)
        {
            var info = game.Info;
            using var reader = MasterProtocol.Open(message, out byte type);
            switch (type)
            {
                case MasterProtocol.Update:
                    {
                        string name = Clip(reader.ReadString(), 64), world = Clip(reader.ReadString(), 64);
                        int players = reader.ReadInt32(), max = reader.ReadInt32();
                        bool changed = name != info.Name || world != info.World || players != info.Players || max != info.MaxPlayers;
                        (info.Name, info.World, info.Players, info.MaxPlayers) = (name, world, players, max);
                        if (changed) Log($"game {info.GameId} updated: \"{name}\", world \"{world}\", {players}/{max} players");
                        break;
                    }
                case MasterProtocol.Details:
                    game.Details = reader.ReadString();
                    Store(info.GameId, "details.json", new UTF8Encoding(false).GetBytes(game.Details), "details");
                    break;
                case MasterProtocol.Map:
                case MasterProtocol.WorldMap:
                    {
                        int length = reader.ReadInt32();
                        string what = type == MasterProtocol.Map ? "area map" : "world map";
                        if (length < 0 || length > MasterProtocol.MaxMapBytes)
                        {
                            Log($"game {info.GameId}: {what} refused ({length} bytes; the limit is {MasterProtocol.MaxMapBytes})");
                            break;
                        }
                        byte[] png = reader.ReadBytes(length);
                        if (png.Length != length) throw new EndOfStreamException("the map is cut short");
                        if (type == MasterProtocol.Map) game.AreaMap = png; else game.WorldMap = png;
                        Store(info.GameId, type == MasterProtocol.Map ? "area.png" : "world.png", png, what);
                        break;
                    }
                case MasterProtocol.Register:
                    Log($"refused a second Register from game {info.GameId}");
                    game.Control.Send(MasterProtocol.RefusedMessage("This connection is already registered."));
                    break;
                default:
                    Log($"game {info.GameId}: message type {type} ignored");
                    break;
            }
        }

        void Store(long gameId, string file, byte[] bytes, string what)
        {
            string path = Path.Combine(_folder, gameId.ToString(), file);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
                Log($"game {gameId}: {what} stored ({bytes.Length} bytes) in {path}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log($"game {gameId}: {what} kept in memory only; {path} could not be written ({e.Message})");
            }
        }

        void PollWaiting()
        {
            foreach (var entry in _waiting.ToList())
            {
                var waiting = entry.Value;
                bool gameGone = !_games.ContainsKey(waiting.GameId);
                if (!waiting.Player.IsOpen) { _waiting.Remove(entry.Key); waiting.Player.Close(); }
                else if (gameGone || (DateTime.UtcNow - waiting.SinceUtc).TotalSeconds > RelayAnswerSeconds)
                {
                    _waiting.Remove(entry.Key);
                    RejectPlayer(waiting.Player, gameGone
                        ? "The game left the master server before it answered."
                        : "The game did not answer through the master server.");
                }
            }
        }

        bool PollPairs()
        {
            bool any = false;
            for (int i = _pairs.Count - 1; i >= 0; i--)
            {
                var (player, host, gameId) = _pairs[i];
                // Closed is looked at before draining, so whatever a side sent before it closed
                // (a Reject, say) still reaches the other side.
                bool closed = !player.IsOpen || !host.IsOpen;
                while (player.TryReceive(out byte[] up)) { host.Send(up); any = true; }
                while (host.TryReceive(out byte[] down)) { player.Send(down); any = true; }
                if (closed)
                {
                    _pairs.RemoveAt(i);
                    player.Close();
                    host.Close();
                    Log($"game {gameId}: relay for {player.RemoteAddress} closed");
                }
            }
            return any;
        }

        void PollLingering()
        {
            // Answered connections are left for the other side to close, so the answer is read
            // before the socket goes away.
            foreach (var pair in _lingering.ToList())
            {
                while (pair.Key.TryReceive(out _)) { }
                if (!pair.Key.IsOpen || (DateTime.UtcNow - pair.Value).TotalSeconds > LingerSeconds)
                {
                    pair.Key.Close();
                    _lingering.Remove(pair.Key);
                }
            }
        }

        static string Clip(string text, int length) => text.Length <= length ? text : text.Substring(0, length);
    }

    static class Program
    {
        static int Main(string[] args)
        {
            int port = MasterProtocol.DefaultPort;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port is < 0 or > 65535))
            {
                Console.Error.WriteLine("Usage: MasterServer.exe [port (default 27050)] [folder (default ./master-data)]");
                return 2;
            }
            string folder = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "master-data");
            Master master;
            try { master = new Master(port, folder); }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"Cannot listen on port {port}: {e.Message}");
                return 1;
            }
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; master.Stop(); };
            master.Run();
            return 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Transport;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;

namespace FenraTix.Networking
{
    /// <summary>
    /// One client's connection to the game. A packet (<see cref="Poll"/>) and a
    /// frame step (<see cref="TryStep"/>) are separate calls, so the simulation
    /// advances exactly one tick per step no matter how bursty the traffic was.
    /// A desync is detected from the server's checksums and reported, never
    /// hidden.
    /// </summary>
    public sealed class GameClient : IDisposable
    {
        private readonly IConnection _connection;
        private readonly IReadOnlyList<BuildingDefinition> _definitions;
        private bool _resyncRequested;

        private readonly Queue<(long Tick, SimCommand[] Commands)> _bundles =
            new Queue<(long, SimCommand[])>();
        private readonly Dictionary<long, uint> _serverChecksums =
            new Dictionary<long, uint>();
        private readonly List<PlayerInfo> _players = new List<PlayerInfo>();

        public GameClient(IConnection connection,
            IReadOnlyList<BuildingDefinition> definitions, ClientLogin login)
        {
            _connection = connection;
            _definitions = definitions;
            Login = login;
            connection.Send(NetMessages.Hello(login));
        }

        /// <summary>A one-off message from the server.</summary>
        public event Action<string> Notice;

        /// <summary>
        /// The world behind <see cref="World"/> was replaced by one received
        /// over the network. Anything that held a reference to the old object
        /// must follow to the new one.
        /// </summary>
        public event Action WorldReplaced;

        /// <summary>
        /// The answer to an admin command, reported as it arrives.
        /// </summary>
        public event Action<IReadOnlyList<string>> AdminOutput;

        public ClientLogin Login { get; }
        public ClientState State { get; private set; }
        public string StatusMessage { get; private set; }

        /// <summary>The local replica. Null until the welcome arrives.</summary>
        public SimWorld World { get; private set; }
        public int PlayerId { get; private set; }
        public WelcomeInfo Welcome { get; private set; }
        public IReadOnlyList<PlayerInfo> Players => _players;
        public int BufferedTicks => _bundles.Count;

        /// <summary>The most recently verified checksum, for the debug readout.</summary>
        public uint LastChecksum { get; private set; }

        /// <summary>
        /// Set at the first tick where this client's state stopped matching
        /// the server's, and cleared only when a fresh world arrives.
        /// </summary>
        public long? DesyncTick { get; private set; }

        /// <summary>
        /// The tick <see cref="LastChecksum"/> was computed at. -1 until the
        /// first comparison.
        /// </summary>
        public long LastVerifiedTick { get; private set; } = -1;

        public bool IsAdmin { get; private set; }
        public void Submit(SimCommand command)
        {
            if (State == ClientState.Connected)
                _connection.Send(NetMessages.Command(command));
        }

        /// <summary>
        /// Claim admin rights. The server decides and says <see cref="IsAdmin"/>.
        /// </summary>
        public void LoginAsAdmin(string password)
        {
            if (State == ClientState.Connected)
                _connection.Send(NetMessages.AdminLogin(password));
        }

        /// <summary>
        /// Something to say out loud. Chat is not a command and is not part of
        /// any tick.
        /// </summary>
        public void SendChat(string text)
        {
            if (State == ClientState.Connected && !string.IsNullOrWhiteSpace(text))
                _connection.Send(NetMessages.ChatSend(text));
        }

        public event Action<ChatLine> ChatReceived;

        /// <summary>
        /// Where the other players' drones were last reported, keyed by id.
        /// </summary>
        public IReadOnlyDictionary<int, (float X, float Y, float Z, float Yaw, float Size)> OtherDrones
        { get { return _otherDrones; } }
        private readonly Dictionary<int, (float, float, float, float, float)> _otherDrones =
            new Dictionary<int, (float, float, float, float, float)>();

        /// <summary>
        /// Where this client's drone is, and how big it is, for everyone else.
        /// </summary>
        public void SendDronePose(float x, float y, float z, float yaw, float size)
        {
            if (State == ClientState.Connected)
                _connection.Send(NetMessages.DronePose(x, y, z, yaw, size));
        }

        public void SendAdminCommand(string commandLine)
        {
            if (State == ClientState.Connected)
                _connection.Send(NetMessages.AdminCommand(commandLine));
        }

        /// <summary>Keep the tick bundles for the frame step.</summary>
        public void Poll()
        {
            while (_connection.TryReceive(out byte[] message))
            {
                try
                {
                    Handle(message);
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
                {
                    Lose("Broken message from the server: " + ex.Message);
                    return;
                }
            }
            if (!_connection.IsOpen && State == ClientState.Connecting ||
                !_connection.IsOpen && State == ClientState.Connected)
            {
                Lose((_connection as TcpConnection)?.Error ?? "The connection was closed.");
            }
        }

        /// <summary>
        /// Run one simulation tick if the tick bundle for it has arrived.
        /// Returns whether it did.
        /// </summary>
        public bool TryStep()
        {
            if (World == null || _bundles.Count == 0) return false;
            var (tick, commands) = _bundles.Dequeue();
            if (tick != World.Tick)
            {
                // Cannot happen over an ordered connection; if it does, the
                // streams have parted and no amount of stepping helps.
                Lose($"Out of step with the server (got tick {tick}, expected {World.Tick}).");
                return false;
            }
            foreach (var command in commands) World.Schedule(tick, command);
            World.Step();
            Verify();
            return true;
        }

        public void Dispose() => _connection.Close();

        // ---- Receiving ------------------------------------------------------

        private void Handle(byte[] message)
        {
            using var r = NetMessages.Open(message, out MessageType type);
            switch (type)
            {
                case MessageType.Welcome:
                {
                    int id = r.ReadInt32();
                    string displayName = r.ReadString();
                    long lastSeen = r.ReadInt64();
                    byte reason = r.ReadByte();
                    string serverName = r.ReadString();
                    string worldName = r.ReadString();
                    byte[] snapshot = NetMessages.Unpack(r.ReadBytes(r.ReadInt32()));

                    DateTime? seen = lastSeen > 0
                        ? new DateTime(lastSeen, DateTimeKind.Utc) : null;
                    bool replacing = State == ClientState.Connected;
                    PlayerId = id;
                    Welcome = new WelcomeInfo(id, displayName,
                        replacing ? Welcome?.LastSeenUtc : seen,
                        reason, serverName, worldName);
                    World = SimWorld.Load(_definitions, new MemoryStream(snapshot), null);
                    _bundles.Clear();
                    _serverChecksums.Clear();
                    LastVerifiedTick = -1;
                    DesyncTick = null;
                    _resyncRequested = false;
                    State = ClientState.Connected;
                    // The simulation and the renderer held the old world; they
                    // must pick the new one up, or the log and the screen show
                    // two diverging worlds.
                    if (replacing) WorldReplaced?.Invoke();
                    break;
                }
                case MessageType.Reject:
                    StatusMessage = r.ReadString();
                    State = ClientState.Rejected;
                    _connection.Close();
                    break;
                case MessageType.TickBundle:
                {
                    long tick = r.ReadInt64();
                    var commands = new SimCommand[r.ReadInt32()];
                    for (int i = 0; i < commands.Length; i++)
                        commands[i] = CommandCodec.Read(r, null);
                    _bundles.Enqueue((tick, commands));
                    break;
                }
                case MessageType.Checksum:
                {
                    long tick = r.ReadInt64();
                    uint checksum = r.ReadUInt32();
                    _serverChecksums[tick] = checksum;
                    Verify();
                    break;
                }
                case MessageType.Notice:
                    Notice?.Invoke(r.ReadString());
                    break;
                case MessageType.AdminReply:
                    IsAdmin = r.ReadBoolean();
                    var lines = new string[r.ReadInt32()];
                    for (int i = 0; i < lines.Length; i++) lines[i] = r.ReadString();
                    AdminOutput?.Invoke(lines);
                    break;
                case MessageType.PlayerList:
                {
                    _players.Clear();
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                        _players.Add(new PlayerInfo(r.ReadInt32(), r.ReadString(),
                            r.ReadString(), r.ReadBoolean(), r.ReadInt32()));
                    // A player who has left takes their drone pose along.
                    foreach (int id in new List<int>(_otherDrones.Keys))
                        if (!_players.Exists(p => p.Id == id)) _otherDrones.Remove(id);
                    break;
                }
                case MessageType.Chat:
                {
                    int from = r.ReadInt32();
                    string name = r.ReadString();
                    ChatReceived?.Invoke(new ChatLine(from, name, r.ReadString()));
                    break;
                }
                case MessageType.DroneAt:
                {
                    // Our own echo is dropped: we already know where we are.
                    int from = r.ReadInt32();
                    var pose = (r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (from != PlayerId) _otherDrones[from] = pose;
                    break;
                }
                case MessageType.EmptyTicks:
                {
                    long tick = r.ReadInt64();
                    int count = r.ReadInt32();
                    // One message stands for many silent frames; every one of
                    // them gets its own tick bundle, with nothing in it.
                    for (int i = 0; i < count; i++)
                        _bundles.Enqueue((tick + i, Array.Empty<SimCommand>()));
                    break;
                }
                case MessageType.Ping:
                    _connection.Send(NetMessages.Pong(r.ReadInt64()));
                    break;
            }
        }

        private void Verify()
        {
            if (World == null || !_serverChecksums.TryGetValue(World.Tick, out uint expected))
                return;
            _serverChecksums.Remove(World.Tick);
            LastChecksum = World.ComputeChecksum();
            LastVerifiedTick = World.Tick;
            if (LastChecksum != expected && DesyncTick == null)
                DesyncTick = World.Tick;

            // Ask for one repair: a full world from the server. One request
            // only - a client that cannot be repaired must not be able to ask
            // forever.
            if (DesyncTick != null && !_resyncRequested && State == ClientState.Connected)
            {
                _resyncRequested = true;
                _connection.Send(NetMessages.ResyncRequest());
            }
        }

        private void Lose(string reason)
        {
            StatusMessage = reason;
            State = ClientState.Disconnected;
            _connection.Close();
        }
    }
}

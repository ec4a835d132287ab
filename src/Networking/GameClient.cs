using System;
using System.IO;
using System.Collections.Generic;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Transport;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Commands;

namespace FenraTix.Networking;

/// <summary>
/// The client end of the live multiplayer protocol.
///
/// The server decides which commands run on which tick and sends them out as
/// bundles; the client applies them to its own copy of the world in order and
/// compares its checksum with the server's. On a mismatch it asks the server
/// for a fresh copy of the world.
/// </summary>
public sealed class GameClient : IDisposable
{
    private readonly IConnection _connection;
    private readonly IReadOnlyList<BuildingDefinition> _definitions;

    private readonly Queue<(long Tick, SimCommand[] Commands)> _bundles = new();
    private readonly Dictionary<long, uint> _serverChecksums = new();
    private readonly List<PlayerInfo> _players = new();

    public GameClient(IConnection connection,
                      IReadOnlyList<BuildingDefinition> definitions,
                      ClientLogin login)
    {
        _connection = connection;
        _definitions = definitions;
        Login = login;

        // The hello goes out as soon as the client is built. The server's Welcome or Reject is
        // picked up later by Poll.
        connection.Send(NetMessages.Hello(login));
    }

    /// <summary>A line the server wants on the screen — a kick, a shutdown, a rename.</summary>
    public event Action<string>? Notice;

    /// <summary>We got a new world after already being connected.</summary>
    public event Action? WorldReplaced;

    /// <summary>The answer to an admin command.</summary>
    public event Action<IReadOnlyList<string>>? AdminOutput;

    public ClientLogin Login { get; }
    public ClientState State { get; private set; } = ClientState.Connecting;
    public string StatusMessage { get; private set; }

    public SimWorld? World { get; private set; }
    public int PlayerId { get; private set; }
    public WelcomeInfo? Welcome { get; private set; }

    public IReadOnlyList<PlayerInfo> Players => _players;
    public bool IsAdmin { get; private set; }

    /// <summary>A chat line came in.</summary>
    public event Action<ChatLine>? ChatReceived;

    /// <summary>
    /// The other players' drone poses, last report for each (keyed by player id).
    /// </summary>
    public IReadOnlyDictionary<int, (float X, float Y, float Z, float Yaw, float Size)> OtherDrones
        => _otherDrones;

    /// <summary>I moved my drone; tell the server so the other players see it move.</summary>
    public void SendDronePose(float x, float y, float z, float yaw, float size)
    {
        if (State == ClientState.Connected)
            _connection.Send(NetMessages.DronePose(x, y, z, yaw, size));
    }

    /// <summary>Send one line to the chat.</summary>
    public void SendChat(string text)
    {
        if (State == ClientState.Connected && !string.IsNullOrWhiteSpace(text))
            _connection.Send(NetMessages.ChatSend(text));
    }

    /// <summary>
    /// The last tick whose checksum was compared with the server's (-1 until the
    /// first comparison).
    /// </summary>
    public long LastVerifiedTick { get; private set; } = -1;

    public uint LastChecksum { get; private set; }

    /// <summary>
    /// The first tick at which our state stopped matching the server (otherwise
    /// null). A resync is requested once; a new world from the server clears it.
    /// </summary>
    public long? DesyncTick { get; private set; }
    private bool _resyncRequested;
    private readonly Dictionary<int, (float, float, float, float, float)> _otherDrones = new();


    /// <summary>How many ticks of commands are waiting to be applied.</summary>
    public int BufferedTicks => _bundles.Count;

    // === my own commands ===================================================

    /// <summary>Ask the server to carry out a player action.</summary>
    public void Submit(SimCommand command)
    {
        if (State == ClientState.Connected)
            _connection.Send(NetMessages.Command(command));
    }

    /// <summary>Ask the server for admin rights with the admin password.</summary>
    public void LoginAsAdmin(string password)
    {
        if (State == ClientState.Connected)
            _connection.Send(NetMessages.AdminLogin(password));
    }

    /// <summary>Run a server command line on the server. Admin only; the reply arrives as AdminOutput.</summary>
    public void SendAdminCommand(string commandLine)
    {
        if (State == ClientState.Connected)
            _connection.Send(NetMessages.AdminCommand(commandLine));
    }

    // === the network ======================================================

    /// <summary>
    /// Read whatever the server has sent. Tick bundles wait in a buffer for
    /// <see cref="TryStep"/>; everything else is acted on at once.
    /// </summary>
    public void Poll()
    {
        byte[] message;
        // Drains every message waiting now, so one Poll can queue many tick bundles before the
        // next TryStep.
        while (_connection.TryReceive(out message))
        {
            try { Handle(message); }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                // A message we cannot read means nothing that follows is
                // trustworthy — leave rather than carry on out of step.
                Lose("Broken message from the server: " + ex.Message);
                // Stops at the first unreadable message. Anything still waiting on the connection
                // is left unread.
                return;
            }
        }

        // Only a live or pending session is marked lost. This keeps a Rejected state and its
        // server reason from being overwritten by a generic closed message.
        if (!_connection.IsOpen && (State == ClientState.Connecting || State == ClientState.Connected))
            Lose(((_connection as TcpConnection)?.Error) ?? "The connection was closed.");
    }

    /// <summary>
    /// Carry out the oldest batch of commands the server has decided.
    ///
    /// Returns false when there is nothing to do: no world yet, or the next tick
    /// has not shown up.
    /// </summary>
    public bool TryStep()
    {
        if (World == null || _bundles.Count == 0)
            return false;

        // The bundle is dequeued before the tick check, so a mismatched bundle is dropped rather
        // than retried.
        var (tick, commands) = _bundles.Dequeue();

        // The server sends one bundle per tick, no gaps. If the ticks disagree,
        // stepping on would only diverge us further.
        if (tick != World.Tick)
        {
            Lose($"Out of step with the server (got tick {tick}, expected {World.Tick}).");
            return false;
        }

        // Every command is scheduled for the current tick before the single Step, so the whole
        // bundle lands in that one tick.
        foreach (var command in commands)
            World.Schedule(tick, command);

        World.Step();
        // Runs after Step, so it checks a checksum the server sent for the tick the world has just
        // reached.
        Verify();
        return true;
    }

    private void Handle(byte[] message)
    {
        using var reader = NetMessages.Open(message, out var type);

        switch (type)
        {
            case MessageType.Welcome:
            {
                int playerId = reader.ReadInt32();
                string displayName = reader.ReadString();
                long seenTicks = reader.ReadInt64();
                byte reason = reader.ReadByte();
                string serverName = reader.ReadString();
                string worldName = reader.ReadString();
                byte[] worldBytes = NetMessages.Unpack(reader.ReadBytes(reader.ReadInt32()));

                // A zero or negative value means no last-seen time, which becomes null.
                DateTime? lastSeen = seenTicks > 0 ? new DateTime(seenTicks, DateTimeKind.Utc) : null;
                // Read before State is set below. It tells a first join apart from a world
                // replacement.
                bool wasConnected = State == ClientState.Connected;

                PlayerId = playerId;

                // On a replacement Welcome, the last-seen time from the first Welcome is kept
                // instead of the new one.
                Welcome = new WelcomeInfo(playerId, displayName, wasConnected ? Welcome?.LastSeenUtc : lastSeen,
                                          reason, serverName, worldName);

                // Buffered bundles and checksums refer to the old world's ticks. Keeping them
                // would trip the tick check in TryStep or give false mismatches.
                World = SimWorld.Load(_definitions, new MemoryStream(worldBytes), null);
                // The tick counter changes with whatever save the server is serving.
                _bundles.Clear();
                _serverChecksums.Clear();
                LastVerifiedTick = -1;
                DesyncTick = null;
                _resyncRequested = false;

                // Connected is set only after the world has loaded. If loading throws, the state
                // stays as it was.
                State = ClientState.Connected;

                // Raised only on a repeat Welcome. The first join just flips State.
                if (wasConnected)
                    WorldReplaced?.Invoke();

                break;
            }

            case MessageType.Reject:
                StatusMessage = reader.ReadString();
                State = ClientState.Rejected;
                // Rejected is set before closing, so the closed-connection check in Poll leaves
                // this state and message alone.
                _connection.Close();
                break;

            case MessageType.TickBundle:
            {
                long tick = reader.ReadInt64();
                int commandCount = reader.ReadInt32();
                // Commands are read straight from the message, so a short message makes the reader
                // throw. Poll turns that into a disconnect.
                if (commandCount < 0)
                    throw new InvalidDataException("Negative command count in a tick bundle.");

                // Grow as the commands are actually read, so the count cannot
                // ask for more than the message holds.
                var commands = new List<SimCommand>();
                for (int i = 0; i < commandCount; i++)
                    commands.Add(CommandCodec.Read(reader));

                _bundles.Enqueue((tick, commands.ToArray()));
                break;
            }

            case MessageType.Checksum:
            {
                long tick = reader.ReadInt64();
                uint checksum = reader.ReadUInt32();

                // The checksum is kept by tick until the world reaches that tick. A repeat
                // checksum for the same tick replaces the earlier one.
                _serverChecksums[tick] = checksum;
                // Compares at once if the world is already at this tick. Otherwise TryStep
                // compares later.
                Verify();
                break;
            }

            case MessageType.Notice:
                Notice?.Invoke(reader.ReadString());
                break;

            case MessageType.AdminReply:
            {
                // The admin flag follows every reply, so a reply can also take admin rights away.
                IsAdmin = reader.ReadBoolean();

                int lineCount = reader.ReadInt32();
                if (lineCount < 0)
                    throw new InvalidDataException("Negative line count in an admin reply.");

                var lines = new List<string>();
                for (int i = 0; i < lineCount; i++) lines.Add(reader.ReadString());

                AdminOutput?.Invoke(lines);
                break;
            }

            case MessageType.PlayerList:
            {
                // Each list replaces the previous one in full.
                _players.Clear();
                int count = reader.ReadInt32();
                if (count < 0)
                    throw new InvalidDataException("Negative player count in a player list.");
                for (int i = 0; i < count; i++)
                {
                    _players.Add(new PlayerInfo(reader.ReadInt32(), reader.ReadString(),
                                                reader.ReadString(), reader.ReadBoolean(), reader.ReadInt32()));
                }
                // A player who has left takes their drone pose along.
                foreach (int id in new List<int>(_otherDrones.Keys))
                    if (!_players.Exists(p => p.Id == id)) _otherDrones.Remove(id);
                break;
            }

            case MessageType.EmptyTicks:
            {
                long from = reader.ReadInt64();
                int count = reader.ReadInt32();
                if (count < 0)
                    throw new InvalidDataException("Negative count of empty ticks.");
                // Empty ticks still advance the tick counter — queue an empty
                // bundle for each so they apply in order like any other.
                for (int i = 0; i < count; i++)
                    _bundles.Enqueue((from + i, Array.Empty<SimCommand>()));
                break;
            }

            case MessageType.Ping:
                _connection.Send(NetMessages.Pong(reader.ReadInt64()));
                break;

            case MessageType.DroneAt:
            {
                // Another player's drone pose. Our own id is skipped, so our
                // drone is not drawn twice.
                int id = reader.ReadInt32();
                var pose = (reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                // Keeps only the latest pose for each player; a player list without them removes it.
                if (id != PlayerId) _otherDrones[id] = pose;
                break;
            }

            case MessageType.Chat:
                // Someone said something in the chat.
                int speaker = reader.ReadInt32();
                string speakerName = reader.ReadString();
                ChatReceived?.Invoke(new ChatLine(speaker, speakerName, reader.ReadString()));
                break;
        }
    }

    // === the desync tripwire ==============================================

    private void Verify()
    {
        // This does nothing until both a world and a server checksum for its current tick exist.
        if (World == null || !_serverChecksums.TryGetValue(World.Tick, out uint expected))
            return;

        // Removed so each server checksum is compared exactly once.
        _serverChecksums.Remove(World.Tick);

        LastChecksum = World.ComputeChecksum();
        LastVerifiedTick = World.Tick;

        // A later match does not clear DesyncTick. Only a new Welcome does.
        if (LastChecksum != expected)
            DesyncTick ??= World.Tick; // remember the first one, not the latest

        // Send ONE resync per condition - the new world clears this and
        // re-arms for the next.
        if (DesyncTick != null && !_resyncRequested && State == ClientState.Connected)
        {
            _resyncRequested = true;
            _connection.Send(NetMessages.ResyncRequest());
        }
    }

    private void Lose(string reason)
    {
        StatusMessage = reason;
        // Disconnected stops all Send calls, because each one checks for Connected.
        State = ClientState.Disconnected;
        _connection.Close();
    }

    /// <summary>
    /// Closes the connection without changing State or StatusMessage.
    /// </summary>
    public void Dispose() => _connection.Close();
}

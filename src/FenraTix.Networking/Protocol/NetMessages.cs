using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FenraTix.Networking.Identity;
using FenraTix.Simulation.Commands;

namespace FenraTix.Networking.Protocol
{
    /// <summary>
    /// What Welcome carries besides the snapshot: the assigned player id, the display name,
    /// when the player was last seen, why they were welcomed, and the server and world names.
    /// </summary>
    public sealed class WelcomeInfo
    {
        public WelcomeInfo(int playerId, string displayName, DateTime? lastSeenUtc, byte reason,
            string serverName, string worldName)
        {
            PlayerId = playerId;
            // BinaryWriter.Write(string) throws on null, so the strings are normalised to "" here
            // rather than at every write.
            DisplayName = displayName ?? "";
            LastSeenUtc = lastSeenUtc;
            Reason = reason;
            ServerName = serverName ?? "";
            WorldName = worldName ?? "";
        }

        public int PlayerId { get; }
        public string DisplayName { get; }
        public DateTime? LastSeenUtc { get; }
        public byte Reason { get; }
        public string ServerName { get; }
        public string WorldName { get; }
    }

    public static class NetMessages
    {
        /// <summary>
        /// Readers depend on field order alone, so any change to a message layout has to come with
        /// a new number here.
        /// </summary>
        public const int ProtocolVersion = 26;
        public const byte WelcomeJoined = 0;            // a brand-new player joined
        public const byte WelcomeWorldChanged = 1;      // a returning player got a new world


        public static byte[] Hello(ClientLogin login)
        {
            return Build(MessageType.Hello, w =>
            {
                w.Write(ProtocolVersion);   // cheapest possible stale-client guard
                w.Write(login.DisplayName);
                w.Write(login.Password);
                w.Write((byte)login.Identity.Kind);
                w.Write(login.Identity.SteamId);
                w.Write(login.Identity.Name);
                // BinaryWriter.Write(byte[]) writes no length of its own, so the count goes first
                // for the reader to know how many bytes to take.
                w.Write(login.SteamTicket.Length);
                w.Write(login.SteamTicket);
            });
        }

        public static byte[] Welcome(WelcomeInfo info, byte[] snapshot)
        {
            return Build(MessageType.Welcome, w =>
            {
                w.Write(info.PlayerId);
                w.Write(info.DisplayName);
                // A null LastSeenUtc and a stored tick count of 0 are indistinguishable on the
                // wire.
                w.Write(info.LastSeenUtc?.Ticks ?? 0L);       // 0 = never seen before
                w.Write(info.Reason);
                w.Write(info.ServerName);
                w.Write(info.WorldName);
                // The packed size, not the raw size, is what gets prefixed, because the receiver
                // reads the compressed bytes before it unpacks them.
                var packed = Pack(snapshot);
                w.Write(packed.Length);
                w.Write(packed);
            });
        }

        /// <summary>
        /// A run of ticks in which nobody issued a command: the authoritative result of an
        /// empty bundle is definitionally no commands at all, so N of those collapse into
        /// this.
        /// </summary>
        public static byte[] EmptyTicks(long firstTick, int count)
        {
            return Build(MessageType.EmptyTicks, w =>
            {
                // For example, firstTick 100 with count 3 covers ticks 100, 101 and 102.
                w.Write(firstTick);
                w.Write(count);
            });
        }

        /// <summary>
        /// The client fell behind the adopted horizon, so the server's reference snapshot for
        /// that tick has been overwritten and cannot be used as a base. Asks for the current
        /// authoritative snapshot outright rather than waiting for a checksum to trip and
        /// "discover" the same thing - the client already knows it is far behind, so the round
        /// trip that verification would have cost is pure waste.
        /// </summary>
        public static byte[] ResyncRequest()
        {
            // The type byte alone is the request; the body stays empty.
            return Build(MessageType.ResyncRequest, w => { /* deliberately empty */ });
        }

        // A snapshot is mostly freshly materialised sectors at zero, so it compresses very
        // well; sent uncompressed, a large world costs a great deal of memory and bandwidth
        // on join. The fastest level is used to keep the join itself quick.
        public static byte[] Pack(byte[] data)
        {
            using var raw = new MemoryStream();
            // leaveOpen keeps raw usable after the gzip stream is disposed. Disposal writes the
            // final compressed block and footer, so ToArray has to come after this using block.
            using (var zip = new System.IO.Compression.GZipStream(raw,
                System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            {
                zip.Write(data, 0, data.Length);
            }
            return raw.ToArray();
        }

        /// <summary>
        /// The counterpart to <see cref="Pack"/>: expands a gzip-compressed snapshot back
        /// into its raw bytes.
        /// </summary>
        public static byte[] Unpack(byte[] packed)
        {
            using var source = new System.IO.Compression.GZipStream(new MemoryStream(packed),
                System.IO.Compression.CompressionMode.Decompress);
            using var raw = new MemoryStream();
            source.CopyTo(raw);
            return raw.ToArray();
        }

        public static byte[] Reject(string reason)
        {
            return Build(MessageType.Reject, w => w.Write(reason));
        }

        public static byte[] Command(SimCommand command)
        {
            return Build(MessageType.Command, w => CommandCodec.Write(w, command));
        }

        public static byte[] TickBundle(long tick, IReadOnlyList<SimCommand> commands)
        {
            return Build(MessageType.TickBundle, w =>
            {
                w.Write(tick);
                // The count precedes the commands because CommandCodec entries carry no
                // terminator.
                w.Write(commands.Count);
                foreach (var command in commands)
                {
                    CommandCodec.Write(w, command);
                }
            });
        }

        public static byte[] Checksum(long tick, uint checksum)
        {
            return Build(MessageType.Checksum, w =>
            {
                w.Write(tick);
                w.Write(checksum);
            });
        }

        public static byte[] Notice(string text)
        {
            return Build(MessageType.Notice, w => w.Write(text));
        }

        public static byte[] PlayerList(IReadOnlyList<PlayerInfo> players)
        {
            return Build(MessageType.PlayerList, w =>
            {
                // Each player is written as five fields in this order, and a reader must match it.
                w.Write(players.Count);
                foreach (var player in players)
                {
                    w.Write(player.Id);
                    w.Write(player.Name);
                    w.Write(player.Identity);
                    w.Write(player.IsAdmin);
                    w.Write(player.PingMs);
                }
            });
        }

        public static byte[] Ping(long stamp)
        {
            return Build(MessageType.Ping, w => w.Write(stamp));
        }

        public static byte[] Pong(long stamp)
        {
            return Build(MessageType.Pong, w => w.Write(stamp));
        }

        /// <summary>A typed chat line.</summary>
        public static byte[] ChatSend(string text)
        {
            // This guards against the same null-string throw. Reject and Notice have no guard and
            // need non-null text.
            return Build(MessageType.ChatSend, w => w.Write(text ?? ""));
        }

        /// <summary>
        /// My firsthand drone, for everyone else to draw where I stand.
        /// </summary>
        public static byte[] DronePose(float x, float y, float z, float yaw, float size)
        {
            return Build(MessageType.DronePose, w =>
            {
                w.Write(x); w.Write(y); w.Write(z); w.Write(yaw); w.Write(size);
            });
        }

        /// <summary>Another player's drone pose, as relayed by the server.</summary>
        public static byte[] DroneAt(int playerId, float x, float y, float z, float yaw, float size)
        {
            return Build(MessageType.DroneAt, w =>
            {
                // The layout is DronePose's five floats with the sender's id in front.
                w.Write(playerId); w.Write(x); w.Write(y); w.Write(z); w.Write(yaw); w.Write(size);
            });
        }

        /// <summary>One line to show, with the speaker's id and name.</summary>
        public static byte[] Chat(int playerId, string name, string text)
        {
            return Build(MessageType.Chat, w => { w.Write(playerId); w.Write(name ?? ""); w.Write(text ?? ""); });
        }

        /// <summary>The admin password.</summary>
        public static byte[] AdminLogin(string password)
        {
            return Build(MessageType.AdminLogin, w => w.Write(password ?? ""));
        }

        /// <summary>A console line to run, for an admin only.</summary>
        public static byte[] AdminCommand(string commandLine)
        {
            return Build(MessageType.AdminCommand, w => w.Write(commandLine ?? ""));
        }

        /// <summary>What an admin command produced, and whether you are one - so the HUD knows.</summary>
        public static byte[] AdminReply(bool isAdmin, IReadOnlyList<string> lines)
        {
            return Build(MessageType.AdminReply, w =>
            {
                w.Write(isAdmin);
                w.Write(lines.Count);
                foreach (var line in lines) { w.Write(line); }
            });
        }
        /// <summary>
        /// The caller has already consumed the type byte and the ProtocolVersion int. Fields are
        /// read in exactly the order Hello writes them.
        /// </summary>
        public static ClientLogin ReadHelloAfterVersion(BinaryReader reader)
        {
            var name = reader.ReadString();
            var password = reader.ReadString();
            var kind = (IdentityKind)reader.ReadByte();
            var steamId = reader.ReadUInt64();
            var handle = reader.ReadString();
            var ticketLength = reader.ReadInt32();
            // The length is checked before ReadBytes so a garbled or oversized value cannot force
            // a large allocation. Anything outside 0 to 4096 rejects the whole Hello.
            if (ticketLength < 0 || ticketLength > 4096)
            {
                throw new InvalidDataException("Bad ticket length.");
            }
            var ticket = reader.ReadBytes(ticketLength);
            // The kind is only validated once every field is consumed, and an undefined value is
            // refused before it reaches PlayerIdentity.
            if (!Enum.IsDefined(typeof(IdentityKind), kind))
            {
                throw new InvalidDataException("Unknown identity kind.");
            }
            return new ClientLogin(PlayerIdentity.FromWire(kind, steamId, handle), name, password, ticket);
        }

        public static BinaryReader Open(byte[] message, out MessageType type)
        {
            // A zero-length array has no type byte. A one-byte message is valid and yields a
            // reader over an empty body.
            if (message.Length == 0)
            {
                throw new InvalidDataException("Empty message.");
            }
            type = (MessageType)message[0];
            return new BinaryReader(new MemoryStream(message, 1, message.Length - 1), Encoding.UTF8);
        }

        /// <summary>
        /// Every message is one type byte followed by the body; Open reads that byte back, so the
        /// two must stay in step.
        /// </summary>
        private static byte[] Build(MessageType type, Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            // UTF-8 here must match the encoding Open gives the reader, or string length prefixes
            // will not line up.
            using var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write((byte)type);
            write(writer);
            // Flush before ToArray so anything still buffered in the writer reaches the stream.
            writer.Flush();
            return stream.ToArray();
        }
    }
}

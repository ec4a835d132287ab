using System;
using System.IO;
using System.Text;

namespace FenraTix.Networking.Discovery
{
    /// <summary>
    /// How a browser finds games on its own network without anyone typing an address:
    /// it sends "anyone there?" to a well known port on the network's broadcast address and the
    /// games answer with who they are. It only reaches as far as a broadcast does - the same
    /// network.
    /// </summary>
    public static class DiscoveryProtocol
    {
        /// <summary>The port servers listen on and browsers broadcast to.</summary>
        public const int Port = 27020;

        /// <summary>
        /// A packet from anything else on the port is dropped by these four bytes together with the
        /// format byte.
        /// </summary>
        static readonly byte[] Magic = { (byte)'T', (byte)'G', (byte)'L', (byte)'N' };
        /// <summary>
        /// Bumping Format makes older readers drop the message instead of misreading it.
        /// </summary>
        const byte Format = 1;
        const byte QueryType = 1;
        const byte ReplyType = 2;

        public static byte[] Query(long nonce)
            => Build(QueryType, w => w.Write(nonce));

        public static byte[] Reply(long nonce, ServerAnnouncement info)
            => Build(ReplyType, w =>
            {
                // The query's nonce is sent back, so the browser can tell an answer to its own
                // query apart from an old or foreign one.
                w.Write(nonce);
                w.Write(info.ServerId);
                w.Write(info.ProtocolVersion);
                w.Write(info.Name ?? "");
                w.Write(info.GamePort);
                w.Write(info.World ?? "");
                w.Write(info.Players);
                w.Write(info.MaxPlayers);
                w.Write(info.HasPassword);
                w.Write(info.AllowNonSteam);
            });

        /// <summary>A query's nonce, or false when the message is not one.</summary>
        public static bool TryReadQuery(byte[] data, out long nonce)
        {
            nonce = 0;
            using var reader = Open(data, QueryType);
            if (reader == null) return false;
            try
            {
                nonce = reader.ReadInt64();
                return true;
            }
            catch (EndOfStreamException)
            {
                return false; // A query cut short after its header.
            }
        }

        /// <summary>A reply's nonce and description, or false when the message is not one.</summary>
        public static bool TryReadReply(byte[] data, out long nonce, out ServerAnnouncement info)
        {
            nonce = 0;
            info = null;
            using var reader = Open(data, ReplyType);
            if (reader == null) return false;
            try
            {
                nonce = reader.ReadInt64();
                info = new ServerAnnouncement
                {
                    ServerId = reader.ReadInt64(),
                    ProtocolVersion = reader.ReadInt32(),
                    Name = reader.ReadString(),
                    GamePort = reader.ReadInt32(),
                    World = reader.ReadString(),
                    Players = reader.ReadInt32(),
                    MaxPlayers = reader.ReadInt32(),
                    HasPassword = reader.ReadBoolean(),
                    AllowNonSteam = reader.ReadBoolean()
                };
                return true;
            }
            catch (Exception exception) when (exception is IOException or EndOfStreamException or FormatException)
            {
                // A short reply throws EndOfStreamException, which is an IOException; a string
                // length prefix that runs past five bytes throws FormatException.
                return false; // Something else's broadcast that happens to share the port.
            }
        }

        static BinaryReader Open(byte[] data, byte type)
        {
            // Six header bytes come first: the four magic bytes, then the format, then the type.
            if (data == null || data.Length < Magic.Length + 2
                || data[0] != Magic[0] || data[1] != Magic[1] || data[2] != Magic[2] || data[3] != Magic[3]
                || data[4] != Format || data[5] != type)
                return null;
            // The reader starts after the header, so the fields are read from position 0.
            return new BinaryReader(new MemoryStream(data, Magic.Length + 2, data.Length - Magic.Length - 2), Encoding.UTF8);
        }

        static byte[] Build(byte type, Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(Format);
                writer.Write(type);
                write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}

/*
 * Builds and reads the master server's messages. Each message is the type byte written by Build
 * followed by fields in BinaryWriter's binary form, with strings length-prefixed in UTF-8. Types
 * 11 to 14 are the ones MasterLink and MasterBrowser read back. Every reader, such as ReadGameList
 * or a caller of Open, must take the fields in exactly the order the matching builder writes them.
 * TryParseAddress turns the configured address text into the host and port those connections use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FenraTix.Networking.Master
{
    /// <summary>
    /// How a client talks to a master server. Unlike the game protocol it never changes shape -
    /// only new message types are added.
    /// Every message is one TCP message: one type byte, then its fields.
    /// </summary>
    public static class MasterProtocol
    {
        public const int DefaultPort = 27050;
        public const string DefaultAddress = "master.example:27050";
        /// <summary>
        /// Written first in the Register and ListGames bodies.
        /// </summary>
        public const int Version = 1;

        public const byte Register = 1;
        public const byte Update = 2;
        public const byte ListGames = 3;
        public const byte JoinRelay = 4;
        public const byte AcceptRelay = 5;
        public const byte Details = 6;
        public const byte Map = 7;
        public const byte WorldMap = 8;
        public const int MaxMapBytes = 4 * 1024 * 1024;
        public const byte Registered = 11;
        public const byte GameList = 12;
        public const byte OpenRelay = 13;
        public const byte Refused = 14;

        /// <summary>"host" or "host:port" - empty when none is set.</summary>
        public static bool TryParseAddress(string text, out string host, out int port)
        {
            host = "";
            port = DefaultPort;
            text = text?.Trim() ?? "";
            // Only a blank or null text gives false; any other text yields a non-empty host.
            if (text.Length == 0) return false;
            // The last colon splits off a port only when what follows parses to 1–65535.
            // "game.lan:4000" gives game.lan and 4000, "game.lan" keeps port 27050, and
            // "game.lan:99999" keeps the whole text as the host with port 27050.
            int colon = text.LastIndexOf(':');
            if (colon > 0 && int.TryParse(text[(colon + 1)..], out int parsed) && parsed is > 0 and < 65536)
            {
                host = text[..colon];
                port = parsed;
            }
            else host = text;
            return host.Length > 0;
        }

        /// <summary>
        /// Name and world are cut to 64 characters and kind to 16 before writing. The cut counts
        /// characters, so the UTF-8 bytes on the wire can be more.
        /// </summary>
        public static byte[] RegisterMessage(string name, string world, int players, int maxPlayers,
                                             int gameProtocol, bool hasPassword, int directPort, string kind)
            => Build(Register, w =>
            {
                w.Write(Version);
                w.Write(Clip(name, 64));
                w.Write(Clip(world, 64));
                w.Write(players);
                w.Write(maxPlayers);
                w.Write(gameProtocol);
                w.Write(hasPassword);
                w.Write(directPort);
                w.Write(Clip(kind, 16));
            });

        public static byte[] UpdateMessage(string name, string world, int players, int maxPlayers)
            => Build(Update, w =>
            {
                w.Write(Clip(name, 64));
                w.Write(Clip(world, 64));
                w.Write(players);
                w.Write(maxPlayers);
            });

        public static byte[] ListGamesMessage()
            => Build(ListGames, w => w.Write(Version));

        public static byte[] DetailsMessage(string json)
            => Build(Details, w => w.Write(json ?? ""));

        /// <summary>
        /// BinaryWriter writes a byte array with no length of its own, so the length goes first;
        /// png must not be null.
        /// </summary>
        public static byte[] MapMessage(byte[] png)
            => Build(Map, w => { w.Write(png.Length); w.Write(png); });

        public static byte[] WorldMapMessage(byte[] png)
            => Build(WorldMap, w => { w.Write(png.Length); w.Write(png); });

        public static byte[] JoinRelayMessage(long gameId)
            => Build(JoinRelay, w => w.Write(gameId));

        public static byte[] AcceptRelayMessage(long sessionId)
            => Build(AcceptRelay, w => w.Write(sessionId));

        public static byte[] RegisteredMessage(long gameId, bool relay, string publicAddress)
            => Build(Registered, w => { w.Write(gameId); w.Write(relay); w.Write(publicAddress ?? ""); });

        public static byte[] OpenRelayMessage(long sessionId, string playerAddress)
            => Build(OpenRelay, w => { w.Write(sessionId); w.Write(playerAddress ?? ""); });

        public static byte[] RefusedMessage(string reason)
            => Build(Refused, w => w.Write(reason ?? ""));

        /// <summary>
        /// Writes the count, then each game's fields in the order ReadGameList reads them; null
        /// strings go out as empty.
        /// </summary>
        public static byte[] GameListMessage(IReadOnlyList<GameInfo> games)
            => Build(GameList, w =>
            {
                w.Write(games.Count);
                foreach (var game in games)
                {
                    w.Write(game.GameId);
                    w.Write(game.Name ?? "");
                    w.Write(game.World ?? "");
                    w.Write(game.Players);
                    w.Write(game.MaxPlayers);
                    w.Write(game.GameProtocol);
                    w.Write(game.HasPassword);
                    w.Write(game.Address ?? "");
                    w.Write(game.Port);
                    w.Write(game.Relay);
                    w.Write(game.UptimeSeconds);
                    w.Write(game.Kind ?? "");
                }
            });

        public static List<GameInfo> ReadGameList(BinaryReader reader)
        {
            // The count is clamped to 0–10000 before the list is sized, so a negative count gives
            // an empty list and a huge one cannot reserve a huge list. A message shorter than its
            // count makes the reads throw EndOfStreamException.
            int count = Math.Max(0, Math.Min(10000, reader.ReadInt32()));
            var games = new List<GameInfo>(count);
            for (int i = 0; i < count; i++)
            {
                games.Add(new GameInfo
                {
                    GameId = reader.ReadInt64(),
                    Name = reader.ReadString(),
                    World = reader.ReadString(),
                    Players = reader.ReadInt32(),
                    MaxPlayers = reader.ReadInt32(),
                    GameProtocol = reader.ReadInt32(),
                    HasPassword = reader.ReadBoolean(),
                    Address = reader.ReadString(),
                    Port = reader.ReadInt32(),
                    Relay = reader.ReadBoolean(),
                    UptimeSeconds = reader.ReadInt64(),
                    Kind = reader.ReadString(),
                });
            }
            return games;
        }

        public static BinaryReader Open(byte[] message, out byte type)
        {
            // An empty message reports type 0, and the ReadByte below then throws
            // EndOfStreamException, an IOException that MasterLink and MasterBrowser catch.
            type = message.Length > 0 ? message[0] : (byte)0;
            var reader = new BinaryReader(new MemoryStream(message), Encoding.UTF8);
            // Skips the type byte so the caller starts at the first field; the caller disposes the
            // reader.
            reader.ReadByte();
            return reader;
        }

        static byte[] Build(byte type, Action<BinaryWriter> body)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(type);
                body(writer);
                // Flushed before ToArray so every written byte is in the stream.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Null becomes an empty string, and only texts longer than the limit are cut, keeping
        /// their first characters.
        /// </summary>
        static string Clip(string text, int length)
            => text == null || text.Length <= length ? text ?? "" : text[..length];

        /// <summary>One game as the master server lists it.</summary>
        public sealed class GameInfo
        {
            public long GameId { get; set; }
            public string Name { get; set; } = "";
            public string World { get; set; } = "";
            public int Players { get; set; }
            public int MaxPlayers { get; set; }
            public int GameProtocol { get; set; }
            public bool HasPassword { get; set; }
            public string Address { get; set; } = "";
            public int Port { get; set; }
            public bool Relay { get; set; }
            public long UptimeSeconds { get; set; }
            public string Kind { get; set; } = "";
        }
    }
}

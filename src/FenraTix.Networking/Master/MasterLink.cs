/*
 * Keeps one control connection to the master server alive, driven only by Update. When that
 * connection is missing or closed, Update waits RetrySeconds, reconnects and registers. It then
 * sends fresh listing facts every UpdateSeconds and, once a Registered reply has set GameId, the
 * website details and maps on their own timers. Replies set GameId, Relayed and Status, or ask for
 * a relay, which becomes a second connection queued for TryAccept. Every timer is an absolute time
 * on _clock, the sum of the seconds passed to Update, so nothing happens between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenraTix.Networking.Protocol;
using FenraTix.Networking.Transport;

namespace FenraTix.Networking.Master
{
    /// <summary>
    /// Keeps a game listed with a master server for as long as it runs and, when asked,
    /// carries players through it. Everything happens on the host's own update call.
    /// </summary>
    public sealed class MasterLink : IDisposable
    {
        /// <summary>
        /// Intervals in seconds on _clock: listing updates every 5, details every 30, maps every 30
        /// minutes or 5 minutes after a map attempt throws, and a reconnect 30 seconds after the
        /// control connection is lost.
        /// </summary>
        const double UpdateSeconds = 5;
        const double DetailsSeconds = 30;
        const double MapSeconds = 30 * 60;
        const double MapRetrySeconds = 5 * 60;
        const double RetrySeconds = 30;

        readonly string _host;
        readonly int _port;
        /// <summary>
        /// Called for the registration and for each update. Its fields are matched by position to
        /// the constructor's unnamed tuple, so the order there must be name, world, players, max
        /// players, password flag, port.
        /// </summary>
        readonly Func<(string Name, string World, int Players, int MaxPlayers, bool HasPassword, int Port)> _describe;
        readonly string _kind;
        readonly Action<string> _log;
        /// <summary>
        /// Relay connections waiting for the host to take them through TryAccept, oldest first.
        /// </summary>
        readonly Queue<IConnection> _accepted = new();
        TcpConnection _control;
        double _clock;
        double _nextUpdate;
        double _retryAt;
        /// <summary>
        /// Set after the first log line about a lost connection so later retries stay quiet; a
        /// Registered reply clears it.
        /// </summary>
        bool _announcedOffline;
        double _nextDetails;
        double _nextMap;

        /// <summary>What the master server needs for its website page. Not run while null.</summary>
        public Func<string> Details { get; set; }
        /// <summary>The maps to send every so often. Not run while null.</summary>
        public Func<(byte[] Area, byte[] World)?> Maps { get; set; }

        public MasterLink(string address, Func<(string, string, int, int, bool, int)> describe, string kind, Action<string> log)
        {
            // With a blank address, TryParseAddress leaves _host empty and _port at
            // MasterProtocol.DefaultPort, and those are the values Update connects with.
            MasterProtocol.TryParseAddress(address, out _host, out _port);
            _describe = describe;
            _kind = kind;
            _log = log;
            Status = "Connecting to " + _host + "…";
        }

        /// <summary>What is going on, for the host screen.</summary>
        public string Status { get; private set; }
        /// <summary>The listing's identity (zero while unlisted).</summary>
        public long GameId { get; private set; }
        /// <summary>True when players come through the master server because the game's own
        /// port could not be reached from outside.</summary>
        public bool Relayed { get; private set; }

        /// <summary>A player connection that came in through the master server, now carrying
        /// this host's protocol - exactly what a direct connection would be.</summary>
        public bool TryAccept(out IConnection connection)
        {
            if (_accepted.Count > 0) { connection = _accepted.Dequeue(); return true; }
            connection = null;
            return false;
        }

        public void Update(double elapsedSeconds)
        {
            _clock += elapsedSeconds;
            // On the first call _control is null and _retryAt is zero, so the connection is made
            // at once. After a drop, the block below pushes _retryAt 30 seconds ahead and each
            // call returns early until then, without calling _describe.
            if (_control == null || !_control.IsOpen)
            {
                if (_control != null)
                {
                    if (!_announcedOffline)
                    {
                        _log?.Invoke($"Master server {_host}:{_port}: {_control.Error ?? "connection closed"}. Trying again every {RetrySeconds:0} s.");
                        _announcedOffline = true;
                    }
                    Status = "Not listed: " + (_control.Error ?? "no connection") + " (retrying)";
                    _control = null;
                    GameId = 0;
                    _retryAt = _clock + RetrySeconds;
                }
                if (_clock < _retryAt) return;
                var facts = _describe();
                _control = TcpConnection.Connect(_host, _port);
                _control.Send(MasterProtocol.RegisterMessage(facts.Name, facts.World, facts.Players, facts.MaxPlayers,
                    NetMessages.ProtocolVersion, facts.HasPassword, facts.Port, _kind));
                _nextUpdate = _clock + UpdateSeconds;
                // Example: reconnecting at clock 100 schedules the update at 105, details at 103
                // and maps at 110. Details and maps still wait for GameId, which only a Registered
                // reply sets.
                _nextDetails = _clock + 3;
                _nextMap = _clock + 10;
            }
            SendWebsiteInfo();
            if (_clock >= _nextUpdate)
            {
                _nextUpdate = _clock + UpdateSeconds;
                var facts = _describe();
                _control.Send(MasterProtocol.UpdateMessage(facts.Name, facts.World, facts.Players, facts.MaxPlayers));
            }
            // Drains every waiting message; one that fails to read is logged and skipped, and the
            // ones after it are still handled.
            while (_control.TryReceive(out byte[] message))
            {
                try { Handle(message); }
                catch (Exception exception) when (exception is IOException or InvalidDataException)
                {
                    _log?.Invoke("Master server: a message could not be read (" + exception.Message + ").");
                }
            }
        }

        void SendWebsiteInfo()
        {
            if (GameId == 0) return;
            try
            {
                if (Details != null && _clock >= _nextDetails)
                {
                    // Advanced before Details runs, so a callback that throws is tried again 30
                    // seconds later rather than on every update.
                    _nextDetails = _clock + DetailsSeconds;
                    _control.Send(MasterProtocol.DetailsMessage(Details()));
                }
            }
            catch (Exception exception)
            {
                _log?.Invoke("Master server: the website report could not be made (" + exception.Message + ").");
            }
            try
            {
                if (Maps != null && _clock >= _nextMap)
                {
                    var maps = Maps();
                    // When Maps returns null or either image is null, _nextMap is left as it is,
                    // so the maps are asked for again on the next update.
                    if (maps is { Area: not null, World: not null })
                    {
                        _nextMap = _clock + MapSeconds;
                        _control.Send(MasterProtocol.MapMessage(maps.Value.Area));
                        _control.Send(MasterProtocol.WorldMapMessage(maps.Value.World));
                    }
                }
            }
            catch (Exception exception)
            {
                _nextMap = _clock + MapRetrySeconds;
                _log?.Invoke("Master server: the website's maps could not be drawn (" + exception.Message + ").");
            }
        }

        void Handle(byte[] message)
        {
            using BinaryReader reader = MasterProtocol.Open(message, out byte type);
            switch (type)
            {
                case MasterProtocol.Registered:
                    GameId = reader.ReadInt64();
                    Relayed = reader.ReadBoolean();
                    string publicAddress = reader.ReadString();
                    Status = Relayed
                        ? $"Listed on {_host} (game {GameId}); players join through the master (port not reachable from outside)"
                        : $"Listed on {_host} (game {GameId}); players connect directly to {publicAddress}";
                    _log?.Invoke("Master server: " + Status + ".");
                    _announcedOffline = false;
                    break;
                case MasterProtocol.OpenRelay:
                    {
                        long sessionId = reader.ReadInt64();
                        string playerAddress = reader.ReadString();
                        // The relay is a new connection to the master server, not to the player.
                        // AcceptRelay with the session id goes out on it before it is queued, so
                        // the host then treats it like a direct connection.
                        var relay = TcpConnection.Connect(_host, _port, 5000, playerAddress);
                        relay.Send(MasterProtocol.AcceptRelayMessage(sessionId));
                        _accepted.Enqueue(relay);
                        break;
                    }
                case MasterProtocol.Refused:
                    Status = "Not listed: " + reader.ReadString();
                    _log?.Invoke("Master server refused the listing: " + Status);
                    break;
            }
        }

        public void Dispose()
        {
            // Relays still queued are closed here; connections already handed out by TryAccept
            // belong to the caller.
            _control?.Close();
            while (_accepted.Count > 0) _accepted.Dequeue().Close();
        }
    }
}

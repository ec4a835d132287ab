using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using FenraTix.Networking.Transport;

namespace FenraTix.Networking.Master
{
    /// <summary>
    /// Asks a master server for the games it knows about and keeps the answer until the next
    /// refresh. The work happens on whatever thread calls Poll, so a server that is down or slow
    /// only makes the answer come later.
    /// </summary>
    public sealed class MasterBrowser : IDisposable
    {
        const double TimeoutSeconds = 8;
        TcpConnection _connection;
        double _waited;

        /// <summary>The games the master server listed last time.</summary>
        public IReadOnlyList<MasterProtocol.GameInfo> Games { get; private set; } = new List<MasterProtocol.GameInfo>();
        /// <summary>Why the last refresh failed, or null.</summary>
        public string Error { get; private set; }
        /// <summary>False while a refresh is being carried.</summary>
        public bool Done => _connection == null;
        /// <summary>The browser tells its screen when the information changed.</summary>
        public event Action Changed;

        /// <summary>
        /// Starts asking the master server for its list again.
        /// </summary>
        public void Refresh(string masterAddress)
        {
            // Closing any refresh still in flight means its late answer can never overwrite the
            // one asked for now.
            _connection?.Close();
            Error = null;
            _waited = 0;
            // An empty or blank address, or one that is only a port, fails here before any socket
            // is opened.
            if (!MasterProtocol.TryParseAddress(masterAddress, out string host, out int port))
            {
                // No refresh is about to happen, so the screen has to be told directly.
                Error = "No master server is set.";
                _connection = null;
                Changed?.Invoke();
                return;
            }
            _connection = TcpConnection.Connect(host, port);
            _connection.Send(MasterProtocol.ListGamesMessage());
        }

        /// <summary>Reads the answer once it is there, and otherwise eventually times out.</summary>
        public void Poll(double elapsedSeconds)
        {
            // Nothing is being asked for, so Games and Error keep what the last refresh left.
            if (_connection == null) return;
            // An answer that has arrived wins over the timeout, even when it comes in the same
            // poll that would have timed out.
            if (_connection.TryReceive(out byte[] message))
            {
                try
                {
                    using BinaryReader reader = MasterProtocol.Open(message, out byte type);
                    // Games is only replaced on a good list, so a failed refresh still shows the
                    // previous games next to its Error.
                    if (type == MasterProtocol.GameList) Games = MasterProtocol.ReadGameList(reader);
                    else Error = type == MasterProtocol.Refused ? reader.ReadString() : "The master server answered something unexpected.";
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException)
                {
                    // A list cut short ends up here rather than reaching the caller, and the games
                    // from before are kept.
                    Error = "The master server's list could not be read.";
                }
                Finish();
                return;
            }
            // The timeout counts only the time spent polling, so a screen that stops polling also
            // stops the clock.
            _waited += elapsedSeconds;
            if (!_connection.IsOpen || _waited > TimeoutSeconds)
            {
                // The connection's own reason comes first because it says more than a plain
                // timeout does.
                Error = _connection.Error ?? "The master server did not answer.";
                Finish();
            }
        }

        /// <summary>
        /// This is the one place a finished refresh tells the screen, whether it worked or not.
        /// </summary>
        void Finish()
        {
            _connection?.Close();
            _connection = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Changed is not raised here, since the screen is going away as well.
        /// </summary>
        public void Dispose() { _connection?.Close(); _connection = null; }
    }
}

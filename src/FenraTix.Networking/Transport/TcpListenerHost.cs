/*
 * Listens on all local addresses and accepts clients on a background thread, wrapping each in a
 * TcpConnection that shares this host's TrafficCounter; the game thread drains them with
 * TryAccept.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FenraTix.Networking.Transport
{
    /// <summary>Accepts TCP connections on a background thread; call TryAccept each frame.</summary>
    public sealed class TcpListenerHost : IDisposable
    {
        public int Port { get; }
        public TrafficCounter Traffic { get; } = new();

        private readonly TcpListener _listener;
        private readonly ConcurrentQueue<IConnection> _accepted = new();
        private volatile bool _running = true;

        public TcpListenerHost(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            // The port is read back from the bound endpoint, so opening on port 0 reports the port
            // the system chose.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var thread = new Thread(AcceptLoop) { IsBackground = true, Name = "TcpListenerHost" };
            thread.Start();
        }

        public bool TryAccept(out IConnection connection) => _accepted.TryDequeue(out connection);

        public void Dispose()
        {
            _running = false;
            // Stopping the listener makes the blocked AcceptTcpClient throw, and because _running
            // is already false the loop then exits.
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    _accepted.Enqueue(TcpConnection.FromAccepted(client, Traffic));
                }
                catch (Exception)
                {
                    // While still running, accept errors are ignored and the loop keeps accepting.
                    if (!_running)
                    {
                        break;
                    }
                }
            }
        }
    }
}

/*
 * Joins two in-process endpoints so that a byte array sent on one lands on the other's inbox as
 * is, with no framing; the concurrent queue lets each side run on its own thread.
 */
using System.Collections.Concurrent;

namespace FenraTix.Networking.Transport
{
    /// <summary>In-memory pair of connections; used for singleplayer and for tests.</summary>
    public sealed class LoopbackConnection : IConnection
    {
        private readonly ConcurrentQueue<byte[]> _inbox = new();
        private LoopbackConnection? _other;
        private volatile bool _open = true;

        private LoopbackConnection() { }

        public bool IsOpen => _open;
        public string RemoteAddress => "local";

        public static void CreatePair(out LoopbackConnection a, out LoopbackConnection b)
        {
            a = new LoopbackConnection();
            b = new LoopbackConnection();
            a._other = b;
            b._other = a;
        }

        public void Send(byte[] message)
        {
            // Messages are dropped once either end is closed.
            if (_open && _other!._open)
            {
                _other._inbox.Enqueue(message);
            }
        }

        public bool TryReceive(out byte[] message) => _inbox.TryDequeue(out message);

        /// <summary>
        /// Closing one end closes both, so each side sees IsOpen turn false.
        /// </summary>
        public void Close()
        {
            _open = false;
            if (_other != null)
            {
                _other._open = false;
            }
        }
    }
}

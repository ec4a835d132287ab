using System.Collections.Concurrent;

namespace FenraTix.Networking.Transport
{
    /// <summary>An in-process pair of connections — messages go straight through, no sockets. This
    /// is how single-player runs the exact same packet stack as a real server.</summary>
    public sealed class LoopbackConnection : IConnection
    {
        private LoopbackConnection _other;
        private readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Volatile because either side may close the pair from another thread.
        /// </summary>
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
            // Messages to or from a closed side are dropped, not queued.
            if (_open && _other._open)
            {
                // The same array object is handed over, so a sender must not reuse it afterwards.
                _other._inbox.Enqueue(message);
            }
        }

        public bool TryReceive(out byte[] message)
        {
            return _inbox.TryDequeue(out message);
        }

        public void Close()
        {
            // Closing either end closes both, as a dropped socket would.
            _open = false;
            if (_other != null)
            {
                _other._open = false;
            }
        }
    }
}

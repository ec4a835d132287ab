/*
 * Carries length-prefixed packets over TCP: each frame is a 4-byte length written by BitConverter
 * in the machine's byte order, followed by the payload. An outgoing TcpConnection connects on its
 * own background thread, holding sends in a list until Attach marks it connected. It then flushes
 * that list under the send lock and falls into the read loop. An accepted connection is attached
 * at once and starts reading straight away. Received payloads wait in a concurrent queue that the
 * owner drains with TryReceive. TcpListenerHost accepts clients on a separate thread, wraps each
 * with its shared TrafficCounter, and queues them for the server thread to poll.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FenraTix.Networking.Transport
{
    /// <summary>
    /// One TCP connection carrying length-prefixed packets. Reads happen on a background thread into
    /// a queue; sends write synchronously. Messages sent while connecting are delivered
    /// once the socket comes up.
    /// </summary>
    public sealed class TcpConnection : IConnection
    {
        /// <summary>
        /// That is 67,108,864 bytes. A prefix decoding to 100,000,000, or to anything negative,
        /// ends the read loop before any buffer is allocated.
        /// </summary>
        private const int MaxMessageBytes = 64 * 1024 * 1024; // guards against a hostile length prefix

        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>
        /// Set only in Attach, after _stream exists. Send reads it under _sendLock to choose
        /// between queueing a message and writing it.
        /// </summary>
        private volatile bool _connected;
        private TrafficCounter _traffic;

        /// <summary>
        /// Updated with Interlocked because the read thread adds incoming bytes while whichever
        /// thread calls Send adds outgoing ones.
        /// </summary>
        private long _bytesIn, _bytesOut;

        /// <summary>Bytes this connection has moved — its in-process half of the network
        /// meter (a server adds every connection, both directions, from several threads).</summary>
        public long BytesIn => System.Threading.Interlocked.Read(ref _bytesIn);
        public long BytesOut => System.Threading.Interlocked.Read(ref _bytesOut);

        private readonly ConcurrentQueue<byte[]> _inbox = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Touched only under _sendLock. Send fills it before the socket is up, and ConnectAndRead
        /// flushes it in order and then clears it.
        /// </summary>
        private readonly List<byte[]> _pendingSends = new List<byte[]>();
        private readonly object _sendLock = new object();
        /// <summary>
        /// Cleared by Close. After that, Send drops messages, ReadLoop stops, and a read failure is
        /// no longer recorded as an error.
        /// </summary>
        private volatile bool _open = true;

        private TcpConnection(string remoteAddress)
        {
            RemoteAddress = remoteAddress;
        }

        public bool IsOpen => _open;
        public string RemoteAddress { get; }
        /// <summary>Set if the connection failed (bad address, server unreachable...).</summary>
        public string Error { get; private set; }

        // ---------- Construction ----------

        /// <summary>Starts connecting; the returned connection is usable immediately (sends are queued).</summary>
        public static TcpConnection Connect(string host, int port, int timeoutMilliseconds = 5000,
            string remoteAddress = null)
        {
            // A caller-supplied remoteAddress replaces the display name; otherwise it is
            // "host:port", for example "example.org:27015".
            var connection = new TcpConnection(string.IsNullOrEmpty(remoteAddress) ? $"{host}:{port}" : remoteAddress);
            // A background thread, so a connect attempt or a blocked read does not keep the
            // process alive at exit.
            var thread = new System.Threading.Thread(() => connection.ConnectAndRead(host, port, timeoutMilliseconds))
            {
                IsBackground = true,
                Name = "TcpConnection",
            };
            thread.Start();
            return connection;
        }

        internal static TcpConnection FromAccepted(TcpClient client, TrafficCounter traffic = null)
        {
            // _traffic is set before the read thread starts, so every incoming byte reaches the
            // listener's counter. A missing endpoint shows as "?".
            var connection = new TcpConnection(client.Client.RemoteEndPoint?.ToString() ?? "?") { _traffic = traffic };
            // Attached before reading begins, so _connected is already true and Send writes
            // directly instead of queueing.
            connection.Attach(client);
            var thread = new System.Threading.Thread(connection.ReadLoop) { IsBackground = true, Name = "TcpConnection" };
            thread.Start();
            return connection;
        }

        public void Send(byte[] message)
        {
            // The lock keeps frames from different threads from interleaving on the stream. It
            // also orders them against the pending-send flush in ConnectAndRead.
            lock (_sendLock)
            {
                if (!_open)
                {
                    return;
                }
                if (!_connected)
                {
                    _pendingSends.Add(message);
                    return;
                }
                WriteFrame(message);
            }
        }

        public bool TryReceive(out byte[] message)
        {
            return _inbox.TryDequeue(out message);
        }

        public void Close()
        {
            _open = false;
            // Closing the client unblocks a pending Read in ReadLoop with an exception. Because
            // _open is already false, that exception is not reported.
            try { _client?.Close(); } catch (Exception) { }
        }

        // ---------- Internals ----------

        private void ConnectAndRead(string host, int port, int timeoutMilliseconds)
        {
            try
            {
                var client = new TcpClient();
                var attempt = client.ConnectAsync(host, port);
                // Wait returns false on timeout. If the connect fails outright, Wait throws
                // instead, and the catch below reports it.
                if (!attempt.Wait(timeoutMilliseconds))
                {
                    client.Close();
                    Fail($"Could not reach {host}:{port} (timed out).");
                    return;
                }
                // Attaching and flushing under one lock means a Send racing with the connect
                // either joins the queue before the flush or writes after it, so order is kept.
                lock (_sendLock)
                {
                    Attach(client);
                    foreach (var queued in _pendingSends)
                    {
                        WriteFrame(queued);
                    }
                    _pendingSends.Clear();
                }
                ReadLoop();
            }
            catch (Exception e)
            {
                // Wait wraps a failure in an AggregateException, so the inner exception carries
                // the useful message.
                Fail($"Could not connect to {host}:{port}: {(e.InnerException ?? e).Message}");
            }
        }

        private void Attach(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _connected = true;
        }

        private void ReadLoop()
        {
            var lengthBuffer = new byte[4];
            try
            {
                while (_open)
                {
                    ReadExactly(lengthBuffer, 4);
                    // Decoded with the same BitConverter byte order that WriteFrame uses for the
                    // prefix.
                    int length = BitConverter.ToInt32(lengthBuffer, 0);
                    if (length < 0 || length > MaxMessageBytes)
                    {
                        throw new InvalidDataException($"Bad message length {length}.");
                    }
                    // A zero length is valid. ReadExactly returns at once and an empty array is
                    // queued.
                    var payload = new byte[length];
                    ReadExactly(payload, length);
                    _inbox.Enqueue(payload);
                }
            }
            catch (Exception e)
            {
                // A failure after a local Close is expected shutdown and leaves Error unset.
                if (_open)
                {
                    Fail("Connection lost: " + e.Message);
                }
            }
        }

        private void ReadExactly(byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than asked, so the loop keeps going until count is
                // reached. Zero means the peer closed the connection.
                int read = _stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException("closed by the other side");
                }
                offset += read;
                // The prefix bytes are counted as well. A 10-byte message adds 14 to the incoming
                // totals, matching the 4 + length counted on the sending side.
                _traffic?.AddIn(read);
                System.Threading.Interlocked.Add(ref _bytesIn, read);
            }
        }

        private void WriteFrame(byte[] message)
        {
            try
            {
                _stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
                _stream.Write(message, 0, message.Length);
                _traffic?.AddOut(4 + message.Length);
                System.Threading.Interlocked.Add(ref _bytesOut, 4 + message.Length);
            }
            catch (Exception e)
            {
                // A failed write closes the connection. Any later WriteFrame in a flush only
                // repeats Fail, which keeps the first error.
                Fail("Connection lost: " + e.Message);
            }
        }

        private void Fail(string error)
        {
            // The first error wins. The read loop's later "Connection lost" does not overwrite a
            // reason recorded earlier.
            if (Error == null)
            {
                Error = error;
            }
            Close();
        }
    }

    /// <summary>Accepts TCP connections on a background thread; the server thread polls for them.</summary>
    public sealed class TcpListenerHost : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentQueue<IConnection> _accepted = new ConcurrentQueue<IConnection>();
        private volatile bool _running = true;

        /// <param name="port">The port asked for; 0 asks the OS for any free one (see <see cref="Port"/>).</param>
        public TcpListenerHost(int port)
        {
            // IPAddress.Any listens on every local interface.
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            // The bound port is read back, so a request for port 0 reports the port the OS
            // actually chose.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;

            var thread = new System.Threading.Thread(AcceptLoop) { IsBackground = true, Name = "TcpListenerHost" };
            thread.Start();
        }

        public int Port { get; }

        /// <summary>Every packet this server has moved, both ways, across all connections.</summary>
        public TrafficCounter Traffic { get; } = new TrafficCounter();

        public bool TryAccept(out IConnection connection)
        {
            return _accepted.TryDequeue(out connection);
        }

        public void Dispose()
        {
            _running = false;
            // Stop makes the blocked AcceptTcpClient throw. The loop then sees _running is false
            // and exits.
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
                    // Accept errors while still running are ignored and the loop keeps accepting.
                    if (!_running)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>Running byte totals shared by every connection of a listener — cheap to sample on
    /// the meter, safe from the accept thread and the receive threads at once.</summary>
    public sealed class TrafficCounter
    {
        /// <summary>
        /// Added to from every connection's read thread and from sending threads at once, hence
        /// Interlocked throughout.
        /// </summary>
        private long _bytesIn, _bytesOut;

        public long BytesIn => System.Threading.Interlocked.Read(ref _bytesIn);
        public long BytesOut => System.Threading.Interlocked.Read(ref _bytesOut);

        internal void AddIn(int bytes) => System.Threading.Interlocked.Add(ref _bytesIn, bytes);
        internal void AddOut(int bytes) => System.Threading.Interlocked.Add(ref _bytesOut, bytes);
    }
}

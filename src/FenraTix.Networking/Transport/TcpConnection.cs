/*
 * Carries whole messages over a TCP stream by putting each one's 4-byte length in front of it.
 * Connect returns at once while a background thread connects, flushes any messages sent in the
 * meantime, then reads. FromAccepted wraps an already connected client and starts reading straight
 * away. The reader thread queues each complete message for TryReceive, and Send writes frames
 * under a lock. Read and write failures go through Fail, which keeps the first error and closes
 * the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace FenraTix.Networking.Transport
{
    /// <summary>
    /// Length-prefixed message framing over TCP.
    /// </summary>
    public sealed class TcpConnection : IConnection
    {
        /// <summary>
        /// A cap of 64 MiB per message, checked against each incoming length before a buffer is
        /// allocated for it.
        /// </summary>
        private const int MaxMessageBytes = 64 * 1024 * 1024;

        public long BytesIn => Interlocked.Read(ref _bytesIn);
        public long BytesOut => Interlocked.Read(ref _bytesOut);

        private readonly ConcurrentQueue<byte[]> _inbox = new();
        private readonly List<byte[]> _pendingSends = new();            // buffered until connected
        /// <summary>
        /// Orders writes from Send against the flush of pending messages after connecting, so
        /// frames keep their send order and never interleave.
        /// </summary>
        private readonly object _sendLock = new();
        private TcpClient? _client;
        private NetworkStream? _stream;
        private volatile bool _open = true;
        private volatile bool _connected;
        /// <summary>
        /// Shared with the listener that accepted this connection so traffic is totalled across all
        /// of them; Connect never sets it.
        /// </summary>
        private TrafficCounter? _traffic;
        private long _bytesIn, _bytesOut;

        private TcpConnection(string remoteAddress)
        {
            RemoteAddress = remoteAddress;
        }

        public bool IsOpen => _open;
        public string RemoteAddress { get; }
        public string? Error { get; private set; }

        public static TcpConnection Connect(string host, int port, int timeoutMilliseconds = 5000,
            string? remoteAddress = null)
        {
            // The connection is handed back before it is connected, so callers can Send right away
            // and watch IsOpen and Error for failure.
            var connection = new TcpConnection(string.IsNullOrEmpty(remoteAddress) ? $"{host}:{port}" : remoteAddress);
            var thread = new Thread(() => connection.ConnectAndRead(host, port, timeoutMilliseconds))
                { IsBackground = true, Name = "TcpConnection" };
            thread.Start();
            return connection;
        }

        internal static TcpConnection FromAccepted(TcpClient client, TrafficCounter? traffic = null)
        {
            // Accepted clients are already connected, so Attach runs before the read thread starts
            // and nothing gets buffered.
            var connection = new TcpConnection(client.Client.RemoteEndPoint?.ToString() ?? "?") { _traffic = traffic };
            connection.Attach(client);
            var thread = new Thread(connection.ReadLoop) { IsBackground = true, Name = "TcpConnection" };
            thread.Start();
            return connection;
        }

        public void Send(byte[] message)
        {
            lock (_sendLock)
            {
                if (!_open)
                {
                    return;
                }
                // Until the connection is up, messages are held in order and then flushed by
                // ConnectAndRead under this same lock.
                if (!_connected)
                {
                    _pendingSends.Add(message);
                    return;
                }
                WriteFrame(message);
            }
        }

        public bool TryReceive(out byte[] message) => _inbox.TryDequeue(out message);

        public void Close()
        {
            _open = false;
            // Closing the client makes a blocked Read on the reader thread throw; ReadLoop then
            // sees _open false and records no error.
            try { _client?.Close(); } catch (Exception) { }
        }

        private void ConnectAndRead(string host, int port, int timeoutMilliseconds)
        {
            try
            {
                var client = new TcpClient();
                // The connect is waited on with a timeout so this thread does not hang on an
                // unreachable host.
                if (!client.ConnectAsync(host, port).Wait(timeoutMilliseconds))
                {
                    client.Close();
                    Fail($"Could not reach {host}:{port} (timed out).");
                    return;
                }
                lock (_sendLock)
                {
                    Attach(client);
                    // Close found no client while the connect was under way, so this one closes it.
                    if (!_open)
                    {
                        client.Close();
                        return;
                    }
                    foreach (var frame in _pendingSends)
                    {
                        WriteFrame(frame);
                    }
                    _pendingSends.Clear();
                }
                // Once the connection is ready, the read loop runs on this same background thread.
                ReadLoop();
            }
            catch (Exception e)
            {
                // Wait wraps connect failures in an AggregateException, so the inner exception's
                // message is used when there is one.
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
                    // BitConverter uses the machine's byte order, the same as WriteFrame: on a
                    // little-endian machine the bytes 05 00 00 00 give 5.
                    int length = BitConverter.ToInt32(lengthBuffer, 0);
                    if (length < 0 || length > MaxMessageBytes)
                    {
                        throw new InvalidDataException($"Bad message length {length}.");
                    }
                    var buffer = new byte[length];
                    // A zero length is valid and queues an empty message.
                    ReadExactly(buffer, length);
                    _inbox.Enqueue(buffer);
                }
            }
            catch (Exception e)
            {
                // An exception after Close is the expected way the loop ends, so it is not
                // reported as an error.
                if (_open)
                {
                    Fail("Connection lost: " + e.Message);
                }
            }
        }

        private void ReadExactly(byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                // Read can return fewer bytes than asked for, so it repeats until count bytes have
                // arrived; a return of 0 means the peer closed.
                int read = _stream!.Read(buffer, got, count - got);
                if (read == 0)
                {
                    throw new EndOfStreamException("closed by the other side");
                }
                got += read;
                _traffic?.AddIn(read);
                Interlocked.Add(ref _bytesIn, read);
            }
        }

        private void WriteFrame(byte[] message)
        {
            try
            {
                _stream!.Write(BitConverter.GetBytes(message.Length), 0, 4);
                _stream.Write(message, 0, message.Length);
                // The counted totals include the 4-byte prefix, so a 10-byte message adds 14.
                _traffic?.AddOut(4 + message.Length);
                Interlocked.Add(ref _bytesOut, 4 + message.Length);
            }
            catch (Exception e)
            {
                Fail("Connection lost: " + e.Message);
            }
        }

        private void Fail(string error)
        {
            // Only the first error is kept.
            Error ??= error;
            Close();
        }
    }
}

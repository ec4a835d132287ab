using System;
using System.Net;
using System.Net.Sockets;

namespace FenraTix.Networking.Discovery
{
    /// <summary>
    /// Answers a query with this game's description. Called by the game's own loop, so nothing
    /// else needs a thread with this game's state on it.
    /// </summary>
    public sealed class DiscoveryResponder : IDisposable
    {
        readonly UdpClient _udp;

        /// <summary>Listen on every address, on the port browsers broadcast to (0 lets the
        /// system choose one - only useful for the in-process tests).</summary>
        public DiscoveryResponder(int port = DiscoveryProtocol.Port)
        {
            // ExclusiveAddressUse must be switched off before the socket is bound.
            _udp = new UdpClient { ExclusiveAddressUse = false };
            // With ReuseAddress set, two games on the same machine can both bind the discovery
            // port.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            _udp.EnableBroadcast = true;
            // Without this, a reply that bounces back as unreachable can make a later receive fail
            // on Windows.
            DiscoverySockets.IgnoreConnectionResets(_udp);
            // This reads the port that was really bound, which matters when 0 was asked for.
            Port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
        }

        /// <summary>The port actually bound.</summary>
        public int Port { get; }

        /// <summary>Answers every query waiting, with the description as it is now.</summary>
        public void Poll(Func<ServerAnnouncement> describe)
        {
            try
            {
                // The loop stops once nothing is waiting, so Poll never blocks the game loop.
                while (_udp.Available > 0)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // `from` is filled in with the sender, and the reply goes straight back to it
                    // rather than being broadcast.
                    byte[] received = _udp.Receive(ref from);
                    if (DiscoveryProtocol.TryReadQuery(received, out long nonce))
                    {
                        // describe is called per query, so a poll with no queries never asks for
                        // the description.
                        byte[] reply = DiscoveryProtocol.Reply(nonce, describe());
                        _udp.Send(reply, reply.Length, from);
                    }
                }
            }
            catch (SocketException) { }      // One bad datagram does not stop the next query being answered.
            catch (ObjectDisposedException) { } // Closed while asking; the server is simply no longer discoverable.
        }

        public void Dispose() => _udp.Dispose();
    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FenraTix.Networking.Discovery
{
    internal static class DiscoverySockets
    {
        /// <summary>
        /// This is the Windows SIO_UDP_CONNRESET control code.
        /// </summary>
        const int UdpConnectionReset = unchecked((int)0x9800000C);

        /// <summary>
        /// Keeps a UDP socket from failing on a datagram that bounced back as unreachable,
        /// where the system supports switching that off.
        /// </summary>
        public static void IgnoreConnectionResets(UdpClient udp)
        {
            try
            {
                // A zero byte turns reset reporting off.
                udp.Client.IOControl(UdpConnectionReset, new byte[] { 0 }, null);
            }
            catch (Exception exception) when (exception is SocketException or PlatformNotSupportedException
                or NotSupportedException or InvalidOperationException) { }
        }

        /// <summary>
        /// Where a discovery query is broadcast: the limited broadcast plus the own broadcast
        /// address of each IPv4 network an adapter that is up is on.
        /// </summary>
        public static List<IPAddress> BroadcastAddresses()
        {
            var targets = new List<IPAddress> { IPAddress.Broadcast };
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up
                        || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork
                            || address.IPv4Mask == null)
                            continue;
                        var ip = address.Address.GetAddressBytes();
                        var mask = address.IPv4Mask.GetAddressBytes();
                        var broadcast = new byte[4];
                        for (int i = 0; i < 4; i++)
                            broadcast[i] = (byte)(ip[i] | ~mask[i]);
                        var aimed = new IPAddress(broadcast);
                        // Two addresses on the same network yield the same broadcast address,
                        // which is only added once.
                        if (!targets.Contains(aimed)) targets.Add(aimed);
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // The limited broadcast still goes out.
            }
            return targets;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FenraTix.Networking.Discovery;

/// <summary>
/// The client's discovery half: queries that find servers on this network, queries bound for
/// named favourites, and the replies that answer each. One UDP socket; closing it cancels every query.
/// </summary>
public sealed class ServerBrowser : IDisposable
{
    public ServerBrowser(int discoveryPort = DiscoveryProtocol.Port)
    {
        _discoveryPort = discoveryPort;
        // Port 0 lets the OS pick a free local port, and broadcast must be enabled before sending
        // to broadcast addresses.
        _udp = new UdpClient(0) { EnableBroadcast = true };
        DiscoverySockets.IgnoreConnectionResets(_udp);
    }

    /// <summary>Fires on a refresh and whenever a reply adds or improves a row or answers a favourite.</summary>
    public event Action Changed;

    public IReadOnlyList<ServerAnnouncement> LocalServers => _local;

    /// <summary>The stored answer for a favourite, null until one replies: offline, not absent.</summary>
    public ServerAnnouncement FavouriteStatus(string host, int port)
    {
        return _favourites.TryGetValue(FavouriteKey(host, port), out var info) ? info : null;
    }

    /// <summary>
    /// Clears the discovered list and the favourite answers, then queries: a broadcast on every IPv4
    /// interface plus loopback, and one directed query to each favourite at the discovery port.
    /// </summary>
    public void Refresh(IEnumerable<(string Host, int Port)> favourites)
    {
        _local.Clear();
        _favourites.Clear();
        // Clearing the nonce table drops replies to earlier refreshes, so a late straggler cannot
        // add a row to the new list.
        _queries.Clear();
        // DNS lookups still pending from the previous refresh are abandoned; they never get sent.
        _lookups.Clear();

        byte[] broadcast = DiscoveryProtocol.Query(NewQuery(null, 0));
        foreach (var address in DiscoverySockets.BroadcastAddresses())
        {
            Send(broadcast, address);
        }

        // Loopback covers a server on this same machine.
        Send(broadcast, IPAddress.Loopback);

        foreach (var (host, port) in favourites)
        {
            // A literal address is queried at once, a blank host is skipped, and any other name
            // waits for DNS in Poll.
            if (IPAddress.TryParse(host, out var literal))
            {
                Send(DiscoveryProtocol.Query(NewQuery(host, port)), literal);
            }
            else if (!string.IsNullOrWhiteSpace(host))
            {
                _lookups.Add((host, port, Dns.GetHostAddressesAsync(host)));
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Finishes the couple of names that needed DNS, then drains every waiting reply. Main thread.</summary>
    public void Poll()
    {
        // The loop walks backwards so RemoveAt does not shift entries that have not been visited
        // yet.
        for (int i = _lookups.Count - 1; i >= 0; i--)
        {
            var (host, port, task) = _lookups[i];
            if (!task.IsCompleted)
            {
                continue;
            }

            _lookups.RemoveAt(i);
            // A failed or cancelled lookup is dropped quietly, and that favourite stays null
            // (offline).
            if (task.Status != TaskStatus.RanToCompletion)
            {
                continue;
            }

            // IPv4 answers everything here today (the broadcast, the listener): only the first IPv4 address is queried.
            foreach (var address in task.Result)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    Send(DiscoveryProtocol.Query(NewQuery(host, port)), address);
                    break;
                }
            }
        }

        try
        {
            while (_udp.Available > 0)
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram = _udp.Receive(ref sender);
                if (!DiscoveryProtocol.TryReadReply(datagram, out long nonce, out var info)
                    || !_queries.TryGetValue(nonce, out var query))
                {
                    continue; // stray datagrams and last refresh's stragglers are dropped
                }

                info.Address = sender.Address.ToString();
                // Ping is measured from the query's send time on this stopwatch and clamped at
                // zero.
                info.PingMilliseconds = (int)Math.Max(0, _clock.ElapsedMilliseconds - query.SentMilliseconds);

                if (query.Favourite != null)
                {
                    // A reply whose game port differs from the favourite's port is ignored, so two
                    // servers sharing one discovery port are not mixed up.
                    if (info.GamePort == query.Port)
                    {
                        _favourites[FavouriteKey(query.Favourite, query.Port)] = info;
                        Changed?.Invoke();
                    }
                }
                else
                {
                    AddLocal(info);
                }
            }
        }
        catch (SocketException)
        { // the poll that reports an earlier datagram's death: drain again next frame
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose() => _udp.Dispose();

    /// <summary>
    /// A new server or a better address raises Changed; a repeat of equal or lower rank changes
    /// nothing.
    /// </summary>
    private void AddLocal(ServerAnnouncement info)
    {
        // Two replies for one server (a directed query after a broadcast already heard it) are one row,
        // filled from whichever answered.
        int index = _local.FindIndex(s => s.ServerId == info.ServerId);
        if (index < 0)
        {
            _local.Add(info);
            Changed?.Invoke();
        }
        else if (Rank(info.Address) > Rank(_local[index].Address))
        {
            _local[index] = info;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Which address to keep when one server answers more than once: a LAN address beats any
    /// other address, which beats loopback or an address that does not parse.
    /// </summary>
    private static int Rank(string address)
    {
        if (!IPAddress.TryParse(address, out var parsed) || IPAddress.IsLoopback(parsed))
        {
            return 0;
        }

        byte[] b = parsed.GetAddressBytes();
        bool lan = b.Length == 4 && ((b[0] == 192 && b[1] == 168) || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31));
        return lan ? 2 : 1;
    }

    private long NewQuery(string favourite, int port)
    {
        // Nonces rise by one from the seed, so within one run they never repeat.
        long nonce = ++_nextNonce;
        _queries[nonce] = (_clock.ElapsedMilliseconds, favourite, port);
        return nonce;
    }

    private void Send(byte[] query, IPAddress address)
    {
        try
        {
            _udp.Send(query, query.Length, new IPEndPoint(address, _discoveryPort));
        }
        catch (SocketException)
        { // an interface with no route, a link-local broadcast: other targets still get theirs
        }
    }

    /// <summary>
    /// The favourites dictionary ignores case, so "Host" and "host " with the same port share one
    /// key.
    /// </summary>
    private static string FavouriteKey(string host, int port) => host.Trim() + ":" + port;

    private readonly UdpClient _udp;
    private readonly int _discoveryPort;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Every outstanding query's nonce, when it went out, and who it was FOR (null: the whole network).</summary>
    private readonly Dictionary<long, (long SentMilliseconds, string Favourite, int Port)> _queries = new();
    private readonly List<ServerAnnouncement> _local = new();
    private readonly Dictionary<string, ServerAnnouncement> _favourites = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Host, int Port, Task<IPAddress[]> Task)> _lookups = new();

    /// <summary>Seeded from the wall clock so two runs never reuse a nonce a slow reply still carries.</summary>
    private long _nextNonce = DateTime.UtcNow.Ticks;
}

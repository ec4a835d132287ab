using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FenraTix.Networking;
using Xunit;

namespace FenraTix.Tests;

/// <summary>Free loopback ports, waiting, and pumping hosts and players as the programs do.</summary>
internal static class Loopback
{
    /// <summary>A free TCP port whose neighbour two up (the CLI port) is free too.</summary>
    public static int FreePort()
    {
        while (true)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            try
            {
                var cli = new TcpListener(IPAddress.Loopback, port + 2);
                cli.Start();
                cli.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out.");
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs the host and every session frame by frame, at real time, until the condition holds.</summary>
    public static void Play(ServerHost host, IEnumerable<GameSession> sessions, Func<bool> condition, int seconds = 60)
    {
        var frame = Stopwatch.StartNew();
        WaitFor(() =>
        {
            double elapsed = frame.Elapsed.TotalSeconds;
            frame.Restart();
            host?.Update(elapsed);
            foreach (GameSession session in sessions)
            {
                session.Update(elapsed);
                while (session.Client.TryStep())
                {
                }
            }
            return condition();
        }, seconds);
    }
}

/*
 * Starts an in-memory server listening on a free loopback port with a small generated world, and
 * checks that each login check refuses a client with the message that client sees. Host and Join
 * record everything they create in _owned, which Dispose releases in reverse order, so sessions
 * and raw connections close before the host they joined. Join pumps the host and the session
 * together until the client leaves the Connecting state, turning Rejected into its status message
 * and any other outcome into null. One test skips the session and writes a hello message by hand
 * to present an older protocol version.
 */
using System.IO;
using FenraTix.Networking;
using FenraTix.Networking.Identity;
using FenraTix.Networking.Transport;
using FenraTix.Server;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.World;
using Xunit;

namespace FenraTix.Tests;

/// <summary>The login checks of a listening server, each refusal with its message.</summary>
public sealed class JoinRefusalTests : IDisposable
{
    private static readonly IReadOnlyList<BuildingDefinition> Definitions = BuildingDefinitions.CreatePrototypeSet();
    private readonly int _port = Loopback.FreePort();
    private readonly List<IDisposable> _owned = new();

    public void Dispose()
    {
        for (int i = _owned.Count - 1; i >= 0; i--)
        {
            _owned[i].Dispose();
        }
    }

    private ServerHost Host(ServerSettings settings, IIdentityVerifier verifier = null)
    {
        // Overrides any port in the settings so that Join's fixed address and port reach this
        // host.
        settings.Port = _port;
        var world = new SimWorld(Definitions, WorldGenerator.Generate(64, 1, 7), playerOnly: true);
        ServerHost host = ServerHost.InMemory(Definitions, world, settings, verifier, listen: true);
        _owned.Add(host);
        return host;
    }

    /// <summary>Joins and plays until the server answers; the reason when it refused, null when it let the player in.</summary>
    private string Join(ServerHost host, ClientLogin login)
    {
        GameSession session = GameSession.Join(Definitions, "127.0.0.1", _port, login);
        _owned.Add(session);
        Loopback.Play(host, new[] { session }, () => session.Client.State != ClientState.Connecting);
        // A client that ends up in any state other than Rejected counts as admitted.
        return session.Client.State == ClientState.Rejected ? session.Client.StatusMessage : null;
    }

    /// <summary>
    /// Builds an unverified identity whose name is also the display name, with an empty password by
    /// default.
    /// </summary>
    private static ClientLogin Typed(string name, string password = "") => new(PlayerIdentity.Unverified(name), name, password);

    [Fact]
    public void AWrongPasswordIsRefused()
    {
        ServerHost host = Host(new ServerSettings { Password = "door" });
        Assert.Equal("Wrong password.", Join(host, Typed("Ada", "window")));
        // A new session with the right password lets the same name in.
        Assert.Null(Join(host, Typed("Ada", "door")));
    }

    [Fact]
    public void ABannedNameIsRefused()
    {
        ServerHost host = Host(new ServerSettings());
        Assert.Equal("Banned nosteam:bob.", host.Console.Execute("/banip nosteam:bob", true).Single());
        // The ban key is written in lower case while the player types the capitalised name, and
        // the join is still refused.
        Assert.Equal("You are banned from this server: Banned by an admin.", Join(host, Typed("Bob")));
    }

    [Fact]
    public void AFullServerIsRefused()
    {
        ServerHost host = Host(new ServerSettings { MaxPlayers = 1 });
        Assert.Null(Join(host, Typed("Ada")));
        // With MaxPlayers 1, the first player fills the server and the second is refused.
        Assert.Equal("The server is full (1 players).", Join(host, Typed("Bob")));
    }

    [Fact]
    public void AnotherProtocolVersionIsRefused()
    {
        ServerHost host = Host(new ServerSettings());
        IConnection connection = TcpConnection.Connect("127.0.0.1", _port, 5000, null);
        _owned.Add(new Closing(connection));
        var hello = new MemoryStream();
        var writer = new BinaryWriter(hello);
        writer.Write((byte)1);
        // The expected reply shows 25 is taken as the client's protocol version, one below the
        // server's 26.
        writer.Write(25);
        writer.Write("Ada");
        writer.Write("");
        writer.Write((byte)IdentityKind.Unverified);
        writer.Write(0UL);
        writer.Write("ada");
        writer.Write(0);
        connection.Send(hello.ToArray());
        byte[] reply = null;
        // Pumps the host with no sessions until the raw connection has a reply.
        Loopback.Play(host, new GameSession[0], () => connection.TryReceive(out reply));
        var reader = new BinaryReader(new MemoryStream(reply));
        // The reply must start with byte 3, followed by the refusal text as a length-prefixed
        // string.
        Assert.Equal(3, reader.ReadByte());
        Assert.Equal("Version mismatch: the server runs protocol 26, you run 25. Update the game or the server.", reader.ReadString());
    }

    [Fact]
    public void ASteamLoginIsRefusedWhereSteamCannotCheckIt()
    {
        var verifier = new SteamServerVerifier(_port, "Refusals", _ => { });
        ServerHost host = Host(new ServerSettings(), verifier);
        string reason = Join(host, new ClientLogin(PlayerIdentity.Steam(76561197960287930), "Ada", "", new byte[] { 1, 2, 3 }));
        // Only the prefix is fixed; the text after it varies, hence StartsWith.
        Assert.StartsWith("This server cannot check Steam logins (", reason);
    }

    private sealed class Closing : IDisposable
    {
        /// <summary>
        /// Adapts a raw connection to IDisposable so Dispose can close it with the sessions and
        /// hosts.
        /// </summary>
        private readonly IConnection _connection;
        public Closing(IConnection connection) => _connection = connection;
        public void Dispose() => _connection.Close();
    }
}

namespace FenraTix.Networking
{
    using System;
    using System.Collections.Generic;
    using FenraTix.Networking.Identity;
    using FenraTix.Networking.Master;
    using FenraTix.Networking.Transport;
    using FenraTix.Simulation;
    using FenraTix.Simulation.Buildings;

    /// <summary>
    /// The network play of one game: solo, a world this game hosts, or someone else's world. The
    /// server still runs inside our process, but through the same wire and bytes as any dedicated
    /// server, so host and remote play are the same transport.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        private GameSession(SessionMode mode, ServerHost host, GameClient client)
        {
            Mode = mode;
            Host = host;
            Client = client;
        }

        public SessionMode Mode { get; }

        public ServerHost Host { get; }

        public GameServer Server => Host?.Server;

        public GameClient Client { get; }

        public int? ListenPort => Host?.ListenPort;

        /// <summary>
        /// Our own server runs in the same process, reached over an in-memory pipe: the game can
        /// not tell it apart from a real one.
        /// </summary>
        public static GameSession StartLocal(SessionMode mode, ServerHost host, ClientLogin login)
        {
            // The client end goes to the client and the server end to the host; the host takes it
            // as trusted, so the local player skips whatever login checks other
            // connections get.
            LoopbackConnection.CreatePair(out LoopbackConnection clientSide, out LoopbackConnection serverSide);
            host.Accept(serverSide, isTrusted: true);
            var session = new GameSession(mode, host, new GameClient(clientSide, host.Definitions, login));
            // One update right away lets the host handle the new connection and the client read
            // the first reply before the caller draws anything.
            session.Update(0);
            return session;
        }

        public static GameSession StartSolo(
            IReadOnlyList<BuildingDefinition> definitions,
            SimWorld world,
            string playerName)
        {
            // A solo game has room for one player only and passes no identity verifier; the last
            // argument is false here and true for a hosted world.
            var host = ServerHost.InMemory(definitions, world, new ServerSettings { MaxPlayers = 1 }, null, false);
            return StartLocal(SessionMode.Solo, host, new ClientLogin(PlayerIdentity.Local("offline"), playerName, "", null));
        }

        public static GameSession StartHost(
            IReadOnlyList<BuildingDefinition> definitions,
            SimWorld world,
            ServerSettings settings,
            string playerName,
            IIdentityVerifier? verifier = null)
        {
            var host = ServerHost.InMemory(definitions, world, settings, verifier, true);
            return StartLocal(SessionMode.Host, host, new ClientLogin(PlayerIdentity.Local("offline"), playerName, "", null));
        }

        /// <summary>
        /// A world someone else plays. Any failure to connect propagates to the caller, who has the
        /// reason and an address to correct.
        /// </summary>
        public static GameSession Join(
            IReadOnlyList<BuildingDefinition> definitions,
            string address,
            int port,
            ClientLogin login)
        {
            // Waits at most 5000 ms for the connection; whatever TcpConnection.Connect throws
            // reaches the caller unchanged.
            var connection = TcpConnection.Connect(address, port, 5000, null);
            return new GameSession(SessionMode.Client, null, new GameClient(connection, definitions, login));
        }

        public static GameSession JoinThroughMaster(
            IReadOnlyList<BuildingDefinition> definitions,
            string masterAddress,
            long gameId,
            ClientLogin login)
        {
            // The result of TryParseAddress is not checked, so a bad master address goes on with
            // whatever host and port it left behind.
            MasterProtocol.TryParseAddress(masterAddress, out string host, out int port);
            var transport = TcpConnection.Connect(host, port, 10000, null);
            // The relay request is sent before the game client exists, so it is the first message
            // on the wire and comes ahead of the login.
            transport.Send(MasterProtocol.JoinRelayMessage(gameId));
            return new GameSession(SessionMode.Client, null, new GameClient(transport, definitions, login));
        }

        /// <summary>
        /// Without a Steam login: for tests and for a player typing a name.
        /// </summary>
        public static GameSession Join(
            IReadOnlyList<BuildingDefinition> definitions,
            string address,
            int port,
            string testName,
            string password)
        {
            // The typed name is both the unverified identity and the display name.
            return Join(definitions, address, port,
                new ClientLogin(PlayerIdentity.Unverified(testName), testName, password, null));
        }

        public void Update(double elapsedSeconds)
        {
            // The host runs first so that anything it sends this frame is already there when the
            // client polls.
            Host?.Update(elapsedSeconds);
            Client.Poll();
        }

        public void Dispose()
        {
            // The client is closed before the host, which then shuts down after its in-memory peer
            // is gone.
            Client.Dispose();
            Host?.Dispose();
        }
    }
}

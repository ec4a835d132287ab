/*
 * Opens a loopback command port once the runner reports the host is up, then serves each
 * connection on the thread pool. A connection sends an AUTH line and one command; the password is
 * checked, the command is posted to the runner for the host console to execute, and the reply
 * lines come back ending with a lone dot. Stop sets the shared flag and stops the listener, which
 * breaks the accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FenraTix.Networking;

namespace FenraTix.Server;

/// <summary>
/// A TCP command line the server opens beside itself on loopback, on the game port + 2, so a
/// companion tool can run the same commands the in-game console runs and read the answers back.
/// It is gated only by the admin password.
/// </summary>
internal sealed class CliListener
{
    /// <summary>
    /// Where the listener sits, relative to the game port.
    /// </summary>
    public const int PortOffset = 2;

    private readonly ServerRunner _runner;
    private Thread _thread;
    private TcpListener _listener;
    private volatile bool _stopping;

    public CliListener( ServerRunner runner ) { _runner = runner; }

    public void Start()
    {
        _thread = new Thread( Run ) { Name = "WellaVel CLI", IsBackground = true };
        _thread.Start();
    }

    public void Stop()
    {
        _stopping = true;
        _listener?.Stop();
    }

    private void Run()
    {
        // The host comes up a little after the runner; wait for its report.
        while ( !_stopping && !_runner.HasStopped && !_runner.Snapshot.IsUp )
        {
            // Polls every 200 ms, and also gives up if Stop is called or the runner ends before
            // the host comes up.
            Thread.Sleep( 200 );
        }

        if ( _stopping || _runner.HasStopped )
        {
            return;
        }

        // For example, a game port of 7777 gives a CLI port of 7779.
        var port = _runner.Snapshot.Port + PortOffset;

        try
        {
            _listener = new TcpListener( IPAddress.Loopback, port );
            _listener.Start();
            _runner.Note( $"WellaVelCLI can connect on 127.0.0.1:{port}." );

            while ( !_stopping )
            {
                var client = _listener.AcceptTcpClient();
                // Serving on the pool keeps the accept loop free while one client waits on its
                // command.
                ThreadPool.QueueUserWorkItem( _ => Serve( client ) );
            }
        }
        catch ( Exception ex ) when ( ex is SocketException || ex is ObjectDisposedException )
        {
            // Stop makes the blocked AcceptTcpClient throw, so an exception while stopping is
            // expected and is not reported.
            if ( !_stopping )
            {
                _runner.Note( $"WellaVelCLI port {port} is not available: {ex.Message}" );
            }
        }
    }

    private void Serve( TcpClient client )
    {
        using ( client )
        using ( var stream = client.GetStream() )
        using ( var reader = new StreamReader( stream, new UTF8Encoding( false ) ) )
        using ( var writer = new StreamWriter( stream, new UTF8Encoding( false ) ) { NewLine = "\n", AutoFlush = true } )
        {
            try
            {
                // A read that waits longer than 10 seconds fails with an IOException, which the
                // catch below swallows, ending the connection.
                client.ReceiveTimeout = 10000;

                // The first line should be "AUTH <password>" and the second the command; a missing
                // line reads as empty.
                var auth = reader.ReadLine() ?? "";
                var command = (reader.ReadLine() ?? "").Trim();
                var given = auth.StartsWith( "AUTH " ) ? auth.Substring( 5 ) : "";

                var password = _runner.Snapshot.Settings?.AdminPassword ?? "";
                // An empty admin password skips the check, so any command runs; otherwise a
                // mismatch answers with one error line.
                IReadOnlyList<string> output = password.Length > 0 && !PasswordMatches( given, password )
                    ? new[] { "Wrong admin password." }
                    : Execute( command.StartsWith( "/" ) ? command : "/" + command );

                foreach ( var line in output )
                {
                    // Flattening newlines keeps one reply per line, so the lone dot written after
                    // the loop marks the end.
                    writer.WriteLine( line.Replace( "\n", " " ) );
                }

                writer.WriteLine( "." );
            }
            catch ( IOException )
            {
            }
        }
    }

    private static bool PasswordMatches( string given, string password )
    {
        // Compares the UTF-16 bytes of both strings; spans of different length compare unequal.
        return CryptographicOperations.FixedTimeEquals(
            MemoryMarshal.AsBytes( given.AsSpan() ),
            MemoryMarshal.AsBytes( password.AsSpan() ) );
    }

    private IReadOnlyList<string> Execute( string line )
    {
        List<string> result = null;

        using ( var done = new ManualResetEventSlim() )
        {
            // The lambda runs wherever the runner drains posted work, and this thread blocks on
            // the event until the lambda sets it.
            _runner.Post( host =>
            {
                _runner.Note( "[WellaVelCLI] " + line );
                result = host.Console.Execute( line, fromConsole: true ).ToList();
                done.Set();
            } );

            // Waits at most 15 seconds, then answers with a timeout line instead of the console's
            // output.
            return done.Wait( TimeSpan.FromSeconds( 15 ) )
                ? result
                : new[] { "The server did not answer in time." };
        }
    }
}

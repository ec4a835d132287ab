using System.Net.Sockets;
using System.Text;
using FenraTix.Networking;

namespace FenraTix.Server;

/// <summary>
/// Talks to the *running* server over its localhost command port (a password authenticates).
/// Used in two modes:
///
/// * one-shot: `Server.exe -cli /who`, `Server.exe -cli /say hello` — for scripts and cron
/// * interactive: `Server.exe -cli` with no command — a prompt that stays open until exit
///
/// Opening another server here would fight over the port and the database, so sending
/// commands to the one that is running is the only sensible design.
/// </summary>
internal static class WellaVelCli
{
    /// <summary>
    /// The command port is derived from this (game port + 2), so -port takes the game port, not the
    /// command port.
    /// </summary>
    private const int DefaultGamePort = ServerSettings.DefaultPort;

    public static int Run(string[] args)
    {
        var port = DefaultGamePort;
        var password = "";
        var words = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var flag = args[i].TrimStart('-').ToLowerInvariant();
            if (flag == "cli" && args[i].StartsWith("-"))
            {
                continue; // that's us, not the command
            }
            // A flag as the last argument has no value, so it falls through and becomes part of
            // the command text.
            if ((flag == "port" || flag == "password" || flag == "data") && args[i].StartsWith("-") && i + 1 < args.Length)
            {
                // The ++i consumes the value, so it is never added to the command words.
                if (flag == "port" && !int.TryParse(args[++i], out port))
                {
                    Console.WriteLine("Not a port: " + args[i]);
                    return 2;
                }
                if (flag == "password")
                {
                    password = args[++i];
                }
                if (flag == "data")
                {
                    // Skips the folder path so it doesn't end up in the command; the folder itself
                    // is read in Program.
                    i++; // handled by Program
                }
                continue;
            }
            words.Add(args[i]);
        }

        // Any leftover words make a one-shot run: exit code 0 if a server answered, 1 if not, 2
        // for a bad port.
        if (words.Count > 0)
        {
            return Send(port, password, string.Join(" ", words)) ? 0 : 1;
        }

        Console.WriteLine($"WellaVelCLI: commands go to the server on port {port} (type /help, or exit to stop).");
        while (true)
        {
            Console.Write("> ");
            var line = Console.ReadLine();
            if (line == null)
            {
                break; // end of input leaves the session cleanly
            }
            line = line.Trim();
            if (line.Equals("exit", StringComparison.OrdinalIgnoreCase)
                || line.Equals("quit", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            // Blank lines are not sent, so an empty Enter doesn't open a connection.
            if (line.Length > 0)
            {
                Send(port, password, line);
            }
        }
        return 0;
    }

    /// <summary>One command, authenticated, answered; prints the server's replies.</summary>
    private static bool Send(int gamePort, string password, string command)
    {
        // Each command opens its own connection and authenticates again; nothing is kept between
        // commands.
        try
        {
            // the server puts the command port on the game port + 2
            using var client = new TcpClient("127.0.0.1", gamePort + CliListener.PortOffset) { ReceiveTimeout = 20000 };
            using var stream = client.GetStream();
            var utf8 = new UTF8Encoding(false);
            using var reader = new StreamReader(stream, utf8);
            using var writer = new StreamWriter(stream, utf8) { NewLine = "\n", AutoFlush = true };
            // The password line goes first; with no -password an empty AUTH line is still sent.
            writer.WriteLine("AUTH " + password);
            writer.WriteLine(command);
            // A line holding only "." ends the reply; if the server closes first, ReadLine returns
            // null and the loop ends too.
            while (reader.ReadLine() is { } reply && reply != ".")
            {
                Console.WriteLine(reply);
            }
            return true;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or IOException)
        {
            Console.WriteLine($"No WellaVel server answered on 127.0.0.1:{gamePort + CliListener.PortOffset} ({ex.Message}).");
            return false;
        }
    }
}

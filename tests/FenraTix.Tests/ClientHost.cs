using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace FenraTix.Tests;

/// <summary>
/// The game client as the README starts it: examples/UnityHost under Mono, with its data in a
/// folder of its own, fed input lines and read back through its "show" dumps.
/// </summary>
internal sealed class ClientHost : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public ClientHost(string dataFolder, params (string Name, string Value)[] settings)
        : this(dataFolder, null, settings)
    {
    }

    /// <param name="namespaceScript">When given, a shell script that prepares network, mount and process
    /// namespaces of the client's own (unshare) and starts what it needs there, then runs its arguments
    /// (<c>exec "$@"</c>): the client. All of it ends with the client.</param>
    public ClientHost(string dataFolder, string namespaceScript, params (string Name, string Value)[] settings)
    {
        string client = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnityHost.exe") + "\"";
        var start = namespaceScript == null
            ? new ProcessStartInfo("mono", client)
            : new ProcessStartInfo("unshare", "-rnmpf --mount-proc --kill-child sh \"" + namespaceScript + "\" mono " + client);
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.EnvironmentVariables["UNITY_STANDIN_DATA"] = dataFolder;
        foreach ((string name, string value) in settings)
        {
            start.EnvironmentVariables[name] = value;
        }
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => Append(e.Data);
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Everything the client printed so far.</summary>
    public string Output
    {
        get
        {
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    /// <summary>Sends input lines.</summary>
    public void Send(params string[] lines)
    {
        foreach (string line in lines)
        {
            Assert.False(_process.HasExited, "The client ended:\n" + Output);
            _process.StandardInput.WriteLine(line);
        }
        _process.StandardInput.Flush();
    }

    /// <summary>Shows the UI until it holds <paramref name="text"/>, and returns that dump.</summary>
    public string ShowUntil(string text, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        string dump;
        do
        {
            int before = Output.Length;
            Send("show");
            var wait = Stopwatch.StartNew();
            while (Output.IndexOf("\n--\n", before, StringComparison.Ordinal) < 0)
            {
                Assert.True(wait.Elapsed.TotalSeconds < seconds, "The client showed nothing:\n" + Output);
                Thread.Sleep(5);
            }
            string all = Output;
            dump = all.Substring(before, all.IndexOf("\n--\n", before, StringComparison.Ordinal) - before);
        }
        while (!dump.Contains(text) && clock.Elapsed.TotalSeconds < seconds);
        Assert.True(dump.Contains(text), $"No \"{text}\" in:\n{dump}");
        return dump;
    }

    /// <summary>Waits for the program to end by itself and gives its exit code.</summary>
    public int WaitForExit(int seconds = 30)
    {
        Assert.True(_process.WaitForExit(seconds * 1000), "The client did not end:\n" + Output);
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
        }
        _process.Dispose();
    }

    private void Append(string line)
    {
        lock (_output)
        {
            _output.Append(line).Append('\n');
        }
    }
}

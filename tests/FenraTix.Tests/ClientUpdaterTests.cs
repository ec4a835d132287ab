using System.CodeDom.Compiler;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using FenraTix.Online;
using Microsoft.CSharp;
using Xunit;

namespace FenraTix.Tests;

/// <summary>
/// The client's updater, driven through the example host: a manifest for 1.1.0 served from the
/// stand-in's web folder at the URL the code names, and a stand-in installer that records its
/// arguments. The installer is a small managed program because Mono's Process.Start runs a
/// managed .exe through mono without an execute bit, and a downloaded file has none.
/// </summary>
public sealed class ClientUpdaterTests : IDisposable
{
    private const string InstallerSource =
        "class Setup { static void Main(string[] args) { System.IO.File.WriteAllText(System.IO.Path.Combine(" +
        "System.AppDomain.CurrentDomain.BaseDirectory, \"installer-args.txt\"), string.Join(\" \", args)); } }";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenratix-updater-" + Guid.NewGuid().ToString("N"));

    // The updater only updates a copy the installer put there, which has its uninstaller beside
    // the game; the example host's game folder is this test's output folder.
    private readonly string _uninstaller = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unins000.exe");

    public ClientUpdaterTests() => File.WriteAllText(_uninstaller, "");

    private string Data => Path.Combine(_folder, "data");
    private string Web => Path.Combine(_folder, "web");
    private string Cache => Path.Combine(Data, "cache", "FenraTix", "WellaVel");

    public void Dispose()
    {
        File.Delete(_uninstaller);
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void ANewerVersionCountsDownAndInstallNowRunsTheInstallerQuietlyAndQuits()
    {
        Publish(wrongHash: false);
        using (var client = Start())
        {
            string menu = client.ShowUntil("WellaVel 1.1.0 is ready. The game restarts to update in");
            Assert.Contains("Button #update-later: Later", menu);
            client.ShowUntil("update in 8 s");
            client.Send("click update-now");
            Assert.Equal(0, client.WaitForExit());
        }
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS", InstallerArguments());
    }

    [Fact]
    public void LaterPostponesThatVersionAcrossARestart()
    {
        Publish(wrongHash: false);
        using (var client = Start())
        {
            client.ShowUntil("The game restarts to update in");
            client.Send("click update-later");
            Assert.DoesNotContain("Button #update-later", client.ShowUntil("WellaVel 1.1.0 is ready to install."));
            client.Send("quit");
            Assert.Equal(0, client.WaitForExit());
        }
        Assert.Contains("update.postponed\t1.1.0", File.ReadAllText(Path.Combine(Data, "FenraTix", "WellaVel", "PlayerPrefs.txt")));

        using (var client = Start())
        {
            client.Send("wait 60");
            string menu = client.ShowUntil("WellaVel 1.1.0 is ready to install.");
            Assert.Contains("Button #update-now: Install now", menu);
            Assert.DoesNotContain("restarts to update", menu);
            Assert.DoesNotContain("Button #update-later", menu);
            client.Send("quit");
            Assert.Equal(0, client.WaitForExit());
        }
        Assert.False(File.Exists(Path.Combine(Cache, "installer-args.txt")));
    }

    [Fact]
    public void AWrongHashIsReported()
    {
        Publish(wrongHash: true);
        using (var client = Start())
        {
            client.ShowUntil("Label #update-text: The downloaded update was damaged. It will be tried again next time.");
            Assert.False(File.Exists(Path.Combine(Cache, "WellaVel-Setup-1.1.0.exe")));
            client.Send("quit");
            Assert.Equal(0, client.WaitForExit());
        }
    }

    private ClientHost Start() => new(Data, ("UNITY_STANDIN_WEB", Web));

    /// <summary>Puts the stand-in installer and a manifest naming it beside the manifest's URL.</summary>
    private void Publish(bool wrongHash)
    {
        var manifestUrl = new Uri(AutoUpdater.ManifestUrl);
        var installerUrl = new Uri(manifestUrl, "WellaVel-Setup-1.1.0.exe");
        string manifest = Path.Combine(Web, manifestUrl.Host, manifestUrl.AbsolutePath.TrimStart('/'));
        string installer = Path.Combine(Web, installerUrl.Host, installerUrl.AbsolutePath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(manifest));

        using (var compiler = new CSharpCodeProvider())
        {
            CompilerResults built = compiler.CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = installer }, InstallerSource);
            Assert.False(built.Errors.HasErrors, string.Join("\n", built.Output.Cast<string>()));
        }
        string hash;
        using (var sha = SHA256.Create())
        {
            hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(installer))).Replace("-", "").ToLowerInvariant();
        }
        if (wrongHash)
        {
            hash = new string('0', 64);
        }
        File.WriteAllText(manifest, $"{{\"version\": \"1.1.0\", \"file\": \"WellaVel-Setup-1.1.0.exe\", \"url\": \"{installerUrl}\", " +
            $"\"sha256\": \"{hash}\", \"size\": {new FileInfo(installer).Length}}}");
    }

    /// <summary>What the stand-in installer was started with; it may still be starting when the game has quit.</summary>
    private string InstallerArguments()
    {
        var file = new FileInfo(Path.Combine(Cache, "installer-args.txt"));
        for (int i = 0; i < 200 && !(file.Exists && file.Length > 0); i++)
        {
            Thread.Sleep(50);
            file.Refresh();
        }
        Assert.True(file.Exists, "The installer did not run.");
        return File.ReadAllText(file.FullName);
    }
}

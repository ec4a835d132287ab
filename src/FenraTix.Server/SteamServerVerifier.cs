/*
 * Runs a Steamworks game server to check players' Steam tickets on the server side. The
 * constructor starts the server and begins an anonymous log-on. If any step throws, IsAvailable
 * stays false and the exception message is kept in UnavailableReason. Begin hands a ticket to
 * Steam, and Steam's verdict arrives later through OnValidateAuthTicketResponse, which queues it.
 * RunCallbacks must be pumped every tick so that handler fires, and TryGetResult then drains the
 * verdicts. Dispose unhooks the handlers and shuts the server down.
 */
using Steamworks;
using FenraTix.Networking.Identity;

namespace FenraTix.Server;

/// <summary>
/// A server-side Steamworks game server. Logs on anonymously and checks the tickets players send
/// with Steamworks.SteamServer.BeginAuthSession. No account login - we never hold anyone's credentials.
/// </summary>
internal sealed class SteamServerVerifier : IIdentityVerifier, IDisposable
{
    /// <summary>AppID 480 is Valve's shared test app.</summary>
    public const uint AppId = 480;

    /// <summary>
    /// Filled by OnValidateAuthTicketResponse and drained first in, first out by TryGetResult.
    /// </summary>
    private readonly Queue<(ulong Steam, bool Ok, string Reason)> _results = new();
    private readonly Action<string> _log;
    /// <summary>
    /// Set once by Dispose. RunCallbacks, End and Begin (through IsLoggedOn) check it, so none of
    /// them call SteamServer after Shutdown.
    /// </summary>
    private bool _disposed;

    public SteamServerVerifier(int gamePort, string serverName, Action<string> log)
    {
        _log = log;
        try
        {
            // The query port is the game port plus one, so game port 7777 gives query port 7778.
            // The ushort casts keep only the low 16 bits.
            var info = new SteamServerInit("terragrid", "WellaVel")
            {
                GamePort = (ushort)gamePort,
                QueryPort = (ushort)(gamePort + 1),
                Secure = false,
                DedicatedServer = true,
                VersionString = "1.0.0.0",
            };
            SteamServer.Init(AppId, info, false);
            SteamServer.ServerName = serverName;
            SteamServer.MaxPlayers = 6;
            // Dispose detaches these same three handlers.
            SteamServer.OnValidateAuthTicketResponse += OnValidateAuthTicketResponse;
            SteamServer.OnSteamServersConnected += OnConnected;
            SteamServer.OnSteamServerConnectFailure += OnConnectFailure;
            SteamServer.LogOnAnonymous();
            // Reached only if every call above succeeded; the log-on is still pending here, and
            // IsLoggedOn reports when it completes.
            IsAvailable = true;
            _log($"Steam: game server started (App ID {AppId}), logging on...");
        }
        catch (Exception ex)
        {
            // IsAvailable stays false, so RunCallbacks, End and Dispose do nothing, and Begin
            // refuses every ticket.
            UnavailableReason = ex.Message;
            _log($"Steam is not available: {ex.Message}. Steam players cannot join; players without Steam can if allowed.");
        }
    }

    public bool IsAvailable { get; }
    public string UnavailableReason { get; } = "";
    /// <summary>
    /// Begin refuses tickets until this is true.
    /// </summary>
    public bool IsLoggedOn => IsAvailable && !_disposed && SteamServer.IsValid && SteamServer.LoggedOn;

    /// <summary>
    /// Gives, for example, "unavailable (reason)", then "logging on..." while waiting, then "logged
    /// on".
    /// </summary>
    public string Status => !IsAvailable ? "unavailable (" + UnavailableReason + ")" : (IsLoggedOn ? "logged on" : "logging on...");

    /// <summary>Call every game tick.</summary>
    public void RunCallbacks()
    {
        // Steam's connect messages and ticket verdicts reach the handlers only while this is
        // pumped, so without regular calls TryGetResult never returns a verdict.
        if (IsAvailable && !_disposed && SteamServer.IsValid)
        {
            SteamServer.RunCallbacks();
        }
    }

    /// <summary>
    /// True only means Steam took the ticket for checking; the final verdict for this steamId comes
    /// out of TryGetResult later.
    /// </summary>
    public bool Begin(ulong steamId, byte[] ticket, out string reason)
    {
        reason = "";
        if (!IsLoggedOn)
        {
            reason = "the server has not finished logging on to Steam; try again in a moment";
            return false;
        }
        if (!SteamServer.BeginAuthSession(ticket, steamId))
        {
            reason = "the ticket is not valid";
            return false;
        }
        return true;
    }

    /// <summary>
    /// With nothing queued, returns false with zero, false and empty outputs. Each true return
    /// hands out one verdict, so callers loop until it returns false.
    /// </summary>
    public bool TryGetResult(out ulong steamId, out bool accepted, out string reason)
    {
        if (_results.Count == 0)
        {
            steamId = 0;
            accepted = false;
            reason = "";
            return false;
        }
        var next = _results.Dequeue();
        (steamId, accepted, reason) = (next.Steam, next.Ok, next.Reason);
        return true;
    }

    public void End(ulong steamId)
    {
        if (IsAvailable && !_disposed && SteamServer.IsValid)
        {
            SteamServer.EndSession((SteamId)steamId);
        }
    }

    /// <summary>
    /// A repeated call, or a call after a failed constructor, returns at once, so Shutdown runs at
    /// most once.
    /// </summary>
    public void Dispose()
    {
        if (!IsAvailable || _disposed)
        {
            return;
        }
        _disposed = true;
        SteamServer.OnValidateAuthTicketResponse -= OnValidateAuthTicketResponse;
        SteamServer.OnSteamServersConnected -= OnConnected;
        SteamServer.OnSteamServerConnectFailure -= OnConnectFailure;
        SteamServer.Shutdown();
    }

    private void OnValidateAuthTicketResponse(SteamId steamId, SteamId owner, AuthResponse response)
    {
        // Only OK counts as accepted; every other response is queued as a rejection with its text
        // from Describe.
        var accepted = response == AuthResponse.OK;
        _results.Enqueue((steamId.Value, accepted, Describe(response)));
    }

    private void OnConnected() => _log("Steam: logged on. Steam logins are checked.");

    private void OnConnectFailure(Result result, bool stillTrying) => _log($"Steam: could not log on ({result}){(stillTrying ? ", still trying" : "")}.");

    /// <summary>
    /// OK maps to empty text, and unlisted responses fall back to the enum name.
    /// </summary>
    private static string Describe(AuthResponse response) => response switch
    {
        AuthResponse.OK => "",
        AuthResponse.VACBanned => "VAC banned",
        AuthResponse.AuthTicketCanceled => "the login was cancelled",
        AuthResponse.AuthTicketInvalidAlreadyUsed => "the ticket was already used",
        AuthResponse.AuthTicketInvalid => "the ticket is not valid",
        AuthResponse.NoLicenseOrExpired => "your account does not own the game",
        AuthResponse.LoggedInElseWhere => "your Steam account logged in somewhere else",
        AuthResponse.UserNotConnectedToSteam => "you are not connected to Steam",
        _ => response.ToString(),
    };
}

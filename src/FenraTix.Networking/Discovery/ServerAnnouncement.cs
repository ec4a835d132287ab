namespace FenraTix.Networking.Discovery;

/// <summary>What one server advertised: the row a client's server list draws.</summary>
public sealed class ServerAnnouncement
{
    /// <summary>
    /// Rows from repeated replies are merged on this id, so one server keeps one row whatever
    /// address it answered from.
    /// </summary>
    public long ServerId { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Where the reply came from.</summary>
    public string Address { get; set; } = "";

    /// <summary>The game port players connect to: <c>Address:GamePort</c>.</summary>
    public int GamePort { get; set; }

    public string World { get; set; } = "";

    public int Players { get; set; }

    public int MaxPlayers { get; set; }

    public bool HasPassword { get; set; }

    public bool AllowNonSteam { get; set; }

    /// <summary>Compatibility refuses in the reply, not by withholding it: the browser shows why.</summary>
    public int ProtocolVersion { get; set; }

    /// <summary>Stamped by the browser on replies it asked for; zero otherwise.</summary>
    public int PingMilliseconds { get; set; }

    public string Endpoint => Address + ":" + GamePort;
}

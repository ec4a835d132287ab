// Stand-in for the Steamworks API (Facepunch.Steamworks enums): the answers Steam gives. Only the
// members the game names, plus the ones the stand-in itself returns.
namespace Steamworks
{
    /// <summary>Steam's verdict on an auth session. The stand-in only ever answers NoLicenseOrExpired.</summary>
    public enum AuthResponse
    {
        OK = 0,
        UserNotConnectedToSteam,
        NoLicenseOrExpired,
        VACBanned,
        LoggedInElseWhere,
        AuthTicketCanceled,
        AuthTicketInvalidAlreadyUsed,
        AuthTicketInvalid,
    }

    /// <summary>Whether a ticket was taken for checking by SteamUser.BeginAuthSession.</summary>
    public enum BeginAuthResult
    {
        OK = 0,
        InvalidTicket,
    }

    /// <summary>A Steam call's outcome, as reported when a game server fails to log on.</summary>
    public enum Result
    {
        None = 0,
        OK,
        Fail,
        NoConnection,
    }
}

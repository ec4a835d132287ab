/*
 * Client connection states, from Connecting at 0 to Disconnected at 3.
 */
namespace FenraTix.Networking;

public enum ClientState
{
    Connecting = 0,
    Connected = 1,
    Rejected = 2,
    Disconnected = 3,
}

/*
 * One-byte codes for nineteen protocol message types, numbered 1 to 19; no member has 0, so a zero
 * byte names none.
 */
namespace FenraTix.Networking.Protocol;

public enum MessageType : byte
{
    Hello = 1,
    Welcome = 2,
    Reject = 3,
    Command = 4,
    TickBundle = 5,
    Checksum = 6,
    Notice = 7,
    PlayerList = 8,
    AdminLogin = 9,
    AdminCommand = 10,
    AdminReply = 11,
    Ping = 12,
    Pong = 13,
    ChatSend = 14,
    Chat = 15,
    EmptyTicks = 16,
    ResyncRequest = 17,
    DronePose = 18,
    DroneAt = 19,
}

namespace FenraTix.Networking.Protocol;

using System.Text.Json;
using System.Text.Json.Serialization;
using FenraTix.Simulation;

/// <summary>Every wire message starts with one of these.</summary>
public enum MessageType : byte
{
   /// <summary>
   /// Values are the first byte on the wire; changing one breaks any peer that uses the old
   /// numbering.
   /// </summary>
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
   AdminReply = 11,      // one line of whatever a command printed
   Ping = 12,
   Pong = 13,
   ChatSend = 14,        // client -> server, one line for the room to hear
   Chat = 15,            // server -> client, a line with who said it
   EmptyTicks = 16,      // server -> client, ticks nobody sent a command for
   ResyncRequest = 17,   // client -> server, my world stopped agreeing - download it again
        DronePose = 18,
        DroneAt = 19,
}

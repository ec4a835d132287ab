namespace FenraTix.Networking;

/// <summary>Where a connection to a remote host stands.</summary>
public enum ClientState
{
   /// <summary>
   /// Numbered explicitly so the values stay fixed.
   /// </summary>
   Connecting = 0,
   Connected = 1,
   Rejected = 2,
   Disconnected = 3,
}

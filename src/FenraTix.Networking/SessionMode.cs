namespace FenraTix.Networking;

/// <summary>How a game is being played: alone, as the host, or joined to a host.</summary>
public enum SessionMode
{
   /// <summary>
   /// Numbered explicitly so the values stay fixed.
   /// </summary>
   Solo = 0,
   Host = 1,
   Client = 2,
}

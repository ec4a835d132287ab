namespace FenraTix.Networking.Identity;

/// <summary>
/// Checks a player's authentication ticket with the platform.
/// </summary>
public interface IIdentityVerifier
{
   bool IsAvailable { get; }

   string UnavailableReason { get; }

   /// <summary>Starts a verification; the result is collected later - the platform answers asynchronously.</summary>
   bool Begin(ulong steamId, byte[] ticket, out string reason);

   /// <summary>True once the platform has answered for a verification Begin started.</summary>
   bool TryGetResult(out ulong steamId, out bool accepted, out string reason);

   /// <summary>
   /// Ends the verification for this player, once they leave or are refused.
   /// </summary>
   void End(ulong steamId);
}

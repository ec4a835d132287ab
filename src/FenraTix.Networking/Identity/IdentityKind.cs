namespace FenraTix.Networking.Identity;

/// <summary>
/// How far a player's name can be trusted.
/// </summary>
public enum IdentityKind : byte
{
   /// <summary>Verified by Steam.</summary>
   Steam = 1,

   /// <summary>On a server: the Steam service refused this player's proof or was
   /// unavailable. The name is used as given.</summary>
   Unverified = 2,

   /// <summary>On a single or host player: who the player is locally.</summary>
   Local = 3,
}

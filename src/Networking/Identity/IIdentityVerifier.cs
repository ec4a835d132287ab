/*
 * Contract for checking player tickets: Begin starts a check, TryGetResult later yields verdicts,
 * and End closes a session.
 */
namespace FenraTix.Networking.Identity;

public interface IIdentityVerifier
{
    bool IsAvailable { get; }
    string UnavailableReason { get; }
    bool Begin(ulong steamId, byte[] ticket, out string reason);
    bool TryGetResult(out ulong steamId, out bool accepted, out string reason);
    void End(ulong steamId);
}

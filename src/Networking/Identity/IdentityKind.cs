/*
 * Byte-sized identity kinds numbered from 1, so a zero byte matches no kind.
 */
namespace FenraTix.Networking.Identity;

public enum IdentityKind : byte
{
    Steam = 1,
    Unverified = 2,
    Local = 3,
}

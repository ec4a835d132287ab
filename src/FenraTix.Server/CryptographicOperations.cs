namespace FenraTix.Server;

/// <summary>
/// The fixed-time comparison that newer .NET has in System.Security.Cryptography and .NET
/// Framework keeps internal.
/// </summary>
internal static class CryptographicOperations
{
    /// <summary>
    /// True when both hold the same bytes; the time taken depends only on the length, not on
    /// where they differ.
    /// </summary>
    public static bool FixedTimeEquals(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }
        int difference = 0;
        for (int i = 0; i < left.Length; i++)
        {
            difference |= left[i] ^ right[i];
        }
        return difference == 0;
    }
}

// Stand-in for the Steamworks API (Facepunch.Steamworks SteamId): a Steam account's 64-bit id.
// A plain value; nothing here checks it against Steam.
namespace Steamworks
{
    /// <summary>A Steam account's id.</summary>
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };

        public override string ToString() => Value.ToString();
    }
}

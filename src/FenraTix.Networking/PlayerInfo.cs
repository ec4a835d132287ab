/*
 * An immutable snapshot of one player in the server's list, with an empty identity, no admin flag
 * and a ping of -1 by default.
 */
namespace FenraTix.Networking
{
    /// <summary>
    /// A connected player as the server lists them.
    /// </summary>
    public readonly struct PlayerInfo
    {
        public PlayerInfo(int id, string name, string identity = "", bool isAdmin = false, int pingMs = -1)
        {
            Id = id;
            Name = name;
            // A null identity passed in is stored as an empty string.
            Identity = identity ?? "";
            IsAdmin = isAdmin;
            PingMs = pingMs;
        }

        public int Id { get; }

        public string Name { get; }

        public string Identity { get; }

        public bool IsAdmin { get; }

        public int PingMs { get; }
    }
}

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Records the name a player goes by, so every peer shows the same one. The server queues it when
/// a player joins under a name the world does not know yet.
/// </summary>
public sealed class SetPlayerNameCommand : SimCommand
{
    public SetPlayerNameCommand(int playerId, int targetPlayerId, string name) : base(playerId)
    {
        TargetPlayerId = targetPlayerId;
        Name = name;
    }

    /// <summary>The player being named.</summary>
    public int TargetPlayerId { get; }

    /// <summary>The new name.</summary>
    public string Name { get; }

    internal override void Apply(SimWorld world)
    {
        // Only the server names players; a player's own copy of this command is ignored.
        if (PlayerId == 0 && TargetPlayerId > 0 && Name != null)
        {
            world.PlayerOf(TargetPlayerId).Name = Name;
        }
    }
}

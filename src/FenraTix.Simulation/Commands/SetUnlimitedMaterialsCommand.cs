namespace FenraTix.Simulation.Commands;

/// <summary>
/// Lets a player build without paying the building costs, or ends that; an admin's switch.
/// </summary>
public sealed class SetUnlimitedMaterialsCommand : SimCommand
{
    public SetUnlimitedMaterialsCommand(int playerId, int targetPlayerId, bool enabled) : base(playerId)
    {
        TargetPlayerId = targetPlayerId;
        Enabled = enabled;
    }

    /// <summary>The player it is for.</summary>
    public int TargetPlayerId { get; }

    /// <summary>True to build for free.</summary>
    public bool Enabled { get; }

    internal override void Apply(SimWorld world)
    {
        if (PlayerId == 0 && TargetPlayerId > 0)
        {
            world.PlayerOf(TargetPlayerId).UnlimitedMaterials = Enabled;
        }
    }
}

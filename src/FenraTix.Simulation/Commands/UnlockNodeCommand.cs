namespace FenraTix.Simulation.Commands;

/// <summary>
/// Unlocks a Blueprint Matrix node. From the server (an admin's /learn) it is free and brings the
/// nodes it needs along; a player pays its Telemetry and Licenses and needs its prerequisites
/// unlocked first.
/// </summary>
public sealed class UnlockNodeCommand : SimCommand
{
    public UnlockNodeCommand(int playerId, int nodeId) : base(playerId)
    {
        NodeId = nodeId;
    }

    /// <summary>The matrix node, 1..19.</summary>
    public int NodeId { get; }

    internal override void Apply(SimWorld world)
    {
        MatrixNode node = BlueprintMatrix.Find(NodeId);
        if (node == null || world.IsNodeUnlocked(node.Id))
        {
            return;
        }
        if (PlayerId == 0)
        {
            world.UnlockWithRequirements(node);
            return;
        }
        // Refused exactly when the Matrix window shows the player a reason.
        if (world.UnlockProblem(node) == null)
        {
            world.Contracts.SpendLicenses(node.Licenses);
            world.Telemetry -= node.Cost;
            world.UnlockWithRequirements(node);
        }
    }
}

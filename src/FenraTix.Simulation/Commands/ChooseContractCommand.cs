namespace FenraTix.Simulation.Commands;

/// <summary>
/// Takes one of the colony's offered contracts as the open one, which the Dropship Pads then
/// deliver to; ignored while a contract is open or for an offer that is not on the board.
/// </summary>
public sealed class ChooseContractCommand : SimCommand
{
    public ChooseContractCommand(int playerId, int offer) : base(playerId)
    {
        Offer = offer;
    }

    /// <summary>The offer's index on the board, from 0.</summary>
    public int Offer { get; }

    internal override void Apply(SimWorld world) => world.Contracts.Choose(Offer);
}

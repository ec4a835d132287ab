using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Chooses what one output of a Sorter takes (see <see cref="SplitterEntity.FilterOf"/>).
/// </summary>
public sealed class SetSorterFilterCommand : SimCommand
{
    public SetSorterFilterCommand(int playerId, GridPos origin, int output, int filter) : base(playerId)
    {
        Origin = origin;
        Output = output;
        Filter = filter;
    }

    /// <summary>The Sorter's cell.</summary>
    public GridPos Origin { get; }

    /// <summary>0 left, 1 front, 2 right.</summary>
    public int Output { get; }

    /// <summary>0 nothing, -1 everything else, -2 overflow, otherwise an item type.</summary>
    public int Filter { get; }

    internal override void Apply(SimWorld world)
    {
        if (Output >= 0 && Output < 3 && SplitterEntity.IsFilter(Filter)
            && world.BuildingAt(Origin, e => e is SplitterEntity { IsSorter: true }) is SplitterEntity sorter)
        {
            sorter.SetFilter(Output, Filter);
        }
    }
}

using FenraTix.Simulation.Entities;

namespace FenraTix.Simulation.Power;

/// <summary>
/// The buildings that cables join into one network: what its generators give and its machines
/// want, recounted every tick.
/// </summary>
public sealed class PowerGrid
{
    /// <summary>The buildings on the grid, in the order the grid was walked.</summary>
    internal readonly List<Entity> Members = new();

    /// <summary>What the generators on the grid give, in kW.</summary>
    public long CapacityKw { get; internal set; }

    /// <summary>What the machines on the grid want, in kW.</summary>
    public long DemandKw { get; internal set; }

    /// <summary>Share of the demand met, per mille; below 1000 is a brownout.</summary>
    public int Satisfaction => DemandKw <= 0 ? 1000 : (int)Math.Min(1000, CapacityKw * 1000 / DemandKw);
}

using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A Run-of-River Turbine standing in a river: from <see cref="BuildingDefinitions.HydroTurbineMinKw"/>
/// to <see cref="BuildingDefinitions.HydroTurbineMaxKw"/>, in step with how many of the cells
/// around it are river too.
/// </summary>
public sealed class HydroTurbineEntity : RenewableEntity
{
    // The map never changes, so what the river gives is worked out once per place it stands.
    private GridPos _measuredAt;
    private int _measuredKw = -1;

    internal HydroTurbineEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
    }

    public override int AvailableKw(SimWorld world)
    {
        if (_measuredKw < 0 || _measuredAt != Origin)
        {
            int river = 0, ring = 0;
            for (int x = -1; x <= Size; x++)
            {
                for (int z = -1; z <= Size; z++)
                {
                    if (x >= 0 && x < Size && z >= 0 && z < Size)
                    {
                        continue;
                    }
                    ring++;
                    river += world.Map.IsRiver(new GridPos(Origin.X + x, Origin.Z + z)) ? 1 : 0;
                }
            }
            const int span = BuildingDefinitions.HydroTurbineMaxKw - BuildingDefinitions.HydroTurbineMinKw;
            _measuredKw = BuildingDefinitions.HydroTurbineMinKw + span * river / ring;
            _measuredAt = Origin;
        }
        return _measuredKw;
    }
}

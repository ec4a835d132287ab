using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;

namespace FenraTix.Simulation.Power;

/// <summary>
/// The world's cables and the grids they make. Links are saved; grids are derived from them
/// (connected components), so a loaded world rebuilds the same grids in the same order. Each tick
/// every grid shares out what its generators give: renewables first (they burn nothing), then the
/// boilers, then the batteries in a shortfall; renewable power nobody wants charges the batteries.
/// </summary>
public sealed class PowerSystem
{
    /// <summary>
    /// How far a cable between two machines reaches: a machine's antenna passes power on as far
    /// as a Pylon's cables go.
    /// </summary>
    internal const int MachineReach = 12;

    private readonly List<CableLink> _links = new();
    private readonly List<PowerGrid> _grids = new();
    // Lookups only, never walked: the cable on each (building id, point) and each building's grid.
    private readonly Dictionary<(long Entity, int Point), CableLink> _ends = new();
    private readonly Dictionary<long, PowerGrid> _gridOf = new();
    // Reused every tick: the sources and batteries of the grid being counted.
    private readonly List<(Entity Source, long Available)> _renewables = new();
    private readonly List<(Entity Source, long Available)> _boilers = new();
    private readonly List<BatteryEntity> _batteries = new();

    /// <summary>Every grid, ordered by the id of its first building.</summary>
    public IReadOnlyList<PowerGrid> Grids => _grids;

    /// <summary>Every cable, in the order they were laid.</summary>
    public IReadOnlyList<CableLink> Links => _links;

    /// <summary>Goes up whenever a cable is laid or removed or a cabled building moves, so views redraw the cables only then.</summary>
    public int Version { get; private set; }

    /// <summary>The grid a building is cabled into; null when it has no cable.</summary>
    public PowerGrid GridOf(Entity entity) => entity != null && _gridOf.TryGetValue(entity.Id, out PowerGrid grid) ? grid : null;

    /// <summary>Whether a cable is plugged into this connection point.</summary>
    public bool IsPointUsed(Entity entity, int point) => entity != null && _ends.ContainsKey((entity.Id, point));

    /// <summary>The first connection point without a cable; negative when all are used (or there are none).</summary>
    public int FreePoint(Entity entity)
    {
        for (int point = 0; entity != null && point < entity.Definition.CablePoints; point++)
        {
            if (!IsPointUsed(entity, point))
            {
                return point;
            }
        }
        return -1;
    }

    /// <summary>How many of a building's connection points hold a cable.</summary>
    public int UsedPoints(Entity entity)
    {
        int used = 0;
        for (int point = 0; entity != null && point < entity.Definition.CablePoints; point++)
        {
            used += IsPointUsed(entity, point) ? 1 : 0;
        }
        return used;
    }

    /// <summary>The cable in a connection point; false (and <paramref name="cable"/> untouched) when there is none.</summary>
    public bool TryGetCable(Entity entity, int point, ref CableLink cable)
    {
        if (entity == null || !_ends.TryGetValue((entity.Id, point), out CableLink found))
        {
            return false;
        }
        cable = found;
        return true;
    }

    /// <summary>
    /// Why a cable from point <paramref name="pointA"/> of <paramref name="a"/> to point
    /// <paramref name="pointB"/> of <paramref name="b"/> cannot be laid, as the end of a sentence
    /// after "Can't: "; null when it can. What it costs is the player's matter.
    /// </summary>
    public string ConnectProblem(Entity a, int pointA, Entity b, int pointB)
    {
        if (a == null || b == null)
        {
            return "a cable needs a building at each end.";
        }
        if (a == b)
        {
            return "a cable joins two different buildings.";
        }
        string problem = PointProblem(a, pointA) ?? PointProblem(b, pointB);
        if (problem != null)
        {
            return problem;
        }
        if (_links.Any(link => (link.A == a && link.B == b) || (link.A == b && link.B == a)))
        {
            return $"the {a.Definition.Name} and the {b.Definition.Name} are already joined.";
        }
        int reach = Math.Max(MachineReach, Math.Max(a.Definition.PoleReach, b.Definition.PoleReach));
        // Centre to centre, in half cells, so odd and even footprints need no fractions.
        long dx = 2L * (a.Origin.X - b.Origin.X) + a.Size - b.Size;
        long dz = 2L * (a.Origin.Z - b.Origin.Z) + a.Size - b.Size;
        if (dx * dx + dz * dz > 4L * reach * reach)
        {
            return $"too far apart: a cable from here reaches at most {reach} cells.";
        }
        return null;
    }

    /// <summary>
    /// True for a building that works by hand, at a quarter of its rate, while no powered grid
    /// drives it: the Drill.
    /// </summary>
    public static bool IsHandCranked(Entity entity, SimWorld world)
        => world.MachinesNeedPower && entity.Definition.Kind == BuildingKind.Drill && entity.PowerSatisfaction == 0;

    /// <summary>Lays a cable that <see cref="ConnectProblem"/> allows.</summary>
    internal void Connect(Entity a, int pointA, Entity b, int pointB)
    {
        _links.Add(new CableLink(a, pointA, b, pointB));
        Changed();
    }

    /// <summary>Takes out the cable in a connection point, if there is one.</summary>
    internal void Disconnect(Entity entity, int point)
    {
        if (_links.RemoveAll(link => (link.A == entity && link.PointA == point) || (link.B == entity && link.PointB == point)) > 0)
        {
            Changed();
        }
    }

    /// <summary>A building is torn down: its cables go with it and its grid splits where it stood.</summary>
    internal void Remove(Entity entity)
    {
        if (_links.RemoveAll(link => link.A == entity || link.B == entity) > 0)
        {
            Changed();
        }
    }

    /// <summary>A building moved: it keeps its cables, which now hang elsewhere.</summary>
    internal void Moved(Entity entity)
    {
        if (_gridOf.ContainsKey(entity.Id))
        {
            Version++;
        }
    }

    /// <summary>
    /// Shares out each grid's power for this tick, sets every building's power state, then burns
    /// the fuel the boilers gave.
    /// </summary>
    internal void Update(SimWorld world)
    {
        foreach (Entity entity in world.Entities)
        {
            entity.IsOnPowerGrid = false;
            entity.PowerSatisfaction = 0;
            switch (entity)
            {
                case StokerBoilerEntity boiler:
                    boiler.OutputKw = 0;
                    break;
                case RenewableEntity renewable:
                    renewable.OutputKw = 0;
                    break;
                case BatteryEntity battery:
                    battery.Flow(0);
                    break;
            }
        }
        foreach (PowerGrid grid in _grids)
        {
            Dispatch(world, grid);
        }
        foreach (Entity entity in world.Entities)
        {
            (entity as StokerBoilerEntity)?.Burn(world);
        }
    }

    internal void Save(BinaryWriter writer)
    {
        writer.Write(_links.Count);
        foreach (CableLink link in _links)
        {
            writer.Write(link.A.Id);
            writer.Write(link.PointA);
            writer.Write(link.B.Id);
            writer.Write(link.PointB);
        }
        // The last tick's count: what the buildings' power state came from.
        foreach (PowerGrid grid in _grids)
        {
            writer.Write(grid.CapacityKw);
            writer.Write(grid.DemandKw);
        }
    }

    internal void Load(BinaryReader reader, Func<long, Entity> find)
    {
        int count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException("The save holds a negative number of cables.");
        }
        for (int i = 0; i < count; i++)
        {
            Entity a = find(reader.ReadInt64()) ?? throw new InvalidDataException("A cable ends at a building the save lacks.");
            int pointA = reader.ReadInt32();
            Entity b = find(reader.ReadInt64()) ?? throw new InvalidDataException("A cable ends at a building the save lacks.");
            _links.Add(new CableLink(a, pointA, b, reader.ReadInt32()));
        }
        Rebuild();
        foreach (PowerGrid grid in _grids)
        {
            grid.CapacityKw = reader.ReadInt64();
            grid.DemandKw = reader.ReadInt64();
            foreach (Entity member in grid.Members)
            {
                member.IsOnPowerGrid = true;
                member.PowerSatisfaction = grid.Satisfaction;
            }
        }
    }

    /// <summary>Why one end cannot take a cable; null when it can.</summary>
    private string PointProblem(Entity entity, int point)
    {
        string name = entity.Definition.Name;
        if (entity.Definition.CablePoints == 0)
        {
            return $"the {name} takes no cables.";
        }
        if (point < 0 || point >= entity.Definition.CablePoints)
        {
            return $"the {name} has no connection point {point + 1}.";
        }
        return IsPointUsed(entity, point) ? $"connection point {point + 1} of the {name} already holds a cable." : null;
    }

    /// <summary>One grid's tick: who gives what, what the batteries do, and how well the demand is met.</summary>
    private void Dispatch(SimWorld world, PowerGrid grid)
    {
        _renewables.Clear();
        _boilers.Clear();
        _batteries.Clear();
        long demand = 0, renewable = 0, fuel = 0;
        foreach (Entity member in grid.Members)
        {
            demand += member.Definition.PowerUseKw;
            switch (member)
            {
                case RenewableEntity source:
                    long available = source.AvailableKw(world);
                    renewable += available;
                    _renewables.Add((source, available));
                    break;
                case StokerBoilerEntity boiler when boiler.CanBurn:
                    fuel += boiler.Definition.PowerOutputKw;
                    _boilers.Add((boiler, boiler.Definition.PowerOutputKw));
                    break;
                case BatteryEntity battery:
                    _batteries.Add(battery);
                    break;
            }
        }
        long fromRenewables = Math.Min(renewable, demand);
        long fromFuel = Math.Min(fuel, demand - fromRenewables);
        long shortfall = demand - fromRenewables - fromFuel;
        long surplus = renewable - fromRenewables;
        long fromBatteries = 0, charging = 0;
        foreach (BatteryEntity battery in _batteries)
        {
            // Only a shortfall empties a battery, and only renewable power nobody wants fills it:
            // a boiler never burns fuel to charge one.
            int give = (int)Math.Min(shortfall, battery.CanGiveKw);
            int take = give > 0 ? 0 : (int)Math.Min(surplus, battery.CanTakeKw);
            battery.Flow(give - take);
            shortfall -= give;
            fromBatteries += give;
            surplus -= take;
            charging += take;
        }
        Share(_renewables, fromRenewables + charging);
        Share(_boilers, fromFuel);

        grid.CapacityKw = renewable + fuel + fromBatteries;
        grid.DemandKw = demand;
        int satisfaction = grid.Satisfaction;
        foreach (Entity member in grid.Members)
        {
            member.IsOnPowerGrid = true;
            member.PowerSatisfaction = satisfaction;
        }
    }

    /// <summary>
    /// Splits <paramref name="total"/> over the sources in proportion to what each has; what the
    /// rounding leaves goes one kW each to the first sources with room.
    /// </summary>
    private static void Share(List<(Entity Source, long Available)> sources, long total)
    {
        long all = 0;
        foreach ((_, long available) in sources)
        {
            all += available;
        }
        long left = total;
        var given = new long[sources.Count];
        for (int i = 0; i < sources.Count && all > 0; i++)
        {
            given[i] = total * sources[i].Available / all;
            left -= given[i];
        }
        for (int i = 0; i < sources.Count && left > 0; i++)
        {
            if (given[i] < sources[i].Available)
            {
                given[i]++;
                left--;
            }
        }
        for (int i = 0; i < sources.Count; i++)
        {
            switch (sources[i].Source)
            {
                case StokerBoilerEntity boiler:
                    boiler.OutputKw = (int)given[i];
                    break;
                case RenewableEntity renewable:
                    renewable.OutputKw = (int)given[i];
                    break;
            }
        }
    }

    /// <summary>A cable came or went: work the grids out again.</summary>
    private void Changed()
    {
        Version++;
        Rebuild();
    }

    /// <summary>Finds the connected components of the cables, visiting buildings by id.</summary>
    private void Rebuild()
    {
        _grids.Clear();
        _gridOf.Clear();
        _ends.Clear();
        var visited = new HashSet<Entity>();
        // Keyed by building id, so the grids come out in the same order on every peer.
        var neighbours = new SortedDictionary<long, (Entity Self, List<Entity> Next)>();
        foreach (CableLink link in _links)
        {
            Join(neighbours, link.A, link.B);
            Join(neighbours, link.B, link.A);
            _ends[(link.A.Id, link.PointA)] = link;
            _ends[(link.B.Id, link.PointB)] = link;
        }
        foreach ((Entity start, _) in neighbours.Values)
        {
            if (!visited.Add(start))
            {
                continue;
            }
            var grid = new PowerGrid();
            var stack = new Stack<Entity>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                Entity entity = stack.Pop();
                grid.Members.Add(entity);
                _gridOf[entity.Id] = grid;
                foreach (Entity next in neighbours[entity.Id].Next)
                {
                    if (visited.Add(next))
                    {
                        stack.Push(next);
                    }
                }
            }
            _grids.Add(grid);
        }
    }

    private static void Join(SortedDictionary<long, (Entity Self, List<Entity> Next)> neighbours, Entity from, Entity to)
    {
        if (!neighbours.TryGetValue(from.Id, out var entry))
        {
            neighbours[from.Id] = entry = (from, new List<Entity>());
        }
        entry.Next.Add(to);
    }
}

using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;

namespace FenraTix.Simulation.Power;

/// <summary>
/// The world's cables and the grids they make. Links are saved; grids are derived from them
/// (connected components), so a loaded world rebuilds the same grids in the same order.
/// </summary>
public sealed class PowerSystem
{
    private readonly List<CableLink> _links = new();
    private readonly List<PowerGrid> _grids = new();

    /// <summary>Every grid, ordered by the id of its first building.</summary>
    public IReadOnlyList<PowerGrid> Grids => _grids;

    /// <summary>Every cable, in the order they were laid.</summary>
    public IReadOnlyList<CableLink> Links => _links;

    /// <summary>
    /// Recounts each grid's capacity and demand. A generator gives its rated output and a machine
    /// wants its rated draw.
    /// </summary>
    internal void Update()
    {
        foreach (PowerGrid grid in _grids)
        {
            long capacity = 0, demand = 0;
            foreach (Entity member in grid.Members)
            {
                capacity += member.Definition.PowerOutputKw;
                demand += member.Definition.PowerUseKw;
            }
            grid.CapacityKw = capacity;
            grid.DemandKw = demand;
        }
    }

    /// <summary>
    /// True for a building that works by hand, at a quarter of its rate, while no powered grid
    /// drives it: the Drill.
    /// </summary>
    public static bool IsHandCranked(Entity entity, SimWorld world)
        => world.MachinesNeedPower && entity.Definition.Kind == BuildingKind.Drill && entity.PowerSatisfaction == 0;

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
    }

    internal void Load(BinaryReader reader, Func<long, Entity> find)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            Entity a = find(reader.ReadInt64()) ?? throw new InvalidDataException("A cable ends at a building the save lacks.");
            int pointA = reader.ReadInt32();
            Entity b = find(reader.ReadInt64()) ?? throw new InvalidDataException("A cable ends at a building the save lacks.");
            _links.Add(new CableLink(a, pointA, b, reader.ReadInt32()));
        }
        Rebuild();
    }

    /// <summary>Finds the connected components of the cables, visiting buildings by id.</summary>
    private void Rebuild()
    {
        _grids.Clear();
        var visited = new HashSet<Entity>();
        // Keyed by building id, so the grids come out in the same order on every peer.
        var neighbours = new SortedDictionary<long, (Entity Self, List<Entity> Next)>();
        foreach (CableLink link in _links)
        {
            Connect(neighbours, link.A, link.B);
            Connect(neighbours, link.B, link.A);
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

    private static void Connect(SortedDictionary<long, (Entity Self, List<Entity> Next)> neighbours, Entity from, Entity to)
    {
        if (!neighbours.TryGetValue(from.Id, out var entry))
        {
            neighbours[from.Id] = entry = (from, new List<Entity>());
        }
        entry.Next.Add(to);
    }
}

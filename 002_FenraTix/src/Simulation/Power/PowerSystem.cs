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
    private readonly Dictionary<Entity, PowerGrid> _gridOf = new();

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
        _gridOf.Clear();
        var neighbours = new SortedDictionary<long, List<Entity>>();
        var byId = new SortedDictionary<long, Entity>();
        foreach (CableLink link in _links)
        {
            Connect(neighbours, byId, link.A, link.B);
            Connect(neighbours, byId, link.B, link.A);
        }
        foreach (Entity start in byId.Values)
        {
            if (_gridOf.ContainsKey(start))
            {
                continue;
            }
            var grid = new PowerGrid();
            var stack = new Stack<Entity>();
            stack.Push(start);
            _gridOf[start] = grid;
            while (stack.Count > 0)
            {
                Entity entity = stack.Pop();
                grid.Members.Add(entity);
                foreach (Entity next in neighbours[entity.Id])
                {
                    if (!_gridOf.ContainsKey(next))
                    {
                        _gridOf[next] = grid;
                        stack.Push(next);
                    }
                }
            }
            _grids.Add(grid);
        }
    }

    private static void Connect(SortedDictionary<long, List<Entity>> neighbours, SortedDictionary<long, Entity> byId, Entity from, Entity to)
    {
        if (!neighbours.TryGetValue(from.Id, out List<Entity> list))
        {
            neighbours[from.Id] = list = new List<Entity>();
            byId[from.Id] = from;
        }
        list.Add(to);
    }
}

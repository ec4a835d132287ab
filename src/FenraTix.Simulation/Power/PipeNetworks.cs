using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Simulation.Power;

/// <summary>
/// The pipe networks: pipes join the pipes beside them on their level (a riser on both its
/// levels), and on the ground the Well Pumps, boilers, Wellheads and Crackers beside them; such
/// machines side by side join too. Derived from the buildings alone, so they are not saved: they
/// are worked out again whenever something is built, moved or torn down, and the same layout
/// always gives the same networks.
/// </summary>
internal sealed class PipeNetworks
{
    // Lookups only, never walked: each machine's network by building id.
    private readonly Dictionary<long, Network> _networkOf = new();
    private int _builtFor = -1;

    /// <summary>Whether a boiler has a pump of its own: the n-th water user by id takes the n-th pump.</summary>
    internal bool HasWater(SimWorld world, Entity user)
    {
        Network network = NetworkOf(world, user);
        int index = network?.WaterUsers.IndexOf(user) ?? -1;
        return index >= 0 && index < network.Pumps.Count;
    }

    /// <summary>What a Well Pump is doing: serving a boiler, spare beside others, or without a boiler.</summary>
    internal MachineStatus PumpStatus(SimWorld world, Entity pump, out StatusReason reason)
    {
        Network network = NetworkOf(world, pump);
        if (network == null || network.WaterUsers.Count == 0)
        {
            reason = StatusReason.NotConnected;
            return MachineStatus.Idle;
        }
        reason = network.Pumps.IndexOf(pump) < network.WaterUsers.Count ? StatusReason.None : StatusReason.Standby;
        return reason == StatusReason.None ? MachineStatus.Working : MachineStatus.Idle;
    }

    /// <summary>
    /// Whether a Cracker gets crude: its network's pumping Wellheads, taken by id, feed as many
    /// Crackers as their deposits allow, and the Crackers are served by id.
    /// </summary>
    internal bool HasCrude(SimWorld world, Entity cracker)
    {
        Network network = NetworkOf(world, cracker);
        int index = network?.Crackers.IndexOf(cracker) ?? -1;
        return index >= 0 && index < SharesBefore(world, network, null);
    }

    /// <summary>
    /// How many Crackers a Wellhead's network holds, and how many of them the pumping Wellheads
    /// before it (by id) already feed.
    /// </summary>
    internal int CrackersFor(SimWorld world, WellheadEntity wellhead, out int takenBefore)
    {
        Network network = NetworkOf(world, wellhead);
        takenBefore = network == null ? 0 : SharesBefore(world, network, wellhead);
        return network?.Crackers.Count ?? 0;
    }

    /// <summary>The Crackers the pumping Wellheads of a network feed, counting those before <paramref name="stop"/> (all when null).</summary>
    private static int SharesBefore(SimWorld world, Network network, WellheadEntity stop)
    {
        int shares = 0;
        foreach (WellheadEntity wellhead in network.Wellheads)
        {
            if (wellhead == stop)
            {
                break;
            }
            shares += wellhead.IsPumping(world) ? wellhead.Shares(world) : 0;
        }
        return shares;
    }

    private Network NetworkOf(SimWorld world, Entity machine)
    {
        if (_builtFor != world.LayoutVersion)
        {
            Rebuild(world);
        }
        return _networkOf.TryGetValue(machine.Id, out Network network) ? network : null;
    }

    /// <summary>Walks every network from its first building in build order.</summary>
    private void Rebuild(SimWorld world)
    {
        _networkOf.Clear();
        var visited = new HashSet<Entity>();
        var stack = new Stack<Entity>();
        var next = new List<Entity>();
        foreach (Entity start in world.Entities)
        {
            if (!IsNode(start) || !visited.Add(start))
            {
                continue;
            }
            var network = new Network();
            stack.Push(start);
            while (stack.Count > 0)
            {
                Entity node = stack.Pop();
                network.Add(node);
                Neighbours(world, node, next);
                foreach (Entity neighbour in next)
                {
                    if (visited.Add(neighbour))
                    {
                        stack.Push(neighbour);
                    }
                }
            }
            network.Sort();
            foreach (Entity machine in network.Machines)
            {
                _networkOf[machine.Id] = network;
            }
        }
        _builtFor = world.LayoutVersion;
    }

    /// <summary>The network members that touch a node's footprint on one of its levels.</summary>
    private static void Neighbours(SimWorld world, Entity node, List<Entity> into)
    {
        into.Clear();
        int top = node is PipeEntity && node.Definition.IsRamp ? node.Level + 1 : node.Level;
        for (int level = node.Level; level <= top; level++)
        {
            for (int i = 0; i < node.Size; i++)
            {
                Touch(world, node, new GridPos(node.Origin.X + i, node.Origin.Z - 1), level, into);
                Touch(world, node, new GridPos(node.Origin.X + i, node.Origin.Z + node.Size), level, into);
                Touch(world, node, new GridPos(node.Origin.X - 1, node.Origin.Z + i), level, into);
                Touch(world, node, new GridPos(node.Origin.X + node.Size, node.Origin.Z + i), level, into);
            }
        }
    }

    private static void Touch(SimWorld world, Entity node, GridPos cell, int level, List<Entity> into)
    {
        Entity other = world.EntityAt(cell, level);
        // A pipe found on a level lies on it; machines join only on the ground.
        if (other != null && other != node && (other is PipeEntity || (level == 0 && IsNode(other))))
        {
            into.Add(other);
        }
    }

    /// <summary>Pipes anywhere, and on the ground the machines that pipes serve.</summary>
    private static bool IsNode(Entity entity)
        => entity is PipeEntity
           || (entity.Level == 0 && entity.Definition.Kind is BuildingKind.WellPump or BuildingKind.StokerBoiler or BuildingKind.SteamPlant
               or BuildingKind.FusionCore or BuildingKind.Wellhead or BuildingKind.Cracker);

    /// <summary>The machines of one network, each kind in id order.</summary>
    private sealed class Network
    {
        internal readonly List<Entity> Pumps = new();
        internal readonly List<Entity> WaterUsers = new();
        internal readonly List<WellheadEntity> Wellheads = new();
        internal readonly List<Entity> Crackers = new();

        internal IEnumerable<Entity> Machines => Pumps.Concat(WaterUsers).Concat(Wellheads).Concat(Crackers);

        internal void Add(Entity node)
        {
            switch (node.Definition.Kind)
            {
                case BuildingKind.WellPump:
                    Pumps.Add(node);
                    break;
                case BuildingKind.StokerBoiler or BuildingKind.SteamPlant or BuildingKind.FusionCore:
                    WaterUsers.Add(node);
                    break;
                case BuildingKind.Wellhead:
                    Wellheads.Add((WellheadEntity)node);
                    break;
                case BuildingKind.Cracker:
                    Crackers.Add(node);
                    break;
            }
        }

        /// <summary>The walk's order depends on the layout's shape; the shares go by id.</summary>
        internal void Sort()
        {
            Pumps.Sort(ById);
            WaterUsers.Sort(ById);
            Wellheads.Sort(ById);
            Crackers.Sort(ById);
        }

        private static int ById(Entity a, Entity b) => a.Id.CompareTo(b.Id);
    }
}

using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Grid;
using FenraTix.Simulation.Items;

namespace FenraTix.Simulation.Entities;

/// <summary>
/// A train: a locomotive and two freight cars running over rail tiles from one station of its
/// schedule to the next, in turn, then starting over. It stands on the rails without taking their
/// cells, so the rail under it is still what <see cref="SimWorld.EntityAt(GridPos)"/> finds; its
/// <see cref="Entity.Origin"/> is the engine's cell and its <see cref="Entity.Facing"/> the way the
/// engine runs. At every cell centre it takes the shortest way over the rails to a rail tile
/// beside its next station; it passes a signal only into a block with no other train on it.
/// </summary>
public sealed class TrainEntity : Entity
{
    /// <summary>Three cells a second: twenty ticks a cell.</summary>
    internal const int ProgressPerTick = 500;

    /// <summary>Stops a schedule holds at most.</summary>
    internal const int MaxStops = 100;

    /// <summary>The locomotive and its two cars.</summary>
    private const int Length = 3;

    /// <summary>Items handed between the station and the cars each tick: a full train in just over three seconds.</summary>
    private const int TransferPerTick = 20;

    /// <summary>
    /// A stop ends once nothing has moved for two seconds, so a train at a Loading Station that belts
    /// are still filling waits for more while it keeps coming.
    /// </summary>
    private const int IdleTicksToLeave = 120;

    /// <summary>A waiting train looks at the track again four times a second, not every tick.</summary>
    private const int RetryTicks = 15;

    /// <summary>The distance <see cref="Search"/> gives when no way leads to the station.</summary>
    private const int NoWay = int.MaxValue;

    private readonly List<GridPos> _trail = new();
    private readonly List<long> _schedule = new();

    /// <summary>The station the train is stopped at, 0 while it is not at one.</summary>
    private long _stop;

    /// <summary>Ticks of the current stop in which nothing moved.</summary>
    private int _idleTicks;

    internal TrainEntity(long id, BuildingDefinition definition, GridPos origin, Direction facing, int level, int ownerId)
        : base(id, definition, origin, facing, level, ownerId)
    {
        // The cars come out of the engine's cell as it pulls away.
        _trail.Add(origin);
    }

    /// <summary>The cells the train stands on: 0 the engine, i + 1 car i. Shorter until the cars have come out behind the engine.</summary>
    public IReadOnlyList<GridPos> Trail => _trail;

    /// <summary>The way the engine runs, from <see cref="Trail"/>[0] into the next cell.</summary>
    public Direction Heading => Facing;

    /// <summary>How far the whole train has gone from its cells' centres towards the next ones, 0..10000.</summary>
    public int Progress { get; private set; }

    /// <summary>The stations it runs between, by entity id, in order.</summary>
    public IReadOnlyList<long> Schedule => _schedule;

    /// <summary>The stop it is bound for or stopped at; read it modulo the schedule's length, which may have shrunk.</summary>
    public int TargetIndex { get; private set; }

    /// <summary>True while it is stopped at a station, loading or unloading.</summary>
    public bool IsAtStation => _stop != 0;

    /// <summary>True while it wants to go on but cannot: the track ahead is taken, or no way leads to its next station.</summary>
    public bool IsWaiting { get; private set; }

    /// <summary>The freight cars' 40 stacks.</summary>
    public Inventory Cargo { get; } = new(40);

    /// <summary>Whether a car or the engine stands on a cell.</summary>
    internal bool IsOn(GridPos cell) => _trail.Contains(cell);

    /// <summary>The stations the train runs between from now on; the stop it is at, if any, goes on.</summary>
    internal void SetSchedule(IReadOnlyList<long> stationIds)
    {
        _schedule.Clear();
        _schedule.AddRange(stationIds);
        // A new schedule may open a way, so a waiting train looks at once.
        IsWaiting = false;
    }

    internal override void DropContents(List<ItemStack> into)
    {
        for (int slot = 0; slot < Cargo.SlotCount; slot++)
        {
            if (Cargo.CountAt(slot) > 0)
            {
                into.Add(new ItemStack(Cargo.TypeAt(slot), Cargo.CountAt(slot)));
            }
        }
    }

    /// <summary>At a cell centre the train stops, waits or sets off; between centres it runs on.</summary>
    internal override void Update(SimWorld world)
    {
        if (Progress == 0 && !Depart(world))
        {
            return;
        }
        GridPos next = _trail[0].Step(Facing);
        if (world.EntityAt(next) is not RailEntity)
        {
            // The rail ahead was taken up: the train falls back to the centre of its cell.
            Progress = 0;
            IsWaiting = true;
            return;
        }
        Progress += ProgressPerTick;
        if (Progress >= SimConstants.SubunitsPerTile)
        {
            _trail.Insert(0, next);
            if (_trail.Count > Length)
            {
                _trail.RemoveAt(Length);
            }
            Progress = 0;
            Origin = next;
        }
    }

    /// <summary>
    /// Works a stop or the way on out at a cell centre; true when the train sets off towards
    /// <see cref="Facing"/> this tick.
    /// </summary>
    private bool Depart(SimWorld world)
    {
        if (IsAtStation)
        {
            Dwell(world);
            return false;
        }
        if (_schedule.Count == 0)
        {
            IsWaiting = false;
            return false;
        }
        if (IsWaiting && (world.Tick + Id) % RetryTicks != 0)
        {
            return false;
        }
        IsWaiting = true;
        if (world.FindEntity(_schedule[TargetIndex % _schedule.Count]) is not CrateEntity { IsTrainStation: true } station)
        {
            // A stop whose station was torn down is passed over.
            NextStop();
            return false;
        }
        if (world.EntityAt(_trail[0]) is not RailEntity)
        {
            return false;
        }
        HashSet<GridPos> goals = CellsBeside(station);
        (int distance, Direction first) = Search(world, 0, goals);
        if (_trail.Count > 1)
        {
            // The train may run either end first: it turns round where the way back is shorter,
            // as at the end of a line.
            (int back, Direction backFirst) = Search(world, _trail.Count - 1, goals);
            if (back < distance)
            {
                _trail.Reverse();
                Origin = _trail[0];
                Facing = (_trail[0] - _trail[1]).FromStep();
                (distance, first) = (back, backFirst);
            }
        }
        if (distance == 0)
        {
            _stop = station.Id;
            _idleTicks = 0;
            IsWaiting = false;
            return false;
        }
        if (distance == NoWay || !CanEnter(world, _trail[0].Step(first)))
        {
            return false;
        }
        Facing = first;
        IsWaiting = false;
        return true;
    }

    /// <summary>
    /// Loads from a Loading Station or unloads into an Unloading Station; the stop ends once
    /// nothing has moved for <see cref="IdleTicksToLeave"/> ticks (or the station is gone).
    /// </summary>
    private void Dwell(SimWorld world)
    {
        var station = world.FindEntity(_stop) as CrateEntity;
        int moved = station == null ? 0
            : station.Definition.Kind == BuildingKind.LoadingStation ? Transfer(station.Contents, Cargo)
            : Transfer(Cargo, station.Contents);
        _idleTicks = moved > 0 ? 0 : _idleTicks + 1;
        if (station == null || _idleTicks >= IdleTicksToLeave)
        {
            _stop = 0;
            _idleTicks = 0;
            NextStop();
        }
    }

    /// <summary>Moves the target on to the next stop of the schedule, after the last back to the first.</summary>
    private void NextStop()
    {
        if (_schedule.Count > 0)
        {
            TargetIndex = (TargetIndex % _schedule.Count + 1) % _schedule.Count;
        }
    }

    /// <summary>Moves up to <see cref="TransferPerTick"/> items, slot by slot; returns how many moved.</summary>
    private static int Transfer(Inventory from, Inventory to)
    {
        int left = TransferPerTick;
        for (int slot = 0; slot < from.SlotCount && left > 0; slot++)
        {
            ItemType type = from.TypeAt(slot);
            int added = type == ItemType.None ? 0 : to.Add(type, Math.Min(left, from.CountAt(slot)));
            from.Remove(type, added);
            left -= added;
        }
        return TransferPerTick - left;
    }

    /// <summary>The cells sharing an edge with a station's footprint: a train whose engine stands on one of them has reached it.</summary>
    private static HashSet<GridPos> CellsBeside(Entity station)
    {
        var cells = new HashSet<GridPos>();
        for (int i = 0; i < station.Size; i++)
        {
            cells.Add(new GridPos(station.Origin.X - 1, station.Origin.Z + i));
            cells.Add(new GridPos(station.Origin.X + station.Size, station.Origin.Z + i));
            cells.Add(new GridPos(station.Origin.X + i, station.Origin.Z - 1));
            cells.Add(new GridPos(station.Origin.X + i, station.Origin.Z + station.Size));
        }
        return cells;
    }

    /// <summary>
    /// Breadth-first search over rail tiles, neighbours in the order North, East, South, West,
    /// from the trail cell at <paramref name="end"/> (the engine or the last car) to the nearest
    /// goal: the number of cells and the first step. The first step never runs into the train's
    /// own next cell, which would fold the train onto itself.
    /// </summary>
    private (int Distance, Direction First) Search(SimWorld world, int end, HashSet<GridPos> goals)
    {
        GridPos start = _trail[end];
        if (goals.Contains(start))
        {
            return (0, Facing);
        }
        bool hasInward = _trail.Count > 1;
        GridPos inward = hasInward ? _trail[end == 0 ? 1 : end - 1] : start;
        // Lookups only: the queue fixes the order.
        var firstStep = new Dictionary<GridPos, Direction> { [start] = Facing };
        var queue = new Queue<(GridPos Cell, int Distance)>();
        queue.Enqueue((start, 0));
        while (queue.Count > 0)
        {
            (GridPos cell, int distance) = queue.Dequeue();
            for (int i = 0; i < 4; i++)
            {
                var direction = (Direction)i;
                GridPos next = cell.Step(direction);
                if ((cell == start && hasInward && next == inward)
                    || firstStep.ContainsKey(next) || world.EntityAt(next) is not RailEntity)
                {
                    continue;
                }
                Direction first = cell == start ? direction : firstStep[cell];
                if (goals.Contains(next))
                {
                    return (distance + 1, first);
                }
                firstStep[next] = first;
                queue.Enqueue((next, distance + 1));
            }
        }
        return (NoWay, Facing);
    }

    /// <summary>
    /// Whether the engine may run into <paramref name="next"/>: no other train stands on it or is
    /// running into it, and, for a signal tile, none is in the block beyond it.
    /// </summary>
    private bool CanEnter(SimWorld world, GridPos next)
    {
        var others = world.Entities.OfType<TrainEntity>().Where(train => train != this).ToList();
        if (others.Any(train => train.Claims(next)))
        {
            return false;
        }
        return world.EntityAt(next) is not RailEntity { IsSignal: true }
               || !BlockBeyond(world, next, _trail[0]).Any(cell => others.Any(train => train.Claims(cell)));
    }

    /// <summary>Whether the train stands on a cell or is running into it.</summary>
    private bool Claims(GridPos cell) => IsOn(cell) || (Progress > 0 && _trail[0].Step(Facing) == cell);

    /// <summary>
    /// The stretch of track beyond a signal tile, entered from <paramref name="from"/>: every rail
    /// tile reached without crossing a signal, with the signal tiles that close it off (a train
    /// running onto one of those from the far side holds the block too).
    /// </summary>
    private static List<GridPos> BlockBeyond(SimWorld world, GridPos signal, GridPos from)
    {
        var block = new List<GridPos>();
        // Lookups only: the list fixes the order.
        var seen = new HashSet<GridPos> { signal };
        var open = new List<GridPos> { signal };
        for (int i = 0; i < open.Count; i++)
        {
            for (int d = 0; d < 4; d++)
            {
                GridPos next = open[i].Step((Direction)d);
                if ((i == 0 && next == from) || !seen.Add(next) || world.EntityAt(next) is not RailEntity rail)
                {
                    continue;
                }
                block.Add(next);
                if (!rail.IsSignal)
                {
                    open.Add(next);
                }
            }
        }
        return block;
    }

    internal override void Save(BinaryWriter writer)
    {
        writer.Write(_trail.Count);
        foreach (GridPos cell in _trail)
        {
            writer.Write(cell.X);
            writer.Write(cell.Z);
        }
        writer.Write(Progress);
        writer.Write(_schedule.Count);
        foreach (long station in _schedule)
        {
            writer.Write(station);
        }
        writer.Write(TargetIndex);
        writer.Write(_stop);
        writer.Write(_idleTicks);
        writer.Write(IsWaiting);
        Cargo.Save(writer);
    }

    internal override void Load(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        if (length < 1 || length > Length)
        {
            throw new InvalidDataException("The save holds a train of a broken length.");
        }
        _trail.Clear();
        for (int i = 0; i < length; i++)
        {
            _trail.Add(new GridPos(reader.ReadInt32(), reader.ReadInt32()));
        }
        Progress = reader.ReadInt32();
        int stops = reader.ReadInt32();
        if (Progress < 0 || Progress >= SimConstants.SubunitsPerTile || stops < 0 || stops > MaxStops)
        {
            throw new InvalidDataException("The save holds a broken train.");
        }
        for (int i = 0; i < stops; i++)
        {
            _schedule.Add(reader.ReadInt64());
        }
        TargetIndex = reader.ReadInt32();
        _stop = reader.ReadInt64();
        _idleTicks = reader.ReadInt32();
        IsWaiting = reader.ReadBoolean();
        if (TargetIndex < 0)
        {
            throw new InvalidDataException("The save holds a broken train.");
        }
        Cargo.Load(reader);
    }
}

/*
 * Builds the server's status report as JSON and renders two PNG maps of the world, and runs the
 * game browser's one-shot exchange with the master server. Details turns world, player and profile
 * counters into nested anonymous objects, and keeps the previous call's production totals so each
 * call can also report rates since the last one. The maps render from an entity snapshot taken on
 * the calling thread, either inline through Maps or in a background task that TryTakeMaps starts
 * on one call and hands over on a later one. MasterBrowser opens a connection on Refresh, and
 * Poll, called repeatedly with elapsed time, waits for one reply or a timeout and then closes it.
 */
using System.Text;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.World;

namespace FenraTix.Networking.Master;

/// <summary>The server's status report: the world, the colony, the progress, the economy, the
/// automation and the people.</summary>
public sealed class GameReport
{
    private const int AreaPixels = 1536;
    private const int WorldPixels = 1024;
    /// <summary>
    /// Baseline for the rate figures: the tick and the cumulative totals seen by the previous
    /// Details call; -1 means no call yet.
    /// </summary>
    private long _lastTick = -1;
    private long[]? _lastProduced;
    private long[]? _lastConsumed;
    /// <summary>
    /// The pending background render, kept from the TryTakeMaps call that starts it until the call
    /// that hands out its result.
    /// </summary>
    private Task<(byte[] Area, byte[] Whole)>? _maps;
    /// <summary>
    /// Whole-world terrain pixels, cached for the map object in _worldLandOf so each render redraws
    /// only the buildings over them.
    /// </summary>
    private byte[]? _worldLand;
    private WorldMap? _worldLandOf;

    public string Details(ServerHost host, bool playerNames)
    {
        var world = host.World;
        var server = host.Server;

        int typeCount = ItemTypes.Count;
        var produced = new long[typeCount];
        var consumed = new long[typeCount];
        // Index 0 is never filled or read, so every per-type loop and range below starts at 1.
        for (int i = 1; i < typeCount; i++)
        {
            produced[i] = world.Stats.Produced((ItemType) i);
            consumed[i] = world.Stats.Consumed((ItemType) i);
        }
        var movement = new List<object>();
        // Rates need a previous call and some elapsed ticks; on the first call, or a second call
        // in the same tick, the network list stays empty, but the baseline below is still
        // replaced.
        long span = world.Tick - _lastTick;
        if (_lastTick >= 0 && span > 0)
        {
            for (int i = 1; i < typeCount; i++)
            {
                // The change in the cumulative total times 3600 over the ticks elapsed: 120 more
                // made over 7200 ticks gives 120 * 3600 / 7200 = 60.
                long made = (produced[i] - _lastProduced![i]) * 60 * 60 / span;
                long used = (consumed[i] - _lastConsumed![i]) * 60 * 60 / span;
                if (made > 0 || used > 0)
                {
                    movement.Add(new { item = Readable(((ItemType) i).ToString()), producedPerMinute = made,
                        consumedPerMinute = used, producedTotal = produced[i] });
                }
            }
        }
        _lastProduced = produced;
        _lastConsumed = consumed;
        _lastTick = world.Tick;

        var kinds = new Dictionary<string, int>();
        int crafters = 0, crafting = 0;
        int conveyors = 0, pipes = 0, rail = 0, locomotives = 0, extractors = 0;
        var owned = new Dictionary<int, int>();
        var stored = new long[typeCount];
        foreach (Entity entity in world.Entities)
        {
            string name = entity.Definition.Name;
            kinds[name] = kinds.TryGetValue(name, out int count) ? count + 1 : 1;
            // Buildings per owner id; the count feeds each player's building total and the
            // top-builder list, which drops ids of 0 and below.
            owned[entity.OwnerId] = owned.TryGetValue(entity.OwnerId, out int held) ? held + 1 : 1;
            if (entity is CrafterEntity crafter)
            {
                crafters++;
                if (crafter.IsWorking) crafting++;
            }
            switch (entity.Definition.Kind)
            {
                case BuildingKind.Conveyor: conveyors++; break;
                case BuildingKind.Pipe: pipes++; break;
                case BuildingKind.Rail:
                case BuildingKind.RailSignal: rail++; break;
                case BuildingKind.Locomotive: locomotives++; break;
                case BuildingKind.Drill:
                case BuildingKind.Wellhead: extractors++; break;
            }
            if (entity is CrateEntity crate)
            {
                for (int slot = 0; slot < crate.Contents.SlotCount; slot++)
                {
                    ItemType type = crate.Contents.TypeAt(slot);
                    // The bound check keeps a slot type outside the known range from indexing past
                    // the stored array.
                    if (type != ItemType.None && (int) type < typeCount)
                        stored[(int) type] += crate.Contents.CountAt(slot);
                }
            }
        }
        // OrderByDescending is stable, so items with equal counts keep ascending type order before
        // the cut to 16.
        var topStored = Enumerable.Range(1, typeCount - 1).Where(i => stored[i] > 0)
            .OrderByDescending(i => stored[i]).Take(16)
            .Select(i => new { item = Readable(((ItemType) i).ToString()), count = stored[i] }).ToList();
        var topProduced = Enumerable.Range(1, typeCount - 1).Where(i => produced[i] > 0)
            .OrderByDescending(i => produced[i]).Take(16)
            .Select(i => new { item = Readable(((ItemType) i).ToString()), produced = produced[i], consumed = consumed[i] }).ToList();

        var contract = world.Contracts.ActiveContract;
        // Cast to object so both branches share a type; a null contract serialises as null.
        var activeContract = contract == null ? null : (object) new
        {
            licenses = contract.Licenses,
            materials = Enumerable.Range(0, contract.Types.Count).Select(i => new
            {
                item = Readable(contract.Types[i].ToString()),
                delivered = contract.DeliveredOf(i),
                required = contract.Amounts[i],
            }).ToList(),
        };

        long capacity = 0, demand = 0;
        foreach (var grid in world.Power.Grids) { capacity += grid.CapacityKw; demand += grid.DemandKw; }

        int index = 0;
        // The counter is bumped inside the lambda, and ToList runs it once in player order, so
        // hidden names come out as Player 1, Player 2 and so on.
        var players = server.Players.Select(p => new
        {
            name = playerNames ? p.Name : $"Player {++index}",
            pingMs = p.PingMs, admin = p.IsAdmin,
            buildings = owned.TryGetValue(p.Id, out int built) ? built : 0,
            minutesPlayed = (server.Profiles.Find(p.Id)?.PlaySeconds ?? 0) / 60,
        }).ToList();

        int builderIndex = 0;
        // Ties in building count are ordered by owner id, so the hidden Builder numbers stay the
        // same between calls while counts are unchanged.
        var topBuilders = owned.Where(o => o.Key > 0)
            .OrderByDescending(o => o.Value).ThenBy(o => o.Key).Take(10)
            .Select(o =>
            {
                var profile = server.Profiles.Find(o.Key);
                // A shown name comes from the profile, or from the world when there is no profile
                // or its display name is null.
                return new { name = playerNames ? profile?.DisplayName ?? world.PlayerName(o.Key) : $"Builder {++builderIndex}",
                    buildings = o.Value, minutesPlayed = (profile?.PlaySeconds ?? 0) / 60 };
            }).ToList();

        // Permille of the day to minutes: 500 gives 500 * 1440 / 1000 = 720, printed as "12:00".
        int minuteOfDay = world.TimeOfDayPermille * 24 * 60 / 1000;
        var freightArray = world.FreightArray;
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            world = new
            {
                name = host.CurrentWorld?.Name ?? "",
                seed = world.Map.Seed.ToString(),
                mapSize = world.Map.HalfSize * 2,
                generatorVersion = world.Map.GeneratorVersion,
                minutesPlayed = world.Tick / 60,
                timeOfDay = $"{minuteOfDay / 60:00}:{minuteOfDay % 60:00}",
                daylight = world.DaylightPermille > 0,
                day = world.Tick / 86400 + 1,
            },
            players, playersAllTime = server.Profiles.All.Count, topBuilders,
            colony = new
            {
                buildings = world.Entities.Count, crafters, crafting,
                kinds = kinds.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Take(40)
                    .Select(p => new { name = p.Key, count = p.Value }).ToList(),
            },
            automation = new { conveyors, pipes, rail, locomotives, extractors },
            power = new { capacityMW = capacity / 1000d, demandMW = demand / 1000d,
                grids = world.Power.Grids.Count, links = world.Power.Links.Count },
            network = movement.Take(40).ToList(),
            produced = topProduced,
            stored = topStored,
            contract = activeContract,
            progress = new { telemetry = world.Telemetry, licenses = world.Contracts.Licenses,
                credits = world.Credits, contractsCompleted = world.Contracts.Completed,
                blueprintsUnlocked = $"{Enumerable.Count(BlueprintMatrix.Nodes, node => world.IsNodeUnlocked(node.Id))} of {BlueprintMatrix.Nodes.Count}",
                freightArray = freightArray == null ? "not built"
                    : freightArray.IsComplete ? "complete" : $"phase {freightArray.Phase + 1} of {FreightArrayEntity.Phases.Count}",
            },
        });
    }

    /// <summary>The pass renders 1536 px and 1024 px images; run it off the game's thread and hand
    /// out the finished bytes once.</summary>
    public bool TryTakeMaps(SimWorld world, out byte[]? area, out byte[]? wholeWorld)
    {
        // Three states: with no task it snapshots the buildings here, starts the render and
        // returns false; while the task runs it returns false; once it has finished it hands out
        // the bytes and clears the task, so the next call starts a fresh render.
        area = wholeWorld = null;
        if (_maps == null)
        {
            var map = world.Map;
            var buildings = FootprintsOf(world);
            _maps = Task.Run(() => Render(map, buildings));
            return false;
        }
        if (!_maps.IsCompleted) return false;
        var finished = _maps;
        _maps = null;
        (area, wholeWorld) = finished.GetAwaiter().GetResult();
        return true;
    }

    /// <summary>The same pictures, rendered right now.</summary>
    public (byte[] Area, byte[] WholeWorld) Maps(SimWorld world) => Render(world.Map, FootprintsOf(world));

    /// <summary>
    /// Copies each entity's origin, size and colour into value structs, so the render reads none of
    /// the live entities while it runs.
    /// </summary>
    private static Footprint[] FootprintsOf(SimWorld world)
    {
        var footprints = new Footprint[world.Entities.Count];
        for (int i = 0; i < footprints.Length; i++)
        {
            var entity = world.Entities[i];
            footprints[i] = new Footprint(entity.Origin.X, entity.Origin.Z, entity.Size, ColourOf(entity.Definition.Kind));
        }
        return footprints;
    }

    private (byte[] Area, byte[] WholeWorld) Render(WorldMap map, Footprint[] buildings)
    {
        // The block around the colony: whatever it holds with a margin, at least 160 blocks across
        // and never past the world.
        int minX = -48, minZ = -48, maxX = 48, maxZ = 48;
        foreach (var b in buildings)
        {
            minX = Math.Min(minX, b.X); minZ = Math.Min(minZ, b.Z);
            maxX = Math.Max(maxX, b.X + b.Size); maxZ = Math.Max(maxZ, b.Z + b.Size);
        }
        // Extent plus a 96-block margin, at least 160 and at most the world's width: buildings
        // spanning X -100 to 60 give 160 + 96 = 256.
        int span = Math.Min(Math.Max(160, Math.Max(maxX - minX, maxZ - minZ) + 96), map.HalfSize * 2);
        // Centred on the buildings, then clamped inside the world: for that example the centre is
        // -20, so x0 = -20 - 128 = -148 unless a world edge pushes it back.
        int x0 = Math.Max(-map.HalfSize, Math.Min(map.HalfSize - span, (minX + maxX) / 2 - span / 2));
        int z0 = Math.Max(-map.HalfSize, Math.Min(map.HalfSize - span, (minZ + maxZ) / 2 - span / 2));

        var area = new Picture(x0, z0, span, AreaPixels);
        area.DrawLand(map.CreateSampler());
        area.DrawBuildings(buildings, outlines: true);

        int mapSpan = map.HalfSize * 2;
        // Terrain for the whole world is sampled once per map object and reused until a different
        // map is passed in.
        if (_worldLand == null || !ReferenceEquals(_worldLandOf, map))
        {
            var land = new Picture(-map.HalfSize, -map.HalfSize, mapSpan, WorldPixels);
            land.DrawLand(map.CreateSampler());
            _worldLand = land.Rgb;
            _worldLandOf = map;
        }
        // Drawing on a clone leaves the cached terrain without buildings for the next render.
        var whole = new Picture(-map.HalfSize, -map.HalfSize, mapSpan, WorldPixels, (byte[]) _worldLand.Clone());
        whole.DrawBuildings(buildings, outlines: false);
        // Outlines on the whole-world image the block that the area image shows.
        whole.DrawFrame(x0, z0, span, (255, 255, 255));
        return (area.Encode(), whole.Encode());
    }

    /// <summary>One building's colour on the maps, by its kind.</summary>
    private static (int, int, int) ColourOf(BuildingKind kind) => kind switch
    {
        BuildingKind.Conveyor or BuildingKind.Splitter or BuildingKind.Merger or BuildingKind.Sorter => (230, 200, 70),
        BuildingKind.PowerPole or BuildingKind.StokerBoiler or BuildingKind.HydroTurbine or BuildingKind.SteamPlant
            or BuildingKind.SolarArray or BuildingKind.Battery or BuildingKind.GeothermalPlant or BuildingKind.FusionCore
            => (80, 170, 255),
        BuildingKind.Crate or BuildingKind.Container or BuildingKind.LoadingStation or BuildingKind.UnloadingStation => (170, 120, 70),
        BuildingKind.Rail or BuildingKind.RailSignal or BuildingKind.Locomotive => (60, 60, 66),
        BuildingKind.WellPump or BuildingKind.Pipe or BuildingKind.Wellhead => (90, 220, 220),
        BuildingKind.DropshipPad or BuildingKind.FreightArray => (255, 255, 255),
        _ => (240, 120, 40),
    };

    /// <summary>An item type's name with spaces before its capitals.</summary>
    private static string Readable(string name)
    {
        var text = new StringBuilder();
        foreach (char c in name)
        {
            // A space goes before each capital except the first character: "IronOre" gives "Iron
            // Ore", and "ABC" gives "A B C".
            if (char.IsUpper(c) && text.Length > 0) text.Append(' ');
            text.Append(c);
        }
        return text.ToString();
    }

    private readonly struct Footprint(int x, int z, int size, (int R, int G, int B) colour)
    {
        public int X { get; } = x;
        public int Z { get; } = z;
        public int Size { get; } = size;
        public (int R, int G, int B) Colour { get; } = colour;
    }

    /// <summary>A block of the world as a picture: the heights as colours — deep water, shallow water,
    /// dirt, rock, then snow — and the buildings above them, outlined when they're big enough.</summary>
    private sealed class Picture
    {
        private readonly int _x0, _z0, _span;

        public Picture(int x0, int z0, int span, int maxPixels, byte[]? rgb = null)
        {
            _x0 = x0; _z0 = z0; _span = span;
            // A whole number of pixels per block, from 1 to 6, capped at maxPixels: a 256-block
            // span at 1536 gives 6 each, a 160-block span gives 960 px, and a 2048-block world at
            // 1024 stays at 1024, half a pixel per block.
            Size = Math.Min(maxPixels, span * Math.Max(1, Math.Min(6, maxPixels / Math.Max(1, span))));
            // A supplied buffer is drawn into directly and must hold Size * Size * 3 bytes.
            Rgb = rgb ?? new byte[Size * Size * 3];
        }

        public int Size { get; }
        public byte[] Rgb { get; }

        public byte[] Encode() => PngWriter.Encode(Size, Size, Rgb);

        /// <summary>From north (+z) down, so the page draws north at the top; rows are shared, and a
        /// block whose terrain repeats on the next row is block-copied instead of re-sampled.</summary>
        public void DrawLand(TerrainSampler sampler)
        {
            var blockOf = new int[Size];
            // The world column under each pixel, worked out once and shared by every row.
            for (int px = 0; px < Size; px++) blockOf[px] = _x0 + (int) ((long) px * _span / Size);
            int previousRow = int.MinValue;
            for (int row = 0; row < Size; row++)
            {
                // Row 0 is the northernmost block, so z falls as rows go down the image.
                int z = _z0 + _span - 1 - (int) ((long) row * _span / Size);
                if (z == previousRow)
                {
                    // Rows that land on the same z as the one above copy that row instead of
                    // sampling the terrain again.
                    Buffer.BlockCopy(Rgb, (row - 1) * Size * 3, Rgb, row * Size * 3, Size * 3);
                    continue;
                }
                previousRow = z;
                var prior = (0, 0, 0);
                for (int px = 0; px < Size; px++)
                {
                    // The colour is sampled only when the pixel enters a new block; later pixels
                    // on the same block reuse it.
                    if (px == 0 || blockOf[px] != blockOf[px - 1]) prior = LandColour(sampler, blockOf[px], z);
                    Put(px, row, prior);
                }
            }
        }

        public void DrawBuildings(Footprint[] buildings, bool outlines)
        {
            foreach (var building in buildings)
            {
                // Each footprint covers at least one pixel each way; the top comes from the north
                // edge because y grows southward.
                int left = PixelX(building.X), right = Math.Max(left + 1, PixelX(building.X + building.Size));
                int top = PixelY(building.Z + building.Size), bottom = Math.Max(top + 1, PixelY(building.Z));
                // An outline needs a building at least 2 blocks wide and at least 4 pixels each
                // way, so smaller ones stay solid.
                bool lines = outlines && building.Size >= 2 && right - left >= 4 && bottom - top >= 4;
                // The edge is the fill at three fifths: (230, 200, 70) gives (138, 120, 42).
                var edge = (building.Colour.R * 3 / 5, building.Colour.G * 3 / 5, building.Colour.B * 3 / 5);
                for (int y = Math.Max(0, top); y < Math.Min(Size, bottom); y++)
                for (int x = Math.Max(0, left); x < Math.Min(Size, right); x++)
                {
                    bool onEdge = lines && (x == left || x == right - 1 || y == top || y == bottom - 1);
                    Put(x, y, onEdge ? edge : building.Colour);
                }
            }
        }

        public void DrawFrame(int x0, int z0, int span, (int R, int G, int B) colour)
        {
            // The frame is clamped into the picture and is at least 2 pixels across each way, so a
            // tiny area still shows as a box.
            int left = Math.Max(0, PixelX(x0)), right = Math.Min(Size - 1, Math.Max(left + 2, PixelX(x0 + span)));
            int bottom = Math.Max(0, PixelY(z0 + span)), top = Math.Min(Size - 1, Math.Max(bottom + 2, PixelY(z0)));
            for (int x = left; x <= right; x++) { Put(x, bottom, colour); Put(x, top, colour); }
            for (int y = bottom; y <= top; y++) { Put(left, y, colour); Put(right, y, colour); }
        }

        private int PixelX(int x) => (int) ((long) (x - _x0) * Size / _span);

        /// <summary>
        /// Flipped so z0 + span maps to row 0 and z0 maps to Size, one past the last row.
        /// </summary>
        private int PixelY(int z) => Size - (int) ((long) (z - _z0) * Size / _span);

        private void Put(int x, int y, (int R, int G, int B) colour)
        {
            // Pixels outside the picture are dropped, so callers may pass rectangles that reach
            // past its edges.
            if (x < 0 || y < 0 || x >= Size || y >= Size) return;
            int i = (y * Size + x) * 3;
            // Channels are clamped to 0–255 before the byte cast, so computed colours cannot wrap.
            Rgb[i] = (byte) Math.Max(0, Math.Min(255, colour.R));
            Rgb[i + 1] = (byte) Math.Max(0, Math.Min(255, colour.G));
            Rgb[i + 2] = (byte) Math.Max(0, Math.Min(255, colour.B));
        }

        private static (int R, int G, int B) LandColour(TerrainSampler sampler, int x, int z)
        {
            // Water whose surface is at -1500 or lower is drawn as deep water, anything above that
            // as shallow.
            if (sampler.IsWater(x, z)) return sampler.WaterSurface(x, z) <= -1_500 ? (40, 95, 170) : (70, 140, 210);
            int metres = (int) (sampler.Height(x, z) / 10_000);
            if (metres >= 45) return (235, 238, 242);
            // Below 14 the green shades with height: 10 gives (90, 135, 55); from 14 to 44 it is
            // rock, and 45 or more is snow.
            return metres < 14 ? (70 + metres * 2, 125 + metres, 55) : (112, 106, 100);
        }
    }
}

/// <summary>The game browser's view of the master server: Refresh asks for the list of games and
/// keeps what comes back.</summary>
public sealed class MasterBrowser : IDisposable
{
    private const double TimeoutSeconds = 8;
    private const byte GameListKind = MasterProtocol.GameList;
    private const byte FailedKind = MasterProtocol.Refused;
    private Transport.TcpConnection? _connection;
    private double _waited;

    public IReadOnlyList<MasterProtocol.GameInfo> Games { get; private set; } = [];
    public string? Error { get; private set; }
    /// <summary>
    /// No connection means nothing is pending, whether the last exchange finished, failed or never
    /// began.
    /// </summary>
    public bool Done => _connection == null;

    public event Action? Changed;

    public void Refresh(string masterAddress)
    {
        // A new refresh drops any exchange still open; Games is not cleared, so the old list stays
        // until a new one is read.
        _connection?.Close();
        Error = null;
        _waited = 0;
        if (!MasterProtocol.TryParseAddress(masterAddress, out string host, out int port))
        {
            // A bad address ends the refresh at once, and Changed fires just as it does when an
            // exchange finishes.
            Error = "No master server is set.";
            _connection = null;
            Changed?.Invoke();
            return;
        }
        // The list request is sent as soon as the connection object exists, and Poll picks up the
        // answer.
        _connection = Transport.TcpConnection.Connect(host, port, 5000, null);
        _connection.Send(MasterProtocol.ListGamesMessage());
    }

    public void Poll(double elapsedSeconds)
    {
        // Does nothing while idle, so it is safe to call every frame.
        if (_connection == null) return;
        // The first message ends the exchange, whatever kind it is.
        if (_connection.TryReceive(out var message))
        {
            try
            {
                using var reader = MasterProtocol.Open(message, out byte kind);
                if (kind == GameListKind) Games = MasterProtocol.ReadGameList(reader);
                else Error = kind == FailedKind ? reader.ReadString() : "The master server answered something unexpected.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                Error = "The master server's list could not be read.";
            }
            Finish();
        }
        else
        {
            // The wait counts only the time passed into Poll, so it grows only while Poll keeps
            // being called.
            _waited += elapsedSeconds;
            if (!_connection.IsOpen || _waited > TimeoutSeconds)
            {
                // The connection's own error is preferred over the timeout message.
                Error = _connection.Error ?? "The master server did not answer.";
                Finish();
            }
        }
    }

    /// <summary>
    /// Closes and clears the connection before raising Changed, so handlers already see Done as
    /// true.
    /// </summary>
    private void Finish()
    {
        _connection?.Close();
        _connection = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike Finish, this raises no Changed event.
    /// </summary>
    public void Dispose() { _connection?.Close(); _connection = null; }
}

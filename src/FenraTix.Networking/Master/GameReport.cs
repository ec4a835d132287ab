/*
 * Collects a snapshot of a running server's simulation into a JSON string and renders two PNG maps
 * of it. Details reads stats, entities, contracts, power grids and players, and keeps the previous
 * call's cumulative totals and tick so it can turn them into per-hour rates; the first call
 * therefore reports no rates. Maps renders on the caller's thread, while TryTakeMaps copies
 * building footprints on the calling thread and renders them on a background task that a later
 * call collects. Render frames the built-up area around all footprints and reuses a cached
 * land-only picture of the whole world for as long as the same WorldMap instance is passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FenraTix.Networking.Data;
using FenraTix.Simulation;
using FenraTix.Simulation.Buildings;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using FenraTix.Simulation.Power;
using FenraTix.Simulation.World;

namespace FenraTix.Networking.Master
{
    /// <summary>
    /// Builds the game report: a JSON summary of the world, plus two PNG maps, one of the
    /// built-up area and one of the whole world.
    /// </summary>
    public sealed class GameReport
    {
        /// <summary>
        /// Upper bound on the side of the area map in pixels; Picture may choose fewer so that each
        /// stud maps to a whole number of pixels.
        /// </summary>
        private const int AreaPixels = 1536;
        private const int WorldPixels = 1024;

        /// <summary>
        /// Land-only RGB of the whole world, drawn once per WorldMap and cloned for each render;
        /// _worldLandOf records which map instance it was drawn from.
        /// </summary>
        private byte[] _worldLand;
        private WorldMap _worldLandOf;
        /// <summary>
        /// Cumulative totals from the previous Details call, indexed by item type number, and that
        /// call's tick; -1 in _lastTick means there has been no earlier call.
        /// </summary>
        private long[] _lastProduced;
        private long[] _lastConsumed;
        private long _lastTick = -1;

        // The maps are rendered on a background task so the caller never waits for them.
        // The world footprints are plain copies, so the task shares nothing with the tick.
        private Task<(byte[] Area, byte[] World)> _maps;

        /// <summary>
        /// Every call replaces the rate baseline, so rates always cover the interval since the last
        /// call. When playerNames is false, names become numbered labels assigned in output order.
        /// </summary>
        public string Details(ServerHost host, bool playerNames)
        {
            SimWorld world = host.World;
            GameServer server = host.Server;
            int count = ItemTypes.Count;

            long[] stored = new long[count];
            long[] produced = new long[count];
            long[] consumed = new long[count];
            // Every loop and ranking over item types starts at 1, so entry 0 never reaches the
            // report.
            for (int i = 1; i < count; i++)
            {
                produced[i] = world.Stats.Produced((ItemType)i);
                consumed[i] = world.Stats.Consumed((ItemType)i);
            }

            // Per-hour rates over the interval since the previous report. Items that were
            // neither produced nor consumed in that interval are left out.
            var rates = new List<object>();
            // Ticks are counted as seconds here: the age is Tick / 60 minutes and a day is 86400
            // ticks. There are no rates on the first call, or when the tick has not advanced or
            // has gone backwards.
            long elapsed = world.Tick - _lastTick;
            if (_lastTick >= 0 && elapsed > 0)
            {
                for (int i = 1; i < count; i++)
                {
                    // Example: 90 more items over 1800 ticks gives 90 * 3600 / 1800 = 180 per
                    // hour. Integer division truncates, so an item made at under one per hour
                    // shows 0 and can drop out.
                    long made = (produced[i] - _lastProduced[i]) * 60 * 60 / elapsed;
                    long used = (consumed[i] - _lastConsumed[i]) * 60 * 60 / elapsed;
                    if (made <= 0 && used <= 0)
                    {
                        continue;
                    }
                    rates.Add(new { name = Readable(((ItemType)i).ToString()), producedPerHour = made, consumedPerHour = used, total = produced[i] });
                }
            }
            // The baseline is stored even on the first call, which is what lets the second call
            // produce rates.
            _lastProduced = produced;
            _lastConsumed = consumed;
            _lastTick = world.Tick;

            // kinds counts entities per definition name; owned counts entities per owner id and
            // feeds both the player list and the builder ranking.
            var kinds = new Dictionary<string, int>();
            int crafters = 0, crafting = 0;
            int conveyors = 0, pipes = 0, rail = 0, locomotives = 0, extractors = 0;
            var owned = new Dictionary<int, int>();
            foreach (Entity entity in world.Entities)
            {
                string name = entity.Definition.Name;
                kinds[name] = kinds.TryGetValue(name, out int n) ? n + 1 : 1;
                owned[entity.OwnerId] = owned.TryGetValue(entity.OwnerId, out int o) ? o + 1 : 1;

                if (entity is CrafterEntity crafter)
                {
                    crafters++;
                    crafting += crafter.IsWorking ? 1 : 0;
                }

                // Rail signals count as rail, and drills and wellheads both count as extractors;
                // other kinds are not counted in these totals.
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
                        // Skips empty slots and any type number outside the arrays, so a stray
                        // type cannot index past them.
                        if (type != ItemType.None && (int)type < count)
                        {
                            stored[(int)type] += crate.Contents.CountAt(slot);
                        }
                    }
                }
            }

            // Top 16 items by stored amount. OrderByDescending is stable, so tied amounts keep
            // their lower item number first.
            var topStored = Enumerable.Range(1, count - 1)
                .Where(i => stored[i] > 0).OrderByDescending(i => stored[i]).Take(16)
                .Select(i => new { name = Readable(((ItemType)i).ToString()), amount = stored[i] }).ToList();
            var topProduced = Enumerable.Range(1, count - 1)
                .Where(i => produced[i] > 0).OrderByDescending(i => produced[i]).Take(16)
                .Select(i => new { name = Readable(((ItemType)i).ToString()), produced = produced[i], consumed = consumed[i] }).ToList();

            // With no active contract this stays null and serialises as a JSON null.
            FenraTix.Simulation.ColonyContracts.Contract active = world.Contracts.ActiveContract;
            object contract = active == null ? null : new
            {
                licenses = active.Licenses,
                orders = Enumerable.Range(0, active.Types.Count)
                    .Select(i => new { name = Readable(active.Types[i].ToString()), delivered = active.DeliveredOf(i), amount = active.Amounts[i] }).ToList()
            };

            long capacity = 0, demand = 0;
            foreach (PowerGrid grid in world.Power.Grids)
            {
                capacity += grid.CapacityKw;
                demand += grid.DemandKw;
            }

            int index = 0;
            int builderIndex = 0;
            // ToList enumerates straight away, so ++index numbers players in the server's list
            // order. A player with no profile reports 0 minutes played.
            var players = server.Players.Select(p => new
            {
                name = playerNames ? p.Name : $"Player {++index}",
                pingMs = p.PingMs,
                admin = p.IsAdmin,
                owned = owned.TryGetValue(p.Id, out int o) ? o : 0,
                playedMinutes = (server.Profiles.Find(p.Id)?.PlaySeconds ?? 0) / 60
            }).ToList();
            // Owner ids of zero or below are left out. Ranking is by entity count, with ties
            // broken by lower id, keeping the top 10. The shown name falls back from the profile's
            // display name to the world's own player name.
            var topBuilders = owned.Where(o => o.Key > 0).OrderByDescending(o => o.Value).ThenBy(o => o.Key).Take(10)
                .Select(o =>
                {
                    PlayerProfile profile = server.Profiles.Find(o.Key);
                    return new
                    {
                        name = playerNames ? (profile?.DisplayName ?? world.PlayerName(o.Key)) : $"Builder {++builderIndex}",
                        owned = o.Value,
                        playedMinutes = (profile?.PlaySeconds ?? 0) / 60
                    };
                }).ToList();

            // Scales the permille of the day to minutes of a 1440-minute day: for example, 500
            // becomes 720, which is formatted as "12:00".
            int timeOfDay = world.TimeOfDayPermille * 1440 / 1000;
            FreightArrayEntity freightArray = world.FreightArray;
            // Phase is shown one-based, as "phase 1 of N" for the first phase.
            string freightStatus = freightArray == null ? "not built" : freightArray.IsComplete ? "complete" : $"phase {freightArray.Phase + 1} of {FreightArrayEntity.Phases.Count}";

            // JsonSerializer takes the anonymous members' names as written for the JSON property
            // names. byKind keeps the 40 most common names, with ties ordered by name, and rates
            // keeps the first 40 in item order.
            object report = new
            {
                world = new
                {
                    name = host.CurrentWorld?.Name ?? "",
                    seed = world.Map.Seed.ToString(),
                    sizeStuds = world.Map.HalfSize * 2,
                    generatorVersion = world.Map.GeneratorVersion,
                    ageMinutes = world.Tick / 60,
                    timeOfDay = $"{timeOfDay / 60:00}:{timeOfDay % 60:00}",
                    daytime = world.DaylightPermille > 0,
                    day = world.Tick / 86400 + 1
                },
                players = players,
                playerCount = server.Profiles.All.Count,
                topBuilders = topBuilders,
                entities = new { total = world.Entities.Count, crafters, crafting, byKind = kinds.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Take(40).Select(p => new { name = p.Key, count = p.Value }).ToList() },
                automation = new { conveyors, pipes, rail, locomotives, extractors },
                power = new { capacityKw = capacity, demandKw = demand, grids = world.Power.Grids.Count, cableLinks = world.Power.Links.Count },
                rates = rates.Take(40).ToList(),
                produced = topProduced,
                stored = topStored,
                contract,
                progress = new
                {
                    launches = world.Telemetry,
                    licenses = world.Contracts.Licenses,
                    credits = world.Credits,
                    completedContracts = world.Contracts.Completed,
                    unlocked = $"{BlueprintMatrix.Nodes.Count(n => world.IsNodeUnlocked(n.Id))} of {BlueprintMatrix.Nodes.Count}",
                    freightArray = freightStatus
                }
            };

            return JsonSerializer.Serialize(report);
        }

        /// <summary>
        /// Hands out the latest rendered maps. The first call starts the render and returns
        /// false; later calls return false until the render has completed, then hand out the
        /// maps and clear the task so the next call starts a fresh render.
        /// </summary>
        public bool TryTakeMaps(SimWorld world, out byte[] area, out byte[] wholeWorld)
        {
            area = null;
            wholeWorld = null;
            if (_maps == null)
            {
                // Map and footprints are captured on the calling thread before Task.Run, so the
                // background render reads copies rather than the live entity list.
                WorldMap map = world.Map;
                Footprint[] buildings = FootprintsOf(world);
                _maps = Task.Run(() => Render(map, buildings));
                return false;
            }
            if (!_maps.IsCompleted)
            {
                return false;
            }

            // _maps is cleared before GetResult, so if the render faulted and GetResult rethrows,
            // the next call still starts a fresh render.
            Task<(byte[], byte[])> done = _maps;
            _maps = null;
            (area, wholeWorld) = done.GetAwaiter().GetResult();
            return true;
        }

        /// <summary>
        /// Renders synchronously, blocking the caller for the full render and PNG encoding.
        /// </summary>
        public (byte[] Area, byte[] World) Maps(SimWorld world)
        {
            return Render(world.Map, FootprintsOf(world));
        }

        /// <summary>Copies out what the map needs, since the live list belongs to the simulation.</summary>
        private static Footprint[] FootprintsOf(SimWorld world)
        {
            // Each entity becomes a square of Size studs, starting at its origin's X and Z,
            // coloured by its building kind.
            var buildings = new Footprint[world.Entities.Count];
            for (int i = 0; i < buildings.Length; i++)
            {
                Entity e = world.Entities[i];
                buildings[i] = new Footprint(e.Origin.X, e.Origin.Z, e.Size, ColourOf(e.Definition.Kind));
            }
            return buildings;
        }

        /// <summary>
        /// Returns the encoded area map and whole-world map, in that order.
        /// </summary>
        private (byte[] Area, byte[] World) Render(WorldMap map, Footprint[] buildings)
        {
            // Bounds of every footprint, starting from a small square around the origin.
            int minX = -48, minZ = -48, maxX = 48, maxZ = 48;
            // Starting at ±48 means an empty world still frames the square around the origin.
            foreach (Footprint b in buildings)
            {
                minX = Math.Min(minX, b.X);
                minZ = Math.Min(minZ, b.Z);
                maxX = Math.Max(maxX, b.X + b.Size);
                maxZ = Math.Max(maxZ, b.Z + b.Size);
            }

            // Takes the larger extent plus a 96-stud margin, at least 160 and at most the world's
            // width. Example: buildings spanning X -48..300 and Z -48..48 give 348 + 96 = 444.
            int span = Math.Min(Math.Max(160, Math.Max(maxX - minX, maxZ - minZ) + 96), map.HalfSize * 2);
            // Centres the square on the bounds' midpoint, then clamps it inside the world.
            // Continuing the example: (−48 + 300) / 2 − 222 = −96.
            int originX = Math.Max(-map.HalfSize, Math.Min(map.HalfSize - span, (minX + maxX) / 2 - span / 2));
            int originZ = Math.Max(-map.HalfSize, Math.Min(map.HalfSize - span, (minZ + maxZ) / 2 - span / 2));

            var area = new Picture(originX, originZ, span, AreaPixels);
            area.DrawLand(map.CreateSampler());
            area.DrawBuildings(buildings, outlines: true);

            int whole = map.HalfSize * 2;
            // The land layer is redrawn only when a different WorldMap instance arrives.
            if (_worldLand == null || !ReferenceEquals(_worldLandOf, map))
            {
                var land = new Picture(-map.HalfSize, -map.HalfSize, whole, WorldPixels);
                land.DrawLand(map.CreateSampler());
                _worldLand = land.Rgb;
                _worldLandOf = map;
            }

            // Drawing on a clone keeps the cached buffer free of buildings for later renders.
            var wholeWorld = new Picture(-map.HalfSize, -map.HalfSize, whole, WorldPixels, (byte[])_worldLand.Clone());
            wholeWorld.DrawBuildings(buildings, outlines: false);
            // The white frame shows where the area map's square lies on the whole-world map.
            wholeWorld.DrawFrame(originX, originZ, span, (255, 255, 255));

            return (area.Encode(), wholeWorld.Encode());
        }

        private readonly struct Footprint
        {
            public Footprint(int x, int z, int size, (int R, int G, int B) colour)
            {
                X = x; Z = z; Size = size; Colour = colour;
            }

            public int X { get; }
            public int Z { get; }
            public int Size { get; }
            public (int R, int G, int B) Colour { get; }
        }

        /// <summary>A top-down picture of a square of the world.</summary>
        private sealed class Picture
        {
            private readonly int _x0;
            private readonly int _z0;
            private readonly int _span;

            /// <summary>
            /// A supplied rgb buffer is used as is, so it must already be Size * Size * 3 bytes for
            /// the resulting Size.
            /// </summary>
            public Picture(int x0, int z0, int span, int maxPixels, byte[] rgb = null)
            {
                _x0 = x0;
                _z0 = z0;
                _span = span;
                // Picks a whole pixels-per-stud scale of maxPixels / span, clamped to 1..6, then
                // caps the side at maxPixels. Example: span 444 with 1536 gives scale 3 and 1332
                // pixels; span 2000 gives scale 1 and is capped at 1536, so studs no longer land
                // on whole pixels.
                Size = Math.Min(maxPixels, span * Math.Max(1, Math.Min(6, maxPixels / Math.Max(1, span))));
                Rgb = rgb ?? new byte[Size * Size * 3];
            }

            public int Size { get; }
            public byte[] Rgb { get; }

            public byte[] Encode() => PngWriter.Encode(Size, Size, Rgb);

            public void DrawLand(TerrainSampler sampler)
            {
                var xs = new int[Size];
                for (int px = 0; px < Size; px++)
                {
                    // Precomputes each column's world X once, using long arithmetic so px * span
                    // cannot overflow int.
                    xs[px] = _x0 + (int)((long)px * _span / Size);
                }

                // Rows that land on the same world row are copied down whole, and columns
                // that land on the same world column reuse the colour already found.
                int lastRow = int.MinValue;
                for (int py = 0; py < Size; py++)
                {
                    // Row 0 is the highest z: py 0 maps to z0 + span − 1, so z grows upwards in
                    // the image.
                    int wz = _z0 + _span - 1 - (int)((long)py * _span / Size);
                    if (wz == lastRow)
                    {
                        // This is valid only because the previous row has the same world z and has
                        // already been drawn in full.
                        Buffer.BlockCopy(Rgb, (py - 1) * Size * 3, Rgb, py * Size * 3, Size * 3);
                        continue;
                    }
                    lastRow = wz;
                    (int R, int G, int B) last = (0, 0, 0);
                    for (int px = 0; px < Size; px++)
                    {
                        if (px == 0 || xs[px] != xs[px - 1])
                        {
                            last = LandColour(sampler, xs[px], wz);
                        }
                        Put(px, py, last);
                    }
                }
            }

            /// <summary>
            /// Every building covers at least one pixel in each direction, even when it is smaller
            /// than a pixel at this scale.
            /// </summary>
            public void DrawBuildings(Footprint[] buildings, bool outlines)
            {
                foreach (Footprint b in buildings)
                {
                    int x0 = PixelX(b.X), x1 = Math.Max(x0 + 1, PixelX(b.X + b.Size));
                    // PixelY flips z, so the far edge z + size gives the top row y1 and the origin
                    // edge gives the exclusive bottom y0.
                    int y1 = PixelY(b.Z + b.Size), y0 = Math.Max(y1 + 1, PixelY(b.Z));

                    // Small buildings keep a plain fill; larger ones get a darker border
                    // when outlines are asked for.
                    bool frame = outlines && b.Size >= 2 && x1 - x0 >= 4 && y0 - y1 >= 4;
                    // The border is drawn at three fifths brightness: for example, (230, 200, 70)
                    // becomes (138, 120, 42).
                    var edge = (b.Colour.R * 3 / 5, b.Colour.G * 3 / 5, b.Colour.B * 3 / 5);

                    // Loop bounds are clipped to the picture, so buildings partly outside the
                    // framed square draw only their visible part.
                    for (int py = Math.Max(0, y1); py < Math.Min(Size, y0); py++)
                    {
                        for (int px = Math.Max(0, x0); px < Math.Min(Size, x1); px++)
                        {
                            bool border = frame && (px == x0 || px == x1 - 1 || py == y1 || py == y0 - 1);
                            Put(px, py, border ? edge : b.Colour);
                        }
                    }
                }
            }

            /// <summary>
            /// Draws a one-pixel rectangle at least three pixels across, clamped inside the
            /// picture, so even a tiny square remains visible.
            /// </summary>
            public void DrawFrame(int x0, int z0, int span, (int R, int G, int B) colour)
            {
                int left = Math.Max(0, PixelX(x0));
                int right = Math.Min(Size - 1, Math.Max(left + 2, PixelX(x0 + span)));
                int top = Math.Max(0, PixelY(z0 + span));
                int bottom = Math.Min(Size - 1, Math.Max(top + 2, PixelY(z0)));
                for (int px = left; px <= right; px++)
                {
                    Put(px, top, colour);
                    Put(px, bottom, colour);
                }
                for (int py = top; py <= bottom; py++)
                {
                    Put(left, py, colour);
                    Put(right, py, colour);
                }
            }

            /// <summary>
            /// Uses long for the product so large offsets times Size cannot overflow before the
            /// division.
            /// </summary>
            private int PixelX(int x) => (int)((long)(x - _x0) * Size / _span);
            /// <summary>
            /// Subtracts from Size because image rows run downwards while z runs upwards.
            /// </summary>
            private int PixelY(int z) => Size - (int)((long)(z - _z0) * Size / _span);

            /// <summary>
            /// Writes outside the picture are ignored and each channel is clamped to 0..255, so
            /// callers may pass colours out of range.
            /// </summary>
            private void Put(int x, int y, (int R, int G, int B) colour)
            {
                if (x < 0 || y < 0 || x >= Size || y >= Size)
                {
                    return;
                }
                int i = (y * Size + x) * 3;
                Rgb[i] = (byte)Math.Max(0, Math.Min(255, colour.R));
                Rgb[i + 1] = (byte)Math.Max(0, Math.Min(255, colour.G));
                Rgb[i + 2] = (byte)Math.Max(0, Math.Min(255, colour.B));
            }

            /// <summary>Colours a world column by water depth or height band.</summary>
            private static (int R, int G, int B) LandColour(TerrainSampler sampler, int x, int z)
            {
                // Water whose surface is at or below -1500 is drawn in the darker blue.
                if (sampler.IsWater(x, z))
                {
                    return sampler.WaterSurface(x, z) <= -1500L ? (40, 95, 170) : (70, 140, 210);
                }
                // Height is divided by 10000 and banded: below 14 gives greens that lighten with
                // height (10 gives (90, 135, 55)), from 14 to 44 gives grey, and 45 and above
                // gives near-white.
                int metres = (int)(sampler.Height(x, z) / 10000L);
                if (metres < 45)
                {
                    return metres < 14 ? (70 + metres * 2, 125 + metres, 55) : (112, 106, 100);
                }
                return (235, 238, 242);
            }
        }

        /// <summary>
        /// Any kind not listed is drawn orange.
        /// </summary>
        private static (int R, int G, int B) ColourOf(BuildingKind kind) => kind switch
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

        /// <summary>
        /// Inserts a space before every upper-case letter after the first, so "IronPlate" becomes
        /// "Iron Plate" and consecutive capitals such as "AB" become "A B".
        /// </summary>
        private static string Readable(string name)
        {
            var words = new StringBuilder();
            foreach (char c in name)
            {
                if (char.IsUpper(c) && words.Length > 0)
                {
                    words.Append(' ');
                }
                words.Append(c);
            }
            return words.ToString();
        }
    }
}

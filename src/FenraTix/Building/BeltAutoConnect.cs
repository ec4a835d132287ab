using System.Collections.Generic;
using System.Linq;
using FenraTix.Simulation;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Grid;

namespace FenraTix.Building
{
    /// <summary>
    /// Works out how a belt dragged between two points, possibly starting or ending on a building,
    /// should run, so the player does not have to bend and point the belt by hand.
    /// <para>
    /// The choice is the player's to make, not the game's: the best route is offered first, but the
    /// others are offered as well and a player who wants to lead a belt through a building simply
    /// chooses that.
    /// </para>
    /// </summary>
    public static class BeltAutoConnect
    {
        public sealed class Option
        {
            public Option(List<ConveyorPath.Step> steps, int score, string description)
            {
                Steps = steps;
                Score = score;
                Description = description;
            }

            public List<ConveyorPath.Step> Steps { get; }

            /// <summary>Higher is the better route; only the order of the list it is chosen from matters.</summary>
            public int Score { get; }

            /// <summary>Which buildings this route connects, for the panel's line of text.</summary>
            public string Description { get; }

            /// <summary>
            /// Two routes are the same only when every cell and facing match in order; the score
            /// and description are not compared.
            /// </summary>
            public bool SameAs(Option other)
                => other != null
                   && other.Steps.Count == Steps.Count
                   && Steps.Zip(other.Steps, (a, b) => (First: a, Second: b)).All(p => p.First.Cell == p.Second.Cell && p.First.Facing == p.Second.Facing);
        }

        /// <summary>
        /// The blocked penalty of 20 is larger than delivering and being fed together (8 + 6 = 14),
        /// so any blocked cell puts a route below every clear one.
        /// </summary>
        private const int DeliversScore = 8;
        private const int FedScore = 6;
        private const int BlockedPenalty = 20;
        /// <summary>
        /// A hint of 1 can only break ties; it never outweighs a real connection.
        /// </summary>
        private const int HintScore = 1;

        /// <summary>Every sensible way of joining the two cells, best first.</summary>
        public static List<Option> Options(
            SimWorld world, GridPos start, GridPos end,
            bool horizontalFirst, Direction manualFacing, int level = 0)
        {
            Entity startBuilding = Building(world, level, start);
            Entity endBuilding = Building(world, level, end);

            // A belt started on a building runs out of one of its sides, and one ending on a building
            // is laid down so that its last cell is the one handing over to it.
            GridPos first = startBuilding != null ? SnapToOutput(world, level, startBuilding, end) : start;
            // When both ends are the same building, the end is not moved onto it; the check below
            // makes the route a single cell instead.
            GridPos last = endBuilding != null && endBuilding != startBuilding
                ? SnapToInput(world, level, endBuilding, first)
                : end;

            if (endBuilding != null && endBuilding == startBuilding)
            {
                // Joining a machine to itself is not a route: the belt is just the one cell it leaves by.
                last = first;
            }

            var options = new List<Option>();

            if (first == last)
            {
                AddSingleCellOptions(world, level, first, manualFacing, options);
            }
            else
            {
                GridPos offset = last - first;
                // An L shape is tried both ways only when the offset is diagonal; a straight
                // offset has one shape, and the hint flag is ignored for it.
                bool[] shapes = offset.X != 0 && offset.Z != 0
                    ? new[] { horizontalFirst, !horizontalFirst }
                    : new[] { offset.X != 0 };

                var feedsIntoStart = new List<Direction>();
                world.FeedsInto(first, feedsIntoStart, level);

                foreach (bool shape in shapes)
                {
                    var path = new List<ConveyorPath.Step>();
                    ConveyorPath.Compute(first, last, shape, manualFacing, path);
                    // The path always holds at least one step, because first and last differ here.
                    Direction arriving = path[^1].Facing;

                    foreach (Direction facing in EndFacings(world, level, last, arriving))
                    {
                        var steps = new List<ConveyorPath.Step>(path);
                        // Only the final step's facing changes; earlier steps are shared with the
                        // computed path and copied into a new list.
                        steps[^1] = new ConveyorPath.Step(last, facing);

                        int score = Score(world, level, steps, feedsIntoStart)
                                    // Keeping the L shape the player asked for is worth a little, so a
                                    // straight line does not always outvote the corner they pointed at.
                                    + (shape == horizontalFirst ? HintScore : 0)
                                    // ...as is keeping whichever way the belt is already pointing at the
                                    // end, over turning it round.
                                    + (facing == arriving ? HintScore : 0);
                        // For example, a delivering and fed route in the chosen shape that keeps
                        // its arriving facing scores 8 + 6 + 1 + 1 = 16.
                        options.Add(new Option(steps, score, Describe(world, level, steps, feedsIntoStart)));
                    }
                }
            }

            // Best first; otherwise keep the order they were worked out in, so the player's own choices
            // are the ones that come out on top when the game has no opinion between two routes.
            var ordered = options
                .Select((option, index) => (option, index))
                .OrderByDescending(p => p.option.Score)
                .ThenBy(p => p.index)
                .Select(p => p.option);

            // The same route can come out of two different orders of working, and is only worth showing
            // once.
            var distinct = new List<Option>();
            foreach (Option option in ordered)
            {
                // Checks every kept option, which costs quadratic time, but the list holds at most
                // a few routes.
                if (!distinct.Any(o => o.SameAs(option))) distinct.Add(option);
            }
            return distinct;
        }

        /// <summary>
        /// A route of a single cell: each of the four ways the one belt can point, starting from the
        /// facing the player chose.
        /// </summary>
        private static void AddSingleCellOptions(
            SimWorld world, int level, GridPos cell, Direction manualFacing, List<Option> options)
        {
            var feeds = new List<Direction>();
            world.FeedsInto(cell, feeds, level);

            for (int turn = 0; turn < 4; turn++)
            {
                // Turns in enum order starting from the manual facing, so with equal scores the
                // player's facing is listed first.
                Direction facing = (Direction)(((int)manualFacing + turn) % 4);
                var steps = new List<ConveyorPath.Step> { new ConveyorPath.Step(cell, facing) };
                options.Add(new Option(steps, Score(world, level, steps, feeds), Describe(world, level, steps, feeds)));
            }
        }

        /// <summary>
        /// Which way the end of the belt can point. It can simply carry on along the way it arrived,
        /// which is nearly always what was meant; but turning it sideways into anything that accepts
        /// from that side is offered as well.
        /// </summary>
        private static IEnumerable<Direction> EndFacings(SimWorld world, int level, GridPos end, Direction arriving)
        {
            // The arriving facing is always yielded first, even when nothing at the end accepts
            // from it.
            yield return arriving;

            for (int i = 0; i < 4; i++)
            {
                var direction = (Direction)i;
                // Turning back along the belt is never offered, and the straight-on facing was
                // already yielded above.
                if (direction == arriving || direction == arriving.Opposite()) continue;
                if (!world.AcceptsFrom(end.Step(direction), direction, level)) continue;
                yield return direction;
            }
        }

        /// <summary>
        /// How good a finished belt is, from the ends it would join up and from anything that would
        /// stand in it. This only decides the order of the routes the player then gets to choose between.
        /// </summary>
        private static int Score(SimWorld world, int level, List<ConveyorPath.Step> steps, List<Direction> feedsIntoStart)
        {
            int score = 0;

            var last = steps[^1];
            // The cell ahead of the last step must accept from this facing for the route to count
            // as delivering.
            if (world.AcceptsFrom(last.Cell.Step(last.Facing), last.Facing, level)) score += DeliversScore;

            var start = steps[0].Cell;
            var first = steps[0].Facing;
            if (feedsIntoStart.Any(d => IsFedBy(world, level, start, d, first))) score += FedScore;

            // Pointing straight back at something that feeds the start cell clashes with it, so
            // this costs as much as a blocked cell.
            if (feedsIntoStart.Any(d => d == first.Opposite())) score -= BlockedPenalty;

            foreach (var step in steps)
            {
                // Each occupied or off-map cell costs 20 separately, so a route crossing a
                // building three cells wide loses 60.
                if (world.EntityAt(step.Cell, level) != null || !world.Map.IsInside(step.Cell)) score -= BlockedPenalty;
            }

            return score;
        }

        private static string Describe(SimWorld world, int level, List<ConveyorPath.Step> steps, List<Direction> feedsIntoStart)
        {
            var start = steps[0].Cell;
            var first = steps[0].Facing;
            string from = null;
            foreach (Direction feed in feedsIntoStart)
            {
                if (!IsFedBy(world, level, start, feed, first)) continue;
                from = world.EntityAt(start.Step(feed.Opposite()), level)?.Definition.Name;
                break;
            }

            var last = steps[^1];
            var target = last.Cell.Step(last.Facing);
            // A building is named only when it actually accepts from the belt's facing, so a belt
            // merely ending beside it is not named.
            string into = world.AcceptsFrom(target, last.Facing, level) ? world.EntityAt(target, level)?.Definition.Name : null;

            if (from != null && into != null) return $"from {from} into {into}";
            if (from != null) return $"from {from}";
            // With neither end connected the text is empty.
            return into == null ? "" : $"into {into}";
        }

        /// <summary>
        /// A belt takes what is fed into its cell unless it points straight back at whatever feeds it.
        /// </summary>
        private static bool IsFedBy(SimWorld world, int level, GridPos cell, Direction feed, Direction facing)
            => facing != feed.Opposite();

        /// <summary>The building standing at a cell, but not a belt.</summary>
        private static Entity Building(SimWorld world, int level, GridPos cell)
        {
            Entity entity = world.EntityAt(cell, level);
            // Ending on a belt does not snap, so dragging onto an existing belt keeps the exact
            // cell.
            return entity is ConveyorEntity ? null : entity;
        }

        /// <summary>
        /// The cell on a building's edge that the building feeds into, nearest to where the belt is
        /// being dragged.
        /// </summary>
        private static GridPos SnapToOutput(SimWorld world, int level, Entity building, GridPos towards)
        {
            var feeds = new List<Direction>();
            return Nearest(building, towards, cell =>
            {
                // FeedsInto fills the same list on every call; this relies on it clearing the list
                // first.
                world.FeedsInto(cell, feeds, level);
                // The cell counts when what feeds it, one step back against the flow, is this building.
                return feeds.Any(d => world.EntityAt(cell.Step(d.Opposite()), level) == building);
            });
        }

        /// <summary>The cell on a building's edge, beside a side the building accepts from, nearest to the
        /// cell the belt comes from.</summary>
        private static GridPos SnapToInput(SimWorld world, int level, Entity building, GridPos towards)
        {
            return Nearest(building, towards, cell =>
            {
                for (int i = 0; i < 4; i++)
                {
                    Direction direction = (Direction)i;
                    GridPos beyond = cell.Step(direction);
                    if (world.EntityAt(beyond, level) == building && world.AcceptsFrom(beyond, direction, level))
                        return true;
                }
                return false;
            });
        }

        /// <summary>
        /// If no side cell matches, the building's origin is returned, which lies inside the
        /// building.
        /// </summary>
        private static GridPos Nearest(Entity building, GridPos towards, System.Func<GridPos, bool> matches)
        {
            GridPos best = building.Origin;
            int bestDist = int.MaxValue;

            for (int z = -1; z <= building.Size; z++)
            {
                for (int x = -1; x <= building.Size; x++)
                {
                    // Only the cells beside the building's sides: not its own cells, nor the corners.
                    bool onEdge = x < 0 || z < 0 || x >= building.Size || z >= building.Size;
                    // A corner is outside on both axes; those cells are skipped because they touch
                    // no side.
                    bool outside = (x < 0 || x >= building.Size) && (z < 0 || z >= building.Size);
                    if (!onEdge || outside) continue;

                    var cell = new GridPos(building.Origin.X + x, building.Origin.Z + z);
                    if (!matches(cell)) continue;

                    int dist = System.Math.Abs(cell.X - towards.X) + System.Math.Abs(cell.Z - towards.Z);
                    // Strictly less keeps the first match found, so ties go to the lowest z, then
                    // the lowest x.
                    if (dist < bestDist)
                    {
                        best = cell;
                        bestDist = dist;
                    }
                }
            }

            return best;
        }
    }
}

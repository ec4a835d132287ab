/*
 * Lays out a conveyor route from start to end as an L shape: one straight leg to a corner cell,
 * then a second leg to the end, written into a caller-supplied list that is cleared first.
 * AddStraight adds the cells with a placeholder facing, and Compute then replaces each facing with
 * the direction toward the next cell. A route that is a single cell takes the facing the caller
 * passes in.
 */
using System;
using System.Collections.Generic;
using FenraTix.Simulation.Grid;

namespace FenraTix.Building
{
    public static class ConveyorPath
    {
        public static void Compute(GridPos start, GridPos end, bool horizontalFirst, Direction singleFacing, List<Step> steps)
        {
            steps.Clear();
            // The corner shares one coordinate with each end, so both legs run along a single
            // axis; horizontalFirst picks whether X changes before Z.
            var corner = horizontalFirst ? new GridPos(end.X, start.Z) : new GridPos(start.X, end.Z);
            AddStraight(start, corner, true, steps);
            // Passing includeFirst false skips the corner, which the first leg already added, so
            // no cell appears twice.
            AddStraight(corner, end, false, steps);

            // A single step happens only when start equals end: both legs are zero length and only
            // the first adds its cell, so there is no neighbour to derive a facing from.
            if (steps.Count == 1)
            {
                steps[0] = new Step(steps[0].Cell, singleFacing);
                return;
            }

            for (var i = 0; i < steps.Count; i++)
            {
                // Each cell faces its successor and the last cell repeats its predecessor's step.
                // Example: start (0,0), end (2,1), horizontal first gives (0,0),(1,0),(2,0),(2,1)
                // with steps (1,0),(1,0),(0,1),(0,1).
                var step = i < steps.Count - 1
                    ? steps[i + 1].Cell - steps[i].Cell
                    : steps[i].Cell - steps[i - 1].Cell;
                steps[i] = new Step(steps[i].Cell, DirectionExtensions.FromStep(step));
            }
        }

        private static void AddStraight(GridPos from, GridPos to, bool includeFirst, List<Step> steps)
        {
            var delta = to - from;
            var sign = new GridPos(Math.Sign(delta.X), Math.Sign(delta.Z));
            var length = Math.Abs(delta.X) + Math.Abs(delta.Z);
            for (var i = includeFirst ? 0 : 1; i <= length; i++)
            {
                // The North facing is a placeholder that Compute always overwrites.
                steps.Add(new Step(new GridPos(from.X + (sign.X * i), from.Z + (sign.Z * i)), Direction.North));
            }
        }

        public readonly struct Step
        {
            public Step(GridPos cell, Direction facing)
            {
                Cell = cell;
                Facing = facing;
            }

            public GridPos Cell { get; }
            public Direction Facing { get; }
        }
    }
}

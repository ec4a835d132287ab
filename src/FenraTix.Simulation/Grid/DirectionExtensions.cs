namespace FenraTix.Simulation.Grid;

/// <summary>
/// Turning and stepping with <see cref="Direction"/>: North is +Z and East is +X.
/// </summary>
public static class DirectionExtensions
{
    /// <summary>A quarter turn to the right.</summary>
    public static Direction RotatedClockwise(this Direction direction) => (Direction)(((int)direction + 1) & 3);

    /// <summary>A quarter turn to the left.</summary>
    public static Direction RotatedCounterClockwise(this Direction direction) => (Direction)(((int)direction + 3) & 3);

    /// <summary>The way back.</summary>
    public static Direction Opposite(this Direction direction) => (Direction)(((int)direction + 2) & 3);

    /// <summary>The one-cell step a direction makes: North is (0, +1).</summary>
    public static GridPos ToOffset(this Direction direction) => direction switch
    {
        Direction.North => new GridPos(0, 1),
        Direction.East => new GridPos(1, 0),
        Direction.South => new GridPos(0, -1),
        _ => new GridPos(-1, 0),
    };

    /// <summary>
    /// The direction of a step between neighbouring cells; a longer step is judged by its larger
    /// part.
    /// </summary>
    public static Direction FromStep(this GridPos step)
    {
        if (Math.Abs(step.X) > Math.Abs(step.Z))
        {
            return step.X > 0 ? Direction.East : Direction.West;
        }
        return step.Z > 0 ? Direction.North : Direction.South;
    }
}

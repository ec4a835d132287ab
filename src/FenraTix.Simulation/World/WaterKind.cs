namespace FenraTix.Simulation.World;

/// <summary>
/// What kind of water covers a point; None is zero so a default point reads as dry land.
/// </summary>
internal enum WaterKind : byte
{
    None = 0,
    Sea = 1,
    Lake = 2,
    River = 3,
}

using FenraTix.Simulation.Entities;

namespace FenraTix.Simulation.Power;

/// <summary>
/// One power cable: from cable point <see cref="PointA"/> of <see cref="A"/> to point
/// <see cref="PointB"/> of <see cref="B"/>.
/// </summary>
public readonly struct CableLink
{
    public CableLink(Entity a, int pointA, Entity b, int pointB)
    {
        A = a;
        PointA = pointA;
        B = b;
        PointB = pointB;
    }

    /// <summary>One end's building.</summary>
    public Entity A { get; }

    /// <summary>The cable point used on <see cref="A"/>.</summary>
    public int PointA { get; }

    /// <summary>The other end's building.</summary>
    public Entity B { get; }

    /// <summary>The cable point used on <see cref="B"/>.</summary>
    public int PointB { get; }

    /// <summary>The end that is not <paramref name="end"/>.</summary>
    public Entity Other(Entity end) => ReferenceEquals(end, A) ? B : A;
}

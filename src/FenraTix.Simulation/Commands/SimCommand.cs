namespace FenraTix.Simulation.Commands;

/// <summary>
/// One thing a player (or the server, id 0) asks the world to do. Every peer applies the same
/// commands at the same tick, so a command checks itself against the world and is ignored the
/// same way everywhere when it does not fit. Fields are public get-only properties: the server
/// traces them by reflection.
/// </summary>
public abstract class SimCommand
{
    protected SimCommand(int playerId)
    {
        PlayerId = playerId;
    }

    /// <summary>Who issued it; 0 is the server itself.</summary>
    public int PlayerId { get; }

    /// <summary>Checks the command and changes the world; runs inside <see cref="SimWorld.Step"/>.</summary>
    internal abstract void Apply(SimWorld world);
}

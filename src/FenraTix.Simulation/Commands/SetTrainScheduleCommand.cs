using FenraTix.Simulation.Entities;

namespace FenraTix.Simulation.Commands;

/// <summary>
/// Gives a train the stations it runs between, in order. Ignored unless every id names a Loading
/// or Unloading Station; an empty list leaves the train standing.
/// </summary>
public sealed class SetTrainScheduleCommand : SimCommand
{
    public SetTrainScheduleCommand(int playerId, long trainId, IReadOnlyList<long> stationIds) : base(playerId)
    {
        TrainId = trainId;
        // A copy, so the sender changing its list later cannot change the command.
        StationIds = stationIds?.ToArray() ?? new long[0];
    }

    /// <summary>The train, by entity id.</summary>
    public long TrainId { get; }

    /// <summary>The stations, by entity id; one may come more than once.</summary>
    public IReadOnlyList<long> StationIds { get; }

    internal override void Apply(SimWorld world)
    {
        if (world.FindEntity(TrainId) is TrainEntity train && StationIds.Count <= TrainEntity.MaxStops
            && StationIds.All(id => world.FindEntity(id) is CrateEntity { IsTrainStation: true }))
        {
            train.SetSchedule(StationIds);
        }
    }
}

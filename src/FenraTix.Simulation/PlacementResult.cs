/*
 * Placement outcome codes: Ok is 0, and each value from 1 to 14 names one way a placement is
 * refused.
 */
namespace FenraTix.Simulation;

public enum PlacementResult
{
    Ok = 0,
    OutsideWorld = 1,
    Occupied = 2,
    NotFlat = 3,
    NoDepot = 4,
    DepotTaken = 5,
    UnknownBuilding = 6,
    Water = 7,
    WrongLevel = 8,
    NeedsFoundation = 9,
    Locked = 10,
    CannotAfford = 11,
    NeedsRail = 12,
    NeedsWater = 13,
    OnlyOne = 14,
}

/*
 * Numbers the status reasons, from None at 0 through HandCranked at 11.
 */
namespace FenraTix.Simulation.Entities;

public enum StatusReason
{
    None = 0,
    WaitingForInput = 1,
    OutputBlocked = 2,
    WrongMaterial = 3,
    NoPower = 4,
    LowPower = 5,
    NoFuel = 6,
    NoWater = 7,
    NotConnected = 8,
    Standby = 9,
    NoCrude = 10,
    HandCranked = 11,
}

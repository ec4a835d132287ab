/*
 * Three machine states: Working 0, Idle 1, Error 2.
 */
namespace FenraTix.Simulation.Entities;

public enum MachineStatus
{
    Working = 0,
    Idle = 1,
    Error = 2,
}

/*
 * Byte-sized codes for six logic modes, And 0 through Equal 5.
 */
namespace FenraTix.Simulation.Entities;

public enum LogicMode : byte
{
    And = 0,
    Or = 1,
    Not = 2,
    Greater = 3,
    Less = 4,
    Equal = 5,
}

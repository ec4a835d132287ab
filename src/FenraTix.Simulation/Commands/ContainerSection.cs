/*
 * Byte-sized container section codes: Main 0, Input 1, Output 2.
 */
namespace FenraTix.Simulation.Commands;

public enum ContainerSection : byte
{
    Main = 0,
    Input = 1,
    Output = 2,
}

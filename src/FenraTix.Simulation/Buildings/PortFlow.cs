/*
 * Numbers a port's flow: Input is 0, Output is 1.
 */
namespace FenraTix.Simulation.Buildings;

public enum PortFlow
{
    Input = 0,
    Output = 1,
}

/*
 * Numbers a port's side: Front is 0, Back is 1.
 */
namespace FenraTix.Simulation.Buildings;

public enum PortSide
{
    Front = 0,
    Back = 1,
}

/*
 * Conveyor shapes: Straight is 0, curves from left and right follow.
 */
namespace FenraTix.Simulation.Entities;

public enum ConveyorShape
{
    Straight = 0,
    CurveFromLeft = 1,
    CurveFromRight = 2,
}

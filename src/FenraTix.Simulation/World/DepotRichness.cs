/*
 * Three depot richness grades: Thin 0, Rich 1, Motherlode 2.
 */
namespace FenraTix.Simulation.World;

public enum DepotRichness
{
    Thin = 0,
    Rich = 1,
    Motherlode = 2,
}

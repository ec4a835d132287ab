/*
 * Six build categories, from Logistics to Architecture, as a plain enum.
 */
namespace FenraTix.Building
{
    public enum BuildCategory
    {
        Logistics,
        Production,
        Fluids,
        Power,
        Transport,
        Architecture
    }
}

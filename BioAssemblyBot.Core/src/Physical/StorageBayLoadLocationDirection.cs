/*
 * Implicit values run Ambient 0, TemperatureControlled 1, Other 2; reordering the members changes
 * them.
 */
namespace BioAssemblyBot.Core.Physical
{
    public enum StorageBayLoadLocationDirection
    {
        Ambient,
        TemperatureControlled,
        Other,
    }
}

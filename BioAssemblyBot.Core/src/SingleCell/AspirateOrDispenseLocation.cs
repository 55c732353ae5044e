/*
 * Aspirate or dispense places; Unknown is zero, the default for unset fields.
 */
namespace BioAssemblyBot.Core.SingleCell
{
    #region Using Directives
    #endregion

    public enum AspirateOrDispenseLocation
    {
        Unknown,
        Well,
        WashStation,
        WasteStation,
        MediaStation
    }

}

/*
 * Group verdict, Unknown at zero by default, otherwise Good or Bad.
 */
namespace BioAssemblyBot.Core.SingleCell.Enums
{
    #region Using Directives
    #endregion
    public enum ImpedanceEventGroupState
    {
        Unknown,
        Good,
        Bad
    }
}

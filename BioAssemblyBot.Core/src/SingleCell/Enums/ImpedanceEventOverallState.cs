/*
 * Overall verdict, Unknown at zero by default, then Good or Bad.
 */
namespace BioAssemblyBot.Core.SingleCell.Enums
{
    #region Using Directives
    #endregion
    public enum ImpedanceEventOverallState
    {
        Unknown,
        Good,
        Bad
    }
}

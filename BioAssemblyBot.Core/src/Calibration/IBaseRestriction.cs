namespace BioAssemblyBot.Core.Calibration
{
    public interface IBaseRestriction
    {
         /// <summary>
        /// What is the reason why control is being restricted?
        /// </summary>
        CalibrationRestrictionType RestrictionType { get; set; }
    }
}

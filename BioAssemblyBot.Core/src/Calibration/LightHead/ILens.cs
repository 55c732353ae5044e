namespace BioAssemblyBot.Core.Calibration.LightHead
{
    /// <summary>
    /// Describes a lens by the diameter of its focusing hole and its measured beam profiles.
    /// </summary>
    public interface ILens
    {
        /// <summary>
        /// Diameter of the hole that represents the focusing lens for this laser.
        /// </summary>
        float FocusingLensDiameter { get; set; }

        /// <summary>
        /// Represents the response of a perfectly absorbing liquid through the beam.
        /// Typically indexed by the ultraviolet light transmission power setting. Many installations choose to
        /// only index the maximum power and recalculate the rest using linear interpolation.
        /// </summary>
        BeamProfiles BeamProfiles { get; set; }
    }
}

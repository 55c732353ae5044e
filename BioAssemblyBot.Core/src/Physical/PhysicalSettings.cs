namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Hardware options of the machine that the orchestrations check (IPhysicalProvider.Settings).
    /// </summary>
    public class PhysicalSettings
    {
        public BeamBreakSettings BeamBreak { get; } = new BeamBreakSettings();
    }

    /// <summary>
    /// The beam-break sensor. Neither the calibration nor the devices hold one, so it reads as not installed
    /// unless the host sets it.
    /// </summary>
    public class BeamBreakSettings
    {
        public bool BeamBreakInstalled { get; set; }
    }
}

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    /// <summary>
    /// Numbering starts at the rear left corner and goes to the front right corner.
    /// </summary>
    public enum StagePositionCorner
    {
        /// <summary>
        /// The first four values are corners. PositionA through PositionF are further stage
        /// positions.
        /// </summary>
        RearLeft = 0,
        RearRight,
        FrontLeft,
        FrontRight,
        PositionA,
        PositionB,
        PositionC,
        PositionD,
        PositionE,
        PositionF,
    }
}

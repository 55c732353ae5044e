namespace BioAssemblyBot.Core.Physical.Robots
{
    /// <summary>
    /// Explicit values start at 1, so a default of 0 matches no part.
    /// </summary>
    public enum RobotPart
    {
        Battery = 1, Belt = 2, Motor = 3, Gear=4, Grease=5
    }
    /// <summary>
    /// Low is 0 and is the default value.
    /// </summary>
    public enum RobotPowerLevel
    {
        Low, High
    }
}

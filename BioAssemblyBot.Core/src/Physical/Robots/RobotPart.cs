namespace BioAssemblyBot.Core.Physical.Robots
{
    /// <summary>
    /// Explicit values start at 1, so a default of 0 matches no part.
    /// </summary>
    public enum RobotPart
    {
        Battery = 1, Belt = 2, Motor = 3, Gear=4, Grease=5,
        A, U, V, W, Tool, Accel, MDev, Speed, IT, Posint // Epson health streams (012 StreamingHealthClient) and alarm queries (012 IsHealthAlarmOn)
    }
    /// <summary>
    /// Low is 0 and is the default value.
    /// </summary>
    public enum RobotPowerLevel
    {
        Low, High
    }
}

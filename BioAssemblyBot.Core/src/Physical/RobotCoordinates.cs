namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// The robot's coordinate spaces, as the int space numbers IRobotProvider.ConvertCoordinate takes.
    /// </summary>
    public enum RobotCoordinates
    {
        World = 0,
        Local = 1,
    }
}

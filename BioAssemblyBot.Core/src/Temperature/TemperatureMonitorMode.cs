namespace BioAssemblyBot.Core.Temperature
{
    /// <summary>
    /// How a started tool temperature is watched after it is reached.
    /// </summary>
    public enum TemperatureMonitorMode
    {
        None,
    }
}

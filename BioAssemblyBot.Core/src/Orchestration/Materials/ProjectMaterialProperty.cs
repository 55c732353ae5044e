/*
 * Six material properties: temperature, two pressures, speed, acceleration, start delay.
 */
namespace BioAssemblyBot.Core.Orchestration.Materials
{
    public enum ProjectMaterialProperty
    {
        Temperature,
        Pressure,
        SecondaryPressure,
        Speed,
        Acceleration,
        StartDelay
    }
}

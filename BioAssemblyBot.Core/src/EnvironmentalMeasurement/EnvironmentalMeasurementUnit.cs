/*
 * Units paired by value with EnvironmentalMeasurementType, for example 3 is millibars for
 * pressure.
 */
namespace BioAssemblyBot.Core.EnvironmentalMeasurement
{
    public enum EnvironmentalMeasurementUnit
    {
        DegreesCelsius = 0,
        Percentage = 1,
        PartsPerMillion = 2,
        Millibars = 3
    }
}
